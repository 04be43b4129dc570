// Stand-in for a device's destructive command mode (hardware), not product code.
// SET_DCM with the device's PIN (as BCD) opens the mode; the clear commands then wipe its data.
namespace HUMS.Stubs
{
    public partial class SimDevice
    {
        public const ushort SET_DCM = 0x0BAD, CLR_SPI_FLASH = 0x0B01, CLR_INT_DATA_FLASH = 0x0B02;

        /// <summary>The PIN the device takes, BCD coded (1234 -> 0x1234).</summary>
        public ushort DcmPin = 0x1234;
        bool dcmMode;
        public bool ConfigCleared, SpiFlashCleared;

        [Handles(SET_DCM)]
        Reply SetDcm(Request req)
        {
            dcmMode = req.Payload.Length >= 2 && GetU16(req.Payload, 0) == DcmPin;
            return dcmMode ? Reply.Ok() : Reply.Failed();
        }

        [Handles(CLR_INT_DATA_FLASH, CLR_SPI_FLASH)]
        Reply Clear(Request req)
        {
            if (!dcmMode)
                return Reply.Failed();
            if (req.Code == CLR_INT_DATA_FLASH)
                ConfigCleared = true;
            else
                SpiFlashCleared = true;
            return Reply.Ok();
        }
    }
}
