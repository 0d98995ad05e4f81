/*
 * Messenger message whose only payload is the constructor's string, read back through the
 * inherited Value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace zaldator.Utils
{
    public class ActualitzaTextActualitzaMessage : ValueChangedMessage<string>
    {
        public ActualitzaTextActualitzaMessage(string value) : base(value)
        {

        }
    }
}
