using System.Net.Mail;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace zaldator
{   
    [XamlFilePath("ApliPur.xaml")]
    public partial class App : Application
    {
    }
}
