/*
 * Declares the two kinds of input signal that an analog calibration entry can use.
 */
namespace HUMS.Configuration
{
    public enum InputSignalType
    {
        DC, SINEWAVE
    }
}
