using System.Windows;

namespace HUMS.WpfDisplay
{
    /// <summary>
    /// Interaction logic for App.xaml: starts the HUMSWpfObcuCustomerSuccess window.
    /// </summary>
    public partial class App : Application
    {
    }
}
