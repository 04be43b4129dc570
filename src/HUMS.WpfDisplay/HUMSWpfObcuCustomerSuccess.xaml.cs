/*
 * Lets a user pick a device configuration and a device, choose one command from a list of
 * expandable entries, fill in its parameters and send it through a CommandDefinition object, with
 * progress shown in a separate log window. The constructor fills the configuration combo and
 * builds one Expander per command. Each parameter control has its CommandDisplayParameterItem in
 * its Tag, and most controls' change handlers write the edited value straight back into that item.
 * Expanding an entry makes it the current command, and Send reads the remaining text, password and
 * combo values from the linked controls before calling SendCommand. Progress and device-selection
 * callbacks are marshalled onto the UI dispatcher, and a three-second timer polls WMI for the
 * serial adapter to set the COM port and enable or disable Send.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Reflection;
using HUMS.ObcuDisplayModel;
using HUMS.ObcuCommand;
using HUMS.WpfDisplayCommon;
using HUMS.ErrorLog;
using System.Timers;
using System.Management;
using System.Linq;
using System.Windows.Threading;
using System.Windows.Documents;
using HUMS.Configuration;
using HUMS.AppConfiguration;

namespace HUMS.WpfDisplay
{
    /// <summary>
    /// Interaction logic for HUMSWpfObcuCustomerSuccess.xaml
    /// </summary>
    public partial class HUMSWpfObcuCustomerSuccess : Window
    {
        /// <summary>
        /// Used only to format status lines; the result of LogMessage is appended, with a newline,
        /// to the log window's text box.
        /// </summary>
        private HUMS_ErrorLog log = new HUMS_ErrorLog(); 

        /// <summary>
        /// Pairs a display name with an index; ToString returns just the name, so a list control
        /// showing this item displays only the name.
        /// </summary>
        private class CommandGroupItem
        {
            public string displayName;
            public int index;
            public CommandGroupItem(string n, int i)
            {
                displayName = n;
                index = i;
            }

            public override string ToString()
            {
                return displayName;
            }
        }

        /// <summary>
        /// Maps configuration display names to file names; DeviceConfigMapInit must run before
        /// GetDisplayNames or GetFileName, which the constructor ensures.
        /// </summary>
        OBCUDeviceConfigSelect configMap = new OBCUDeviceConfigSelect();
        /// <summary>
        /// Assigned once in the constructor, after the progress reporter and device handler exist,
        /// so its callbacks reach this window.
        /// </summary>
        private readonly CommandDefinition cmdDef;
        private ComboBox configCombo;
        private ComboBox devCombo;
        private StackPanel cmdGroupPanel;
        /// <summary>
        /// Both are null until Send is first clicked; they are then rebound to the controls of the
        /// current LogWindow.
        /// </summary>
        private RichTextBox cmdResponseBox;
        private CircularProgressBar cmdStatusBusy;
        private List<DeviceDisplayItem> devList;
        private List<string> configDisplayList;
        /// <summary>
        /// Assigned in the constructor; it fires Com_PlugNPlay_Check every 3000 ms.
        /// </summary>
        private static System.Timers.Timer comTimer;
        private SolidColorBrush hiliteBrush;
        private SolidColorBrush hiliteTextBrush;
        private SolidColorBrush backBrush;
        /// <summary>
        /// Set by exp_Expanded to the Tag of the entry that was opened; Send_Button_Click reads it.
        /// </summary>
        private CommandDisplayItem currentCommand;
        private CommandProgressReporter cmdProgress;
        /// <summary>
        /// Passed to CommandDefinition so the command layer can change which device is selected in
        /// the device combo.
        /// </summary>
        public SelectedDeviceHandler autoSetDevHandler;
        public HUMSWpfObcuCustomerSuccess()
        {
            InitializeComponent();

            // Copies the XAML-named controls into fields that the rest of the class uses.
            configCombo = ConfigCombo;
            devCombo = DeviceCombo;
            cmdGroupPanel = CommandGroupPanel;
            VersionInfoBox.Content = Config.VersionNumber;

            // The highlight brush marks the expanded command entry; backBrush, taken from the
            // scroller background, restores the collapsed ones.
            hiliteBrush = (SolidColorBrush)Application.Current.Resources["HumsWindowBackgroundBrush"];
            hiliteTextBrush = Brushes.White;
            backBrush = (SolidColorBrush)CommandScroller.Background;
            // With AutoReset on and Enabled set here, polling starts at once; Elapsed runs off the
            // UI thread, which is why the handler goes through the dispatcher.
            comTimer = new System.Timers.Timer(3000);
            comTimer.Elapsed += new ElapsedEventHandler(Com_PlugNPlay_Check);
            comTimer.AutoReset = true;
            comTimer.Enabled = true;
            // The reporter and handler must exist before cmdDef is built, because cmdDef is
            // readonly and receives them only through its constructor.
            cmdProgress = new CommandProgressReporter(new CommandProgressEventHandler(cmdDef_CommandProgress));
            autoSetDevHandler = new SelectedDeviceHandler(new SetDeviceIdentityEventHandler(cmdDef_AutoUpdateSelectedDevice));

            cmdDef = new CommandDefinition(cmdProgress, autoSetDevHandler);

            //Setup of command map and config list
            configMap.DeviceConfigMapInit();
            // Fills the configuration combo with the display names in the order the map returns
            // them.
            configDisplayList = configMap.GetDisplayNames();
            configCombo.Items.Clear();
            foreach (string s in configDisplayList)
            {
                configCombo.Items.Add(s);
            }
            // Selecting the first configuration lets ConfigCombo_SelectionChanged, when attached
            // to this combo, read that file and load its devices.
            configCombo.SelectedIndex = 0;

            // Built after cmdDef exists, because every command entry comes from cmdDef.
            AddCommands();
        }

        /// <summary>
        /// isProcessing is set on the timer thread and cleared on the UI thread, hence volatile;
        /// deviceConnected is touched only inside the dispatched poll, so it changes only on the UI
        /// thread.
        /// </summary>
        volatile bool isProcessing = false;
        bool deviceConnected = false;

        /// <summary>
        /// Replaces devList with the devices cmdDef now reports, refills the device combo and
        /// selects the first; Send casts the selection to DeviceDisplayItem and sends to its id.
        /// </summary>
        private void LoadDevices()
        {
            devList = cmdDef.GetDevices();

            devCombo.Items.Clear();
            foreach (DeviceDisplayItem di in devList)
            {
                devCombo.Items.Add(di);
            }
            devCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// When called on the UI thread, it appends the message in the highlight colour and updates
        /// the buttons for the result. On any other thread, it re-invokes itself through the
        /// dispatcher.
        /// </summary>
        private void cmdDef_CommandProgress(object sender, CommandProgressEventArgs e)
        {
            if (this.Dispatcher.CheckAccess())
            {
                // An empty range at ContentEnd; setting its Text inserts the message at the end of
                // the document, and later property calls colour only that line.
                TextRange tr = new TextRange(cmdResponseBox.Document.ContentEnd, cmdResponseBox.Document.ContentEnd);

                tr.Text = e.Message + Environment.NewLine;
                cmdResponseBox.ScrollToEnd();
                // color the line
                tr.ApplyPropertyValue(TextElement.ForegroundProperty, (SolidColorBrush)Application.Current.Resources["HumsHighlightTextBrush"]);

                // Failed and Complete reset the buttons only when LastCommand is true, so in a
                // multi-step sequence Send stays disabled until the final step reports.
                if (((e.progressResult == CommandProgressType.CommandFailed) || (e.progressResult == CommandProgressType.CommandComplete)) && (e.LastCommand == true))
                {
                    Send_Button.IsEnabled = true;
                    Abort_Button.Visibility = Visibility.Hidden;
                    cmdStatusBusy.Visibility = Visibility.Hidden;
                }
                // Terminated and Invalid end the command at once, and red replaces the highlight
                // colour applied just above.
                if ((e.progressResult == CommandProgressType.CommandTerminated) || (e.progressResult == CommandProgressType.CommandInvalid))
                {
                    Send_Button.IsEnabled = true;
                    Abort_Button.Visibility = Visibility.Hidden;
                    cmdStatusBusy.Visibility = Visibility.Hidden;
                    tr.ApplyPropertyValue(System.Windows.Documents.TextElement.ForegroundProperty, System.Windows.Media.Brushes.Red);
                }
                if (e.progressResult == CommandProgressType.CommandAborted)
                {
                    Send_Button.IsEnabled = true;
                    Abort_Button.Visibility = Visibility.Hidden;
                    cmdStatusBusy.Visibility = Visibility.Hidden;
                    tr.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Red);
                }
                // Clearing removes every block, including the line just appended for this message.
                if (e.progressResult == CommandProgressType.CommandProgressClear)
                {
                    cmdResponseBox.Document.Blocks.Clear();
                }
                cmdResponseBox.ScrollToEnd();

                // stop the running command once the log window has been closed
                if (!logWindow.IsVisible)
                {
                    // Progress reports that arrive after the user has closed the log window stop
                    // the running command.
                    cmdDef.AbortCommand();
                }
            }
            else
            {
                // Invoke is synchronous at Send priority, so the reporting thread waits until the
                // UI has handled this message, which keeps messages in order.
                Dispatcher.Invoke(DispatcherPriority.Send, new CommandProgressEventHandler(cmdDef_CommandProgress), sender, e);
            }
        }

        /// <summary>
        /// Moves the device combo to the index chosen by the command layer, on the UI thread; the
        /// selected device is then the one Send uses.
        /// </summary>
        private void cmdDef_AutoUpdateSelectedDevice(object sender, SelectDeviceEventArgs e)
        {
            if (this.Dispatcher.CheckAccess())
            {
                devCombo.SelectedIndex = e.indexToSet;
            }
            else
            {
                Dispatcher.Invoke(DispatcherPriority.Send, new SetDeviceIdentityEventHandler(cmdDef_AutoUpdateSelectedDevice), sender, e);
            }
        }

        /// <summary>
        /// Asks cmdDef to append each device-level command to tcList, then builds one Expander per
        /// command, tagged with its CommandDisplayItem. Each parameter gets a label in column 0 and
        /// a matching input control in column 1 of a grid.
        /// </summary>
        private void AddCommands()
        {
            CommandDisplayList tcList = null;

            //add entries for device level commands
            tcList = new CommandDisplayList();
            // Each call appends its command to the list passed by ref, so this call order is the
            // order of the entries on screen.
            cmdDef.PingCommand(ref tcList);
            cmdDef.PingBusCommand(ref tcList);
            cmdDef.DeviceIdProbeCommand(ref tcList);
            cmdDef.SetDeviceId(ref tcList);
            cmdDef.ProgramSensorFullAutoWithProtection(ref tcList);
            cmdDef.GetDeviceIdCommand(ref tcList);
            cmdDef.ObcuProbeCommand(ref tcList);

            devCombo.IsEnabled = true;
            // Clears old entries so that calling this again does not duplicate them.
            cmdGroupPanel.Children.Clear();

            foreach (CommandDisplayItem di in tcList)
            {
                Expander commandExpander = new Expander();
                commandExpander.Header = di.commandName;
                commandExpander.Tag = di;

                ToolTip commandTooltip = new ToolTip();
                commandTooltip.Content = di.commandDescription;
                commandExpander.ToolTip = commandTooltip;

                // Expanding an entry is what selects it as the command Send will use.
                commandExpander.Expanded += new RoutedEventHandler(exp_Expanded);

                // Commands with no parameter list get an Expander with no content.
                if (di.parameterList != null)
                {
                    Border commandBorder = new Border();
                    commandBorder.Margin = new Thickness(25, 0, 0, 0);
                    commandBorder.BorderThickness = new Thickness(1);
                    commandBorder.CornerRadius = new CornerRadius(2);
                    commandExpander.Content = commandBorder;

                    Grid commandGrid = CommandParameterGrid(di.parameterList.Count);
                    commandBorder.Child = commandGrid;

                    // The parameter list is keyed from 1 to Count, and key i goes to grid row i-1;
                    // for three parameters, keys 1, 2 and 3 fill rows 0, 1 and 2.
                    for (int i = 1; i <= di.parameterList.Count; i++)
                    {
                        CommandDisplayParameterItem dpi = di.parameterList[i];
                        int gridIdx = i - 1;

                        Label commandLabel = new Label();
                        commandLabel.Content = dpi.parameterName + " : ";

                        ToolTip commandParamTooltip = new ToolTip();
                        commandParamTooltip.Content = dpi.parameterDescription;
                        commandLabel.ToolTip = commandParamTooltip;

                        commandLabel.Foreground = hiliteTextBrush;

                        commandLabel.SetValue(Grid.RowProperty, gridIdx);
                        commandLabel.SetValue(Grid.ColumnProperty, 0);

                        commandGrid.Children.Add(commandLabel);

                        // The Checked handler is attached before IsChecked is set, so setting it
                        // to true here raises Checked and writes true into the parameter. A null
                        // value therefore also ends up as true.
                        if (dpi.fieldCode == CommandDisplayParameterFieldCode.CDP_CheckBox)
                        {
                            CheckBox commandCheckBox = new CheckBox();
                            commandCheckBox.Tag = dpi;
                            commandCheckBox.Checked += new RoutedEventHandler(expCbItem_Checked);
                            commandCheckBox.Click += new RoutedEventHandler(expCbItem_Click);

                            if (dpi.ParameterValue == null)
                            {
                                commandCheckBox.IsChecked = true;
                            }
                            else
                            {
                                commandCheckBox.IsChecked = (bool)dpi.ParameterValue;
                            }

                            commandCheckBox.VerticalAlignment = VerticalAlignment.Center;
                            commandCheckBox.SetValue(Grid.RowProperty, gridIdx);
                            commandCheckBox.SetValue(Grid.ColumnProperty, 1);
                            commandGrid.Children.Add(commandCheckBox);
                        }
                        else if (dpi.fieldCode == CommandDisplayParameterFieldCode.CDP_Text)
                        {
                            // Tag is set before Text, since setting Text raises TextChanged and
                            // its handler reads the Tag to parse and store the value.
                            TextBox commandTextBox = new TextBox();
                            commandTextBox.HorizontalAlignment = HorizontalAlignment.Left;
                            commandTextBox.VerticalAlignment = VerticalAlignment.Center;

                            if (dpi.parameterReadOnly == true)
                            {
                                commandTextBox.IsReadOnly = true;
                            }

                            commandTextBox.TextChanged += new TextChangedEventHandler(expTbItem_TextChanged);
                            commandTextBox.Tag = dpi;

                            // A box with a value sizes to its text with side padding, and an empty
                            // one gets a fixed width of 100.
                            if (dpi.ParameterValue != null)
                            {
                                commandTextBox.Text = dpi.ParameterValue.ToString();
                                commandTextBox.Padding = new Thickness(5, 0, 5, 0);
                            }
                            else
                            {
                                commandTextBox.Width = 100;
                            }
                            // link the parameter component on the item descriptor
                            dpi.parameterControl = commandTextBox;
                            // Send_Button_Click reads String and DateTime values back from this
                            // linked box rather than relying only on TextChanged.
                            commandTextBox.SetValue(Grid.RowProperty, gridIdx);
                            commandTextBox.SetValue(Grid.ColumnProperty, 1);
                            commandGrid.Children.Add(commandTextBox);
                        }
                        else if (dpi.fieldCode == CommandDisplayParameterFieldCode.CDP_SecureText)
                        {
                            // Has no change handler; Send_Button_Click reads the Password from the
                            // linked control for String parameters.
                            PasswordBox commandPasswordBox = new PasswordBox();
                            commandPasswordBox.HorizontalAlignment = HorizontalAlignment.Left;
                            commandPasswordBox.VerticalAlignment = VerticalAlignment.Center;

                            commandPasswordBox.Tag = dpi;

                            if (dpi.ParameterValue != null)
                            {
                                commandPasswordBox.Password = dpi.ParameterValue.ToString();
                                commandPasswordBox.Padding = new Thickness(5, 0, 5, 0);
                            }
                            else
                            {
                                commandPasswordBox.Width = 100;
                            }
                            // link the parameter component on the item descriptor
                            dpi.parameterControl = commandPasswordBox;
                            commandPasswordBox.SetValue(Grid.RowProperty, gridIdx);
                            commandPasswordBox.SetValue(Grid.ColumnProperty, 1);
                            commandGrid.Children.Add(commandPasswordBox);
                        }
                        else if (dpi.fieldCode == CommandDisplayParameterFieldCode.CDP_SampleRateCombo_HighSpeed)
                        {
                            // The value is stored only when the user changes the selection; this
                            // control is not linked as parameterControl, so Send does not read it
                            // back.
                            SampleRateCombo sampleRateCombo = new SampleRateCombo();
                            sampleRateCombo.Tag = dpi;
                            sampleRateCombo.VerticalAlignment = VerticalAlignment.Center;
                            sampleRateCombo.SelectionChanged += new SampleRateCombo_SelectionChangeEventHandler(SampleRateCombo_SelectionChanged);
                            sampleRateCombo.SetValue(Grid.RowProperty, gridIdx);
                            sampleRateCombo.SetValue(Grid.ColumnProperty, 1);
                            commandGrid.Children.Add(sampleRateCombo);
                        }
                        else if (dpi.fieldCode == CommandDisplayParameterFieldCode.CDP_SampleRateCombo_Triax)
                        {
                            // Same as the high-speed combo, but it raises SelectionChangedTriax
                            // and writes its own SelectedItemValue into the parameter.
                            SampleRateComboTriax sampleRateComboTriax = new SampleRateComboTriax();
                            sampleRateComboTriax.Tag = dpi;
                            sampleRateComboTriax.VerticalAlignment = VerticalAlignment.Center;
                            sampleRateComboTriax.SelectionChangedTriax += new SampleRateComboTriax_SelectionChangeEventHandler(SampleRateComboTriax_SelectionChanged);
                            sampleRateComboTriax.SetValue(Grid.RowProperty, gridIdx);
                            sampleRateComboTriax.SetValue(Grid.ColumnProperty, 1);
                            commandGrid.Children.Add(sampleRateComboTriax);
                        }
                        else if (dpi.fieldCode == CommandDisplayParameterFieldCode.CDP_FileDlg)
                        {
                            // The control holds the parameter in its Tag and stores the chosen
                            // file name when it changes.
                            Control fileDialog = GetFileDialog(dpi);
                            fileDialog.SetValue(Grid.RowProperty, gridIdx);
                            fileDialog.SetValue(Grid.ColumnProperty, 1);
                            commandGrid.Children.Add(fileDialog);
                        }
                        else if (dpi.fieldCode == CommandDisplayParameterFieldCode.CDP_DeviceTypeCombo)
                        {
                            // A null name array leaves the combo empty, and its parameter then
                            // gets no value from the selection.
                            string[] obcunames = HWConfiguration.HardwareNames();

                            ComboBox devTypeCombo = new ComboBox();
                            devTypeCombo.IsEditable = false;
                            devTypeCombo.Padding = new Thickness(5, 0, 5, 0);
                            devTypeCombo.SelectionChanged += new SelectionChangedEventHandler(devTypeCombo_SelectionChanged);
                            
                            if (obcunames != null) {
                                foreach (string item in obcunames)
                                {
                                    devTypeCombo.Items.Add(item);
                                }
                            }

                            // Tag must be set before SelectedIndex, because selecting index 0
                            // raises SelectionChanged and its handler reads the Tag to store the
                            // first name.
                            devTypeCombo.Tag = dpi;
                            dpi.parameterControl = devTypeCombo;
                            devTypeCombo.VerticalAlignment = VerticalAlignment.Center;
                            devTypeCombo.SelectedIndex = 0;
                            devTypeCombo.SetValue(Grid.RowProperty, gridIdx);
                            devTypeCombo.SetValue(Grid.ColumnProperty, 1);

                            // A WPF element can have only one logical parent, so any previous Grid
                            // parent is detached before the combo is added.
                            if (devTypeCombo.Parent != null)
                            {
                                Grid parent = (Grid)devTypeCombo.Parent;
                                parent.Children.Remove(devTypeCombo);
                            }
                            commandGrid.Children.Add(devTypeCombo);
                        }
                        else if (dpi.fieldCode == CommandDisplayParameterFieldCode.CDP_DeviceTypeCombo_AutoSelectProcessor)
                        {
                            // Same construction as the hardware combo, but filled with sensor
                            // names; Send does not re-read this field code, so its value comes
                            // from the selection handler.
                            string[] sensornames = HWConfiguration.SensorNames();

                            ComboBox devTypeCombo = new ComboBox();
                            devTypeCombo.IsEditable = false;
                            devTypeCombo.Padding = new Thickness(5, 0, 5, 0);
                            devTypeCombo.SelectionChanged += new SelectionChangedEventHandler(devTypeCombo_SelectionChanged);

                            if (sensornames != null)
                            {
                                foreach (string item in sensornames)
                                {
                                    devTypeCombo.Items.Add(item);
                                }
                            }

                            devTypeCombo.Tag = dpi;
                            dpi.parameterControl = devTypeCombo;
                            devTypeCombo.VerticalAlignment = VerticalAlignment.Center;
                            devTypeCombo.SelectedIndex = 0;
                            devTypeCombo.SetValue(Grid.RowProperty, gridIdx);
                            devTypeCombo.SetValue(Grid.ColumnProperty, 1);

                            // Detaches the combo from any earlier Grid before adding it, as with
                            // the hardware combo.
                            if (devTypeCombo.Parent != null)
                            {
                                Grid parent = (Grid)devTypeCombo.Parent;
                                parent.Children.Remove(devTypeCombo);
                            }
                            commandGrid.Children.Add(devTypeCombo);
                        }
                    }
                }
                
                // Added to the panel before being expanded, because exp_Expanded casts the
                // expander's Parent to StackPanel.
                cmdGroupPanel.Children.Add(commandExpander);
                
                // auto open the single command group
                if (tcList.Count == 1)
                {
                    // Expanding raises exp_Expanded, so a lone command becomes currentCommand
                    // without the user opening it.
                    commandExpander.IsExpanded = true;
                }
            }

        }      
        /// <summary>
        /// Turns the selected display name into a file name and reads that configuration; on
        /// success the device list is reloaded. On failure a message box is shown, and the device
        /// combo keeps its previous entries.
        /// </summary>
        private void ConfigCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            string text = (string)cb.SelectedItem;

            string fileName = configMap.GetFileName(text);
            if (ObcuDeviceConfiguration.ReadConfig(fileName, true))
            {
               LoadDevices();
            }
            else{
                MessageBox.Show("Error: No Configuration Present for that Item. Please add it to OBCU_SIM/config, or update your HUMS_OBCUConfigMap.xml\n\nPlease select a different Config", "Missing Configuration", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Copies the combo's SelectedItemValue into the parameter held in the Tag.
        /// </summary>
        private void SampleRateCombo_SelectionChanged(object sender, EventArgs e)
        {
            SampleRateCombo cb = (SampleRateCombo)sender;
            CommandDisplayParameterItem dpi = (CommandDisplayParameterItem)cb.Tag;
            dpi.ParameterValue = cb.SelectedItemValue;
        }

        /// <summary>
        /// Copies the triax combo's SelectedItemValue into the parameter held in the Tag.
        /// </summary>
        private void SampleRateComboTriax_SelectionChanged(object sender, EventArgs e)
        {
            SampleRateComboTriax cb = (SampleRateComboTriax)sender;
            CommandDisplayParameterItem dpi = (CommandDisplayParameterItem)cb.Tag;
            dpi.ParameterValue = cb.SelectedItemValue;
        }

        /// <summary>
        /// Stores the chosen name; because the items are plain strings, SelectedValue here is the
        /// selected string itself.
        /// </summary>
        private void devTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            CommandDisplayParameterItem dpi = (CommandDisplayParameterItem)cb.Tag;
            dpi.ParameterValue = cb.SelectedValue;
        }

        /// <summary>
        /// Builds a two-column grid with one row per parameter; new ColumnDefinitions default to
        /// star width, so the label and control columns share the space equally.
        /// </summary>
        private Grid CommandParameterGrid(int rows)
        {
            Grid CommandParamGrid = new Grid();

            CommandParamGrid.ColumnDefinitions.Add(new ColumnDefinition());
            CommandParamGrid.ColumnDefinitions.Add(new ColumnDefinition());

            for (int i = 0; i < rows; i++)
            {
                CommandParamGrid.RowDefinitions.Add(new RowDefinition());
            }

            CommandParamGrid.HorizontalAlignment = HorizontalAlignment.Left;
            CommandParamGrid.VerticalAlignment = VerticalAlignment.Center;

            return CommandParamGrid;
        }

        /// <summary>
        /// Returns the file picker as a Control so it can be placed in the grid like the other
        /// parameter controls.
        /// </summary>
        private Control GetFileDialog(CommandDisplayParameterItem cpi)
        {
            OpenFileDlg dlg = new OpenFileDlg();

            dlg.Tag = cpi;
            dlg.FileNameChange += new OpenFileDlg_FileChangeEventHandler(dlg_FileNameChange);
            
            return dlg;
        }

        /// <summary>
        /// Stores the picker's Filename in the parameter each time the chosen file changes.
        /// </summary>
        private void dlg_FileNameChange(object sender, EventArgs e)
        {
            OpenFileDlg dlg = (OpenFileDlg)sender;
            CommandDisplayParameterItem cpi = (CommandDisplayParameterItem)dlg.Tag;
            cpi.ParameterValue = dlg.Filename;
        }
        
        /// <summary>
        /// Checked fires only when a box becomes checked, including when set from code; unchecking
        /// is caught by expCbItem_Click.
        /// </summary>
        private void expCbItem_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            CommandDisplayParameterItem dpi = (CommandDisplayParameterItem)cb.Tag;
            dpi.ParameterValue = cb.IsChecked.Value;
        }

        /// <summary>
        /// Click follows user toggles in both directions, so false is stored when a box is cleared.
        /// </summary>
        private void expCbItem_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = (CheckBox)sender;
            CommandDisplayParameterItem dpi = (CommandDisplayParameterItem)cb.Tag;
            dpi.ParameterValue = (bool)cb.IsChecked;
        }

        /// <summary>
        /// Parses the text into the parameter's declared numeric type on every edit, and empty text
        /// stores null. If parsing throws, the box reverts to the last stored value. String and
        /// DateTime parameters are not stored here; Send reads them from the control.
        /// </summary>
        private void expTbItem_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox txt = (TextBox)sender;
            CommandDisplayParameterItem dpi = (CommandDisplayParameterItem)txt.Tag;

            try
            {
                if (dpi.ParameterType == TypeCode.Int32)
                {
                    if (String.IsNullOrEmpty(txt.Text) == true)
                    {
                        dpi.ParameterValue = null;
                    }
                    else
                    {
                        dpi.ParameterValue = Int32.Parse(txt.Text);
                    }
                }
                else if (dpi.ParameterType == TypeCode.UInt32)
                {
                    if (String.IsNullOrEmpty(txt.Text) == true)
                    {
                        dpi.ParameterValue = null;
                    }
                    else
                    {
                        dpi.ParameterValue = UInt32.Parse(txt.Text);
                    }
                }
                else if (dpi.ParameterType == TypeCode.Int16)
                {
                    if (String.IsNullOrEmpty(txt.Text) == true)
                    {
                        dpi.ParameterValue = null;
                    }
                    else
                    {
                        dpi.ParameterValue = Int16.Parse(txt.Text);
                    }
                }
                else if (dpi.ParameterType == TypeCode.Single)
                {
                    if (String.IsNullOrEmpty(txt.Text) == true)
                    {
                        dpi.ParameterValue = null;
                    } 
                    else if (txt.Text.Equals("-") == true)
                    {
                        dpi.ParameterValue = null;
                    }
                    else
                    {
                        dpi.ParameterValue = Single.Parse(txt.Text);
                    }
                }
                else if (dpi.ParameterType == TypeCode.DateTime)
                {

                }
            }
            catch (Exception)
            {
                // For example, typing "12a" into an Int32 box that held 12 raises a
                // FormatException, and "40000" in an Int16 box overflows; both restore the
                // previous text. That assignment raises TextChanged again and re-parses the
                // restored value.
                if (dpi.ParameterValue != null)
                {
                    txt.Text = dpi.ParameterValue.ToString();
                }
                else
                {
                    txt.Text = string.Empty;
                }
            }
        }

        /// <summary>
        /// Makes the opened entry the current command and highlights it, then collapses and
        /// un-highlights every other Expander, so at most one entry is open.
        /// </summary>
        private void exp_Expanded(object sender, RoutedEventArgs e)
        {
            Expander exp = (Expander)sender;
            StackPanel stpnl = (StackPanel)exp.Parent;

            currentCommand = (CommandDisplayItem)exp.Tag;

            exp.Background = hiliteBrush;
            exp.Foreground = hiliteTextBrush;
            exp.BorderBrush = Brushes.Black;

            foreach (object o in stpnl.Children)
            {
                if (o is Expander)
                {
                    if (o != exp)
                    {
                        Expander e1 = (Expander)o;
                        e1.Background = backBrush;
                        e1.Foreground = Brushes.Black;
                        e1.BorderBrush = backBrush;
                        e1.IsExpanded = false;
                    }
                }
            }

            // Marks the routed Expanded event handled so it doesn't bubble further to ancestor
            // elements.
            e.Handled = true;
        }

        /// <summary>
        /// Opens or reuses the log window, fills in the remaining parameter values from their
        /// controls, then sends currentCommand to the selected device's id. Any exception
        /// re-enables Send and writes a red error line.
        /// </summary>
        private void Send_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DeviceDisplayItem di = (DeviceDisplayItem)devCombo.SelectedItem;

                // A visible log window is reused; a missing or closed one is replaced by a new
                // window.
                if (logWindow == null || logWindow.IsVisible == false)
                {
                    logWindow = new LogWindow();
                }
                logWindow.Show();
                // Progress callbacks and Abort write to these controls, so they must point at the
                // window just shown.
                cmdResponseBox = logWindow.LoggingTextBox;
                cmdStatusBusy = logWindow.CmdStatusBusy;

                logWindow.LoggingTitle.Content = currentCommand.commandName;
                cmdResponseBox.AppendText(log.LogMessage(null, "Sending {0} Command.", currentCommand.commandName) + Environment.NewLine);

                Send_Button.IsEnabled = false;
                Abort_Button.Visibility = Visibility.Visible;
                cmdStatusBusy.Visibility = Visibility.Visible;

                if (currentCommand.parameterList != null)
                {
                    // Values that have no change handler are read here: DateTime and String text
                    // from TextBoxes, the hardware combo's selection, and the password. A
                    // DateTime.Parse failure lands in the catch below.
                    foreach (CommandDisplayParameterItem item in currentCommand.parameterList.Values)
                    {
                        if (item.ParameterType == TypeCode.DateTime)
                        {
                            item.ParameterValue = DateTime.Parse(((TextBox)item.parameterControl).Text);
                        }

                        if (item.ParameterType == TypeCode.String && item.fieldCode == CommandDisplayParameterFieldCode.CDP_Text)
                        {
                            item.ParameterValue = ((TextBox)item.parameterControl).Text;
                        }

                        if (item.ParameterType == TypeCode.String && item.fieldCode == CommandDisplayParameterFieldCode.CDP_DeviceTypeCombo)
                        {
                            item.ParameterValue = ((ComboBox)item.parameterControl).SelectedValue;
                        }
                        
                        if(item.ParameterType == TypeCode.String && item.fieldCode == CommandDisplayParameterFieldCode.CDP_SecureText)
                        {
                            item.ParameterValue = ((PasswordBox)item.parameterControl).Password;
                        }
                        
                    }
                }

                if (currentCommand.commandCode == MetaCommandCode.ProgramSensorAutoProtected)
                {
                    // For this command, the parameter at key 3 is compared, as a string, with
                    // Config.SecurityPin; on a mismatch nothing is sent and a red error line is
                    // written.
                    CommandDisplayParameterItem pinItem = currentCommand.parameterList[3];

                    if (pinItem.ParameterValue != null && pinItem.ParameterValue.ToString() == Config.SecurityPin)
                    {
                        cmdDef.SendCommand(di.id, currentCommand);
                    }
                    else
                    {
                        Send_Button.IsEnabled = true;
                        cmdStatusBusy.Visibility = Visibility.Hidden;

                        TextRange tr = new TextRange(cmdResponseBox.Document.ContentEnd, cmdResponseBox.Document.ContentEnd);

                        tr.Text = log.LogMessage(null, "Error sending command: Security PIN Invalid") + Environment.NewLine;
                        tr.ApplyPropertyValue(System.Windows.Documents.TextElement.ForegroundProperty, System.Windows.Media.Brushes.Red);
                    }
                }
                else
                {
                    cmdDef.SendCommand(di.id, currentCommand);
                }
            }
            catch
            {
                Send_Button.IsEnabled = true;
                cmdStatusBusy.Visibility = Visibility.Hidden;

                TextRange tr = new TextRange(cmdResponseBox.Document.ContentEnd, cmdResponseBox.Document.ContentEnd);

                tr.Text = log.LogMessage(null, "Error sending command: Exception") + Environment.NewLine;
                tr.ApplyPropertyValue(System.Windows.Documents.TextElement.ForegroundProperty, System.Windows.Media.Brushes.Red);
            }
        }
        /// <summary>
        /// Created on the first Send and replaced whenever it has been closed.
        /// </summary>
        LogWindow logWindow;
        /// <summary>
        /// On success, Send is re-enabled and Abort hidden. If AbortCommand throws, the error is
        /// written in red and the method returns, so both buttons stay as they were.
        /// </summary>
        private void Abort_Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                cmdDef.AbortCommand();
            }
            catch (Exception ex)
            {
                TextRange tr = new TextRange(cmdResponseBox.Document.ContentEnd, cmdResponseBox.Document.ContentEnd);

                tr.Text = log.LogMessage(ex, "Error aborting command: Exception") + Environment.NewLine;
                tr.ApplyPropertyValue(System.Windows.Documents.TextElement.ForegroundProperty, System.Windows.Media.Brushes.Red);
                return;
            };

            Send_Button.IsEnabled = true;
            Abort_Button.Visibility = Visibility.Hidden;
        }


        /// <summary>
        /// Runs on a thread-pool thread for each timer tick. The flag is set before queuing and
        /// cleared only after the queued query finishes, so ticks while a query is pending or
        /// running are skipped.
        /// </summary>
        private void Com_PlugNPlay_Check(Object source, ElapsedEventArgs e)
        {
            if (isProcessing) return; // Skip if still processing
            isProcessing = true;
            try
            {
                // The WMI query and the control updates run on the UI thread at Background
                // priority, so they wait behind user-interface work.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    try
                    {
                        // Search for FTDI serial adapters with PID_6001
                        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE 'FTDIBUS%PID_6001%'"))
                        using (ManagementObjectCollection ports = searcher.Get())
                        {
                            // The connect branch runs only on the transition from disconnected;
                            // while the device stays present, later ticks change nothing.
                            if ((ports.Count > 0) && !deviceConnected)
                            {
                                // Each matching entry sets the port, so with several matches the
                                // last one in the collection wins.
                                foreach (ManagementObject p in ports)
                                {
                                    //get the COM port number
                                    var comportNumber = p["Caption"].ToString().Substring(17).Trim(')');
                                    //update the commsHandler.comPort with the correct number
                                    cmdDef.SetComPort(comportNumber);
                                }

                                COM_Checkmark.Visibility = System.Windows.Visibility.Visible;
                                COM_Status_Text.Content = "Device Connected";
                                COM_Status_Text.Foreground = (SolidColorBrush)(Application.Current.Resources["HumsHighlightTextBrush"]);
                                Send_Button.IsEnabled = true;
                                deviceConnected = true;
                            }
                            else if (ports.Count == 0)
                            {
                                // Runs on every tick while no adapter is found: it sets the port
                                // to "0", disables Send and clears the connected flag so the next
                                // match is treated as new.
                                cmdDef.SetComPort("0");
                                COM_Checkmark.Visibility = System.Windows.Visibility.Hidden;
                                COM_Status_Text.Content = "Searching for Device...";
                                COM_Status_Text.Foreground = (SolidColorBrush)(Application.Current.Resources["HumsTextBrush"]);
                                Send_Button.IsEnabled = false;
                                deviceConnected = false;
                            }
                        }
                    }
                    finally
                    {
                        isProcessing = false; // Allow future ticks
                    }
                }));
            }
            catch
            {
                // Reached only if queuing itself throws; the flag is reset so later ticks can
                // poll, and the exception is rethrown.
                isProcessing = false; // Allow future ticks
                throw;
            }
            
        }


    }
}
