/*
 * Builds a PoligonSolveVia from JSON by loading the whole object and reading its Extern and Intern
 * keys case-insensitively, each turned into a list of ring strings by one shared helper. CanWrite
 * is false, so Json.NET serializes PoligonSolveVia without this converter.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace zaldator
{
    /// <summary>
    /// Reads a parcel outline from the server's infoMaps: Extern and Intern each hold ring strings,
    /// given either as an array or as a single string.
    /// </summary>
    public class PoligonSolveViaConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(PoligonSolveVia);
        }

        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null gives a null object rather than reaching JObject.Load, which expects an
            // object token.
            if (reader.TokenType == JsonToken.Null)
                return null;
            JObject obj = JObject.Load(reader);
            return new PoligonSolveVia
            {
                Extern = anells(obj.GetValue("Extern", StringComparison.OrdinalIgnoreCase)),
                Intern = anells(obj.GetValue("Intern", StringComparison.OrdinalIgnoreCase))
            };
        }

        private static List<string> anells(JToken token)
        {
            // A missing key or a null value gives an empty list, so Extern and Intern are never
            // null.
            if (token == null || token.Type == JTokenType.Null)
                return new List<string>();
            if (token.Type == JTokenType.Array)
                return token.ToObject<List<string>>();
            // A lone string becomes a one-element list, matching the array form.
            return new List<string> { token.ToString() };
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
