/*
 * Messenger message whose single payload is a string held as Value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace zaldator.Utils
{
    public class UpLvGenMessage : ValueChangedMessage<string>
    {
        public UpLvGenMessage(string value) : base(value)
        {

        }
    }
}
