/*
 * Integer codes 0 through 8 naming kinds of command parameter fields for the display model layer.
 */
namespace HUMS.ObcuDisplayModel
{
    #region Enumeration of Command Parameter Field Codes (Display Model Layer)

    /// <summary>
    /// Enumeration of Command Parameter Field Codes (Display Model Layer). 
    /// </summary>
    public enum CommandDisplayParameterFieldCode : int
    {
        /// <summary>
        /// Each value is set explicitly, so reordering members keeps their numbers; a new member
        /// needs an unused value, or two names will share one code.
        /// </summary>
        CDP_Text = 0,
        CDP_SecureText = 1,
        CDP_CheckBox = 2,
        CDP_FileDlg = 3,

        CDP_SampleRateCombo_HighSpeed = 4,
        CDP_SampleRateCombo_Triax = 5,
        CDP_DeviceTypeCombo = 6,
        CDP_DeviceTypeCombo_AutoSelectProcessor = 7,

        CDP_DateTime = 8
    }

    #endregion Enumeration of Command Parameter Field Codes (Display Model Layer)
}
