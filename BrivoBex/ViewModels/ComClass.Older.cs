/*
 * Drives a native in-system-programming library for a device reached through a COM port. It opens
 * the port, reads chip identity, version and flash size into shared static fields, reads option
 * and flash memory, writes packets, and runs whole firmware downloads. Hex address strings are
 * packed big-endian into 4-byte arrays before each native call. The three download methods
 * validate alignment and length, pick an erase mode, hand the image to Isp_WriteDatas, optionally
 * verify and start the program, and report each stage through
 * MainWindowViewModel.UpdateErrorResult and the static UpdateEvent. UpdateDataReadTab patches
 * bytes in place by reading, changing, erasing and rewriting memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace BrivoBex.ViewModels
{
    /// <summary>
    ///  Isp_OpenDevconnect and get product info
    /// </summary>
    public class ComClass
    {
        /// <summary>
        /// Chip identifier text filled by Isp_GetMcuInfo; it keeps its previous value when that
        /// call fails, and Isp_GetFlashSize compares it against fixed values, so Isp_GetMcuInfo has
        /// to run first for that comparison to mean anything.
        /// </summary>
        public static string PID = string.Empty;
        /// <summary>
        /// Capacity reported by the native flash-info call; set to 0 when the address cannot be
        /// parsed, and replaced for certain PID values.
        /// </summary>
        public static int flashCap = 0;
        /// <summary>
        /// Version text from Isp_GetVersion; reset to empty whenever that call fails.
        /// </summary>
        public static string firmwareVer = string.Empty;
        /// <summary>
        /// Page index used by UpdateDataReadTab as both start and end page of a one-page erase,
        /// read right after GetPageNumber returns true.
        /// </summary>
        public static int pageNumber = 0;


        public static bool ComClassFlag = false;
        /// <summary>
        /// Every entry point below comes from the same native library; CharSet.Ansi marshals the
        /// string and StringBuilder arguments as single-byte text, and SetLastError lets callers
        /// fetch the native error code with Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("IspDeviceDll.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int Isp_OpenDev(uint portNo, uint baudRate, int timeout);
        [DllImport("IspDeviceDll.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void Isp_CloseDev();
        [DllImport("IspDeviceDll.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Isp_GetProtcetStatus();
        [DllImport("IspDeviceDll.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Isp_RemoveReadProtection();
        /// <summary>
        /// The length argument tells the native side how much room the StringBuilder has; the
        /// wrapper below passes 32 to match its buffer.
        /// </summary>
        [DllImport("IspDeviceDll.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Isp_GetMcuInfo(StringBuilder productpid, uint length);
        /// <summary>
        /// The capacity comes back as an int, and Isp_GetFlashSize treats 0 as failure.
        /// </summary>
        [DllImport("IspDeviceDll.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int Isp_GetFlashInfo(byte[] address);
        [DllImport("IspDeviceDll.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Isp_GetProductVersion(StringBuilder firmversion, uint length);
        [DllImport("IspDeviceDll.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Isp_GetChipType(StringBuilder types, uint length);
        [DllImport("IspDeviceDll.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Isp_ReadOptionWord(byte[] optionAddess, byte[] data, byte optByteNum);
        /// <summary>
        /// The byte count is a single byte, which is why Isp_Read splits larger reads into packets.
        /// </summary>
        [DllImport("IspDeviceDll.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Isp_ReadData(byte[] addess, byte[] data, byte byteNum);
        [DllImport("IspDeviceDll.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Isp_EraseAllMemory();
        /// <summary>
        /// Erases an inclusive page range by page index; UpdateDataReadTab passes the same index
        /// twice to erase one page.
        /// </summary>
        [DllImport("IspDeviceDll.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Isp_EraseDefinedMemory(int startPage, int endPage);
        [DllImport("IspDeviceDll.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Isp_Execute(byte[] startAdd);
        /// <summary>
        /// Isp_Write passes the packet length as sendNum and offset 0, so each of its calls writes
        /// one whole packet.
        /// </summary>
        [DllImport("IspDeviceDll.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Isp_WriteData(byte[] writeAdd, byte[] downloadData, int sendNum, int arrayOffset);
        [DllImport("IspDeviceDll.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void GetProgressValueCallBack(IntPtr cb);
        [DllImport("IspDeviceDll.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern float GetProgressData();
        /// <summary>
        /// Runs a whole download in one call: the image, a same-sized buffer that the download
        /// methods afterwards compare with the image, the sector layout text, total length, packet
        /// size, packet count, erase mode and verify flag. A return of 0 is success; any other
        /// value becomes the result code.
        /// </summary>
        [DllImport("IspDeviceDll.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern Int32 Isp_WriteDatas(string address, Byte[] bytes, Byte[] readbytes, string info, Int32 length, Int32 maxlength, Int32 count, Int32 erase, Boolean readflag);
        
        #region OpenSerialPort

        /// <summary>
        /// Open
        /// </summary>
        public int Isp_Open(string portName, string baudRate, string timeout)
        {
            // The port name loses its "COM" prefix in any letter case, so "com7" becomes 7, while
            // baud rate and timeout are parsed as decimal. The native status is returned
            // unchanged; any exception, from parsing or from the native call itself, is reported
            // as 4.
            try
            {
                UInt32 portno = Convert.ToUInt32(portName.ToUpper().Replace("COM", "").Trim());
                UInt32 baud = Convert.ToUInt32(baudRate);
                Int32 time = Convert.ToInt32(timeout);
                return Isp_OpenDev(portno, baud, time);
            }
            catch
            {
                return 4;
            }
        }

        #endregion

        #region  get Mcu Info
        /// <summary>
        /// Refreshes the shared PID from the chip and returns the native success flag; a failure
        /// leaves the old PID in place.
        /// </summary>
        public bool Isp_GetMcuInfo()
        {
            StringBuilder McuInfo = new StringBuilder(32);
            McuInfo.Clear();
            // The capacity passed to the native call matches the StringBuilder's 32-character
            // capacity.
            if (Isp_GetMcuInfo(McuInfo, 32))
            {
                PID = McuInfo.ToString();
                return true;
            }
            else
                return false;
        }
        #endregion

        #region Get Version Information
        /// <summary>
        /// Unlike Isp_GetMcuInfo, a failed read clears the shared firmwareVer instead of keeping
        /// the earlier text.
        /// </summary>
        public bool Isp_GetVersion()
        {
            StringBuilder ProductVersion = new StringBuilder(32);
            ProductVersion.Clear();
            if (!Isp_GetProductVersion(ProductVersion, 32))
            {
                firmwareVer = string.Empty;
                return false;
            }
            else
            {
                firmwareVer = ProductVersion.ToString();
                return true;
            }
        }
        #endregion
       
        #region flash capacity
        /// <summary>
        /// flash size capacity
        /// </summary>
        public bool Isp_GetFlashSize(string address)
        {
            Byte[] flashAddress = new byte[4];
            try
            {
                // Convert.ToInt32 with base 16 accepts an optional "0x" prefix; eight-digit values
                // above 7FFFFFFF come back negative but still shift into the same four bytes.
                int paddress = Convert.ToInt32(address, 16);
                // Most significant byte first: "12345678" packs as 12 34 56 78; every address
                // packing in this class follows the same order.
                flashAddress[0] = (byte)((paddress >> 24) & 0xFF);
                flashAddress[1] = (byte)((paddress >> 16) & 0xFF);
                flashAddress[2] = (byte)((paddress >> 8) & 0xFF);
                flashAddress[3] = (byte)(paddress & 0xFF);
            }
            catch
            {
                // A bad address never reaches the device, and the capacity is zeroed so no earlier
                // value survives.
                flashCap = 0;
                return false;
            }
            // A zero capacity from the native call is the only failure signal here.
            flashCap = Isp_GetFlashInfo(flashAddress);
            if (flashCap == 0)
            { return false; }
            else//Special treatment of these mcu flash capacity
            {
                // For PID "0431" and "0433" the capacity is set to 0x200 whatever the device
                // reported; the inner inequality tests do not change that outcome.
                if (PID == "0431")
                {
                    if (flashCap != 0x200)
                    {
                        flashCap = 0x200;
                    }
                }
                if (PID == "0433")
                {
                    if (flashCap != 0x200)
                    {
                        flashCap = 0x200;
                    }
                }
                return true;
            }           
        }
        #endregion

        #region ReadOptionWord
        /// <summary>
        /// ReadOptionWord
        /// </summary>
        public byte[] Isp_ReadOptionWord(string optAddress, string optNumber)
        {
            try
            {
                // The byte count is parsed as hex, so "10" asks for 16 bytes.
                int optByteNum = Convert.ToInt32(optNumber, 16);
                // Counts below IspDataLength use the native option-word read directly; counts at
                // or above it are read through deviceCom.Isp_Read in IspDataLength-sized pieces.
                if (optByteNum < MainWindowViewModel.IspDataLength)
                {
                    byte[] optionAddr = new byte[4];
                    int paddress = Convert.ToInt32(optAddress, 16);
                    optionAddr[0] = (byte)((paddress >> 24) & 0xFF);
                    optionAddr[1] = (byte)((paddress >> 16) & 0xFF);
                    optionAddr[2] = (byte)((paddress >> 8) & 0xFF);
                    optionAddr[3] = (byte)(paddress & 0xFF);
                    byte[] data = new byte[optByteNum];
                    // The count is cast to a byte for the native call.
                    if (Isp_ReadOptionWord(optionAddr, data, (byte)optByteNum))
                    {
                        // The bytes are summed only to detect an all-zero result, which triggers
                        // exactly one more read; that second result is accepted as it is, and if
                        // the second read fails control falls through to the final empty array.
                        int optDataCount = 0;
                        for (int i = 0; i < optByteNum; i++) { optDataCount += (int)data[i]; }
                        if (0 == optDataCount) //All zero, read once more
                        {
                            if (Isp_ReadOptionWord(optionAddr, data, (byte)optByteNum))
                            {
                                return data;
                            }
                        }
                        else //Read to data
                        {
                            return data;
                        }
                    }
                }
                else
                {
                    List<byte> list = new List<byte>();
                    byte[] simpleData = new byte[0x00];
                    // Example with IspDataLength 256 and a count of 600: count is ceil(2.34) = 3,
                    // the pieces are 256, 256 and 600 - 512 = 88 bytes, and the address rises by
                    // 256 before each next piece.
                    int count = (int)Math.Ceiling((double)optByteNum / MainWindowViewModel.IspDataLength);
                    string simpleAddr = optAddress;
                    for (int num = 0; num < count; num++)
                    {
                        if (count == 1)
                        {
                            // A single piece is reached only when the count equals IspDataLength
                            // exactly, so the whole request is read at once.
                            simpleData = MainWindowViewModel.deviceCom.Isp_Read(simpleAddr, optByteNum);
                        }
                        else
                        {
                            if (num == count - 1)
                            {
                                int lastLen = optByteNum - MainWindowViewModel.IspDataLength * num;
                                simpleData = MainWindowViewModel.deviceCom.Isp_Read(simpleAddr, lastLen);
                            }
                            else
                            {
                                simpleData = MainWindowViewModel.deviceCom.Isp_Read(simpleAddr, MainWindowViewModel.IspDataLength);
                            }
                        }
                        // A null or empty piece aborts the whole read with an empty array, so
                        // callers never get part of the data.
                        if (simpleData == null || simpleData.Length < 1)
                        {
                            return new byte[0];
                        }
                        list.AddRange(simpleData);
                        int temp = Convert.ToInt32(simpleAddr, 16);
                        temp = temp + MainWindowViewModel.IspDataLength;
                        // The next address is formatted as at least eight uppercase hex digits
                        // with no prefix: "0x100" plus 256 gives "00000200".
                        simpleAddr = temp.ToString("X").PadLeft(8, '0');
                    }
                    if (list == null || list.Count < 1)
                    {
                        return new byte[0];
                    }
                    else
                    {
                        return list.ToArray();
                    }
                }
            }
            catch
            {
                // Parse errors and exceptions from the reads give the same empty array as a failed
                // native read.
                return new byte[0];
            }
            return new byte[0];
        }
        #endregion

        #region read from flash
        /// <summary>
        /// read
        /// </summary>
        public byte[] Isp_Read(string address, int number)
        {
            Byte[] StartAddress = new byte[4];
            try
            {
                int pAddress = Convert.ToInt32(address, 16);
                StartAddress[0] = (byte)((pAddress >> 24) & 0xFF);
                StartAddress[1] = (byte)((pAddress >> 16) & 0xFF);
                StartAddress[2] = (byte)((pAddress >> 8) & 0xFF);
                StartAddress[3] = (byte)(pAddress & 0xFF);
                // The read is split into packets of at most IspDataLength bytes, each sent with
                // its own address, so every native call gets a count that fits in a byte.
                byte[] iMem = new byte[number];
                // Example with IspDataLength 256 and number 600: offsets 0, 256 and 512 read 256,
                // 256 and 88 bytes at pAddress, pAddress + 256 and pAddress + 512.
                for (int offset = 0; offset < number; offset += MainWindowViewModel.IspDataLength)
                {
                    // Math.Min trims the last packet so the copy stays inside iMem.
                    int chunkLen = Math.Min(MainWindowViewModel.IspDataLength, number - offset);
                    int chunkAddress = pAddress + offset;
                    StartAddress[0] = (byte)((chunkAddress >> 24) & 0xFF);
                    StartAddress[1] = (byte)((chunkAddress >> 16) & 0xFF);
                    StartAddress[2] = (byte)((chunkAddress >> 8) & 0xFF);
                    StartAddress[3] = (byte)(chunkAddress & 0xFF);
                    byte[] chunk = new byte[chunkLen];
                    // One failed packet discards everything read so far and returns an empty
                    // array.
                    if (!Isp_ReadData(StartAddress, chunk, (Byte)chunkLen))
                    {
                        return new byte[0];
                    }
                    Array.Copy(chunk, 0, iMem, offset, chunkLen);
                }
                // With number 0 the loop never runs, and the zero-length result looks the same as
                // a failure to callers that test Length < 1.
                return iMem;
            }
            catch
            {
                // A negative number makes the array allocation throw, which also ends here with an
                // empty array.
                return new byte[0];
            }
            return new byte[0];
        }
        #endregion

        #region write1024byte
        /// <summary>
        /// Packs the hex address big-endian and forwards the packet unchanged; an unparsable
        /// address returns false without touching the device.
        /// </summary>
        public bool Isp_Write(string address, byte[] downloadData, int sendNum, int arrayOffset)
        {
            try
            {
                byte[] writeAddr = new byte[4];
                int pAddress = Convert.ToInt32(address, 16);
                writeAddr[0] = (byte)((pAddress >> 24) & 0xFF);
                writeAddr[1] = (byte)((pAddress >> 16) & 0xFF);
                writeAddr[2] = (byte)((pAddress >> 8) & 0xFF);
                writeAddr[3] = (byte)(pAddress & 0xFF);
                return Isp_WriteData(writeAddr, downloadData, sendNum, arrayOffset);
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region write to flash

        #region Download
        public delegate void Handle();
        /// <summary>
        /// Subscribers are notified after each change to MainWindowViewModel.UpdateErrorResult and
        /// read that field to learn the stage or error; the event is static, so one subscription
        /// covers all instances, and it can fire several times in one download.
        /// </summary>
        public static event Handle UpdateEvent = null;
        /// <summary>
        /// Downloads productModels.DataReal to productModels.BeginAddress, erasing the whole flash
        /// or only the used pages according to isEraseAll. Codes set on the way: 12 for a
        /// misaligned start, 1 for a zero adjusted length, 4 when the adjusted length differs, 5
        /// outside flash, 13 for an option-area write, the native result on a failed write, 2 or 3
        /// from verification, then 9, 10, 11 or 8 around starting the program.
        /// </summary>
        public void UpdateFirmWare()
        {
            int startAddress = Convert.ToInt32(MainWindow.productModels.BeginAddress, 16);
            // Example: a start address ending in 0x...2 leaves remainder 2, so it is rejected with
            // code 12 before any data is prepared.
            if (startAddress % 4 != 0)
            {//4-byte alignment error
                MainWindowViewModel.UpdateErrorResult = 12;
                if (UpdateEvent != null)
                {
                    UpdateEvent();
                }
            }
            else
            {
                // The image goes through DataAlignment for the start address and its length
                // through DataLengthRight; a zero length stops with code 1, and a length that
                // differs from the aligned image raises code 4 and stops unless isContinueUpdate
                // is set.
                byte[] downloadData = ControlUtils.DataAlignment(MainWindow.productModels.DataReal, startAddress);
                int downloadLength = downloadData.Length;
                downloadLength = ControlUtils.DataLengthRight(downloadLength, startAddress);
                if (downloadLength == 0)
                {
                    MainWindowViewModel.UpdateErrorResult = 1;
                    if (UpdateEvent != null)
                    {
                        UpdateEvent();
                    }
                }
                else
                {
                    if (downloadLength != downloadData.Length)
                    {
                        MainWindowViewModel.UpdateErrorResult = 4;
                        if (UpdateEvent != null)
                        {
                            UpdateEvent();
                        }
                        if (!MainWindowViewModel.isContinueUpdate)
                        { return; }
                    }
                    // Only the first downloadLength bytes of the aligned image are copied, so when
                    // the adjusted length is shorter the tail is dropped.
                    byte[] data = new byte[downloadLength];
                    for (int i = 0; i < downloadLength; i++)
                    {
                        data[i] = downloadData[i];
                    }
                    // StatusValue drives the progress display: 2 before the write, 97 after
                    // verification, 99 when finished.
                    MainWindow.productModels.StatusValue = 2;
                    //Create an array of page, address and size
                    string flashAssignment = ControlUtils.FlashSectorHandle();
                    //Blank array, download backup data
                    byte[] returnData = new byte[downloadLength];
                    // Set only when the start lies outside flash but inside the option area; a
                    // success, or a native result of 8, is then reported as 13.
                    bool IFN = false;
                    //calculatePacket
                    int IMax = (int)Math.Ceiling((double)downloadLength / MainWindowViewModel.IspDataLength);
                    int ifFlash;
                    //startInFlash or choice
                    if (startAddress >= Convert.ToInt32(MainWindow.productModels.FlashStartAddress, 16) && startAddress < Convert.ToInt32(MainWindow.productModels.FlashEndAddress, 16))
                    {
                        if (MainWindowViewModel.isEraseAll)
                        {
                            ifFlash = 0;//Erase the whole flash
                        }
                        else
                        {
                            ifFlash = 1;//Erase the used pages
                        }
                    }
                    else
                    {
                        // A start outside flash is only reported with code 5; the download still
                        // goes on with erase mode 2.
                        ifFlash = 2;//Not in the FLASH
                        MainWindowViewModel.UpdateErrorResult = 5;//Note that the update address is not within the FLASH range
                        if (UpdateEvent != null)
                        {
                            UpdateEvent();
                        }
                        //Whether it lies in the OPTION
                        if (startAddress >= Convert.ToInt32(MainWindow.productModels.OptionsStartAddress, 16) && startAddress < Convert.ToInt32(MainWindow.productModels.OptionsStartAddress, 16) + Convert.ToInt32(MainWindow.productModels.OptionsSize, 16))
                        {
                            // The option area runs from OptionsStartAddress for OptionsSize bytes,
                            // end excluded.
                            IFN = true;
                            // These are shared flags, so they stay cleared for later downloads
                            // until something sets them again.
                            MainWindowViewModel.isCheck = false;//Options That Do Not Require CalibrationunChecked 
                            MainWindowViewModel.isRuning = false;//Options do not need to be executedunChecked 
                        }
                    }
                    //go
                    int result = Isp_WriteDatas(MainWindow.productModels.BeginAddress, data, returnData, flashAssignment, downloadLength, MainWindowViewModel.IspDataLength, IMax, ifFlash, MainWindowViewModel.isCheck);
                    // A nonzero native result is passed straight through as the result code, apart
                    // from 8 during an option-area write, which becomes 13.
                    if (result != 0)
                    {
                        MainWindowViewModel.UpdateErrorResult = result;
                        if (IFN && result == 8)
                        {
                            MainWindowViewModel.UpdateErrorResult = 13; //Download options information successfully
                        }
                        if (UpdateEvent != null)
                        {
                            UpdateEvent();
                        }
                        return;
                    }
                    else
                    {
                        // A successful option-area write ends here, skipping verification and
                        // execution.
                        if (IFN)
                        {
                            MainWindowViewModel.UpdateErrorResult = 13;//Download option information successfully
                            if (UpdateEvent != null)
                            {
                                UpdateEvent();
                            }
                            return;
                        }
                        //Calibration download information
                        if (MainWindowViewModel.isCheck)
                        {
                            // returnData, filled by the native call, must match the sent image
                            // byte for byte; the first mismatch reports code 2 and returns before
                            // the program is started.
                            bool isEqual = true;
                            for (int i = 0; i < data.Length; i++)
                            {
                                if (returnData[i] != data[i])
                                {
                                    isEqual = false;
                                    MainWindowViewModel.UpdateErrorResult = 2;
                                    if (UpdateEvent != null)
                                    {
                                        UpdateEvent();
                                    }
                                    return;
                                }
                            }
                            if (isEqual)
                            {
                                MainWindowViewModel.UpdateErrorResult = 3;
                                if (UpdateEvent != null)
                                {
                                    UpdateEvent();
                                }
                            }
                        }
                        MainWindow.productModels.StatusValue = 97;
                        //Run the new program
                        if (MainWindowViewModel.isRuning)
                        {
                            // With running requested the subscriber first sees code 9, then 10 or
                            // 11 from Isp_Execute, or 8 if building the address throws; without
                            // running, code 9 is reported once.
                            MainWindowViewModel.UpdateErrorResult = 9;
                            if (UpdateEvent != null)
                            {
                                UpdateEvent();
                            }
                            Byte[] addr = new byte[4];
                            try
                            {
                                // Execution starts at BeginAddress, the same address the image was
                                // written to.
                                int pAddress = Convert.ToInt32(MainWindow.productModels.BeginAddress, 16);
                                addr[0] = (byte)((pAddress >> 24) & 0xFF);
                                addr[1] = (byte)((pAddress >> 16) & 0xFF);
                                addr[2] = (byte)((pAddress >> 8) & 0xFF);
                                addr[3] = (byte)(pAddress & 0xFF);
                                if (Isp_Execute(addr))
                                {
                                    MainWindowViewModel.UpdateErrorResult = 10;
                                }
                                else
                                {
                                    MainWindowViewModel.UpdateErrorResult = 11;
                                }
                            }
                            catch
                            {
                                MainWindowViewModel.UpdateErrorResult = 8;
                            }
                        }
                        else
                        {
                            MainWindowViewModel.UpdateErrorResult = 9;
                        }
                        if (UpdateEvent != null)
                        {
                            UpdateEvent();
                        }
                        MainWindow.productModels.StatusValue = 99;
                    }
                }
            }
        }

        /// <summary>
        /// Writes each dictionary entry as its own download, with the same steps as UpdateFirmWare
        /// but the start address taken from the key. Rejections for alignment, zero length, write
        /// failure or verification mismatch, and a finished option-area write, return from the
        /// method, so later entries are not written.
        /// </summary>
        public void UpdateFirmWareDFU(IDictionary<string, byte[]> dataList)
        {
            // Entries are handled in the dictionary's enumeration order.
            foreach (KeyValuePair<string, byte[]> singleData in dataList)
            {
                // Key example: "0x8000-80FF" keeps the text before the first "-", drops its first
                // two characters, pads to eight digits and adds "0x", giving "0x00008000". A key
                // without "-" makes Substring throw, and this method has no catch around it.
                string tempAddress = singleData.Key;
                int addrIndex = tempAddress.IndexOf("-");
                tempAddress = tempAddress.Substring(0, addrIndex);
                tempAddress = tempAddress.Substring(2);
                tempAddress = tempAddress.PadLeft(8, '0');
                tempAddress = "0x" + tempAddress;
                int startAddress = Convert.ToInt32(tempAddress, 16);

                if (startAddress % 4 != 0)
                {//4-byte alignment error
                    MainWindowViewModel.UpdateErrorResult = 12;
                    if (UpdateEvent != null)
                    {
                        UpdateEvent();
                    }
                    return;
                }
                // Same DataAlignment and DataLengthRight handling as UpdateFirmWare, applied to
                // this entry's bytes.
                byte[] downloadData = ControlUtils.DataAlignment(singleData.Value, startAddress);
                int downloadLength = downloadData.Length;
                downloadLength = ControlUtils.DataLengthRight(downloadLength, startAddress);
                if (downloadLength == 0)
                {
                    MainWindowViewModel.UpdateErrorResult = 1;
                    if (UpdateEvent != null)
                    {
                        UpdateEvent();
                    }
                    return;
                }
                else
                {
                    if (downloadLength != downloadData.Length)
                    {
                        MainWindowViewModel.UpdateErrorResult = 4;
                        if (UpdateEvent != null)
                        {
                            UpdateEvent();
                        }
                        if (!MainWindowViewModel.isContinueUpdate)
                        { return; }
                    }
                    byte[] data = new byte[downloadLength];
                    for (int i = 0; i < downloadLength; i++)
                    {
                        data[i] = downloadData[i];
                    }
                    MainWindow.productModels.StatusValue = 2;
                    //Create an array of page, address and size
                    string flashAssignment = ControlUtils.FlashSectorHandle();
                    //Blank array, download backup data
                    byte[] returnData = new byte[downloadLength];
                    bool IFN = false;
                    //calculatePacket
                    int IMax = (int)Math.Ceiling((double)downloadLength / MainWindowViewModel.IspDataLength);
                    // Erase mode and the option-area test use this entry's start address, and the
                    // native call below receives tempAddress, so each entry is written at its
                    // key's address.
                    int ifFlash;
                    //startInFlash or choice
                    if (startAddress >= Convert.ToInt32(MainWindow.productModels.FlashStartAddress, 16) && startAddress < Convert.ToInt32(MainWindow.productModels.FlashEndAddress, 16))
                    {
                        if (MainWindowViewModel.isEraseAll)
                        {
                            ifFlash = 0;//Erase the whole flash
                        }
                        else
                        {
                            ifFlash = 1;//Erase the used pages
                        }
                    }
                    else
                    {
                        ifFlash = 2;//Not in the FLASH
                        MainWindowViewModel.UpdateErrorResult = 5;//Note that the update address is not within the FLASH range
                        if (UpdateEvent != null)
                        {
                            UpdateEvent();
                        }
                        //Whether it lies in the OPTION
                        if (startAddress >= Convert.ToInt32(MainWindow.productModels.OptionsStartAddress, 16) && startAddress < Convert.ToInt32(MainWindow.productModels.OptionsStartAddress, 16) + Convert.ToInt32(MainWindow.productModels.OptionsSize, 16))
                        {
                            IFN = true;
                            MainWindowViewModel.isCheck = false;//Options That Do Not Require CalibrationunChecked 
                            MainWindowViewModel.isRuning = false;//Options do not need to be executedunChecked 
                        }
                    }
                    //go
                    int result = Isp_WriteDatas(tempAddress, data, returnData, flashAssignment, downloadLength, MainWindowViewModel.IspDataLength, IMax, ifFlash, MainWindowViewModel.isCheck);
                    if (result != 0)
                    {
                        MainWindowViewModel.UpdateErrorResult = result;
                        if (IFN && result == 8)
                        {
                            MainWindowViewModel.UpdateErrorResult = 13; //Download options information successfully
                        }
                        if (UpdateEvent != null)
                        {
                            UpdateEvent();
                        }
                        return;
                    }
                    else
                    {
                        if (IFN)
                        {
                            MainWindowViewModel.UpdateErrorResult = 13;//Download option information successfully
                            if (UpdateEvent != null)
                            {
                                UpdateEvent();
                            }
                            return;
                        }
                        //Calibration download information
                        if (MainWindowViewModel.isCheck)
                        {
                            bool isEqual = true;
                            for (int i = 0; i < data.Length; i++)
                            {
                                if (returnData[i] != data[i])
                                {
                                    isEqual = false;
                                    MainWindowViewModel.UpdateErrorResult = 2;
                                    if (UpdateEvent != null)
                                    {
                                        UpdateEvent();
                                    }
                                    return;
                                }
                            }
                            if (isEqual)
                            {
                                MainWindowViewModel.UpdateErrorResult = 3;
                                if (UpdateEvent != null)
                                {
                                    UpdateEvent();
                                }
                            }
                        }
                        MainWindow.productModels.StatusValue = 97;
                        //Run the new program
                        if (MainWindowViewModel.isRuning)
                        {
                            MainWindowViewModel.UpdateErrorResult = 9;
                            if (UpdateEvent != null)
                            {
                                UpdateEvent();
                            }
                            Byte[] addr = new byte[4];
                            try
                            {
                                // Execution starts at productModels.BeginAddress, not at this
                                // entry's key address, and it runs after every entry while
                                // isRuning stays set.
                                int pAddress = Convert.ToInt32(MainWindow.productModels.BeginAddress, 16);
                                addr[0] = (byte)((pAddress >> 24) & 0xFF);
                                addr[1] = (byte)((pAddress >> 16) & 0xFF);
                                addr[2] = (byte)((pAddress >> 8) & 0xFF);
                                addr[3] = (byte)(pAddress & 0xFF);
                                if (Isp_Execute(addr))
                                {
                                    MainWindowViewModel.UpdateErrorResult = 10;
                                }
                                else
                                {
                                    MainWindowViewModel.UpdateErrorResult = 11;
                                }
                            }
                            catch
                            {
                                MainWindowViewModel.UpdateErrorResult = 8;
                            }
                        }
                        else
                        {
                            MainWindowViewModel.UpdateErrorResult = 9;
                        }
                        if (UpdateEvent != null)
                        {
                            UpdateEvent();
                        }
                        // Each later entry sets StatusValue back to 2 when it starts writing.
                        MainWindow.productModels.StatusValue = 99;
                    }
                }
            }
        }

        /// <summary>
        /// Same download as UpdateFirmWare, except that the erase mode comes from isEraseAllAuto
        /// and isEraseUsedAuto.
        /// </summary>
        public void UpdateFirmWareAuto()
        {
            int startAddress = Convert.ToInt32(MainWindow.productModels.BeginAddress, 16);
            if (startAddress % 4 != 0)
            {
                MainWindowViewModel.UpdateErrorResult = 12;
                if (UpdateEvent != null)
                {
                    UpdateEvent();
                }
            }
            else
            {
                // Alignment and length checks, option-area handling, verification and execution
                // follow UpdateFirmWare step for step.
                byte[] downloadData = ControlUtils.DataAlignment(MainWindow.productModels.DataReal, startAddress);
                int downloadLength = downloadData.Length;
                downloadLength = ControlUtils.DataLengthRight(downloadLength, startAddress);
                if (downloadLength == 0)
                {
                    MainWindowViewModel.UpdateErrorResult = 1;
                    if (UpdateEvent != null)
                    {
                        UpdateEvent();
                    }
                }
                else
                {
                    if (downloadLength != downloadData.Length)
                    {
                        MainWindowViewModel.UpdateErrorResult = 4;
                        if (UpdateEvent != null)
                        {
                            UpdateEvent();
                        }
                        if (!MainWindowViewModel.isContinueUpdate)
                        { return; }
                    }
                    byte[] data = new byte[downloadLength];
                    for (int i = 0; i < downloadLength; i++)
                    {
                        data[i] = downloadData[i];
                    }
                    MainWindow.productModels.StatusValue = 2;
                    //Create an array of page, address and size
                    string flashAssignment = ControlUtils.FlashSectorHandle();
                    //Blank array, download backup data
                    byte[] returnData = new byte[downloadLength];
                    bool IFN = false;
                    //calculatePacket
                    int IMax = (int)Math.Ceiling((double)downloadLength / MainWindowViewModel.IspDataLength);
                    int ifFlash;
                    //startInFlash or choice
                    if (startAddress >= Convert.ToInt32(MainWindow.productModels.FlashStartAddress, 16) && startAddress < Convert.ToInt32(MainWindow.productModels.FlashEndAddress, 16))
                    {
                        // Only isEraseUsedAuto without isEraseAllAuto selects mode 1; every other
                        // combination, including isEraseAllAuto, passes mode 2, the same value
                        // used for a start outside flash.
                        if (MainWindowViewModel.isEraseAllAuto)
                        {
                            ifFlash = 2;
                        }
                        else if (MainWindowViewModel.isEraseUsedAuto)
                        {
                            ifFlash = 1;//Erase the used pages
                        }
                        else
                        {
                            ifFlash = 2;
                        }
                    }
                    else
                    {
                        ifFlash = 2;//Not in the FLASH
                        MainWindowViewModel.UpdateErrorResult = 5;//Note that the update address is not within the FLASH range
                        if (UpdateEvent != null)
                        {
                            UpdateEvent();
                        }
                        //Whether it lies in the OPTION
                        if (startAddress >= Convert.ToInt32(MainWindow.productModels.OptionsStartAddress, 16) && startAddress < Convert.ToInt32(MainWindow.productModels.OptionsStartAddress, 16) + Convert.ToInt32(MainWindow.productModels.OptionsSize, 16))
                        {
                            IFN = true;
                            MainWindowViewModel.isCheck = false;//Options That Do Not Require CalibrationunChecked 
                            MainWindowViewModel.isRuning = false;//Options do not need to be executedunChecked 
                        }
                    }
                    //go
                    int result = Isp_WriteDatas(MainWindow.productModels.BeginAddress, data, returnData, flashAssignment, downloadLength, MainWindowViewModel.IspDataLength, IMax, ifFlash, MainWindowViewModel.isCheck);
                    // As in UpdateFirmWare, a native result of 8 during an option-area write is
                    // reported as 13.
                    if (result != 0)
                    {
                        MainWindowViewModel.UpdateErrorResult = result;
                        if (IFN && result == 8)
                        {
                            MainWindowViewModel.UpdateErrorResult = 13; //Download options information successfully
                        }
                        if (UpdateEvent != null)
                        {
                            UpdateEvent();
                        }
                        return;
                    }
                    else
                    {
                        if (IFN)
                        {
                            MainWindowViewModel.UpdateErrorResult = 13;//Download option information successfully
                            if (UpdateEvent != null)
                            {
                                UpdateEvent();
                            }
                            return;
                        }
                        //Calibration download information
                        if (MainWindowViewModel.isCheck)
                        {
                            bool isEqual = true;
                            for (int i = 0; i < data.Length; i++)
                            {
                                if (returnData[i] != data[i])
                                {
                                    isEqual = false;
                                    MainWindowViewModel.UpdateErrorResult = 2;
                                    if (UpdateEvent != null)
                                    {
                                        UpdateEvent();
                                    }
                                    return;
                                }
                            }
                            if (isEqual)
                            {
                                MainWindowViewModel.UpdateErrorResult = 3;
                                if (UpdateEvent != null)
                                {
                                    UpdateEvent();
                                }
                            }
                        }
                        MainWindow.productModels.StatusValue = 97;
                        //Run the new program
                        if (MainWindowViewModel.isRuning)
                        {
                            MainWindowViewModel.UpdateErrorResult = 9;
                            if (UpdateEvent != null)
                            {
                                UpdateEvent();
                            }
                            Byte[] addr = new byte[4];
                            try
                            {
                                // The execution address is parsed again from BeginAddress; a parse
                                // failure here is reported as code 8.
                                int pAddress = Convert.ToInt32(MainWindow.productModels.BeginAddress, 16);
                                addr[0] = (byte)((pAddress >> 24) & 0xFF);
                                addr[1] = (byte)((pAddress >> 16) & 0xFF);
                                addr[2] = (byte)((pAddress >> 8) & 0xFF);
                                addr[3] = (byte)(pAddress & 0xFF);
                                if (Isp_Execute(addr))
                                {
                                    MainWindowViewModel.UpdateErrorResult = 10;
                                }
                                else
                                {
                                    MainWindowViewModel.UpdateErrorResult = 11;
                                }
                            }
                            catch
                            {
                                MainWindowViewModel.UpdateErrorResult = 8;
                            }
                        }
                        else
                        {
                            MainWindowViewModel.UpdateErrorResult = 9;
                        }
                        if (UpdateEvent != null)
                        {
                            UpdateEvent();
                        }
                        MainWindow.productModels.StatusValue = 99;
                    }
                }
            }
        }
        #endregion

        #region Update Firmware
        /// <summary>
        /// Reads arrayLength bytes from startAddressPage, patches one to four bytes from text into
        /// that copy and returns it, or returns an empty array when the read or the text is
        /// unusable; address is the absolute target and header an extra hex offset added to it.
        /// </summary>
        private byte[] UpdateData(string header, string text, int address, int arrayLength, int startAddressPage)
        {
            int startAddress = startAddressPage;

            // "X2" gives at least two hex digits with no prefix, a form Isp_Read parses.
            byte[] data = Isp_Read(startAddress.ToString("X2"), arrayLength);
            if (data == null || data.Length < 1) { return new byte[0]; }

            int pHeader;
            // A header of exactly "C" maps to 12 directly; any other header is parsed as hex, and
            // "C" parsed as hex would also give 12.
            if (!header.Equals("C")) { pHeader = Convert.ToInt32(header, 16); }
            else { pHeader = 12; }

            // Offset into the read buffer: a page at 0x1000, address 0x1010 and header "4" give
            // 0x1010 + 4 - 0x1000 = 0x14 = 20. An offset past the buffer throws, which
            // UpdateDataReadTab turns into false.
            int pendAddress = address + pHeader - startAddress;
            byte[] pDate = ControlUtils.StrToHexByte(text);
            if (pDate == null || pDate.Length < 1) { return new byte[0]; }
            // Fewer than four patch bytes are accepted only when DataLengthRead is not a multiple
            // of 4, and then they are stored in their given order.
            if (pDate.Length < 4 && (Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16) % 4 == 0))
            { return new byte[0]; }
            if (pDate.Length < 4 && (Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16) % 4 != 0))
            {
                switch (pDate.Length)
                {
                    case 0: { return new byte[0]; }
                    case 1: { data[pendAddress] = pDate[0]; break; }
                    case 2: { data[pendAddress + 1] = pDate[1]; data[pendAddress] = pDate[0]; break; }
                    case 3: { data[pendAddress + 2] = pDate[2]; data[pendAddress + 1] = pDate[1]; data[pendAddress] = pDate[0]; break; }
                }
            }
            else
            {
                // With four or more bytes only the first four are used, stored reversed: converted
                // bytes 11 22 33 44 land as 44 33 22 11.
                data[pendAddress] = pDate[3];
                data[pendAddress + 1] = pDate[2];
                data[pendAddress + 2] = pDate[1];
                data[pendAddress + 3] = pDate[0];
            }
            return data;
        }

        /// <summary>
        /// Patches memory at address by read-modify-write. A FlashSector page holding the address
        /// is read, patched, erased and written back in packets; if no sector page holds it, the
        /// DataLengthRead bytes at BeginAddress are read, patched and written back without any
        /// erase. Returns false on any failed step or exception.
        /// </summary>
        public bool UpdateDataReadTab(string header, string text, int address)
        {
            try
            {
                // sendData, the packet size, starts at IspDataLength and shrinks to the smallest
                // page size met so far while walking the sectors.
                int sendData = MainWindowViewModel.IspDataLength;
                int Bytenum = 0;
                int pFlash = 0;
                int pendFlash = 0;
                bool isUpdated = false;
                // Each FlashSector entry holds hex strings for start address, page count and page
                // size, in that index order.
                for (int i = 0; i < MainWindowViewModel.FlashSector.Count; i++)
                {
                    Bytenum = Convert.ToInt32(MainWindowViewModel.FlashSector[i][2], 16);//page size
                    pFlash = Convert.ToInt32(MainWindowViewModel.FlashSector[i][0], 16);//page start address
                    int PageNume = Convert.ToInt32(MainWindowViewModel.FlashSector[i][1], 16);//number of pages
                    if (Bytenum < sendData)
                    {
                        sendData = Bytenum;//Choose a minimum read page size number
                    }
                    // Pages are walked in order, pFlash stepping by one page size, and the search
                    // stops at the first page whose half-open range holds address.
                    for (int j = 0; j < PageNume; j++)
                    {
                        pendFlash = pFlash + Bytenum;
                        if (address >= pFlash && address < pendFlash)
                        {
                            byte[] iMem = UpdateData(header, text, address, Bytenum, pFlash);
                            MainWindow.productModels.StatusValue = 5; //download progress bar
                            if (iMem != null && iMem.Length != 0)
                            {
                                // The page is erased only after the patched copy exists, so a
                                // failed read or patch leaves the page untouched.
                                if (GetPageNumber(pFlash.ToString("X2")))
                                {
                                    if (!Isp_EraseDefinedMemory(pageNumber, pageNumber))
                                    {
                                        return false;
                                    }
                                }
                                else
                                {
                                    return false;
                                }
                                MainWindow.productModels.StatusValue = 10;
                                // Example: page size 1000 with sendData 256 gives 3 full packets
                                // plus one of 1000 % 256 = 232 bytes, 4 in total.
                                int packaNum = Bytenum / sendData;
                                if (Bytenum % sendData != 0)
                                { packaNum++; }

                                // Progress is set to 10 after the erase and then grows by
                                // PercentCount(packaNum, 90) per packet.
                                Single perActual = ControlUtils.PercentCount(packaNum, 90);
                                //Writing memory
                                for (int k = 0; k < packaNum; k++)
                                {
                                    byte[] data;
                                    if ((k == packaNum - 1) && (Bytenum % sendData != 0))
                                    {
                                        data = new byte[Bytenum % sendData];
                                        for (int l = 0; l < data.Length; l++)
                                        {
                                            data[l] = iMem[k * sendData + l];
                                        }
                                    }
                                    else
                                    {
                                        data = new byte[sendData];
                                        for (int l = 0; l < sendData; l++)
                                        {
                                            data[l] = iMem[k * sendData + l];
                                        }
                                    }
                                    // A failed packet returns false with the earlier packets of
                                    // the page already written.
                                    if (!Isp_Write(pFlash.ToString("X2"), data, data.Length, 0))
                                    {
                                        return false;
                                    }
                                    pFlash = pFlash + sendData;
                                    MainWindow.productModels.StatusValue = MainWindow.productModels.StatusValue + perActual;//downloadprocess bar
                                }
                            }
                            else
                            {
                                return false;
                            }
                            isUpdated = true;
                            break;
                        }
                        else
                        {
                            pFlash = pendFlash;
                        }
                    }
                    // A match ends the method with true; otherwise the next sector is searched.
                    if (isUpdated)
                    {
                        return true;
                    }
                }
                // The fallback writes back at BeginAddress rather than at a page start, and never
                // erases first.
                if (!isUpdated)
                {
                    Bytenum = Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16);
                    pFlash = Convert.ToInt32(MainWindow.productModels.BeginAddress, 16);
                    sendData = MainWindowViewModel.IspDataLength;

                    // The length is rounded up to a multiple of 4: DataLengthRead "E" (14) becomes
                    // 16.
                    if (Bytenum % 4 != 0)
                    {
                        int lenDiff = 4 - (Bytenum % 4);
                        Bytenum = Bytenum + lenDiff;
                    }
                    byte[] iMem = UpdateData(header, text, address, Bytenum, pFlash);
                    MainWindow.productModels.StatusValue = 5;
                    if (iMem != null && iMem.Length != 0)
                    {
                        // In this path the packet size is IspDataLength, or the whole length when
                        // that is smaller.
                        if (Bytenum < sendData)
                        {
                            sendData = Bytenum;
                        }
                        int packaNum = Bytenum / sendData;
                        if (Bytenum % sendData != 0)
                        { packaNum++; }

                        // Progress starts from 5 here and grows by PercentCount(packaNum, 95) per
                        // packet.
                        Single perActual = ControlUtils.PercentCount(packaNum, 95);
                        //Writing memory
                        for (int j = 0; j < packaNum; j++)
                        {
                            byte[] data;
                            if ((j == packaNum - 1) && (Bytenum % sendData != 0))
                            {
                                data = new byte[Bytenum % sendData];
                                for (int l = 0; l < data.Length; l++)
                                {
                                    data[l] = iMem[j * sendData + l];
                                }
                            }
                            else
                            {
                                data = new byte[sendData];
                                for (int l = 0; l < sendData; l++)
                                {
                                    data[l] = iMem[j * sendData + l];
                                }
                            }
                            if (!Isp_Write(pFlash.ToString("X2"), data, data.Length, 0))
                            {
                                return false;
                            }
                            pFlash = pFlash + sendData;
                            MainWindow.productModels.StatusValue = MainWindow.productModels.StatusValue + perActual;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch
            {
                // Any exception, such as a patch offset outside the buffer or an unparsable sector
                // value, gives false.
                return false;
            }
            return true;
        }
        #endregion
        #endregion
    }
}
