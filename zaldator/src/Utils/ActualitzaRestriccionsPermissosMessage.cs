/*
 * Messenger message carrying a string as the inherited Value plus a bool, valor, which is set at
 * construction and stays writable afterwards.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace zaldator.Utils
{
    public class ActualitzaRestriccionsPermissosMessage : ValueChangedMessage<string>
    {
        public bool valor
        {
            get;set;
        }
        public ActualitzaRestriccionsPermissosMessage(string value, bool v) : base(value)
        {
            valor = v;
        }
    }
}
