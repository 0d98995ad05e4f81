/*
 * Static helpers that switch a Button or ListView on or off in place. Each returns the same
 * instance, so calls can be chained or assigned.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace zaldator
{
   
    public class FuncionsBotons
    {
        #region Funcions Botons

        /// <summary>
        /// The command is removed as well as disabled. This method keeps no copy of it, so
        /// habilitaBoto must be given the command again.
        /// </summary>
        internal static Button deshabilitaBoto(Button boto)
        {
            boto.IsEnabled = false;
            boto.Command = null;
            return boto;
        }

        internal static Button habilitaBoto(Button boto, ICommand com)
        {
            boto.IsEnabled = true;
            boto.Command = com;
            return boto;
        }

        internal static ListView deshabilitaLlistaBotons(ListView llista)
        {
            llista.IsEnabled = false;
            return llista;
        }

        internal static ListView habilitaLlistaBotons(ListView llista)
        {
            llista.IsEnabled = true;
            return llista;
        }

        #endregion
    }
}
