namespace FirmwareUpdateApi
{
    public static class Constants
    {
        /// <summary>
        /// The USB vendor id that the DFU files of the maker's devices carry.
        /// </summary>
        public const int CSR_VENDOR_ID = 0x0B0E;
    }

    public static class CsrConstants
    {
        public const int FENLARIO_USB_VID = Constants.CSR_VENDOR_ID;
    }
}
