namespace BrivoBex.ViewModels.ProgDefine
{
    /// <summary>
    /// Result codes of the PROG/Programmer box (ProgDeviceDll) and of ProgClass.
    /// PROG_COMM_* to PROG_ERR_UPLOAD answer online and offline programming
    /// (ProgClass.onlineResult, offlineResult; 0 is success). PROG_ERR_SUCCESS to
    /// PROG_ERR_WRITE_DONE answer a firmware update (ProgClass.ProgErrorResult, which sets 1, 8
    /// and 9 itself).
    /// </summary>
    public enum EProgResult : byte
    {
        PROG_COMM_SUCCESS = 0,
        PROG_ERR_DEV = 1,
        PROG_ERR_PASS = 2,
        PROG_ERR_BLANK = 3,
        PROG_ERR_FILLDNUM = 4,
        PROG_ERR_CHECKSUM = 5,
        PROG_ERR_HARD = 6,
        PROG_ERR_FAIL = 7,
        PROG_ERR_BUSY = 8,
        PROG_ERR_WRITE = 9,
        PROG_ERR_READ = 10,
        PROG_ERR_ERASE = 11,
        PROG_ERR_ERCFG = 12,
        PROG_ERR_UPLOAD = 13,

        PROG_ERR_SUCCESS = 0,
        PROG_ERR_UP = 1,
        PROG_ERR_HARD_UP = 2,
        PROG_ERR_READ_UP = 3,
        PROG_ERR_ERASE_UP = 4,
        PROG_ERR_WRITE_UP = 5,
        PROG_ERR_BOOT_FILE = 6,
        PROG_ERR_UP_FILE = 7,
        PROG_ERR_READ_FILE = 8,
        PROG_ERR_WRITE_DONE = 9,
    }
}
