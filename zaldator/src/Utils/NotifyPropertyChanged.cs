using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace zaldator.Utils
{
    /// <summary>
    /// Base of the view models and of the objects that bindings follow.
    /// </summary>
    public abstract class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
