using System.Text.Json;
using System.Windows;

namespace PrileNia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {

    }

}
