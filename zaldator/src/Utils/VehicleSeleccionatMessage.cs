/*
 * Messenger message with a single string payload, read back as the inherited Value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace zaldator.Utils
{
    public class VehicleSeleccionatMessage : ValueChangedMessage<string>
    {
        public VehicleSeleccionatMessage(string value) : base(value)
        {

        }
    }
}
