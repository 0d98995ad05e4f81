/*
 * Messenger message pairing a string Value with a Transport object, both set by the constructor;
 * transport can be reassigned later.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace zaldator.Utils
{
    public class NoContinuaTransportMessage : ValueChangedMessage<string>
    {
        public Transport transport
        {
            get;set;
        }
        public NoContinuaTransportMessage(string value, Transport t) : base(value)
        {
            transport = t;
        }
    }
}
