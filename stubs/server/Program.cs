// Stand-in for the program's server: answers the REST managers' calls and the SIGPAC parcel request, with its data in memory from seed.json.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var d = (JsonObject)JsonNode.Parse(File.ReadAllText(app.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json")));
var bloqueig = new object();
var madrid = TimeZoneInfo.FindSystemTimeZoneById("Europe/Madrid");

// El programa té l'adreça base acabada en /api/ (o sense)
app.UsePathBase("/api");
app.UseRouting();

JsonArray llista(string nom) => (JsonArray)(d[nom] ??= new JsonArray());
IEnumerable<JsonObject> objs(string nom) => llista(nom).Select(n => n.AsObject());
double real(JsonNode n) => n == null ? 0 : double.Parse(n.ToJsonString(), CultureInfo.InvariantCulture);
long? num(JsonNode n) => n == null ? null : (long)real(n);
DateTime data(JsonNode n) => n == null ? DateTime.MinValue : DateTime.Parse(n.GetValue<string>(), CultureInfo.InvariantCulture);
// Hora de Madrid, com la que el programa envia a "desDe"
string ara() => TimeZoneInfo.ConvertTime(DateTime.UtcNow, madrid).ToString("yyyy-MM-ddTHH:mm:ss.fffffff");
DateTime desDe(HttpRequest r) => string.IsNullOrEmpty(r.Query["desDe"]) ? DateTime.MinValue : DateTime.Parse(r.Query["desDe"], CultureInfo.InvariantCulture);
bool canviat(JsonObject o, HttpRequest r) => data(o["dataModificacio"]) >= desDe(r);
long nouId(string nom, string camp = "id") => objs(nom).Select(o => num(o[camp]) ?? 0).DefaultIfEmpty(0).Max() + 1;
int tipusLloc(JsonObject ll) => int.Parse(((string)ll["idComposta"]).Split('-')[1]);
IResult json(JsonNode n) => Results.Content(n.ToJsonString(), "application/json; charset=utf-8");
IResult llistaJson(IEnumerable<JsonObject> l) => json(new JsonArray(l.Select(o => o.DeepClone()).ToArray()));
IResult ok() => Results.Text("OK");

IEnumerable<JsonObject> llocsDe(long id) => objs("llocs").Where(ll => num(ll["idTransportista"]) == id);
IEnumerable<JsonObject> lecturesDe(long id) => objs("lectures").Where(l => num(l["idTransportista"]) == id
    || llocsDe(id).Any(ll => num(ll["id"]) == num(l["idLloc"]) && tipusLloc(ll) == num(l["idTipusLloc"])));
JsonObject lecturaMesNova(IEnumerable<JsonObject> l) => l.OrderByDescending(x => data(x["dataHora"])).FirstOrDefault();

JsonObject perCredencials(string base64)
{
    string[] parts;
    try { parts = Encoding.UTF8.GetString(Convert.FromBase64String(base64 ?? "")).Split(':', 2); }
    catch (FormatException) { return null; }
    return parts.Length < 2 ? null : objs("transportistes").FirstOrDefault(t =>
        (string)t["email"] == parts[0] && (string)t["password"] == parts[1] && t["dataBaixa"] == null);
}

// Cada crida porta les credencials Basic d'un transportista; les rutes amb {id} són només les seves
IResult amb(HttpRequest r, long? idT, Func<JsonObject, IResult> feina)
{
    string h = r.Headers.Authorization;
    lock (bloqueig)
    {
        var t = h != null && h.StartsWith("Basic ") ? perCredencials(h.Substring(6)) : null;
        if (t == null) return Results.Unauthorized();
        if (idT != null && idT != num(t["id"])) return Results.StatusCode(403);
        return feina(t);
    }
}
async Task<JsonObject> cos(HttpRequest r) => (JsonObject)await JsonNode.ParseAsync(r.Body);

app.MapGet("/transportistes/login", (HttpRequest r) => amb(r, null, t =>
{
    var c = t.DeepClone().AsObject();
    c.Remove("password");
    return json(c);
}));

