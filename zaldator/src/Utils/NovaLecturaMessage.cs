/*
 * Messenger message pairing a string Value with a Lectura, both supplied at construction; lectura
 * can be reassigned.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace zaldator.Utils
{
    public class NovaLecturaMessage : ValueChangedMessage<string>
    {
        public Lectura lectura
        {
            get;set;
        }
        public NovaLecturaMessage(string value, Lectura l) : base(value)
        {
            lectura = l;
        }
    }
}
