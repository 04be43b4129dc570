using System;
using System.Windows;
using System.Windows.Controls;

namespace HUMS.WpfDisplay
{
    /// <summary>
    /// Interaction logic for OpenFileDlg.xaml
    /// </summary>
    public partial class OpenFileDlg : UserControl
    {
        private string fileExt = string.Empty;
        private Button browseButton = null;
        private TextBox nameTextBox = null;

        public event OpenFileDlg_FileChangeEventHandler FileNameChange;

        public OpenFileDlg()
        {
            InitializeComponent();
            browseButton = this.FileBrowseBtn;
            nameTextBox = this.FileNameBox;
            // The click handler reads the text box back from the button's Tag, so this must be set
            // before any click, or its cast gives null and setting Text throws.
            browseButton.Tag = nameTextBox;
        }

        /// <summary>
        /// Sets the file extension to query the user for.
        /// </summary>
        public string FileExtension
        {
            set
            {
                fileExt = value;
            }
        }

        /// <summary>
        /// Gets the selected filename.
        /// </summary>
        public string Filename
        {
            get
            {
                return nameTextBox.Text;
            }
        }

        /// <summary>
        /// Called when the user clicks the button to browse for the data file.
        /// </summary>
        /// <param name="sender">The button that was clicked.</param>
        /// <param name="e">Not used.</param>
        private void FileBrowseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Configure open file dialog box
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            // FileExtension must not be set to null, because Equals is called on fileExt here and
            // would throw.
            if (fileExt.Equals(string.Empty))
            {
                dlg.Filter = "All Files (*.*)|*.*";
            }
            else
            {
                dlg.DefaultExt = fileExt;
                // The extension is used as given, leading dot included: ".dat" gives "File
                // (.dat)|*.dat".
                dlg.Filter = string.Format("File ({0})|*{1}", fileExt, fileExt);
            }
            // The user may name a file that does not exist yet.
            dlg.CheckFileExists = false;
            dlg.RestoreDirectory = true;

            // ShowDialog returns a nullable bool, and only OK (true) replaces the name; Cancel
            // leaves the box as it was.
            if (dlg.ShowDialog() == true)
            {
                TextBox tb = (TextBox)((Button)sender).Tag;

                tb.Text = dlg.FileName;
            }
        }

        /// <summary>
        /// Called when the text in the filename text box is changed.  This method is used tell the owner of
        /// the dialog that the filename has changed.
        /// </summary>
        /// <param name="sender">Not used.</param>
        /// <param name="e">Not used.</param>
        private void FileNameBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The event is raised with null args, so handlers must not read e.
            if (FileNameChange != null)
                FileNameChange(this, null);
        }
    }

    public delegate void OpenFileDlg_FileChangeEventHandler(object sender, EventArgs e);
}
