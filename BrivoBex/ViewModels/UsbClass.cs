/*
 * Wraps the native DfuDeviceSDK.dll for devices in DFU mode through P/Invoke. The constructor
 * walks a native linked list of DFUDEVICE_INFO records and turns each into a managed DfuDevice.
 * The instance methods act on MainWindowViewModel.DfuDevice.Point, so a device must be selected
 * there before any read, write or erase. Read protection is tracked in the static dfuReadProtect
 * field and mirrored into the SDK through Dfu_SetProtectValue. The static events tell listeners
 * about changes, and UpdateEvent listeners read MainWindowViewModel.UpdateErrorResult, which is
 * set just before each raise. Progress goes to MainWindow.productModels.StatusValue.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BrivoBex.ViewModels
{
    public class UsbClass
    {
        /// <summary>
        /// 与设备通信方式
        /// </summary>
        [DllImport("DfuDeviceSDK.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern IntPtr Dfu_GetDevice();

        /// <summary>
        /// Fills the unmanaged buffer and returns the number of bytes read. The wrappers below pass
        /// this count to Marshal.Copy and treat 0 as a failed read.
        /// </summary>
        [DllImport("DfuDeviceSDK.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern int Dfu_Read(IntPtr hDevice, string address, int length, int maxlength, IntPtr bytes);

        /// <summary>
        /// The optional parameters are filled in at each C# call site. A call with only four
        /// arguments sends isOptionBytes false, wValue 2, setProtect false and isReconnect false.
        /// </summary>
        [DllImport("DfuDeviceSDK.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool Dfu_Write(IntPtr hDevice, string address, byte[] bytes, int length, bool isOptionBytes = false, int wValue = 2, bool setProtect = false, bool isReconnect = false);

        /// <summary>
        /// Performs a whole firmware transfer in one call. UpdateFirmWare treats a return of 0 as
        /// success and stores any other value as UpdateErrorResult. When readflag is true,
        /// readbytes receives the data read back for verification.
        /// </summary>
        [DllImport("DfuDeviceSDK.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern int Dfu_WriteData(IntPtr hdevice, string address, byte[] bytes, byte[] readbytes, string info, int length, int maxlength, int count, int erase, bool readflag);
        [DllImport("DfuDeviceSDK.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern void Dfu_Close(IntPtr hDevice);


        [DllImport("DfuDeviceSDK.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool Dfu_Erase(IntPtr hDevice, string address);


        [DllImport("DfuDeviceSDK.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool Dfu_EraseAll(IntPtr hDevice);


        [DllImport("DfuDeviceSDK.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool Dfu_RunProgram(IntPtr hDevice, string address);

        /// <summary>
        /// The SDK keeps its own protect flag. These two calls read it and set it.
        /// </summary>
        [DllImport("DfuDeviceSDK.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern bool Dfu_GetProtectValue();

        [DllImport("DfuDeviceSDK.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern void Dfu_SetProtectValue(bool value);

        [DllImport("DfuDeviceSDK.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern void GetProgressValueCallBack(IntPtr cb);

        [DllImport("DfuDeviceSDK.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern float GetProgressData();

        /// <summary>
        /// Pack 1 with sequential layout must match the native record byte for byte. StructLayout
        /// defaults to CharSet.Ansi, so each ByValTStr field is an inline ANSI char array of
        /// SizeConst bytes. Changing the order or a size shifts every later field, including the
        /// next pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DFUDEVICE_INFO
        {
            /// <summary>
            /// Points to the following record. IntPtr.Zero ends the list.
            /// </summary>
            public IntPtr next;
            public IntPtr Hdevice;
            public int MaxLength;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string DeviceString;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string Name;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Content;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Pid;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Vid;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Id;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Size;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Flash;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Version;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string Factory;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Product;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string SerialNumber;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Type;
        }

        /// <summary>
        /// Stays null, not an empty list, when enumeration finds no device.
        /// </summary>
        public List<DfuDevice> DfuDevices;


        /// <summary>
        /// Static, so every UsbClass instance shares one read-protect state.
        /// </summary>
        public static bool dfuReadProtect = false;

        public static bool UsbClassFlag = false;

        /// <summary>
        /// The events are static, so subscriptions survive the creation of a new UsbClass.
        /// </summary>
        public delegate void Handle();
        public static event Handle ProtectEvent;
        public static event Handle UnProtectEvent;
        public static event Handle UpdateEvent;

        public UsbClass()
        {
            List<DFUDEVICE_INFO> listDFUDEVICE_INFO = new List<DFUDEVICE_INFO>();
            DfuDevices = null;
            // Returns the head of the device list, or IntPtr.Zero when there is none.
            IntPtr summaryAddress = Dfu_GetDevice();
            IntPtr IntPtrTemp = summaryAddress;
            while (IntPtrTemp != IntPtr.Zero)
            {
                // Each record is copied into a managed struct, and its next field moves the walk
                // to the following node.
                DFUDEVICE_INFO dfUdevice_info = (DFUDEVICE_INFO)Marshal.PtrToStructure(IntPtrTemp, typeof(DFUDEVICE_INFO));
                listDFUDEVICE_INFO.Add(dfUdevice_info);

                IntPtrTemp = dfUdevice_info.next;
            }

            if (listDFUDEVICE_INFO.Count > 0)
            {
                DfuDevices = new List<DfuDevice>();
                foreach (DFUDEVICE_INFO dev in listDFUDEVICE_INFO)
                {
                    DfuDevices.Add(StructToClass(dev));
                }
            }
            // Enumeration always ends by clearing the SDK protect flag and raising UnProtectEvent.
            // The static dfuReadProtect field is not reset here.
            Dfu_SetProtectValue(false);
            UnProtectEvent?.Invoke();
        }


        /// <summary>
        /// Copies every field except next. Hdevice becomes Point, the handle passed to all later
        /// SDK calls.
        /// </summary>
        private DfuDevice StructToClass(DFUDEVICE_INFO dev)
        {
            DfuDevice dfuDevice = new DfuDevice()
            {
                DeviceString = dev.DeviceString,
                Name = dev.Name,
                Point = dev.Hdevice,
                Content = dev.Content,

                Pid = dev.Pid,
                Vid = dev.Vid,
                Id = dev.Id,
                Size = dev.Size,

                Flash = dev.Flash,
                Version = dev.Version,
                Factory = dev.Factory,
                Product = dev.Product,

                SerialNumber = dev.SerialNumber,
                Type = dev.Type,
                MaxLength = dev.MaxLength


            };
            return dfuDevice;
        }

        /// <summary>
        ///  读保护检查
        /// </summary>
        /// <param name="address"></param>
        /// <param name="optlength"></param>
        /// <returns></returns>
        public int CheckReadProtect(string address, int optlength)
        {
            // Return codes: 0 when the check finishes, whether or not the device is protected; 1
            // when no RPROT definition is found; 2 on any exception; 3 when nothing was read. The
            // unmanaged buffer is sized to optlength.
            IntPtr intptr = Marshal.AllocHGlobal(optlength);
            try
            {
                // OptionBytes is replaced by a zeroed array first, so on any early return it stays
                // all zero.
                MainWindowViewModel.OptionBytes = new byte[optlength];
                byte[] datas = new byte[optlength];
                int optreadbyte = Dfu_Read(MainWindowViewModel.DfuDevice.Point, address, optlength, MainWindowViewModel.DfuDevice.MaxLength, intptr);
                Marshal.Copy(intptr, datas, 0, optreadbyte);
                // If the SDK already reports protection, the method returns 0 at once. It then
                // neither compares the RPROT byte nor fills OptionBytes.
                dfuReadProtect = Dfu_GetProtectValue();

                if (dfuReadProtect)
                {
                    ProtectEvent?.Invoke();
                    return 0;
                }

                if (optreadbyte != 0 && datas != null && datas.Length >= 1)
                {
                    // Gives the position of the RPROT byte inside the block that was read. Only
                    // the first index is used.
                    int[] indexs = OptionBytesHandle.GetOptionByteIndex("Read Out Protection", "RPROT", address);
                    if (indexs == null || indexs.Length < 1)
                    {
                        return 1;
                    }
                    List<ValueModel> valueModel = OptionBytesHandle.GetOptionByteValue("Read Out Protection", "RPROT");
                    if (valueModel == null)
                    {
                        return 1;
                    }
                    // The expected value is a hex string; for example, "1F" parses to 31 and is
                    // compared with datas[index]. A mismatch marks the device as protected in both
                    // the field and the SDK, and the bytes are still copied into OptionBytes.
                    if (Convert.ToInt32(valueModel[0].Value, 16) != datas[indexs[0]])
                    {
                        dfuReadProtect = true;
                        Dfu_SetProtectValue(dfuReadProtect);
                        ProtectEvent?.Invoke();
                    }
                    Array.Copy(datas, 0, MainWindowViewModel.OptionBytes, 0, optlength);
                }
                else
                {
                    return 3;
                }
            }
            catch
            {
                return 2;
            }
            finally
            {
                // Runs on every path, including the early returns inside the try.
                Marshal.FreeHGlobal(intptr);
            }
            return 0;
        }

        /// <summary>
        /// Closes each handle in MainWindowViewModel.deviceUsb.DfuDevices, not this instance's own
        /// list. Each close has its own try, so a failure is logged and the loop goes on.
        /// </summary>
        public void Dfu_Close()
        {
            if (MainWindowViewModel.deviceUsb.DfuDevices != null && MainWindowViewModel.deviceUsb.DfuDevices.Count > 0)
            {
                foreach (DfuDevice dfuDevice in MainWindowViewModel.deviceUsb.DfuDevices)
                {
                    try
                    {
                        Dfu_Close(dfuDevice.Point);
                    }
                    catch (Exception ex)
                    {
                        MainWindowViewModel.Logger.Error(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one option byte with an empty address and wValue 0, and asks for a reconnect.
        /// Because isReconnect is set to true just below, a successful write returns 1 and a failed
        /// one returns 3.
        /// </summary>
        public int ReadProtectHandle()
        {
            //解除读保护
            Byte[] wrByte = { 0x92 };
            bool status;
            bool isReconnect = true;
            // The two calls differ only in setProtect, which equals the current dfuReadProtect.
            if (dfuReadProtect)
            {
                status = Dfu_Write(MainWindowViewModel.DfuDevice.Point, string.Empty, wrByte, wrByte.Length, true, 0, true, isReconnect);
            }
            else
            {
                status = Dfu_Write(MainWindowViewModel.DfuDevice.Point, string.Empty, wrByte, wrByte.Length, true, 0, false, isReconnect);
            }
            int result;
            if (status)
            {
                if (isReconnect)
                {
                    result = 1;
                }
                else
                {
                    result = 2;
                }

                UnProtectEvent?.Invoke();

                // On success the SDK flag is cleared after listeners are told. The static
                // dfuReadProtect field keeps its value.
                Dfu_SetProtectValue(false);
            }
            else
            {
                result = 3;
            }
            return result;
        }

        /// <summary>
        /// Returns an empty array on an exception or when zero bytes are read. Otherwise it returns
        /// the full requested length even if fewer bytes arrived. For example, a 256-byte request
        /// that reads 200 returns 256 bytes, the last 56 zero.
        /// </summary>
        public byte[] Dfu_Read(string address, int length)
        {
            byte[] buffer = new byte[length];
            IntPtr intPtr = Marshal.AllocHGlobal(length);
            int read = 0;
            try
            {
                read = Dfu_Read(MainWindowViewModel.DfuDevice.Point, address, length, MainWindowViewModel.DfuDevice.MaxLength, intPtr);
                Marshal.Copy(intPtr, buffer, 0, read);
            }
            catch
            {
                return new byte[0];
            }
            finally
            {
                Marshal.FreeHGlobal(intPtr);
            }
            if (read == 0)
            {
                return new byte[0];
            }

            return buffer;
        }

        /// <summary>
        /// Uses the extern defaults, so this is a plain data write with no option-byte flag.
        /// </summary>
        public bool Dfu_Write(string address, byte[] bytes)
        {
            return Dfu_Write(MainWindowViewModel.DfuDevice.Point, address, bytes, bytes.Length);
        }

        /// <summary>
        /// Always targets OptionsStartAddress, with isOptionBytes true and wValue 2.
        /// </summary>
        public bool Dfu_WriteOptions(byte[] bytes, bool setProtect = false, bool isReconnect = false)
        {
            return Dfu_Write(MainWindowViewModel.DfuDevice.Point, MainWindow.productModels.OptionsStartAddress, bytes, bytes.Length, true, 2, setProtect, isReconnect);
        }

        public bool Dfu_Erase(string address)
        {
            return Dfu_Erase(MainWindowViewModel.DfuDevice.Point, address);
        }

        public bool Dfu_EraseAll()
        {
            return Dfu_EraseAll(MainWindowViewModel.DfuDevice.Point);
        }


        /// <summary>
        /// Changes one data word. If address falls in a FlashSector page, that whole page is read,
        /// patched, erased and rewritten; otherwise DataLengthRead bytes from ReadBeginAddress are
        /// read, patched and rewritten without erase. Any exception, a hex parse failure included,
        /// returns false.
        /// </summary>
        public bool UpdateDataReadTab(string header, string text, int address)
        {
            try
            {
                // pageLength is the chunk size for writes. It starts at the device's MaxLength and
                // drops to the smallest page size among the sectors walked so far.
                int pageLength = MainWindowViewModel.DfuDevice.MaxLength;
                int pageSector = 0;
                int startAddressPage = 0;
                int endAddressPage = 0;
                bool isInSector = false;
                for (int i = 0; i < MainWindowViewModel.FlashSector.Count; i++)
                {
                    /// 页数大小
                    pageSector = Convert.ToInt32(MainWindowViewModel.FlashSector[i][2], 16);
                    // Each FlashSector row holds three hex strings: [0] the sector start, [1] the
                    // page count, [2] the page size.
                    startAddressPage = Convert.ToInt32(MainWindowViewModel.FlashSector[i][0], 16);
                    int flash = Convert.ToInt32(MainWindowViewModel.FlashSector[i][1], 16);
                    if (pageSector < pageLength)
                    {
                        pageLength = pageSector;
                    }
                    // Walks the sector page by page. Example: a start of 0x08000000 with a page
                    // size of 0x800 checks 0x08000000, 0x08000800 and 0x08001000 in turn, so
                    // address 0x08001004 lands in the third page.
                    for (int j = 0; j < flash; j++)
                    {
                        endAddressPage = startAddressPage + pageSector;
                        if (address >= startAddressPage && address < endAddressPage)
                        {
                            // Reads the whole matching page and patches the word in memory. An
                            // empty result aborts with false.
                            byte[] dataPage = UpdateData(header, text, address, pageSector, startAddressPage);
                            MainWindow.productModels.StatusValue = EraseSectorPercent;
                            if (dataPage != null && dataPage.Length > 0)
                            {
                                // The address goes out as bare hex without "0x", for example
                                // "8001000". The page is erased before it is rewritten.
                                if (!Dfu_Erase(startAddressPage.ToString("X")))
                                {
                                    return false;
                                }
                                MainWindow.productModels.StatusValue = WriteStartPercent;

                                // Ceiling division into chunks. A 2048-byte page with pageLength
                                // 1536 gives count 2, and the last chunk is 512 bytes.
                                int count = pageSector / pageLength;
                                if (pageSector % pageLength != 0)
                                {
                                    count++;
                                }
                                // value1 is the progress added after each chunk, taken from
                                // PercentCount.
                                float value1 = ControlUtils.PercentCount(count, WritePercent);
                                for (int k = 0; k < count; k++)
                                {
                                    byte[] data;
                                    if (k == count - 1 && pageSector % pageLength != 0)
                                    {
                                        data = new byte[(pageSector % pageLength)];
                                        for (int l = 0; l < data.Length; l++)
                                        {
                                            data[l] = dataPage[k * pageLength + l];
                                        }
                                    }
                                    else
                                    {
                                        data = new byte[pageLength];
                                        for (int l = 0; l < pageLength; l++)
                                        {
                                            data[l] = dataPage[k * pageLength + l];
                                        }
                                    }

                                    if (!Dfu_Write(startAddressPage.ToString("X"), data))
                                    {
                                        return false;
                                    }
                                    startAddressPage += pageLength;
                                    MainWindow.productModels.StatusValue += value1;
                                }
                            }
                            else
                            {
                                return false;
                            }
                            isInSector = true;
                            break;
                        }
                        else
                        {
                            startAddressPage = endAddressPage;
                        }
                    }
                    // break only leaves the page loop, so this check is what ends the search once
                    // the sector holding address is done.
                    if (isInSector)
                    {
                        return true;
                    }
                }


                // Reached when no FlashSector page holds address. The range is then
                // ReadBeginAddress plus DataLengthRead, and it is written without an erase.
                if (!isInSector)
                {
                    pageSector = Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16);
                    startAddressPage = Convert.ToInt32(MainWindow.productModels.ReadBeginAddress, 16);
                    pageLength = MainWindowViewModel.DfuDevice.MaxLength;

                    // Rounds the length up to a multiple of 4. For example, 0x1E (30) becomes 32.
                    if (pageSector % 4 != 0)
                    {
                        int temp = 4 - (pageSector % 4);
                        pageSector += temp;
                    }

                    byte[] dataPage = UpdateData(header, text, address, pageSector, startAddressPage);
                    MainWindow.productModels.StatusValue = EraseSectorPercent;

                    if (dataPage != null && dataPage.Length > 0)
                    {
                        // pageLength shrinks here only when the whole range is smaller than
                        // MaxLength.
                        if (pageSector < pageLength)
                        {
                            pageLength = pageSector;
                        }

                        int count = pageSector / pageLength;
                        if (pageSector % pageLength != 0)
                        {
                            count++;
                        }
                        //95%写入 5%代表擦除部分
                        float value1 = ControlUtils.PercentCount(count, (WritePercent + EraseSectorPercent));
                        // The range is written in pageLength chunks from ReadBeginAddress, using
                        // the same last-chunk rule as the sector branch.
                        for (int i = 0; i < count; i++)
                        {
                            byte[] data;
                            if (i == count - 1 && pageSector % pageLength != 0)
                            {
                                data = new byte[(pageSector % pageLength)];
                                for (int j = 0; j < data.Length; j++)
                                {
                                    data[j] = dataPage[i * pageLength + j];
                                }
                            }
                            else
                            {
                                data = new byte[pageLength];
                                for (int j = 0; j < pageLength; j++)
                                {
                                    data[j] = dataPage[i * pageLength + j];
                                }
                            }

                            if (!Dfu_Write(startAddressPage.ToString("X"), data))
                            {
                                return false;
                            }
                            startAddressPage += pageLength;
                            MainWindow.productModels.StatusValue += value1;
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
        /// <summary>
        /// Progress milestones in percent for StatusValue. StartPercent and EndPercent are used by
        /// UpdateFirmWare.
        /// </summary>
        private int WriteStartPercent = 10;

        private int EraseSectorPercent = 5;

        private int WritePercent = 90;

        private int StartPercent = 2;

        private int EndPercent = 99;

        /// <summary>
        /// Reads arrayLength bytes at startAddressPage and patches them at offset address + header
        /// - start. header is hex, and "C" is mapped directly to 12. Example: start 0x08001000,
        /// address 0x08001000 and header "4" give index 4. An empty array means failure: a failed
        /// read, text that parses to nothing, or fewer than 4 bytes while DataLengthRead is a
        /// multiple of 4.
        /// </summary>
        byte[] UpdateData(string header, string text, int address, int arrayLength, int startAddressPage)
        {
            int start = startAddressPage;
            byte[] data = Dfu_Read(start.ToString("X"), arrayLength);
            if (data == null || data.Length < 1)
            {
                return new byte[0];
            }
            int headerPage;
            if (!header.Equals("C"))
            {
                headerPage = Convert.ToInt32(header, 16);
            }
            else
            {
                headerPage = 12;
            }

            // No bounds check is made. An index past the buffer throws, and the callers' catch
            // turns that into false.
            int index = (address + headerPage) - start;
            byte[] textHex = ControlUtils.StrToHexByte(text);
            if (textHex == null || textHex.Length < 1)
            {
                return new byte[0];
            }
            else if (textHex.Length < 4 && Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16) % 4 == 0)
            {
                return new byte[0];
            }
            // Short values of 1 to 3 bytes are only accepted when DataLengthRead is not a multiple
            // of 4, and they are copied in their given order.
            if (textHex.Length < 4 && Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16) % 4 != 0)
            {
                switch (textHex.Length)
                {
                    case 0:
                        return new byte[0];
                    case 1:
                        data[index] = textHex[0];
                        break;
                    case 2:
                        data[index + 1] = textHex[1];
                        data[index] = textHex[0];
                        break;
                    case 3:
                        data[index + 2] = textHex[2];
                        data[index + 1] = textHex[1];
                        data[index] = textHex[0];
                        break;
                }
            }
            else
            {
                // A value of 4 or more bytes has its first four bytes stored in reverse. Parsed
                // bytes 12 34 56 78 land as 78 56 34 12, and any bytes past four are ignored.
                data[index] = textHex[3];
                data[index + 1] = textHex[2];
                data[index + 2] = textHex[1];
                data[index + 3] = textHex[0];
            }
            return data;
        }

        /// <summary>
        /// 固件更新
        /// </summary>
        /// <param name="beginAddress">起始地址</param>
        /// <param name="dataReal">固件数据</param>
        /// <param name="flagAuto">true为手动升级</param>
        /// <returns></returns>
        public bool UpdateFirmWare(string beginAddress, byte[] dataReal, bool flagAuto)
        {
            // Failures set UpdateErrorResult, raise UpdateEvent and return false. Codes the code
            // itself assigns: 12 for an unaligned start, 1 for a zero length, 4 for a length
            // change, 17 for write protection, 5 for an address outside flash, 2 for a verify
            // mismatch, and 3, 9, 10 and 11 for the later stages.
            int intBeginAdd = Convert.ToInt32(beginAddress, 16);
            // The start must be 4-aligned; for example, 0x08000002 is refused.
            if (intBeginAdd % 4 != 0)
            {
                MainWindowViewModel.UpdateErrorResult = 12;
                UpdateEvent?.Invoke();
                return false;
            }
            byte[] align = ControlUtils.DataAlignment(dataReal, intBeginAdd);
            int lengthDataReal = (int)align.Length;
            lengthDataReal = ControlUtils.DataLengthRight(lengthDataReal, intBeginAdd);
            // The length after DataAlignment and DataLengthRight decides the outcome. Zero stops
            // the update. A changed length raises 4 and goes on only when isContinueUpdate is set,
            // and then only the first lengthDataReal bytes are sent.
            if (lengthDataReal == 0)
            {
                MainWindowViewModel.UpdateErrorResult = 1;
                UpdateEvent?.Invoke();
                return false;
            }
            if (lengthDataReal != align.Length)
            {
                MainWindowViewModel.UpdateErrorResult = 4;
                UpdateEvent?.Invoke();
                if (!MainWindowViewModel.isContinueUpdate)
                {
                    return false;
                }
            }
            byte[] data = new byte[lengthDataReal];
            for (int i = 0; i < lengthDataReal; i++)
            {
                data[i] = align[i];
            }
            MainWindow.productModels.StatusValue = StartPercent;
            string info = ControlUtils.FlashSectorHandle();
            byte[] readbyte = new byte[lengthDataReal];
            bool isOption = false;
            int flag;

            // Number of MaxLength transfers. For example, 5000 bytes with MaxLength 2048 gives 3.
            int count = (int)Math.Ceiling((decimal)lengthDataReal / MainWindowViewModel.DfuDevice.MaxLength);
            //地址在Flash中
            if (intBeginAdd >= Convert.ToInt32(MainWindow.productModels.FlashStartAddress, 16) && intBeginAdd < Convert.ToInt32(MainWindow.productModels.FlashEndAddress, 16))
            {
                // Inside flash, a range that IsWirteProtectUpdate reports as protected is refused
                // before any write.
                if (ControlUtils.IsWirteProtectUpdate(beginAddress, lengthDataReal))
                {
                    MainWindowViewModel.UpdateErrorResult = 17;
                    UpdateEvent?.Invoke();
                    return false;
                }
                // flag becomes the native erase argument. With flagAuto true it is 0 when
                // isEraseAll is set, else 1. Otherwise it is 1 only when isEraseUsedAuto is set
                // and isEraseAllAuto is not, and 2 in every other case.
                if (flagAuto)
                {
                    flag = MainWindowViewModel.isEraseAll ? 0 : 1;
                }
                else
                {
                    if (MainWindowViewModel.isEraseAllAuto)
                    {
                        flag = 2;
                    }
                    else if (MainWindowViewModel.isEraseUsedAuto)
                    {
                        flag = 1;
                    }
                    else
                    {
                        flag = 2;
                    }
                }
            }
            else
            {
                // An address outside flash still proceeds with flag 2 after raising 5. If it falls
                // in the option area, the shared isCheck and isRuning flags are cleared and stay
                // cleared after this call.
                flag = 2;
                MainWindowViewModel.UpdateErrorResult = 5;
                UpdateEvent?.Invoke();
                if (intBeginAdd >= Convert.ToInt32(MainWindow.productModels.OptionsStartAddress, 16) && intBeginAdd < Convert.ToInt32(MainWindow.productModels.OptionsStartAddress, 16) + Convert.ToInt32(MainWindow.productModels.OptionsSize, 16))
                {
                    isOption = true;
                    MainWindowViewModel.isCheck = false;
                    MainWindowViewModel.isRuning = false;
                }
            }

            // Erase mode 0 is refused while WriteProtect is 1 or more.
            if (flag == 0 && MainWindowViewModel.WriteProtect >= 1)
            {
                MainWindowViewModel.UpdateErrorResult = 17;
                UpdateEvent?.Invoke();
                return false;
            }
            int value1;
            value1 = Dfu_WriteData(MainWindowViewModel.DfuDevice.Point, beginAddress, data, readbyte, info, lengthDataReal, MainWindowViewModel.DfuDevice.MaxLength, count, flag, MainWindowViewModel.isCheck);
            if (value1 != 0)
            {
                MainWindowViewModel.UpdateErrorResult = value1;
                // For the option area, an SDK result of 8 is reported as 13 instead.
                if (isOption && value1 == 8)
                {
                    MainWindowViewModel.UpdateErrorResult = 13;
                }
                UpdateEvent?.Invoke();
                return false;
            }
            else
            {
                if (MainWindowViewModel.isCheck)
                {
                    bool isEqual = true;
                    // Compares the read-back bytes with the sent data. The first difference
                    // reports 2 and fails. A full match reports 3, and the method goes on.
                    for (int i = 0; i < data.Length; i++)
                    {
                        if (readbyte[i] != data[i])
                        {
                            isEqual = false;
                            MainWindowViewModel.UpdateErrorResult = 2;
                            UpdateEvent?.Invoke();
                            return false;
                        }
                    }
                    if (isEqual)
                    {
                        MainWindowViewModel.UpdateErrorResult = 3;
                        UpdateEvent?.Invoke();
                    }
                }
            }
            MainWindow.productModels.StatusValue = 97;
            // When running is requested, 9 is raised before Dfu_RunProgram at the start address.
            // The run result, 10 or 11, goes out with the final UpdateEvent.
            if (MainWindowViewModel.isRuning)
            {
                MainWindowViewModel.UpdateErrorResult = 9;
                UpdateEvent?.Invoke();
                //写启动
                if (Dfu_RunProgram(MainWindowViewModel.DfuDevice.Point, beginAddress))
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
            UpdateEvent?.Invoke();
            MainWindow.productModels.StatusValue = EndPercent;
            return true;
        }


        /// <summary>
        /// 固件更新 DFU
        /// </summary>
        /// <param name="dataList">需要写入的数据信息，key：地址+文件名，value：数据内容</param>
        /// <param name="flagAuto">true为手动按下写入按钮激活</param>
        public void UpdateFirmWareDFU(IDictionary<string, byte[]> dataList, bool flagAuto)
        {
            // Keys look like "0x8000000-app.bin": the text before the first '-', minus its two
            // leading characters and padded to eight digits, gives "0x08000000". A key without '-'
            // throws. Entries go in dictionary order, the first failure stops the loop, and
            // earlier entries stay written. The program is started once, after the last entry,
            // since a started program ends the connection.
            bool run = MainWindowViewModel.isRuning;
            int left = dataList.Count;
            foreach (var item in dataList)
            {
                // isRuning is true only for the last entry. With three entries and run true, it
                // goes false, false, true. The flag is not restored afterward.
                MainWindowViewModel.isRuning = run && --left == 0;
                string key = item.Key;
                int index = key.IndexOf("-");
                key = key.Substring(0, index);
                key = key.Substring(2, key.Length - 2);
                key = key.PadLeft(8, '0');
                key = "0x" + key;
                //写入固件数据
                //没有写入成功则直接退出
                if (!UpdateFirmWare(key, item.Value, flagAuto))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// 自动更新
        /// </summary>
        /// <param name="flagAuto"></param>
        public void UpdateFirmWareAuto(bool flagAuto)
        {
            // The bool result is discarded, so the outcome reaches callers only through
            // UpdateErrorResult and UpdateEvent.
            UpdateFirmWare(MainWindow.productModels.BeginAddress, MainWindow.productModels.DataReal, flagAuto);
        }
    }




    /// <summary>
    /// Managed copy of one enumerated device. Point is the native handle passed to every SDK call,
    /// and MaxLength is the largest single transfer, which sets the read and write chunk sizes.
    /// </summary>
    public class DfuDevice
    {
        public string DeviceString
        {
            get;
            set;
        }
        public string Name
        {
            get;
            set;
        }
        public IntPtr Point
        {
            get;
            set;
        }
        public string Content
        {
            get;
            set;
        }
        public string Pid
        {
            get;
            set;
        }
        public string Vid
        {
            get;
            set;
        }
        public string Id
        {
            get;
            set;
        }
        public string Size
        {
            get;
            set;
        }

        public string Flash
        {
            get;
            set;
        }
        public string Version
        {
            get;
            set;
        }
        public string Factory
        {
            get;
            set;
        }
        public string Product
        {
            get;
            set;
        }
        public string SerialNumber
        {
            get;
            set;
        }
        public string Type
        {
            get;
            set;
        }
        public int MaxLength
        {
            get;
            set;
        }
    }
}
