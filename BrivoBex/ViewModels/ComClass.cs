/*
 * Programs a microcontroller over a serial COM port through native functions exported by
 * IspDeviceDll.dll. The instance methods turn hex or decimal strings into native arguments, pass
 * every 32-bit address as four big-endian bytes, and keep results in static fields and in
 * MainWindowViewModel's shared static state. Isp_GetMcuInfo fills PID, which Isp_GetFlashSize
 * reads afterwards, so the MCU info read has to come first. UpdateFirmWare checks and aligns an
 * image, picks an erase mode, then makes either one combined Isp_WriteDatas call or, when
 * M3101Flag is set, separate erase, write, CRC and go calls, reporting each outcome as a numeric
 * UpdateErrorResult through UpdateEvent. UpdateDataReadTab patches a few bytes in flash by reading
 * back the region that holds them, editing it and rewriting it in blocks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace BrivoBex.ViewModels
{
    public class ComClass
    {
        #region Dll引用(单片机下载器dll引用)

        /// <summary>
        /// Each declaration binds to an export of IspDeviceDll.dll. SetLastError lets a caller
        /// fetch the native error with Marshal.GetLastWin32Error right after a failed call.
        /// Isp_Open returns this int unchanged.
        /// </summary>
        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern int Isp_OpenDev(uint portNo, uint baudRate, int timeout);

        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern void Isp_CloseDev();

        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern bool Isp_GetProtcetStatus();

        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern bool Isp_RemoveReadProtection();

        /// <summary>
        /// The native side writes an ANSI string into the StringBuilder. The length argument is the
        /// capacity the caller allocated, which is 32 in Isp_GetMcuInfo below.
        /// </summary>
        [DllImport("IspDeviceDll.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool Isp_GetMcuInfo(
            StringBuilder productpid,
            UInt32 length);

        /// <summary>
        /// Isp_GetFlashSize stores the returned value in flashCap and treats 0 as failure.
        /// </summary>
        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern int Isp_GetFlashInfo(byte[] address);

        [DllImport("IspDeviceDll.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool Isp_GetProductVersion(
            StringBuilder firmversion,
            UInt32 length);

        [DllImport("IspDeviceDll.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool Isp_GetChipType(
            StringBuilder types,
            UInt32 length);

        /// <summary>
        /// The byte count is a single byte, so one call covers at most 255 bytes.
        /// </summary>
        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern bool Isp_ReadOptionWord(
            byte[] optionAddess,
            byte[] data,
            byte optByteNum);

        /// <summary>
        /// Isp_Read passes its count cast to byte here and returns the buffer only when this
        /// reports true.
        /// </summary>
        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern bool Isp_ReadData(
            byte[] addess,
            byte[] data,
            byte byteNum);

        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern bool Isp_EraseAllMemory();

        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern bool Isp_EraseDefinedMemory(int startPage, int endPage);

        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern bool Isp_Execute(byte[] startAdd);

        /// <summary>
        /// Writes sendNum bytes of downloadData, starting at index arrayOffset, to the four-byte
        /// big-endian address in writeAdd.
        /// </summary>
        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern bool Isp_WriteData(
            byte[] writeAdd,
            byte[] downloadData,
            int sendNum,
            int arrayOffset);

        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern void GetProgressValueCallBack(
            IntPtr cb);

        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern float GetProgressData();

        /// <summary>
        /// UpdateFirmWare uses this as a single call that erases by erase type (0, 1 or 2), writes
        /// count chunks of at most maxlength bytes and fills readbytes with read-back data when
        /// readflag is set. Any nonzero return is copied straight into UpdateErrorResult.
        /// </summary>
        [DllImport("IspDeviceDll.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern int Isp_WriteDatas(
            string address,
            byte[] bytes,
            byte[] readbytes,
            string info,
            int length,
            int maxlength,
            int count,
            int erase,
            bool readflag);

        //M4101 Download Interface

        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern int IspOpenDev_M(
            UInt32 portNo,
            UInt32 baudRate,
            int timeout);

        /// <summary>
        /// The _M entry points below are the ones UpdateFirmWare uses when M3101Flag is set. There,
        /// erase, write, CRC download and go are separate calls, all taking four-byte big-endian
        /// addresses.
        /// </summary>
        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern bool IspGet_M(
            byte[] data,
            int length);

        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern bool IspWriteOptionBytes_M(
            byte[] data,
            byte[] address,
            byte length);

        /// <summary>
        /// UpdateFirmWare treats 0 as success, maps 1 to result code 14 and 2 to 15, and maps any
        /// other value to 8.
        /// </summary>
        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern int IspWrite_M(
            byte[] data,
            byte[] address,
            int length);

        /// <summary>
        /// UpdateFirmWare passes one byte per page number here. The _Ex variant below takes two
        /// big-endian bytes per page and is chosen when ComPid is 3.
        /// </summary>
        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern bool IspErase_M(
            byte[] data,
            byte length);

        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern bool IspEraseAll_M();

        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern bool IspErase_M_Ex(
            byte[] data,
            byte length);

        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern bool IspEraseAll_M_Ex();

        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern bool IspGo_M(
            byte[] address);

        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern int IspCRCCheck_M(
            byte[] address);

        /// <summary>
        /// Each buffer is paired with its length. UpdateFirmWare sends a four-byte address, a
        /// four-byte length and a four-byte CRC, all big-endian.
        /// </summary>
        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern bool IspCRCDownload_M(
            byte[] address,
            int addLength,
            byte[] length,
            int lenLength,
            byte[] crc,
            int crcLength);

        /// <summary>
        /// Returns 0 on success, as Isp_ReadOptionWord checks. The length argument there is the
        /// byte count minus one.
        /// </summary>
        [DllImport("IspDeviceDll.dll",SetLastError = true)]
        public static extern int IspReadOptionBytes_M(
            byte[] data,
            byte[] address,
            byte length);

        [DllImport("IspDeviceDll.dll",SetLastError = true)]
        public static extern bool IspRemoveReadProtection_M(
            byte[] address,
            byte length,
            byte res,
            byte number);

        /// <summary>
        /// Sends wLength raw bytes and reads up to rLength bytes back into readdata.
        /// </summary>
        [DllImport("IspDeviceDll.dll", SetLastError = true)]
        public static extern int Isp_Debug(
            byte[] writedata,
            int wLength,
            byte[] readdata,
            int rLength);

        #endregion

        /// <summary>
        /// Signature for UpdateEvent handlers. Handlers get no arguments and read
        /// MainWindowViewModel.UpdateErrorResult to learn what happened.
        /// </summary>
        public delegate void Handle();
        /// <summary>
        /// Raised after each UpdateErrorResult value that UpdateFirmWare reports. Being static, it
        /// reaches handlers whichever instance raises it, and it keeps them referenced until they
        /// are removed.
        /// </summary>
        public static event Handle UpdateEvent;

        /// <summary>
        /// Set by Isp_GetMcuInfo and checked by Isp_GetFlashSize, so it holds whatever the most
        /// recent successful read returned.
        /// </summary>
        public static string PID = string.Empty;
        /// <summary>
        /// Set by Isp_GetFlashSize. It is 0 after a bad address or a failed native query.
        /// </summary>
        public static int flashCap = 0;                     
        /// <summary>
        /// Cleared to empty when a version read fails, so a failed read leaves no stale version
        /// behind.
        /// </summary>
        public static string firmwareVer = string.Empty;    
        public static bool comReadProtect = false;          
    
        public static bool ComClassFlag = false;

        public ComClass()
        {
        } 
        /// <summary>
        /// Strips "COM" from the port name, whatever its case, and parses the number. For example
        /// "com3 " becomes "COM3 ", then "3 ", then 3. Baud rate and timeout are parsed as decimal.
        /// </summary>
        public int Isp_Open(string portName, string baudRate, string timeout)
        {
            try
            {
                UInt32 mComPort = Convert.ToUInt32(portName.ToUpper().Replace("COM", "").Trim(' '));
                UInt32 mComBaudrate = Convert.ToUInt32(baudRate);
                int TimeOut = Convert.ToInt32(timeout);       
                return Isp_OpenDev(mComPort, mComBaudrate, TimeOut);
            }
            catch
            {
                // A null port name or an unparsable or out-of-range number ends here with 4, and
                // the native open is never called.
                return 4;
            }
        }

        //M4101 Open
        public int IspM_Open(string portName, string baudRate, string timeout)
        {
            // Parses its arguments the same way as Isp_Open, then calls the _M open instead. Parse
            // failures also return 4.
            try
            {
                UInt32 comPort = Convert.ToUInt32(portName.ToUpper().Replace("COM","").Trim(' '));
                UInt32 comBaudrate = Convert.ToUInt32(baudRate);
                int time_Out = Convert.ToInt32(timeout);
                return IspOpenDev_M(comPort, comBaudrate, time_Out);
            }
            catch
            {
                return 4;
            }
        }

        /// <summary>
        /// Reads the product id into a 32-character buffer, keeps the text in PID and its hex value
        /// in MainWindowViewModel.ComPid. For example "0431" gives 0x431.
        /// </summary>
        public bool Isp_GetMcuInfo()
        {
            StringBuilder pid = new StringBuilder(32);
            pid.Clear();
            if (Isp_GetMcuInfo(pid, 32))
            {
                ComClass.PID = pid.ToString();
                try
                {
                    // Convert.ToInt32 with base 16 also accepts a leading "0x". Anything it
                    // rejects sets ComPid to 0xfff, and the method still returns true because the
                    // native read succeeded.
                    MainWindowViewModel.ComPid = Convert.ToInt32(PID ,16);
                }
                catch
                {
                    MainWindowViewModel.ComPid = 0xfff;
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the native success flag. firmwareVer always reflects this call: the version text
        /// on success, empty on failure.
        /// </summary>
        public bool Isp_GetVersion()
        {
            StringBuilder version = new StringBuilder(32);
            version.Clear();
            if (!Isp_GetProductVersion(version, 32))
            {
                ComClass.firmwareVer = string.Empty;
                return false;
            }
            else
            {
                ComClass.firmwareVer = version.ToString();
                return true;
            }
        }

        /// <summary>
        /// Parses the hex start address and sends it as four big-endian bytes. For example
        /// "08000000" becomes {0x08, 0x00, 0x00, 0x00}. Values above 0x7FFFFFFF parse to negative
        /// ints, but the shifts still yield the right bytes.
        /// </summary>
        public bool Isp_GetFlashSize(string address) 
        {
            byte[] adds = new byte[4];
            try
            {
                int flashStartAddress = Convert.ToInt32(address, 16);
                adds[0] = (byte)(flashStartAddress >> 24);
                adds[1] = (byte)(flashStartAddress >> 16);
                adds[2] = (byte)(flashStartAddress >> 8);
                adds[3] = (byte)flashStartAddress;
            }
            catch
            {
               ComClass.flashCap = 0;
               return false;
            }
            // The native return is the capacity itself, so 0 doubles as the failure signal.
            ComClass.flashCap = Isp_GetFlashInfo(adds);

            if (ComClass.flashCap == 0)
            {
                return false;
            }
            else
            {
                //PID: 0431  0433
                if (PID == "0431" || PID == "0433")
                {
                    if (flashCap != 512)
                    {
                        flashCap = 512;
                    }
                }
                return true;  
            }
        }
        #region ReadOption
        /// <summary>
        /// optNumber is a hex byte count. Counts below IspDataLength use the option-word commands.
        /// Larger counts are read as plain data in IspDataLength chunks through the shared
        /// deviceCom instance. result is written only on the _M branch. Every failure returns an
        /// empty array, never null.
        /// </summary>
        public byte[] Isp_ReadOptionWord(string optAddress, string optNumber, ref int result)
        {    //read option byte
            try
            {
                int length = Convert.ToInt32(optNumber, 16);

                // A zero or negative count returns empty before any address parsing or device
                // call.
                if (length <= 0)
                {
                    return new byte[0];
                }
                if (length < MainWindowViewModel.IspDataLength)
                {
                    byte[] adds = new byte[4];
                    int begin_Address = Convert.ToInt32(optAddress, 16);
                    adds[0] = (byte)(begin_Address >> 24);
                    adds[1] = (byte)(begin_Address >> 16);
                    adds[2] = (byte)(begin_Address >> 8);
                    adds[3] = (byte)begin_Address;
                    byte[] optionsbuff = new byte[length];
                    if (MainWindowViewModel.M3101Flag && !MainWindowViewModel.IsM3101)
                    {
                        // The _M call gets the count minus one, so a 16-byte request passes 15.
                        // Only a return of 0 yields the buffer.
                        result = IspReadOptionBytes_M(optionsbuff, adds, (byte)(length-1));
                        if (result == 0)
                        {
                            return optionsbuff;
                        }
                        return new byte[0];
                    }
                    bool ispreturn = Isp_ReadOptionWord(adds, optionsbuff, (byte)length);
                    if (ispreturn)
                    {
                        // The bytes are unsigned, so the sum is 0 only when every byte is 0. In
                        // that case the option bytes are read once more and the second result is
                        // returned as it is. If that second read fails, control falls through to
                        // the empty return at the end.
                        int optionsize = 0;
                        for (int i = 0; i < length; i++)
                        {
                            optionsize += optionsbuff[i];
                        }
                        if (optionsize == 0 )
                        {
                            ispreturn = Isp_ReadOptionWord(adds, optionsbuff, (byte)length);
                            if (ispreturn)
                            {
                                return optionsbuff;
                            }
                        }
                        else
                        {
                            return optionsbuff;
                        }
                    }
                }
                else
                {
                    List<byte> list = new List<byte>();
                    byte[] buff = new byte[0];
                    // Only reached when length is at least IspDataLength. Example: with
                    // IspDataLength 256, length 600 gives 3 chunks of 256, 256 and 88 bytes.
                    // totalNum is 1 only when length equals IspDataLength exactly.
                    int totalNum = (int) Math.Ceiling((double) length / (double) MainWindowViewModel.IspDataLength);  
                    string addr = optAddress;                  
                    for (int i = 0; i < totalNum; i++)
                    {
                        if (totalNum == 1)
                        {
                            buff = MainWindowViewModel.deviceCom.Isp_Read(addr, length);  //Read data
                        }
                        else if (i == totalNum - 1)
                        {
                            int lastLength = ((int)length - MainWindowViewModel.IspDataLength * i);
                            buff = MainWindowViewModel.deviceCom.Isp_Read(addr, lastLength);  //Read data
                        }
                        else
                        {
                            buff = MainWindowViewModel.deviceCom.Isp_Read(addr, MainWindowViewModel.IspDataLength);  //Read data
                        }
                        // One empty chunk discards everything read so far and the whole call
                        // returns empty.
                        if (buff == null || buff.Length < 1)
                        {
                            return new byte[0];
                        }
                        list.AddRange(buff);
                        // Advances the address by one chunk and formats it as eight uppercase hex
                        // digits. For example "08000000" becomes "08000100" with a chunk of 256.
                        // Any "0x" prefix on the original address is dropped from the second chunk
                        // on.
                        int tempint = Convert.ToInt32(addr, 16);
                        tempint = tempint + MainWindowViewModel.IspDataLength;
                        addr = tempint.ToString("X").PadLeft(8, '0');
                    }
                    if (list == null || list.Count < 1)
                    {
                        return new byte[0];
                    }
                    return list.ToArray();
                }
            }
            catch
            {
            }
            return new byte[0];
        }
        #endregion

        /// <summary>
        /// Reads number bytes from a hex address. A count of 0 or less, an unparsable address or a
        /// native failure all give an empty array, so callers test the length rather than null.
        /// </summary>
        public byte[] Isp_Read(string address, int number)
        {
            if (number <= 0)
            {
                return new byte[0];
            }
            byte[] adds = new byte[4];
            try
            {
                int tempInt = Convert.ToInt32(address, 16);
                adds[0] = (byte)(tempInt >> 24);
                adds[1] = (byte)(tempInt >> 16);
                adds[2] = (byte)(tempInt >> 8);
                adds[3] = (byte)tempInt;
                byte[] readData = new byte[number];
                // The count goes to the native call as a single byte, while the buffer is sized
                // from the full int.
                if (Isp_ReadData(adds, readData , (byte)number))
                {
                    return readData;
                }
            }
            catch
            {
            }
            return new byte[0];
        }

        /// <summary>
        /// Parses the address before checking sendNum, so a bad address and a non-positive count
        /// both end in false. Otherwise it returns the native result as it is.
        /// </summary>
        public bool Isp_Write(string address, byte[] downloadData, int sendNum, int arrayOffset)
        {
            try
            {
                byte[] adds = new byte[4];                            
                int tempInt = Convert.ToInt32(address, 16);
                adds[0] = (byte)(tempInt >> 24);
                adds[1] = (byte)(tempInt >> 16);
                adds[2] = (byte)(tempInt >> 8);
                adds[3] = (byte)tempInt;
                if ( sendNum <= 0 )
                {
                	return false;
                }
                return Isp_WriteData(adds, downloadData, sendNum, arrayOffset);
            }
            catch
            {
            }
            return false;
        }

        
        public bool UpdateFirmWare(string beginAddress , byte[] dataReal , bool flagAuto)
        {
            //origin:起始地址,即用于下载到MCU中的地址
            //index: 修正后的地址，用于下载数据，校验时从此处开始
            int origin = 0;
            // index is the address used for page lookup and for the _M write, CRC and go calls.
            // When IsM3101 is set it is offset from origin: by 0x800000 if ComPid is 0xf1,
            // otherwise by 0x100000. For example origin 0x1000 with ComPid 0xf1 gives 0x801000.
            // Otherwise index equals origin.
            int index = 0;
            try
            {
                origin = Convert.ToInt32(beginAddress, 16);
                // The start address must be a multiple of 4. For example 0x08000002 fails here
                // with code 12 and no device call.
                if (origin % 4 != 0)
                {
                    MainWindowViewModel.UpdateErrorResult = 12;
                    UpdateEvent?.Invoke();
                    return false;
                }
                if (MainWindowViewModel.IsM3101)
                {
                    if (MainWindowViewModel.ComPid == 0xf1)
                    {
                        index = origin + 0x800000;
                    }
                    else
                    {
                        index = origin + 0x100000;
                    }
                }
                else
                {
                    index = origin;
                }
            }
            catch
            {
                // An unparsable beginAddress also reports code 12.
                MainWindowViewModel.UpdateErrorResult = 12;
                UpdateEvent?.Invoke();
                return false;
            }
            // The image is aligned against origin, then its usable length is checked. A length of
            // 0 stops with code 1. Any other mismatch reports code 4, and the update goes on only
            // when isContinueUpdate is set, writing just the first realdataLength bytes.
            byte[] realdata = ControlUtils.DataAlignment(dataReal,origin);
            int realdataLength = realdata.Length;
            realdataLength = ControlUtils.DataLengthRight(realdataLength, origin);
            if (realdataLength == 0)
            {
                MainWindowViewModel.UpdateErrorResult = 1;
                UpdateEvent?.Invoke();
                return false;
            }
            else if (realdataLength != realdata.Length)
            {
                MainWindowViewModel.UpdateErrorResult = 4;
                UpdateEvent?.Invoke();
                if (!MainWindowViewModel.isContinueUpdate)
                {
                    return false;
                }
            }
            byte[] downLoadData = new byte[realdataLength];//实际下载数据
            for (int i = 0; i < realdataLength; i++)
            {
                downLoadData[i] = realdata[i];
            }

            MainWindow.productModels.StatusValue = 2;
            // headInfo is only used as the info argument of Isp_WriteDatas on the non-_M path.
            string headInfo = ControlUtils.FlashSectorHandle();

            // Filled by Isp_WriteDatas and compared against downLoadData only when isCheck is set.
            byte[] readbytes = new byte[realdataLength];
            bool isoption = false;
            int eraseType;
            // Example: 1000 bytes with IspDataLength 256 gives 4 chunks.
            int totalNum = (int)Math.Ceiling((double)realdataLength / MainWindowViewModel.IspDataLength);
            //擦除方式选择：0-擦除所有 1-根据写入位置分页擦除 2-不擦除
            if (origin >= Convert.ToInt32(MainWindow.productModels.FlashStartAddress, 16)
                && origin < Convert.ToInt32(MainWindow.productModels.FlashEndAddress, 16))
            {
                // Inside the flash range, a write that overlaps write-protected space stops with
                // code 17 before anything is erased.
                if (ControlUtils.IsWirteProtectUpdate(beginAddress, realdataLength))
                {
                    MainWindowViewModel.UpdateErrorResult = 17;
                    UpdateEvent?.Invoke();
                    return false;
                }
                // With flagAuto the choice is erase all (0) or erase by pages (1). Without it,
                // isEraseAllAuto and the neither-flag case both give 2, and isEraseUsedAuto gives
                // 1.
                if (flagAuto)
                {
                    eraseType = MainWindowViewModel.isEraseAll ? 0 : 1;
                }
                else
                {
                    if (MainWindowViewModel.isEraseAllAuto)
                    {
                        eraseType = 2;
                    }
                    else if (MainWindowViewModel.isEraseUsedAuto)
                    {
                        eraseType = 1;
                    }
                    else
                    {
                        eraseType = 2;
                    }
                }
            }
            else
            {
                // Outside flash nothing is erased and code 5 is reported first. For the
                // option-byte range, verification and running are switched off in the shared
                // static flags, which stay off for later calls too.
                eraseType = 2;
                MainWindowViewModel.UpdateErrorResult = 5;
                UpdateEvent?.Invoke();
                if (origin >= Convert.ToInt32(MainWindow.productModels.OptionsStartAddress, 16)
                 && origin < Convert.ToInt32(MainWindow.productModels.OptionsStartAddress, 16) + Convert.ToInt32(MainWindow.productModels.OptionsSize, 16))
                {
                    isoption = true;
                    MainWindowViewModel.isCheck = false;
                    MainWindowViewModel.isRuning = false;
                }
            }
            // A full erase is refused while any write protection is set, on either path.
            if (eraseType == 0 && MainWindowViewModel.WriteProtect > 0)
            {
                MainWindowViewModel.UpdateErrorResult = 17;
                UpdateEvent?.Invoke();
                return false;
            }
            // Big-endian origin, used by Isp_Execute on the non-_M path. The _M path overwrites
            // these bytes with index before writing.
            byte[] adds = new byte[4];
            adds[0] = (byte)(origin >> 24);
            adds[1] = (byte)(origin >> 16);
            adds[2] = (byte)(origin >> 8);
            adds[3] = (byte)origin;
            if (!MainWindowViewModel.M3101Flag)
            {
                int result2 = Isp_WriteDatas(beginAddress, downLoadData, readbytes, headInfo
                                     , realdataLength, MainWindowViewModel.IspDataLength, totalNum, eraseType, MainWindowViewModel.isCheck);
                if (result2 != 0)
                {
                    MainWindowViewModel.UpdateErrorResult = result2;
                    // For option-byte writes a native code of 0x8 is reported as 13 instead.
                    if (isoption && result2 == 0x8)
                    {
                        MainWindowViewModel.UpdateErrorResult = 13;
                    }
                    UpdateEvent?.Invoke();
                    return false;
                }
                // An option-byte write that succeeded still ends here with code 13 and false, so
                // it never reaches verification or run.
                if (isoption)
                {
                    MainWindowViewModel.UpdateErrorResult = 13;
                    UpdateEvent?.Invoke();
                    return false;
                }
                if (MainWindowViewModel.isCheck)
                {
                    bool result3 = true;
                    // Stops at the first differing byte with code 2. A full match reports code 3.
                    for (int i = 0; i < downLoadData.Length; i++)
                    {
                        if (readbytes[i] != downLoadData[i])
                        {
                            result3 = false;
                            MainWindowViewModel.UpdateErrorResult = 2;
                            UpdateEvent?.Invoke();
                            return false;
                        }
                    }
                    if (result3)
                    {
                        MainWindowViewModel.UpdateErrorResult = 3;
                        UpdateEvent?.Invoke();
                    }
                }
                MainWindow.productModels.StatusValue = 97;
                // Code 9 is announced before the start call. The final 10 or 11 is only announced
                // by the event at the end of the method.
                if (MainWindowViewModel.isRuning)
                {
                    MainWindowViewModel.UpdateErrorResult = 9;
                    UpdateEvent?.Invoke();
                    if (Isp_Execute(adds))
                    {
                        MainWindowViewModel.UpdateErrorResult = 10;
                    }
                    else
                    {
                        MainWindowViewModel.UpdateErrorResult = 11;
                    }
                }
                else
                {
                    MainWindowViewModel.UpdateErrorResult = 9;
                }
            }
            else
            {
                // The _M path erases explicitly before writing. ComPid 3 selects the _Ex erase
                // calls.
                if (eraseType == 0)
                {
                    bool result1 = false;
                    if (MainWindowViewModel.ComPid == 3)
                    {
                        result1 = IspEraseAll_M_Ex();
                    }
                    else
                    {
                        result1 = IspEraseAll_M();
                    }
                    if (!result1)
                    {
                        MainWindowViewModel.UpdateErrorResult = 6;
                        UpdateEvent?.Invoke();
                        return false;
                    }
                }
                else if (eraseType == 1)
                {
                    int beginPage = 0, endPage = 0;
                    // GetPageNumber takes a hex address and leaves its page in
                    // MainWindowViewModel.pageNumber, so that field must be read right after each
                    // call. The first and last byte (index + length - 1) give the page range.
                    if (!ControlUtils.GetPageNumber(index.ToString("X")))
                    {
                        MainWindowViewModel.UpdateErrorResult = 7;
                        UpdateEvent?.Invoke();
                        return false;
                    }
                    beginPage = MainWindowViewModel.pageNumber;
                    if (!ControlUtils.GetPageNumber((index + realdataLength - 1).ToString("X")))
                    {
                        MainWindowViewModel.UpdateErrorResult = 7;
                        UpdateEvent?.Invoke();
                        return false;
                    }
                    endPage = MainWindowViewModel.pageNumber;
                    if (MainWindowViewModel.ComPid == 3)
                    {
                        int length = 127;
                        bool result1 = true;
                        // Pages are sent in batches of at most 127, two big-endian bytes each, so
                        // each call stays within 254 bytes and fits the byte length argument. For
                        // example 300 pages go as 127, 127 and 46. The non-short-circuit & still
                        // ends the loop once a batch fails.
                        for (int i = 0, len = (endPage - beginPage + 1); i < len & result1; i += length)
                        {
                            int tempLength = Math.Min(length, len - i);
                            byte[] erasebyte = new byte[tempLength * 2];
                            for (int ii = 0; ii < tempLength; ii++)
                            {
                                int page = (beginPage + i + ii);
                                erasebyte[ii * 2] = (byte)(page >> 8);
                                erasebyte[ii * 2 + 1] = (byte)(page);
                            }
                            result1 = IspErase_M_Ex(erasebyte, (byte)(tempLength * 2));
                        }
                        if (!result1)
                        {
                            MainWindowViewModel.UpdateErrorResult = 7;
                            UpdateEvent?.Invoke();
                            return false;
                        }
                    }
                    else
                    {
                        // Each page number and the page count go to IspErase_M as single bytes.
                        byte[] erasebyte = new byte[endPage - beginPage + 1];
                        for (int i = 0; i < erasebyte.Length; i++)
                        {
                            erasebyte[i] = (byte)(beginPage + i);
                        }
                        if (!IspErase_M(erasebyte, (byte)erasebyte.Length))
                        {
                            MainWindowViewModel.UpdateErrorResult = 7;
                            UpdateEvent?.Invoke();
                            return false;
                        }
                    }
                }

                MainWindow.productModels.StatusValue = 5;
                // From here the _M write, CRC download and go all use the offset address index.
                adds[0] = (byte)(index >> 24);
                adds[1] = (byte)(index >> 16);
                adds[2] = (byte)(index >> 8);
                adds[3] = (byte)index;
                int result = IspWrite_M(downLoadData, adds, realdataLength); 
                if (result != 0)
                {
                    switch (result)
                    {
                        case 1:
                            MainWindowViewModel.UpdateErrorResult = 14;
                            break;
                        case 2:
                            MainWindowViewModel.UpdateErrorResult = 15;
                            break;
                        default:
                            MainWindowViewModel.UpdateErrorResult = 8;
                            break;
                    }
                    UpdateEvent?.Invoke();
                    return false;
                }
                if (isoption)
                {
                    MainWindowViewModel.UpdateErrorResult = 13;
                    UpdateEvent?.Invoke();
                    return false;
                }
                MainWindow.productModels.StatusValue = 95;
                // The CRC comes from Crc32Mpeg2 over exactly the bytes written and is sent with
                // the address and the length, both big-endian. For example a length of 0x1234
                // becomes {0x00, 0x00, 0x12, 0x34}.
                if (MainWindowViewModel.isCrcDownload)
                {
                    uint crcData = Crc32Mpeg2.ComputeCrc32Mpeg2LittleEndian(downLoadData);
                    byte[] crc = new byte[4];
                    crc[0] = (byte)(crcData >> 24);
                    crc[1] = (byte)(crcData >> 16);
                    crc[2] = (byte)(crcData >> 8);
                    crc[3] = (byte)crcData;
                    byte[] datalength = new byte[4];
                    datalength[0] = (byte)(realdataLength >> 24);
                    datalength[1] = (byte)(realdataLength >> 16);
                    datalength[2] = (byte)(realdataLength >> 8);
                    datalength[3] = (byte)realdataLength;
                    if (!IspCRCDownload_M(adds, 4, datalength, 4, crc, 4))
                    {
                        MainWindowViewModel.UpdateErrorResult = 16;
                        UpdateEvent?.Invoke();
                        return false;
                    }
                }
                MainWindow.productModels.StatusValue = 97;
                // Same run sequence as the non-_M path, using IspGo_M at the offset address.
                if (MainWindowViewModel.isRuning)
                {
                    MainWindowViewModel.UpdateErrorResult = 9;
                    UpdateEvent?.Invoke();
                    if (IspGo_M(adds))
                    {
                        MainWindowViewModel.UpdateErrorResult = 10;
                    }
                    else
                    {
                        MainWindowViewModel.UpdateErrorResult = 11;
                    }
                }
                else
                {
                    MainWindowViewModel.UpdateErrorResult = 9;
                }
            }
            // Announces the final code, which is 9, 10 or 11 here. The method returns true even
            // when the start call failed, and that outcome shows only in code 11.
            UpdateEvent?.Invoke();
            MainWindow.productModels.StatusValue = 99;
            return true;
        }

        //DFU 
        public void UpdateFirmWareDFU(IDictionary<string, byte[]> dataList, bool flagAuto)
        {
            // Segments are written in dictionary enumeration order, and the first failing segment
            // stops the rest. The program is started once, after the last segment, since a
            // started program ends the connection.
            bool run = MainWindowViewModel.isRuning;
            // Counts down so that only the last segment inherits the caller's run flag. For
            // example, with three segments and run true, the flag is set to false, false, then
            // true. If the loop stops early, isRuning keeps false from the failed segment.
            int left = dataList.Count;
            foreach (var item in dataList)
            {
                MainWindowViewModel.isRuning = run && --left == 0;
                string address = item.Key;
                // The key must contain "-". The text before it loses its first two characters and
                // is padded to eight digits. For example "0x8000-..." becomes "0x00008000".
                int index = address.IndexOf("-");
                address = address.Substring(0, index);
                address = address.Substring(2);
                address = address.PadLeft(8, '0');//0x08017FF0
                address = "0x" + address;

                if (!UpdateFirmWare(address, item.Value, flagAuto))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// The bool result is dropped, so callers learn the outcome only through UpdateErrorResult
        /// and UpdateEvent.
        /// </summary>
        public void UpdateFirmWareAuto(bool flagAuto)
        {
            UpdateFirmWare(MainWindow.productModels.BeginAddress, MainWindow.productModels.DataReal, flagAuto);
        }
        #region 读文件编辑
        /// <summary>
        /// startAddressPage is a byte address. The region is read from there through
        /// deviceCom.Isp_Read in IspDataLength chunks, the bytes parsed from text are patched in at
        /// address plus the header offset, and the edited region is returned. Any failed read or
        /// unusable text gives an empty array.
        /// </summary>
        private byte[] UpdateData(string header,string text ,int address, int arrayLength,int startAddressPage)//更新数据
        {

            int beginPage = startAddressPage;
            List<byte> list = new List<byte>();
            int num = (int)Math.Ceiling(arrayLength / (double)MainWindowViewModel.IspDataLength);
            byte[] buff;
            for (int i = 0; i < num; i++)
            {
                if (num == 1)
                {
                    buff = MainWindowViewModel.deviceCom.Isp_Read(beginPage.ToString("X"), arrayLength);  //Read data
                }
                else if (i == num - 1)
                {
                    int lastLength = ((int)arrayLength - MainWindowViewModel.IspDataLength * i);
                    buff = MainWindowViewModel.deviceCom.Isp_Read(beginPage.ToString("X"), lastLength);  //Read data
                }
                else
                {
                    buff = MainWindowViewModel.deviceCom.Isp_Read(beginPage.ToString("X"), MainWindowViewModel.IspDataLength);  //Read data
                }
                if (buff == null || buff.Length < 1)
                {
                    return new byte[0];
                }
                list.AddRange(buff);
                // The hex format and parse cancel out, so this only adds IspDataLength to
                // beginPage.
                int tempint = Convert.ToInt32(beginPage.ToString("X"), 16);               
                tempint += MainWindowViewModel.IspDataLength;
                beginPage = Convert.ToInt32(tempint.ToString("X").PadLeft(8,'0'), 16);
            }
            if (list == null || list.Count < 1)
            {
                return new byte[0];
            }
            byte[] realdatas = list.ToArray();
            int data_Length_Read = 0;
            if (!header.Equals("C"))
            {
                // The header is a hex byte offset added to address. "C" instead means a fixed
                // offset of 12.
                data_Length_Read = Convert.ToInt32(header, 16);                         
            }
            else        //CAL 读数据,需读取12个字节
            {
                data_Length_Read = 12;
            }
           
            // Offset inside the buffer. For example address 0x08000100, header "4" and start
            // 0x08000000 give index 0x104.
            int addressIndex = address + data_Length_Read - startAddressPage;
            byte[] buff1 = ControlUtils.StrToHexByte(text);
            if (buff1 == null || buff1.Length < 1)
            {
                return new byte[0];
            }
            else if (buff1.Length < 4 && Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16) % 4 == 0)
            {
                return new byte[0];
            }
            if ( buff1.Length < 4 && Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16) % 4 != 0)
            {
                switch(buff1.Length)
                {
                    case 0 : 
                       return new byte[0];
                    case 1 :
                        realdatas[addressIndex] = buff1[0];
                        break;
                    case 2 :
                       realdatas[addressIndex + 1] = buff1[1];
                       realdatas[addressIndex]     = buff1[0];
                       break;
                    case 3 :
                        realdatas[addressIndex + 2] = buff1[2];
                        realdatas[addressIndex + 1] = buff1[1];
                        realdatas[addressIndex]     = buff1[0];
                        break;
                }
            }
            else
            {
                // Four or more parsed bytes: the first four are stored reversed and the rest
                // ignored. For example, if StrToHexByte yields {0x12, 0x34, 0x56, 0x78}, the
                // buffer gets 78 56 34 12.
                realdatas[addressIndex] = buff1[3];
                realdatas[addressIndex + 1] = buff1[2];
                realdatas[addressIndex + 2] = buff1[1];
                realdatas[addressIndex + 3] = buff1[0];
            }      
            return realdatas;
        }

        /// <summary>
        /// Each FlashSector row holds hex strings: start address in [0], sector count in [1] and
        /// sector size in [2]. The sectors are walked in order to find the one that holds address.
        /// That sector is read back, patched, erased by page and rewritten in blocks. Any failure
        /// or exception returns false.
        /// </summary>
        public bool UpdateDataReadTab(string header, string text, int address)//更新数据
        {
            try
            {
                //add 2018-03-27 calculate block size for different package
                int blockLength = MainWindowViewModel.IspDataLength;  //单次写入大小
                //end

                int arrayLength = 0;
                int beginPage = 0;
                int endPage = 0;
                bool flag = false;
                for (int i = 0; i < MainWindowViewModel.FlashSector.Count; i++)
                {
                    //add 2018-03-27 calculate block size for different package
                    arrayLength = Convert.ToInt32(MainWindowViewModel.FlashSector[i][2], 16);//数组长度
                    beginPage = Convert.ToInt32(MainWindowViewModel.FlashSector[i][0], 16);
                    int sectorNum = Convert.ToInt32(MainWindowViewModel.FlashSector[i][1], 16);
                    // blockLength shrinks to the smallest sector size seen so far and keeps that
                    // value for later rows. For example a 0x80-byte sector gives 128-byte blocks.
                    if (arrayLength < blockLength)
                    {
                        blockLength = arrayLength;
                    }
                    //end
                    for (int j = 0; j < sectorNum; j++)
                    {
                        endPage = beginPage + arrayLength;//截至地址
                        if (address >= beginPage && address < endPage)//修改地址是否在范围内
                        {
                            byte[] realdata = UpdateData(header ,text, address, arrayLength, beginPage);
                            MainWindow.productModels.StatusValue = 5;
                            if (realdata != null && realdata.Length != 0)
                            {
                                // Only the page of the sector start is erased, so the sector is
                                // taken to be one page.
                                if (ControlUtils.GetPageNumber(beginPage.ToString("X")))
                                {
                                    if (!Isp_EraseDefinedMemory(MainWindowViewModel.pageNumber, MainWindowViewModel.pageNumber))
                                    {
                                        return false;
                                    }
                                }
                                else
                                {
                                    return false;
                                }
                                MainWindow.productModels.StatusValue = 10;
                                // Block count rounded up. For example a 1024-byte sector with
                                // 256-byte blocks gives 4 writes, the last one possibly shorter.
                                int num2 = (int)arrayLength / blockLength;
                                if (arrayLength % blockLength != 0)
                                {
                                    num2++;
                                }
                                // Each block adds an equal share of 90 to StatusValue, on top of
                                // the 10 set above.
                                float val = ControlUtils.PercentCount(num2, 90);
                                for (int count = 0; count < num2; count++)
                                {
                                    byte[] downloadData;
                                    if (count == num2 - 1 && arrayLength % blockLength != 0)
                                    {
                                        downloadData = new byte[arrayLength % blockLength];
                                        for (int i1 = 0; i1 < downloadData.Length; i1++)
                                        {
                                            downloadData[i1] = realdata[count * blockLength + i1];
                                        }
                                    }
                                    else
                                    {
                                        downloadData = new byte[blockLength];
                                        for (int i1 = 0; i1 < blockLength; i1++)
                                        {
                                            downloadData[i1] = realdata[count * blockLength + i1];
                                        }
                                    }
                                    if (!Isp_Write(beginPage.ToString("X"), downloadData, downloadData.Length, 0))
                                    {
                                        return false;
                                    }
                                    beginPage += blockLength;
                                    MainWindow.productModels.StatusValue += val;
                                }
                            }
                            else
                            {
                                return false;
                            }
                            flag = true;
                            break;
                        }
                        // No match yet, so the next sector starts where this one ends.
                        beginPage = endPage;
                    }
                    if (flag)
                    {
                        return true;
                    }
                }
                // An address outside every sector edits the read-tab region from ReadBeginAddress
                // instead. No erase is issued on this path.
                if (!flag)//不在范围内正常编辑
                {
                    arrayLength = Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16);
                    beginPage = Convert.ToInt32(MainWindow.productModels.ReadBeginAddress, 16);
                    //add 2018-03-27 calculate block size for different package
                    blockLength = MainWindowViewModel.IspDataLength;
                    // The length is rounded up to a multiple of 4. For example 0x0E (14) becomes
                    // 16.
                    if (arrayLength % 4 != 0)
                    {
                        int fillLength = 4 - arrayLength % 4;
                        arrayLength += fillLength;
                    }
                    byte[] realdata = UpdateData(header, text,address, arrayLength, beginPage);
                    MainWindow.productModels.StatusValue = 5;
                    if (realdata != null && realdata.Length != 0)
                    {
                        if (arrayLength < blockLength)
                        {
                            blockLength = arrayLength;
                        }
                        //end
                        int num2 = (int)arrayLength / blockLength;
                        if (arrayLength % blockLength != 0)
                        {
                            num2++;
                        }
                        // Here the per-block share is 95, added after the StatusValue of 5.
                        float val = ControlUtils.PercentCount(num2, 95);
                        for (int count = 0; count < num2; count++)
                        {

                            byte[] downloadData;
                            if (count == num2 - 1 && arrayLength % blockLength != 0)
                            {
                                downloadData = new byte[arrayLength % blockLength];
                                for (int i1 = 0; i1 < downloadData.Length; i1++)
                                {
                                    downloadData[i1] = realdata[count * blockLength + i1];
                                }
                            }
                            else
                            {
                                downloadData = new byte[blockLength];
                                for (int i1 = 0; i1 < blockLength; i1++)
                                {
                                    downloadData[i1] = realdata[count * blockLength + i1];
                                }

                            }
                            if (!Isp_Write(beginPage.ToString("X"), downloadData, downloadData.Length, 0))
                            {
                                return false;
                            }
                            beginPage += blockLength;
                            MainWindow.productModels.StatusValue += val;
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
                return false;
            }
            return true;
        }
        #endregion
    }
}
