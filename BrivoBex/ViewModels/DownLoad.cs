namespace BrivoBex.ViewModels
{
    public static class DownLoad
    {
        /// <summary>
        /// Results of the serial bootloader's CRC check (ComClass.IspCRCCheck_M).
        /// </summary>
        public enum ERROR_FLAG_ENUM
        {
            ERROR_FLAG_SUCCESS = 0,
            ERROR_FLAG_FAIL = 1,
            ERROR_CRC_FAIL = 2,
            ERROR_LENGTH_FAIL = 3,
        }
    }
}
