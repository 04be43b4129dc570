using System.Windows.Controls;

namespace HUMS.WpfDisplayCommon
{
    /// <summary>
    /// Busy mark shown while a command is running.
    /// </summary>
    public class CircularProgressBar : ProgressBar
    {
        public CircularProgressBar()
        {
            // Indeterminate: it shows activity only, never a fraction done.
            IsIndeterminate = true;
        }
    }
}
