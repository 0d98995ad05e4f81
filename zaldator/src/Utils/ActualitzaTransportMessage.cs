/*
 * Messenger message carrying just one string, stored by the base class as Value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace zaldator.Utils
{
    public class ActualitzaTransportMessage : ValueChangedMessage<string>
    {
        public ActualitzaTransportMessage(string value) : base(value)
        {

        }
    }
}
