/*
 * Messenger message carrying only the string passed to its constructor, read as Value.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace zaldator.Utils
{
    public class UltimTransportDelDiaMessage : ValueChangedMessage<string>
    {
        public UltimTransportDelDiaMessage(string value) : base(value)
        {

        }
    }
}
