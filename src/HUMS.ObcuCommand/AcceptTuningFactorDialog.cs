/*
 * Shows a modal dialog that reports a computed tuning factor and asks two dependent yes/no
 * questions, then exposes the answers through read-only properties. The second question and the
 * serial-number box stay hidden until the first question is answered Yes, and answering No to
 * either question clears the state that depends on it. The Submit handler checks that a serial
 * number was typed when one was requested, stores the final values and closes with an OK result.
 * Callers read SetTuningFactor, AddSerialNumber and SerialNumber after the dialog closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HUMS.ObcuCommand
{
    public class AcceptTuningFactorDialog : Form
    {
        // Question 2 controls
        private Label labelAnswer2;
        /// <summary>
        /// Holds the typed serial number, and both No handlers empty it so a value typed earlier
        /// cannot come back after the user changes an answer.
        /// </summary>
        private TextBox textBoxAnswer2;
        private Button yes1, no1, yes2, no2;
        private Panel question2Panel; // To toggle visibility of Q2 and serial input

        /// <summary>
        /// Stays false unless Yes on question 1 was the last button clicked, so closing without
        /// answering reads as "do not set".
        /// </summary>
        public bool SetTuningFactor { get; private set; }
        public bool AddSerialNumber { get; private set; }
        /// <summary>
        /// Holds an empty string until Submit runs, then either the trimmed text from the box or
        /// null when no serial number was requested.
        /// </summary>
        public string SerialNumber { get; private set; }

        /// <summary>
        /// Shows or hides only the serial label and text box, while the whole question 2 panel is
        /// toggled separately by the question 1 handlers.
        /// </summary>
        private void SetSerialInputVisible(bool visible)
        {
            labelAnswer2.Visible = visible;
            textBoxAnswer2.Visible = visible;
        }

        /// <summary>
        /// Marks the chosen button with the system highlight colours and returns its partner to the
        /// normal control colours, so only one of each Yes/No pair looks selected.
        /// </summary>
        private void HighlightSelection(Button selected, Button other)
        {
            selected.BackColor = SystemColors.Highlight;
            selected.ForeColor = SystemColors.HighlightText;
            other.BackColor = SystemColors.Control;
            other.ForeColor = SystemColors.ControlText;
        }

        public AcceptTuningFactorDialog(double tuningFactor)
        {
            this.Text = "High Speed Calibration Process PASSED.";
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.Padding = new Padding(10);

            SetTuningFactor = false;
            AddSerialNumber = false;
            SerialNumber = "";

            var mainLayout = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                Dock = DockStyle.Fill
            };
            mainLayout.RowStyles.Clear();

            // Row 0: Heading
            var labelHeading = new Label
            {
                Text = $"Calculated Tuning Factor: {tuningFactor:F2}",
                AutoSize = true,
                Padding = new Padding(0, 0, 0, 10),
                Font = new Font(SystemFonts.DefaultFont.FontFamily, 12, FontStyle.Bold)
            };
            mainLayout.Controls.Add(labelHeading, 0, 0);
            mainLayout.SetColumnSpan(labelHeading, 2);

            // Row 1: Question 1
            mainLayout.Controls.Add(new Label { Text = "1. Accept Tuning Factor (This will set it Automatically)?", AutoSize = true }, 0, 1);
            var flow1 = new FlowLayoutPanel { AutoSize = true };
            yes1 = new Button { Text = "Yes", AutoSize = true };
            no1 = new Button { Text = "No", AutoSize = true };
            // The lambdas read question2Panel and textBoxAnswer2 when a button is clicked, so they
            // can be wired up here even though those fields are assigned further down in the
            // constructor.
            yes1.Click += (s, e) => {
                SetTuningFactor = true;
                HighlightSelection(yes1, no1);
                question2Panel.Visible = true; // Show Q2 and serial input
            };
            // Resets every question 2 value along with hiding the panel, so a Yes and serial
            // number given before switching to No are not reported on Submit.
            no1.Click += (s, e) => {
                SetTuningFactor = false;
                HighlightSelection(no1, yes1);
                question2Panel.Visible = false; // Hide Q2 and serial input
                AddSerialNumber = false;        // Also disable Q2 since Q1 is NO
                SetSerialInputVisible(false);
                textBoxAnswer2.Text = "";
            };
            flow1.Controls.Add(yes1);
            flow1.Controls.Add(no1);
            mainLayout.Controls.Add(flow1, 1, 1);

            // Row 2: Question 2 (inside its own panel)
            question2Panel = new Panel { AutoSize = true, Visible = false };
            var table2 = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
            table2.Controls.Add(new Label { Text = "2. Add a Serial Number to the Calibration Files?", AutoSize = true }, 0, 0);
            var flow2 = new FlowLayoutPanel { AutoSize = true };
            yes2 = new Button { Text = "Yes", AutoSize = true };
            no2 = new Button { Text = "No", AutoSize = true };
            yes2.Click += (s, e) => {
                AddSerialNumber = true;
                HighlightSelection(yes2, no2);
                SetSerialInputVisible(true);
            };
            // Choosing No after Yes hides the input and empties it, so Submit returns null rather
            // than a stale serial number.
            no2.Click += (s, e) => {
                AddSerialNumber = false;
                HighlightSelection(no2, yes2);
                SetSerialInputVisible(false);
                textBoxAnswer2.Text = "";
            };
            flow2.Controls.Add(yes2);
            flow2.Controls.Add(no2);
            table2.Controls.Add(flow2, 1, 0);
            labelAnswer2 = new Label { Text = "Serial Number:", AutoSize = true, Visible = false };
            textBoxAnswer2 = new TextBox { Width = 200, Visible = false };
            table2.Controls.Add(labelAnswer2, 0, 1);
            table2.Controls.Add(textBoxAnswer2, 1, 1);
            question2Panel.Controls.Add(table2);
            mainLayout.Controls.Add(question2Panel, 0, 2);
            mainLayout.SetColumnSpan(question2Panel, 2);

            // Row 3: Submit
            var submitButton = new Button { Text = "Submit", AutoSize = true };
            submitButton.Click += (s, e) => {
                // Blocks closing only when a serial number was requested and the box is blank or
                // whitespace, for example Yes, Yes and "   ", and leaves the dialog open so the
                // user can correct it.
                if (question2Panel.Visible && AddSerialNumber && string.IsNullOrWhiteSpace(textBoxAnswer2.Text))
                {
                    MessageBox.Show("Please enter a Serial Number or select NO for Question 2.");
                    return;
                }
                // Trims the accepted text, so " AB12 " is returned as "AB12".
                SerialNumber = AddSerialNumber ? textBoxAnswer2.Text.Trim() : null;
                // OK is set only on this path, so a caller that checks for OK can tell a submitted
                // dialog from one the user closed by other means.
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            mainLayout.Controls.Add(submitButton, 0, 3);
            mainLayout.SetColumnSpan(submitButton, 2);

            // With no anchors the button stays centred in the two-column cell it spans.
            submitButton.Anchor = AnchorStyles.None; // center

            this.Controls.Add(mainLayout);
        }
    }
}
