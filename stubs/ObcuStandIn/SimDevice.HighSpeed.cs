// Stand-in for a high-speed sensor's response to gravity (hardware), not product code.
// Lying with its axis up or down the sensor reads 1 g on top of the vibration, as +/- 1 / Sensitivity: the
// tuning factor that the high-speed calibration finds.
namespace HUMS.Stubs
{
    public partial class SimDevice
    {
        /// <summary>How the sensor lies: +1 axis up, -1 axis down, 0 axis level (no gravity along it).</summary>
        public int Orientation;
        /// <summary>The sensor's own sensitivity: 1 g reads as 1 / Sensitivity.</summary>
        public float Sensitivity = 300f;

        float Gravity { get { return Orientation / Sensitivity; } }
    }
}