app.MapPost("/transportistes/{id:long}/accessos", async (HttpRequest r, long id) =>
{
    var acces = await cos(r);
    return amb(r, id, t =>
    {
        acces["idTransportista"] = id;
        acces["dataServidor"] = ara();
        llista("accessos").Add(acces);
        return ok();
    });
});

app.MapPut("/transportistes/{id:long}/llenguatge", async (HttpRequest r, long id) =>
{
    var c = await cos(r);
    return amb(r, id, t =>
    {
        t["llenguatge"] = (string)c["llenguatge"];
        return ok();
    });
});

app.MapGet("/transportistes/{id:long}/numeroDades", (HttpRequest r, long id) => amb(r, id, t => json(new JsonObject
{
    ["nLlocs"] = llocsDe(id).Count(),
    ["nVehicles"] = objs("vehicles").Count(v => num(v["idTransportista"]) == id && v["dataBaixa"] == null),
    ["nUltimesLectures"] = lecturesDe(id).Count(),
    ["nTransports"] = objs("transports").Count(x => num(x["idTransportista"]) == id),
})));

// El servidor envia el correu del primer transport del dia: aquí queda anotat
app.MapPost("/transportistes/{id:long}/mailPrimerTransport", async (HttpRequest r, long id) =>
{
    var mail = await cos(r);
    return amb(r, id, t =>
    {
        mail["idTransportista"] = id;
        llista("mails").Add(mail);
        Console.WriteLine("Mail primer transport del dia: " + t["email"] + " " + mail["data"] + " versió " + mail["versio"]);
        return ok();
    });
});

app.MapGet("/transportistes/{id:long}/plansDejeccions", (HttpRequest r, long id) => amb(r, id, t =>
{
    var carrega = new JsonArray();
    var descarrega = new JsonArray();
    foreach (var pla in objs("plansDejeccions").Where(p => num(p["idTransportista"]) == id))
    {
        foreach (var idComposta in pla["llocs"].AsArray().Select(x => (string)x))
        {
            var ll = llocsDe(id).FirstOrDefault(x => (string)x["idComposta"] == idComposta);
            if (ll == null) continue;
            var fila = new JsonObject { ["idComposta"] = idComposta, ["idLloc"] = num(ll["id"]), ["idTipusLloc"] = tipusLloc(ll), ["idPlaDejeccions"] = num(pla["id"]) };
            if ((bool)ll["esPotCarregar"]) carrega.Add(fila.DeepClone());
            if ((bool)ll["esPotDescarregar"]) descarrega.Add(fila.DeepClone());
        }
    }
    return json(new JsonObject { ["carrega"] = carrega, ["descarrega"] = descarrega });
}));

app.MapGet("/transportistes/{id:long}/agrupacions", (HttpRequest r, long id) => amb(r, id, t =>
    llistaJson(objs("agrupacions").Where(a => llocsDe(id).Any(ll => num(ll["idAgrupacio"]) == num(a["id"]))))));

app.MapGet("/tipusProducte", (HttpRequest r) => amb(r, null, t => llistaJson(objs("tipusProducte"))));
app.MapGet("/valorsConcentracio", (HttpRequest r) => amb(r, null, t => llistaJson(objs("valorsConcentracio"))));

app.MapGet("/transportistes/{id:long}/llocsCarrega", (HttpRequest r, long id) => amb(r, id, t =>
    llistaJson(llocsDe(id).Where(ll => (bool)ll["esPotCarregar"] && canviat(ll, r)))));
app.MapGet("/transportistes/{id:long}/llocsDescarrega", (HttpRequest r, long id) => amb(r, id, t =>
    llistaJson(llocsDe(id).Where(ll => (bool)ll["esPotDescarregar"] && canviat(ll, r)))));

// Inclou els vehicles donats de baixa, perquè el telèfon també els esborri
app.MapGet("/transportistes/{id:long}/vehicles", (HttpRequest r, long id) => amb(r, id, t =>
    llistaJson(objs("vehicles").Where(v => num(v["idTransportista"]) == id && canviat(v, r)))));

