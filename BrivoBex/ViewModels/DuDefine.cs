namespace BrivoBex.ViewModels.DuDefine
{
    /// <summary>
    /// Kind of flash of a G32A1085 address, sent in byte 19 of the PROG config (0 is main flash).
    /// </summary>
    public enum EG32A1085DType : byte
    {
        Data = 0x01,
    }
}
