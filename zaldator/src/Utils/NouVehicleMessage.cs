/*
 * Messenger message carrying only a string, available to recipients as Value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace zaldator.Utils
{
    public class NouVehicleMessage : ValueChangedMessage<string>
    {
        public NouVehicleMessage(string value) : base(value)
        {

        }
    }
}
