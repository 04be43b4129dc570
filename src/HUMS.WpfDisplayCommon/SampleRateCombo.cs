using System;
using System.Windows.Controls;

namespace HUMS.WpfDisplayCommon
{
    public delegate void SampleRateCombo_SelectionChangeEventHandler(object sender, EventArgs e);
    public delegate void SampleRateComboTriax_SelectionChangeEventHandler(object sender, EventArgs e);

    /// <summary>
    /// Sample rate selection for a High Speed sensor; the rates are the ones the command processor accepts.
    /// </summary>
    public class SampleRateCombo : UserControl
    {
        protected ComboBox rateBox = new ComboBox();

        public event SampleRateCombo_SelectionChangeEventHandler SelectionChanged;

        public SampleRateCombo()
        {
            // Items are boxed floats, so SelectedItemValue must be unboxed as float; casting it
            // straight to double or int throws.
            foreach (float rate in new float[] { 366, 732, 1465, 2344, 2930, 5859, 11719, 23438, 46875, 93750 })
            {
                rateBox.Items.Add(rate);
            }
            rateBox.SelectionChanged += new SelectionChangedEventHandler(rateBox_SelectionChanged);
            Content = rateBox;
        }

        /// <summary>
        /// Gets the selected sample rate (a float), or null.
        /// </summary>
        public object SelectedItemValue
        {
            get
            {
                // No item is selected at start, so this is null until the user picks a rate.
                return rateBox.SelectedItem;
            }
        }

        protected virtual void rateBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SelectionChanged != null)
                SelectionChanged(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Sample rate selection for a Triax sensor.
    /// </summary>
    public class SampleRateComboTriax : SampleRateCombo
    {
        public event SampleRateComboTriax_SelectionChangeEventHandler SelectionChangedTriax;

        /// <summary>
        /// This replaces the base handler, so a Triax combo raises only SelectionChangedTriax and
        /// never SelectionChanged.
        /// </summary>
        protected override void rateBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SelectionChangedTriax != null)
                SelectionChangedTriax(this, EventArgs.Empty);
        }
    }
}
