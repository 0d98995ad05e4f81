/*
 * Holds the place chosen for the conductivity meter screen, set once by the constructor.
 */
namespace zaldator.ViewModels
{
    public class ConductimetreVM
    {
        public Lloc llocEscollit
        {
            get;
            set;
        }
        public ConductimetreVM(Lloc ll)
        {
            this.llocEscollit = ll;
        }
    }
}