// Un vehicle nou rep un id; -1 si el transportista ja té aquesta unitat (àlies o, si no n'hi ha, matrícula)
app.MapPost("/vehicles", async (HttpRequest r) =>
{
    var v = await cos(r);
    return amb(r, null, t =>
    {
        long idT = num(t["id"]).Value;
        string alias = (string)v["alias"], matricula = (string)v["matricula"];
        bool existeix = objs("vehicles").Any(x => num(x["idTransportista"]) == idT && x["dataBaixa"] == null
            && (!string.IsNullOrEmpty(alias) ? (string)x["alias"] == alias : !string.IsNullOrEmpty(matricula) && (string)x["matricula"] == matricula));
        if (existeix) return Results.Text("-1");
        long id = nouId("vehicles");
        v["id"] = id;
        v["idTransportista"] = idT;
        v["esLocal"] = 0;
        v["dataBaixa"] = null;
        v["dataModificacio"] = ara();
        llista("vehicles").Add(v);
        return Results.Text(id.ToString());
    });
});

app.MapDelete("/vehicles/{id:long}", (HttpRequest r, long id) => amb(r, null, t =>
{
    var v = objs("vehicles").FirstOrDefault(x => num(x["id"]) == id && num(x["idTransportista"]) == num(t["id"]));
    if (v != null)
    {
        v["dataBaixa"] = ara();
        v["dataModificacio"] = ara();
    }
    return ok();
}));

app.MapGet("/lectures/{id:long}", (HttpRequest r, long id) => amb(r, null, t =>
{
    var l = objs("lectures").FirstOrDefault(x => num(x["id"]) == id);
    return l == null ? Results.NotFound() : json(l.DeepClone());
}));

app.MapGet("/transportistes/{id:long}/ultimaLectura", (HttpRequest r, long id) => amb(r, id, t =>
{
    var l = lecturaMesNova(objs("lectures").Where(x => num(x["idTransportista"]) == id));
    return l == null ? Results.NotFound() : json(l.DeepClone());
}));

app.MapGet("/llocs/{tipus:int}/{id:long}/ultimaLectura", (HttpRequest r, int tipus, long id) => amb(r, null, t =>
{
    var l = lecturaMesNova(objs("lectures").Where(x => num(x["idLloc"]) == id && num(x["idTipusLloc"]) == tipus && data(x["dataHora"]) >= desDe(r)));
    return l == null ? Results.NotFound() : json(l.DeepClone());
}));

app.MapGet("/transportistes/{id:long}/lectures", (HttpRequest r, long id) => amb(r, id, t =>
    llistaJson(lecturesDe(id).Where(l => canviat(l, r)))));

// Un transport tancat rep un id nou; les seves lectures fetes al telèfon també, i els camps on s'ha
// descarregat sumen el que s'hi ha aplicat
app.MapPost("/transports", async (HttpRequest r) =>
{
    var tr = await cos(r);
    return amb(r, null, t =>
    {
        long id = nouId("transports");
        string modificat = ara();
        tr["id"] = id;
        tr["idTransportista"] = num(t["id"]);
        tr["esLocal"] = 0;
        tr["tancat"] = true;
        tr["dataModificacio"] = modificat;
        var lecturesNoves = new Dictionary<long, long>();
        foreach (var c in (tr["carregues"] as JsonArray ?? new JsonArray()).Select(x => x.AsObject()))
        {
            c["idTransport"] = id;
            c["esLocal"] = 0;
            if (c["lectura"] is JsonObject l)
            {
                long idLocal = num(l["id"]) ?? 0;
                if (!lecturesNoves.TryGetValue(idLocal, out long idNou))
                {
                    var nova = l.DeepClone().AsObject();
                    idNou = nouId("lectures");
                    nova["id"] = idNou;
                    nova["esLocal"] = 0;
                    nova["idTransportista"] ??= num(t["id"]);
                    nova["dataModificacio"] = modificat;
                    llista("lectures").Add(nova);
                    lecturesNoves[idLocal] = idNou;
                }
                c["idLectura"] = idNou;
            }
            c.Remove("lectura");
        }
        foreach (var de in (tr["descarregues"] as JsonArray ?? new JsonArray()).Select(x => x.AsObject()))
        {
            de["idTransport"] = id;
            de["esLocal"] = 0;
            var camp = llocsDe(num(t["id"]).Value).FirstOrDefault(ll => num(ll["id"]) == num(de["idLloc"]) && tipusLloc(ll) == num(de["idTipusLloc"]));
            if (camp != null)
            {
                camp["nitrogen"] = real(camp["nitrogen"]) + real(de["aplicacioKgN"]);
                camp["fosfor"] = real(camp["fosfor"]) + real(de["aplicacioKgP"]);
                camp["potassi"] = real(camp["potassi"]) + real(de["aplicacioKgK"]);
                camp["dataModificacio"] = modificat;
            }
        }
        llista("transports").Add(tr);
        return ok();
    });
});

