using System.Windows;

namespace HUMS.WpfDisplayCommon
{
    /// <summary>
    /// Interaction logic for LogWindow.xaml: the window that shows a command's progress messages.
    /// </summary>
    public partial class LogWindow : Window
    {
        public LogWindow()
        {
            // InitializeComponent loads LogWindow.xaml; without it the window stays empty.
            InitializeComponent();
        }
    }
}
