namespace BrivoBex.ViewModels.ProgDefine
{
    /// <summary>
    /// Result codes of the PROG/Programmer box (ProgDeviceDll) and of ProgClass.
    /// PROG_COMM_SUCCESS to PROG_ERR_BUSY answer online programming (ProgClass.onlineResult),
    /// PROG_COMM_SUCCESS, PROG_ERR_READ to PROG_ERR_WRITE and PROG_ERR_HARD offline programming
    /// (offlineResult), as the older handlers number them; 0 is success. PROG_ERR_SUCCESS to
    /// PROG_ERR_WRITE_DONE answer a firmware update (ProgClass.ProgErrorResult, which sets 1, 8
    /// and 9 itself), numbered as the older handler's steps 1 to 9.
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
        PROG_ERR_READ = 1,
        PROG_ERR_ERASE = 2,
        PROG_ERR_ERCFG = 3,
        PROG_ERR_UPLOAD = 4,
        PROG_ERR_WRITE = 5,

        PROG_ERR_SUCCESS = 0,
        PROG_ERR_HARD_UP = 1,
        PROG_ERR_READ_UP = 2,
        PROG_ERR_ERASE_UP = 3,
        PROG_ERR_WRITE_UP = 4,
        PROG_ERR_BOOT_FILE = 5,
        PROG_ERR_UP = 6,
        PROG_ERR_UP_FILE = 7,
        PROG_ERR_READ_FILE = 8,
        PROG_ERR_WRITE_DONE = 9,
    }
}