// Els més nous primer, 20 per pàgina, cada càrrega amb la seva lectura
app.MapGet("/transportistes/{id:long}/transports", (HttpRequest r, long id) => amb(r, id, t =>
{
    int pagina = int.TryParse(r.Query["pagina"], out int p) ? p : 0;
    var pag = objs("transports").Where(x => num(x["idTransportista"]) == id && canviat(x, r))
        .OrderByDescending(x => data(x["dataHoraInici"])).Skip(pagina * 20).Take(20)
        .Select(x => x.DeepClone().AsObject()).ToList();
    foreach (var c in pag.SelectMany(x => (x["carregues"] as JsonArray ?? new JsonArray()).Select(c => c.AsObject())))
    {
        c["lectura"] = objs("lectures").FirstOrDefault(l => c["idLectura"] != null && num(l["id"]) == num(c["idLectura"]))?.DeepClone();
    }
    return json(new JsonArray(pag.ToArray()));
}));

// Registre DARP: cada alta rep un id nou, que és la resposta
IResult registreDARP(JsonObject dd, JsonObject t, string tipus)
{
    long id = nouId("darp", "idDARP");
    dd["idDARP"] = id;
    dd["tipusDARP"] = tipus;
    dd["dataServidor"] = ara();
    llista("darp").Add(dd);
    return Results.Text(id.ToString());
}
app.MapPost("/darp/carregues", async (HttpRequest r) => { var dd = await cos(r); return amb(r, null, t => registreDARP(dd, t, "origen")); });
app.MapPost("/darp/descarregues", async (HttpRequest r) => { var dd = await cos(r); return amb(r, null, t => registreDARP(dd, t, "desti")); });

app.MapPost("/logs", async (HttpRequest r) =>
{
    var log = await cos(r);
    return amb(r, null, t =>
    {
        log["dataServidor"] = ara();
        llista("logs").Add(log);
        return ok();
    });
});

// 0: l'app pot enviar; -200: les credencials no són d'un transportista donat d'alta
app.MapGet("/verificaConnexio", (HttpRequest r) =>
{
    string h = r.Headers.Authorization;
    lock (bloqueig)
    {
        return Results.Text(h != null && h.StartsWith("Basic ") && perCredencials(h.Substring(6)) != null ? "0" : "-200");
    }
});

// Recintes SIGPAC que toquen la capsa enviada, menys els que el mapa ja té pintats; el token són
// les credencials del transportista
app.MapPost("/AP_finques/obtenirRecintesSegonsCentre_AppMovil", async (HttpRequest r) =>
{
    var peticio = await cos(r);
    lock (bloqueig)
    {
        if (perCredencials((string)peticio["token"]) == null) return Results.Unauthorized();
        double s = real(peticio["puntSW"]?["lat"]), w = real(peticio["puntSW"]?["lng"]);
        double n = real(peticio["puntNE"]?["lat"]), e = real(peticio["puntNE"]?["lng"]);
        var pintats = ((string)peticio["idsRecintesJaPintats"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        return llistaJson(objs("recintesSIGPAC").Where(rc =>
        {
            if (pintats.Contains((string)rc["idRecinte"])) return false;
            var punts = ((string)JsonNode.Parse((string)rc["infoMaps"])[0]["Extern"][0])
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray()).ToList();
            return punts.Min(p => p[1]) <= n && punts.Max(p => p[1]) >= s && punts.Min(p => p[0]) <= e && punts.Max(p => p[0]) >= w;
        }));
    }
});

app.Run();
