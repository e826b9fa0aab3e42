/*
 * Drives a USB DFU bootloader through P/Invoke calls into DfuDeviceSDK.dll. The constructor walks
 * the native device list into DfuDevice objects, and the instance methods read, write, erase,
 * check read protection and send firmware or data images. Apart from Dfu_Close, every device call
 * in the instance methods uses the Point handle and the MaxLength chunk size of
 * MainWindowViewModel.DfuDevice, not an entry of this instance's own DfuDevices list. Inputs come
 * from shared static state on MainWindowViewModel and MainWindow.productModels, such as hex
 * address strings, the flash and option-byte ranges, and user flags. Results go back the same way:
 * progress goes into StatusValue, result codes into UpdateErrorResult or ReadProtect, and the
 * static events ProtectEvent, UnProtectEvent and UpdateEvent tell subscribers when to read them.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using BrivoBex.ViewModels;
namespace BrivoBex.ViewModels
{
    /// <summary>
    /// Holds the device list found at construction and exposes both the raw native entry points and
    /// instance wrappers around them; the events and the flag are static, so every instance shares
    /// them.
    /// </summary>
    public class UsbClass
    {
        /// <summary>
        /// Stays null when the native list is empty, so callers must test for null before counting
        /// or iterating it; Dfu_Close does so.
        /// </summary>
        public List<DfuDevice> DfuDevices;
        public static bool UsbClassFlag = false;
        /// <summary>
        /// 获取设备
        /// </summary>
        /// <returns></returns>
        [DllImport("DfuDeviceSDK.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr Dfu_GetDevice();

        /// <summary>
        /// 读取数据
        /// </summary>
        /// <returns></returns>
        [DllImport("DfuDeviceSDK.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int Dfu_Read(IntPtr hDevice, string address, int length, int maxlength, IntPtr bytes);
        /// <summary>
        /// 写入数据
        /// </summary>
        /// <returns></returns>
        [DllImport("DfuDeviceSDK.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Dfu_Write(IntPtr hDevice, string address, byte[] bytes, int length, bool isOptionBytes=false, int wValue = 0x02, bool setProtect = false, bool isReconnect=false);
        /// <summary>
        /// 升级
        /// </summary>
        /// <returns></returns>
        [DllImport("DfuDeviceSDK.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int Dfu_WriteData(IntPtr hdevice, string address, byte[] bytes, byte[] readbytes, string info, int length, int maxlength, int count, int erase, bool readflag);
        /// <summary>
        /// 关闭
        /// </summary>
        [DllImport("DfuDeviceSDK.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void Dfu_Close(IntPtr hDevice);

        /// <summary>
        /// 擦除
        /// </summary>
        /// <returns></returns>
        [DllImport("DfuDeviceSDK.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Dfu_Erase(IntPtr hDevice, string address);
        /// <summary>
        /// 全擦
        /// </summary>
        /// <returns></returns>
        [DllImport("DfuDeviceSDK.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Dfu_EraseAll(IntPtr hDevice);

        /// <summary>
        /// 运行程序
        /// </summary>
        /// <returns></returns>
        [DllImport("DfuDeviceSDK.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Dfu_RunProgram(IntPtr hDevice, string address);

        /// <summary>
        /// 获取该设备是否写保护状态
        /// </summary>
        /// <returns></returns>
        [DllImport("DfuDeviceSDK.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Dfu_GetProtectValue();
        /// <summary>
        /// 设置该设备写保护状态
        /// </summary>
        /// <returns></returns>
        [DllImport("DfuDeviceSDK.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void Dfu_SetProtectValue(bool value);
        /// <summary>
        /// 获取升级过程中，当前数据传输的进度 (百分制)
        /// </summary>
        /// <returns></returns>
        [DllImport("DfuDeviceSDK.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void GetProgressValueCallBack(IntPtr cb);
        /// <summary>
        /// Parameterless signature shared by the three notification events; handlers receive no
        /// data and read the shared view-model fields that are set just before each raise.
        /// </summary>
        public delegate void Handle();

        /// <summary>
        /// Raised by CheckReadProtect when the native flag already reports protection or when the
        /// read protection byte differs from the configured value.
        /// </summary>
        public static event Handle ProtectEvent;
        /// <summary>
        /// Raised by the constructor and by ReadProtectHandle after a successful write, each time
        /// next to clearing the native protect flag.
        /// </summary>
        public static event Handle UnProtectEvent;
        /// <summary>
        /// 升级错误处理页面
        /// </summary>
        public static event Handle UpdateEvent;

        [DllImport("DfuDeviceSDK.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern float GetProgressData();

        /// <summary>
        /// 设备信息
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DFUDEVICE_INFO
        {
            //<summary>
            // 下一个节点
            //</summary>
            public IntPtr next;

            /// <summary>
            /// DFU设备句柄
            /// </summary>
            public IntPtr Hdevice;

            /// <summary>
            /// 最大支持的连续数据长度
            /// </summary>
            public Int32 MaxLength;

            /// <summary>
            /// 设备路径
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string DeviceString;

            /// <summary>
            /// DFU设备名
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string Name;

            /// <summary>
            /// 串口描述
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Content;

            /// <summary>
            /// USB设备接口的PID
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Pid;

            /// <summary>
            /// USB设备接口的VID
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Vid;

            /// <summary>
            /// USB设备接口的硬件ID
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Id;

            /// <summary>
            /// BootLoader中的SRAM大小
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Size;

            /// <summary>
            /// Flash的起始地址和结束地址
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Flash;

            /// <summary>
            /// 设备通讯协议版本
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Version;

            /// <summary>
            /// 设备生产厂家
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string Factory;

            /// <summary>
            /// 设备产品型号
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Product;

            /// <summary>
            /// 设备序列号
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string SerialNumber;

            /// <summary>
            /// 设备类型
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Type;

        }

        //连接设备
        public UsbClass()
        {
            
            // Native nodes are copied into this list first, so the walk over the unmanaged list
            // finishes before any managed DfuDevice is built.
            List<DFUDEVICE_INFO> DfuDeviceInfos = new List<DFUDEVICE_INFO>();
            // Reset to null so that an empty scan leaves no list at all rather than an empty one.
            DfuDevices = null;
            // The SDK returns the head node of a linked list of DFUDEVICE_INFO records;
            // IntPtr.Zero means no device was found, and then the loop below does not run.
            IntPtr ptrs = Dfu_GetDevice(); //获取设备列表
            IntPtr del = ptrs;
            while (del != IntPtr.Zero)
            {
                // PtrToStructure copies the node by the struct's sequential Pack = 1 layout and
                // decodes each fixed-size ByValTStr field as ANSI text. The field order and
                // SizeConst values must therefore match the native record exactly, or every later
                // field and the next pointer are read from the wrong offset.
                DFUDEVICE_INFO dfudevice_info = (DFUDEVICE_INFO)Marshal.PtrToStructure(del, typeof(DFUDEVICE_INFO));
                DfuDeviceInfos.Add(dfudevice_info);
                // Following next visits each node in list order; a node whose next is zero ends
                // the walk.
                del = dfudevice_info.next;
            }
            if (DfuDeviceInfos.Count > 0)
            {
                DfuDevices = new List<DfuDevice>();
                // Each struct becomes a DfuDevice through StructToClass, and the native order is
                // kept.
                foreach (UsbClass.DFUDEVICE_INFO deltem in DfuDeviceInfos) // 结构体转换成类
                {
                    DfuDevices.Add(StructToClass(deltem));
                }
            }

            // The native protect flag and UnProtectEvent subscribers start from the unprotected
            // state after every scan; MainWindowViewModel.ReadProtect is not touched here.
            Dfu_SetProtectValue(false);
            UnProtectEvent?.Invoke();
        }

        /// <summary>
        /// Copies every descriptive field one to one and maps the native Hdevice handle to Point.
        /// The next pointer is dropped, because it only has meaning inside the native list.
        /// </summary>
        private DfuDevice StructToClass(DFUDEVICE_INFO dev)
        {
            DfuDevice device = new DfuDevice()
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
            return device;
        }

        /// <summary>
        /// 检测读保护
        /// </summary>
        /// <returns></returns>
        public int CheckReadProtect(string address, int optlength)
        {
            // Returns 0 when protection is found or the check completes, 1 when the option-byte
            // configuration lacks the RPROT index or values, 2 on any exception and 3 when the
            // read yields no bytes. The unmanaged buffer sized to optlength is freed in the
            // finally block on each of these paths.
            IntPtr bytes = Marshal.AllocHGlobal(optlength);
            try
            {
                // OptionBytes is replaced by a zeroed array before the read, so it holds only
                // zeros unless the comparison path below reaches the copy.
                MainWindowViewModel.OptionBytes = new byte[optlength];
                byte[] BytesRead = new byte[optlength];
                // Passes the device's MaxLength as the native maxlength argument; the returned
                // count decides how many bytes are copied out.
                int readValue = Dfu_Read(MainWindowViewModel.DfuDevice.Point, address, optlength, MainWindowViewModel.DfuDevice.MaxLength, bytes);
                // Only readValue bytes are copied. A count above optlength makes Marshal.Copy
                // throw, and the catch turns that into 2.
                Marshal.Copy(bytes, BytesRead, 0, readValue);
                // The native flag is read after the read attempt. When it is already set,
                // ProtectEvent fires and 0 is returned without comparing bytes or filling
                // OptionBytes.
                MainWindowViewModel.ReadProtect = Dfu_GetProtectValue();
                if (MainWindowViewModel.ReadProtect)
                {
                    ProtectEvent?.Invoke();
                    return 0;
                }
                else
                {
                    // A zero read count returns 3 before any configuration lookup.
                    if (readValue == 0 || BytesRead == null || BytesRead.Length < 1)
                    {
                        return 3;
                    }
                    else
                    {
                        // Looks up where the read-out protection byte sits for this address; the
                        // first entry of the index array is the byte offset compared below.
                        int[] index = OptionBytesHandle.GetOptionByteIndex("Read Out Protection", "RPROT", address); //获取字节的所在索引
                        if (index == null || index.Length < 1)
                        {
                            return 1;
                        }
                        else
                        {
                            // A list that is not null but empty makes values[0] throw, which the
                            // catch reports as 2.
                            List<ValueModel> values = OptionBytesHandle.GetOptionByteValue("Read Out Protection", "RPROT"); //获取配置的通讯设置保护状态值
                            if (values == null)
                            {
                                return 1;
                            }
                            else
                            {
                                // The configured value is hex text. For example, "AA" parses to
                                // 170, and the flag holds only when the read byte at index[0] is
                                // also 170. An index beyond the bytes read throws and is reported
                                // as 2.
                                bool flag = Convert.ToInt32(values[0].Value, 16) == BytesRead[index[0]]; //比较 是否等于 保护上电、升级时的值 

                                if (!flag)
                                {
                                    // A mismatch counts as protected: the view-model flag and the
                                    // native flag are both set before ProtectEvent is raised.
                                    MainWindowViewModel.ReadProtect = true;
                                    Dfu_SetProtectValue(MainWindowViewModel.ReadProtect);
                                    ProtectEvent?.Invoke();
                                }
                                // The option bytes are published whether or not this comparison
                                // found protection.
                                Array.Copy(BytesRead, 0, MainWindowViewModel.OptionBytes, 0, optlength);
                            }
                        }
                    }
                }
            }
            catch
            {
                return 2;
            }
            finally
            {
                Marshal.FreeHGlobal(bytes);
            }
            return 0;
        }
        /// <summary>
        /// 关闭设备
        /// </summary>
        public void Dfu_Close()
        {
            // Closes the devices listed in MainWindowViewModel.deviceUsb, which need not be this
            // instance's list; a null list is skipped.
            if (MainWindowViewModel.deviceUsb.DfuDevices != null)
            {
                if (MainWindowViewModel.deviceUsb.DfuDevices.Count > 0)
                {
                    foreach (DfuDevice DfuDevice in MainWindowViewModel.deviceUsb.DfuDevices)
                    {
                        try
                        {
                            // With an argument, this call binds to the static extern overload, not
                            // to this parameterless method. A throw for one device is logged, and
                            // the loop goes on to the rest.
                            Dfu_Close(DfuDevice.Point);
                        }
                        catch (Exception ex)
                        {
                            MainWindowViewModel.Logger.Error(ex.Message);
                        }

                    }
                }
            }
        }
        /// <summary>
        /// 处理读保护状态
        /// </summary>
        /// <returns></returns>
        public int ReadProtectHandle()
        {
            // The single byte is written as option bytes with an empty address string and wValue
            // 0. The two branches differ only in setProtect, which copies the current ReadProtect.
            byte[] b = new byte[1] { 0x92 };
            bool setResult = false;
            // Passed to the native write and then used to pick the return value: 1 after a
            // successful write with reconnect, 2 after one without reconnect, and 3 when the write
            // fails.
            bool isReconnect = true;
            if (MainWindowViewModel.ReadProtect)
            {
                setResult = Dfu_Write(MainWindowViewModel.DfuDevice.Point, string.Empty, b, b.Length, true, 0, true, isReconnect);

            }
            else
            {
                setResult = Dfu_Write(MainWindowViewModel.DfuDevice.Point, string.Empty, b, b.Length, true, 0, false, isReconnect);
            }
            int rtValue = 0;
            if (setResult)
            {
                if (isReconnect)    //要等双色led灯
                {
                    rtValue = 1;
                }
                else
                {
                    rtValue = 2;
                }
                // After a success, UnProtectEvent fires and the native protect flag is cleared,
                // but MainWindowViewModel.ReadProtect keeps its value.
                UnProtectEvent?.Invoke();
                bool protect = false;
                Dfu_SetProtectValue(protect);
            }
            else
            {
                rtValue = 3;
            }
            return rtValue;
        }
        /// <summary>
        /// 读
        /// </summary>
        public byte[] Dfu_Read(string address, int length)
        {
            // A read that returns any bytes gives an array of the full requested length, so a
            // short read leaves zero bytes at the tail. A zero count or any exception gives an
            // empty array instead, and callers test for that by Length.
            byte[] set = new byte[length];
            IntPtr bytes = Marshal.AllocHGlobal(length);
            int readLength = 0;
            try
            {
                readLength = Dfu_Read(MainWindowViewModel.DfuDevice.Point, address, length, MainWindowViewModel.DfuDevice.MaxLength, bytes);
                // A count above length makes the copy throw, which ends in the empty-array return;
                // the finally block still frees the unmanaged buffer.
                Marshal.Copy(bytes, set, 0, readLength);
            }
            catch
            {
                return new byte[] { };
            }
            finally
            {
                Marshal.FreeHGlobal(bytes);
            }
            if (readLength == 0)
            {
                return new byte[] { };
            }
            else
            {
                return set;
            }
        }

        /// <summary>
        /// 写
        /// </summary>
        public bool Dfu_Write(string address, byte[] bytes)
        {
            // Relies on the extern defaults: a plain memory write, wValue 0x02, no protect change
            // and no reconnect. A null array throws here before any native call.
            return Dfu_Write(MainWindowViewModel.DfuDevice.Point, address, bytes, bytes.Length);
        }

        /// <summary>
        /// 写
        /// </summary>
        public bool Dfu_WriteOptions(byte[] bytes,bool setProtect = false, bool isReconnect = false)
        {
            // Always targets the configured option-byte start address and marks the data as option
            // bytes; protect and reconnect are left to the caller.
            return Dfu_Write(MainWindowViewModel.DfuDevice.Point, MainWindow.productModels.OptionsStartAddress, bytes, bytes.Length, true, 0x02, setProtect, isReconnect);
        }

        /// <summary>
        /// 擦除
        /// </summary>
        public bool Dfu_Erase(string address)
        {
            // The address is the hex text form the SDK takes, as produced with ToString("X2") in
            // UpdateDataReadTab.
            return Dfu_Erase(MainWindowViewModel.DfuDevice.Point, address);
        }

        /// <summary>
        /// 全擦
        /// </summary>
        /// <returns></returns>
        public bool Dfu_EraseAll()
        {
            // Erases the whole device through the current handle, so no address is needed.
            return Dfu_EraseAll(MainWindowViewModel.DfuDevice.Point);
        }


        /// <summary>
        /// EEPROM读方式更新
        /// </summary>
        /// <param name="header"></param>
        /// <param name="text"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        public bool UpdateDataReadTab(string header, string text, int address)
        {
            // Any exception in the lookup, patching or transfer ends in false, including an
            // out-of-range patch offset inside UpdateData. True means every chunk of the chosen
            // region was written.
            try
            {
                // The chunk size starts at the device limit and is lowered to the smallest page
                // length met so far, because it is not reset between sector rows.
                int MaxLength = MainWindowViewModel.DfuDevice.MaxLength;
                int dataLength = 0, startAddressPage = 0, endAddressPage = 0; //startAddressPage   每页数据起始地址
                bool writeResult = false;
                    // FlashSector rows hold hex strings: [0] is the start address, [1] the number
                    // of equal pages and [2] the page length. The pages of a row are laid end to
                    // end from its start.
                    for (int i = 0; i < MainWindowViewModel.FlashSector.Count; i++)
                    {
                        dataLength = Convert.ToInt32(MainWindowViewModel.FlashSector[i][2], 16);//获取字节长度
                        startAddressPage = Convert.ToInt32(MainWindowViewModel.FlashSector[i][0], 16);//转换起始地址

                        int flashnum = Convert.ToInt32(MainWindowViewModel.FlashSector[i][1], 16);//获取扇区数
                        if (dataLength < MaxLength)
                        {
                            MaxLength = dataLength;
                        }
                        for (int j = 0; j < flashnum; j++)
                        {
                            //切割地址： 页起始地址加上页字节长度
                            endAddressPage = startAddressPage + dataLength;
                            //比较函数
                            if (address >= startAddressPage && (address < endAddressPage))
                            {
                                //插入数据
                                byte[] arrayFlash = UpdateData(header, text, address, dataLength, startAddressPage);

                                #region 更新页数据

                                // Progress is set to 5 before the erase and to 10 after it, and
                                // then grows with each chunk.
                                MainWindow.productModels.StatusValue = 5;

                                #region 循环
                                if (arrayFlash != null && arrayFlash.Length > 0)
                                {
                                    // The whole page is erased before it is rewritten, so the
                                    // patched copy from UpdateData must cover the entire page. X2
                                    // gives hex text without a prefix; for example, 0x08000400
                                    // becomes 8000400.
                                    if (!Dfu_Erase(startAddressPage.ToString("X2")))
                                    {
                                        return false;
                                    }
                                    MainWindow.productModels.StatusValue = 10;

                                    // The division is done on integers before the cast, so the
                                    // remainder test supplies the rounding up. For example, 1024
                                    // bytes at 256 give 4 chunks, while 1000 bytes give 3 plus 1,
                                    // and the last chunk is 232 bytes long.
                                    int count = (int)Math.Ceiling((double)(dataLength / MaxLength));
                                    if (dataLength % MaxLength != 0)
                                    {
                                        count = count + 1;
                                    }
                                    // Progress step added after each chunk, taken from
                                    // ControlUtils.PercentCount for this chunk count and 90.
                                    float vaule = ControlUtils.PercentCount(count, 90);
                                    for (int sum = 0; sum < count; sum++)
                                    {
                                        byte[] buffer;
                                        // Only the final chunk can be short, and only when the
                                        // length is not a multiple of MaxLength.
                                        if ((sum == count - 1) && (dataLength % MaxLength != 0))//最后一次发送
                                        {
                                            buffer = new byte[dataLength % MaxLength];
                                            for (int k = 0; k < buffer.Length; k++)
                                            {
                                                buffer[k] = arrayFlash[sum * MaxLength + k];
                                            }

                                        }
                                        else
                                        {
                                            buffer = new byte[MaxLength];
                                            for (int g = 0; g < MaxLength; g++)
                                            {
                                                buffer[g] = arrayFlash[sum * MaxLength + g];
                                            }
                                        };

                                        // Each chunk goes to the current address, which then moves
                                        // on by MaxLength, so chunk n lands at the page start plus
                                        // n times MaxLength. A failed write returns false at once
                                        // and leaves the erased page partly written.
                                        if (!Dfu_Write(startAddressPage.ToString("X2"), buffer))
                                        {
                                            return false;

                                        }
                                        else
                                        {
                                            startAddressPage += MaxLength;
                                        }

                                        MainWindow.productModels.StatusValue = MainWindow.productModels.StatusValue + vaule;
                                    }

                                }
                                else
                                {
                                    return false;
                                }

                                #endregion
                                // Finding the page ends both loops: this break leaves the page
                                // loop, and writeResult makes the row loop break too.
                                writeResult = true;
                                break;
                                #endregion
                            }
                            else
                            {
                                //重置页起始地址参数
                                startAddressPage = endAddressPage;
                            }
                        }
                        if (writeResult == true)
                        {
                            break;
                        }
                    }

                    // No sector row contained the address, so the range of DataLengthRead bytes
                    // from BeginAddress is read, patched and written back. No erase is issued
                    // before these writes.
                    if (writeResult == false)
                    {
                        //把DataReal整页更新
                        dataLength = Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16);//获取字节长度

                        startAddressPage = Convert.ToInt32(MainWindow.productModels.BeginAddress, 16);//转换起始地址

                        MaxLength = MainWindowViewModel.DfuDevice.MaxLength;

                        //字节长度不是4的整数倍
                        if (dataLength % 4 != 0)
                        {
                            // The length is rounded up to a multiple of 4; for example, 0x3E (62)
                            // becomes 64.
                            int num = 4 - (dataLength % 4);
                            dataLength = dataLength + num;
                        }
                        //插入数据
                        byte[] arrayFlash9 = UpdateData(header, text, address, dataLength, startAddressPage);

                        #region 更新页数据

                        MainWindow.productModels.StatusValue = 5;

                        #region 循环
                        if (arrayFlash9 != null && arrayFlash9.Length > 0)
                        {

                            // A range shorter than the device limit is sent as a single chunk.
                            if (dataLength < MaxLength)
                            {
                                MaxLength = dataLength;
                            }

                            int count = (int)Math.Ceiling((double)(dataLength / MaxLength));
                            if (dataLength % MaxLength != 0)
                            {
                                count = count + 1;
                            }
                            // Same chunking as the sector path, but with 95 passed for the
                            // progress step.
                            float vaule = ControlUtils.PercentCount(count, 95);
                            for (int sum = 0; sum < count; sum++)
                            {
                                byte[] buffer;
                                if ((sum == count - 1) && (dataLength % MaxLength != 0))//最后一次发送
                                {
                                    buffer = new byte[dataLength % MaxLength];
                                    for (int k = 0; k < buffer.Length; k++)
                                    {
                                        buffer[k] = arrayFlash9[sum * MaxLength + k];
                                    }

                                }
                                else
                                {
                                    buffer = new byte[MaxLength];
                                    for (int g = 0; g < MaxLength; g++)
                                    {
                                        buffer[g] = arrayFlash9[sum * MaxLength + g];
                                    }
                                };


                                // A failed write returns false, and the chunks written before it
                                // stay on the device.
                                if (!Dfu_Write(startAddressPage.ToString("X2"), buffer))
                                {
                                    return false;

                                }
                                else
                                {
                                    startAddressPage += MaxLength;
                                }

                                MainWindow.productModels.StatusValue = MainWindow.productModels.StatusValue + vaule;
                            }

                        }
                        else
                        {
                            return false;
                        }

                        #endregion

                        #endregion
                    }
                
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// 插入数据
        /// </summary>
        private byte[] UpdateData(string header, string text, int address, int arrayLength, int startAddressPage)
        {
            //读页数据
            int startAddressPage2 = startAddressPage;
            // Reads the whole region from its start. An empty result stops the patch and returns
            // an empty array, which the caller treats as failure.
            byte[] arrayFlash = Dfu_Read(startAddressPage2.ToString("X2"), arrayLength);
            if (arrayFlash == null || arrayFlash.Length < 1)
            {
                return new byte[] { };
            }
            //插入数据
            int h;//首地址
            // The header is a hex offset added to the address; "C" maps to 12, the same value the
            // hex parse would give.
            if (!header.Equals("C"))
            {
                h = Convert.ToInt32(header, 16);
            }
            else
            {
                h = 12;
            }
            //修改页地址
            int surplusAddress = address + h - startAddressPage2;


            // The text becomes bytes through ControlUtils.StrToHexByte, and they are placed at
            // address + header - region start. For example, region 0x1000, address 0x1010 and
            // header "4" give 4112 + 4 - 4096 = 20.
            byte[] gg5 = ControlUtils.StrToHexByte(text);
            if (gg5 == null || gg5.Length < 1)
            {
                return new byte[] { };

            }
            // Values shorter than four bytes are rejected when DataLengthRead is a multiple of 4
            // and are accepted only when it is not. DataLengthRead is read here whatever region
            // the caller passed in.
            if ((gg5.Length < 4) && (Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16) % 4) == 0)
            {
                return new byte[] { };
            }

            if ((gg5.Length < 4) && (Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16) % 4) != 0)
            {
                // Short values of one to three bytes are stored in their given order, starting at
                // the offset.
                switch (gg5.Length)
                {
                    case 0:
                        return new byte[] { };
                    case 1:
                        arrayFlash[surplusAddress] = gg5[0];
                        break;
                    case 2:
                        arrayFlash[surplusAddress + 1] = gg5[1];
                        arrayFlash[surplusAddress] = gg5[0];
                        break;
                    case 3:
                        arrayFlash[surplusAddress + 2] = gg5[2];
                        arrayFlash[surplusAddress + 1] = gg5[1];
                        arrayFlash[surplusAddress] = gg5[0];
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // With four or more bytes, only the first four are used, and they are stored
                // reversed: bytes 11 22 33 44 land as 44 33 22 11. An offset that runs past the
                // region throws to the caller.
                arrayFlash[surplusAddress] = gg5[3];
                arrayFlash[surplusAddress + 1] = gg5[2];
                arrayFlash[surplusAddress + 2] = gg5[1];
                arrayFlash[surplusAddress + 3] = gg5[0];
            }

            return arrayFlash;
        }
        /// <summary>
        /// 工厂升级
        /// </summary>
        public void UpdateFirmWare()
        {
            // BeginAddress is hex text. An address that is not a multiple of 4 stops the upgrade
            // with code 12 before any device traffic.
            int beginAddress = Convert.ToInt32(MainWindow.productModels.BeginAddress, 16); //转成10进制
            if (beginAddress % 4 != 0)
            {
                MainWindowViewModel.UpdateErrorResult = 12;

                UpdateEvent?.Invoke();
                return;
            }
            // data对设备发送的E2P数据（包含配置文件修改过的值）
            byte[] data = ControlUtils.DataAlignment(MainWindow.productModels.DataReal, beginAddress);

            // data holds the image after ControlUtils.DataAlignment; its length then goes through
            // ControlUtils.DataLengthRight to give the byte count to send.
            int rightLength = data.Length;

            //需要发送数据量： 自动切割地址：按切割的扇区   ()-（）%4
            rightLength = ControlUtils.DataLengthRight(rightLength, beginAddress);

            // A zero count ends the upgrade with code 1.
            if (rightLength == 0)
            {
                MainWindowViewModel.UpdateErrorResult = 1;

                UpdateEvent?.Invoke();
                return;
            }
            // A count that differs from the aligned length raises code 4. The flag is read right
            // after the event, and event handlers run synchronously, so a handler that sets
            // isContinueUpdate decides whether the upgrade goes on.
            if (rightLength != data.Length)
            {
                MainWindowViewModel.UpdateErrorResult = 4;

                UpdateEvent?.Invoke();

                if (MainWindowViewModel.isContinueUpdate == false) return;
            }
            // Only the first rightLength bytes of the aligned data are sent.
            byte[] data2 = new byte[rightLength];
            //修改后的数据copy到 data2中
            for (int i = 0; i < rightLength; i++)
            {
                data2[i] = data[i];
            }
            MainWindow.productModels.StatusValue = 2;
            //页数据内容
            string info = ControlUtils.FlashSectorHandle();   //页地址信息
            //从设备传回来的数据
            byte[] readbytes = new byte[rightLength];
            //擦除状态
            int erase;
            bool Optionsflag = false;
            // The frame count rounds up using floating division; for example, 1000 bytes at a
            // MaxLength of 256 give 3.9, which makes 4 frames.
            Int32 framecount = (int)Math.Ceiling((double)rightLength / (double)MainWindowViewModel.DfuDevice.MaxLength);
            //调用升级函数，判断擦除状态
            if (beginAddress >= Convert.ToInt32(MainWindow.productModels.FlashStartAddress, 16) && beginAddress < Convert.ToInt32(MainWindow.productModels.FlashEndAddress, 16)) //写到flash范围
            {
                //判断是否整片擦除
                if (MainWindowViewModel.isEraseAll)
                {
                    // Inside [FlashStartAddress, FlashEndAddress) the erase mode is 0 when
                    // isEraseAll is set and 1 otherwise.
                    erase = 0;
                }
                else
                {
                    erase = 1;
                }
            }
            else //写到 Eeprom范围
            {
                // Outside flash the erase mode is 2, and code 5 is raised before the transfer.
                erase = 2; //整片或部分切割擦除

                MainWindowViewModel.UpdateErrorResult = 5;
                UpdateEvent?.Invoke();
                if (beginAddress >= Convert.ToInt32(MainWindow.productModels.OptionsStartAddress, 16) && beginAddress < (Convert.ToInt32(MainWindow.productModels.OptionsStartAddress, 16) + Convert.ToInt32(MainWindow.productModels.OptionsSize, 16)))
                {

                    // An address in the option-byte window [OptionsStartAddress,
                    // OptionsStartAddress + OptionsSize) turns off verification and running. These
                    // are shared static flags, so they stay off after this method returns.
                    Optionsflag = true;

                    MainWindowViewModel.isCheck = false;
                    MainWindowViewModel.isRuning = false;
                }
            }
            // One native call receives the configured address text, data2 to send, readbytes to
            // fill for verification when isCheck is set, the sector layout text, the sizes, the
            // frame count and the erase mode. A non-zero return is stored as the result code.
            int errorUpdate = Dfu_WriteData(MainWindowViewModel.DfuDevice.Point, MainWindow.productModels.BeginAddress, data2, readbytes, info, rightLength, MainWindowViewModel.DfuDevice.MaxLength, framecount, erase, MainWindowViewModel.isCheck);
            //升级失败
            if (errorUpdate != 0)
            {
                MainWindowViewModel.UpdateErrorResult = errorUpdate;
                // In the option-byte window, a native code 8 is reported as 13 instead.
                if (Optionsflag && errorUpdate == 8)  //Bug0063346
                {
                    MainWindowViewModel.UpdateErrorResult = 13;
                }
                UpdateEvent?.Invoke();
                return;
            }
            //校检  
            if (MainWindowViewModel.isCheck == true)
            {

                bool isCheckData = true;
                // Compares the read-back with what was sent, byte by byte. The first difference
                // raises code 2 and stops the upgrade; a full match raises code 3.
                for (int k = 0; k < data2.Length; k++)
                {
                    if (readbytes[k] != data2[k])
                    {
                        isCheckData = false;
                        MainWindowViewModel.UpdateErrorResult = 2;
                        UpdateEvent?.Invoke();

                        return;
                    }
                }
                if (isCheckData)
                {
                    MainWindowViewModel.UpdateErrorResult = 3;
                    UpdateEvent?.Invoke();

                }
            }
            // Progress goes to 97. With isRuning set, code 9 is raised first, then the program is
            // started at BeginAddress, and the final event carries 10 on success or 11 on failure.
            // Without isRuning, the final event carries 9.
            MainWindow.productModels.StatusValue = 97;
            if (MainWindowViewModel.isRuning)
            {
                MainWindowViewModel.UpdateErrorResult = 9;
                UpdateEvent?.Invoke();

                //程序运行
                if (Dfu_RunProgram(MainWindowViewModel.DfuDevice.Point, MainWindow.productModels.BeginAddress))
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
            // This last raise follows the run decision, and progress ends at 99 after it.
            UpdateEvent?.Invoke();

            MainWindow.productModels.StatusValue = 99;
        }

        /// <summary>
        /// 工厂升级(适用于多起始地址进度条滚动异常处理)
        /// </summary>
        public void UpdateFirmWareDFU(IDictionary<string, byte[]> dataList)
        {
            // Each entry is one image whose key names its address range. Entries run in dictionary
            // order, and any failure returns from the method, skipping the remaining entries.
            foreach (var obj in dataList)
            {
                string addre = obj.Key;
                // The start address is the text before "-" with its first two characters dropped,
                // padded to eight hex digits. For example, "0x8000000-0x800FFFF" becomes
                // "0x08000000". A key without "-" gives IndexOf -1, and Substring then throws with
                // no catch here.
                int indexFlag = addre.IndexOf("-");
                addre = addre.Substring(0, indexFlag);
                addre = addre.Substring(2);
                addre = addre.PadLeft(8, '0');
                addre = "0x" + addre;
                // Convert.ToInt32 with base 16 accepts the 0x prefix. The padded string is also
                // what goes to Dfu_WriteData and Dfu_RunProgram.
                int beginAddress = Convert.ToInt32(addre, 16); //转成10进制
                if (beginAddress % 4 != 0)
                {
                    MainWindowViewModel.UpdateErrorResult = 12;

                    UpdateEvent?.Invoke();
                    return;
                }
                // data对设备发送的E2P数据（包含配置文件修改过的值）
                byte[] data = ControlUtils.DataAlignment(obj.Value, beginAddress);

                int rightLength = data.Length;

                //需要发送数据量： 自动切割地址：按切割的扇区   ()-（）%4
                rightLength = ControlUtils.DataLengthRight(rightLength, beginAddress);

                if (rightLength == 0)
                {
                    MainWindowViewModel.UpdateErrorResult = 1;

                    UpdateEvent?.Invoke();
                    return;
                }
                if (rightLength != data.Length)
                {
                    MainWindowViewModel.UpdateErrorResult = 4;

                    UpdateEvent?.Invoke();

                    if (MainWindowViewModel.isContinueUpdate == false) return;
                }
                byte[] data2 = new byte[rightLength];
                //修改后的数据copy到 data2中
                for (int i = 0; i < rightLength; i++)
                {
                    data2[i] = data[i];
                }
                // Progress restarts at 2 for each entry and ends at 99, so the bar runs once per
                // image.
                MainWindow.productModels.StatusValue = 2;
                //页数据内容
                string info = ControlUtils.FlashSectorHandle();   //页地址信息
                //从设备传回来的数据
                byte[] readbytes = new byte[rightLength];
                //擦除状态
                int erase;
                bool Optionsflag = false;
                Int32 framecount = (int)Math.Ceiling((double)rightLength / (double)MainWindowViewModel.DfuDevice.MaxLength);
                //调用升级函数，判断擦除状态
                if (beginAddress >= Convert.ToInt32(MainWindow.productModels.FlashStartAddress, 16) && beginAddress < Convert.ToInt32(MainWindow.productModels.FlashEndAddress, 16)) //写到flash范围
                {
                    //判断是否整片擦除
                    if (MainWindowViewModel.isEraseAll)
                    {
                        erase = 0;
                    }
                    else
                    {
                        erase = 1;
                    }
                }
                else //写到 Eeprom范围
                {
                    erase = 2; //整片或部分切割擦除

                    MainWindowViewModel.UpdateErrorResult = 5;
                    UpdateEvent?.Invoke();
                    if (beginAddress >= Convert.ToInt32(MainWindow.productModels.OptionsStartAddress, 16) && beginAddress < (Convert.ToInt32(MainWindow.productModels.OptionsStartAddress, 16) + Convert.ToInt32(MainWindow.productModels.OptionsSize, 16)))
                    {

                        Optionsflag = true;

                        // As in UpdateFirmWare, an entry in the option-byte window switches off
                        // isCheck and isRuning for every later entry as well.
                        MainWindowViewModel.isCheck = false;
                        MainWindowViewModel.isRuning = false;
                    }
                }
                // The padded address text is sent, not the original key.
                int errorUpdate = Dfu_WriteData(MainWindowViewModel.DfuDevice.Point, addre, data2, readbytes, info, rightLength, MainWindowViewModel.DfuDevice.MaxLength, framecount, erase, MainWindowViewModel.isCheck);
                //升级失败
                if (errorUpdate != 0)
                {
                    MainWindowViewModel.UpdateErrorResult = errorUpdate;
                    if (Optionsflag && errorUpdate == 8)  //Bug0063346
                    {
                        MainWindowViewModel.UpdateErrorResult = 13;
                    }
                    UpdateEvent?.Invoke();
                    return;
                }
                //校检  
                if (MainWindowViewModel.isCheck == true)
                {

                    bool isCheckData = true;
                    for (int k = 0; k < data2.Length; k++)
                    {
                        if (readbytes[k] != data2[k])
                        {
                            isCheckData = false;
                            MainWindowViewModel.UpdateErrorResult = 2;
                            UpdateEvent?.Invoke();

                            return;
                        }
                    }
                    if (isCheckData)
                    {
                        MainWindowViewModel.UpdateErrorResult = 3;
                        UpdateEvent?.Invoke();

                    }
                }
                MainWindow.productModels.StatusValue = 97;
                if (MainWindowViewModel.isRuning)
                {
                    MainWindowViewModel.UpdateErrorResult = 9;
                    UpdateEvent?.Invoke();

                    //程序运行
                    if (Dfu_RunProgram(MainWindowViewModel.DfuDevice.Point, addre))
                    {
                        // With isRuning set, each entry requests a program start at its own
                        // address, so several entries give several start requests.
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

                MainWindow.productModels.StatusValue = 99;
            }
        }
        /// <summary>
        /// 自动升级
        /// </summary>
        public void UpdateFirmWareAuto()
        {
            // Same sequence and result codes as UpdateFirmWare; only the erase mode chosen for the
            // flash range differs.
            int beginAddress = Convert.ToInt32(MainWindow.productModels.BeginAddress, 16); //转成10进制
            if (beginAddress % 4 != 0)
            {
                MainWindowViewModel.UpdateErrorResult = 12;

                UpdateEvent?.Invoke();
                return;
            }
            // data对设备发送的E2P数据（包含配置文件修改过的值）
            byte[] data = ControlUtils.DataAlignment(MainWindow.productModels.DataReal, beginAddress);

            int rightLength = data.Length;

            //需要发送数据量： 自动切割地址：按切割的扇区   ()-（）%4
            rightLength = ControlUtils.DataLengthRight(rightLength, beginAddress);

            if (rightLength == 0)
            {
                MainWindowViewModel.UpdateErrorResult = 1;

                UpdateEvent?.Invoke();
                return;
            }
            if (rightLength != data.Length)
            {
                MainWindowViewModel.UpdateErrorResult = 4;

                UpdateEvent?.Invoke();

                if (MainWindowViewModel.isContinueUpdate == false) return;
            }
            byte[] data2 = new byte[rightLength];
            //修改后的数据copy到 data2中
            for (int i = 0; i < rightLength; i++)
            {
                data2[i] = data[i];
            }
            MainWindow.productModels.StatusValue = 2;
            //页数据内容
            string info = ControlUtils.FlashSectorHandle();   //页地址信息
            //从设备传回来的数据
            byte[] readbytes = new byte[rightLength];
            //擦除状态
            int erase;
            bool Optionsflag = false;
            Int32 framecount = (int)Math.Ceiling((double)rightLength / (double)MainWindowViewModel.DfuDevice.MaxLength);
            //调用升级函数，判断擦除状态
            if (beginAddress >= Convert.ToInt32(MainWindow.productModels.FlashStartAddress, 16) && beginAddress < Convert.ToInt32(MainWindow.productModels.FlashEndAddress, 16)) //写到flash范围
            {
                //判断是否整片擦除
                if (MainWindowViewModel.isEraseAllAuto)
                {
                    // The erase mode comes from the automatic-upgrade flags: 2 when isEraseAllAuto
                    // is set or when neither flag is set, and 1 only when isEraseUsedAuto is set
                    // without isEraseAllAuto. Mode 0 is never chosen in this method.
                    erase = 2;
                }
                else
                {
                    //判断是否擦除已使用
                    if (MainWindowViewModel.isEraseUsedAuto)
                    {
                        erase = 1; //按切片擦除
                    }
                    else //都不选
                    {
                        erase = 2; //整片或部分切割擦除
                    }
                }
            }
            else //写到 Eeprom范围
            {
                erase = 2; //整片或部分切割擦除

                MainWindowViewModel.UpdateErrorResult = 5;
                UpdateEvent?.Invoke();
                if (beginAddress >= Convert.ToInt32(MainWindow.productModels.OptionsStartAddress, 16) && beginAddress < (Convert.ToInt32(MainWindow.productModels.OptionsStartAddress, 16) + Convert.ToInt32(MainWindow.productModels.OptionsSize, 16)))
                {

                    Optionsflag = true;

                    MainWindowViewModel.isCheck = false;
                    MainWindowViewModel.isRuning = false;
                }
            }
            // The codes after this call match those of UpdateFirmWare, including 13 for a native 8
            // in the option-byte window.
            int errorUpdate = Dfu_WriteData(MainWindowViewModel.DfuDevice.Point, MainWindow.productModels.BeginAddress, data2, readbytes, info, rightLength, MainWindowViewModel.DfuDevice.MaxLength, framecount, erase, MainWindowViewModel.isCheck);

            //升级失败
            if (errorUpdate != 0)
            {
                MainWindowViewModel.UpdateErrorResult = errorUpdate;
                if (Optionsflag && errorUpdate == 8)  //Bug0063346
                {
                    MainWindowViewModel.UpdateErrorResult = 13;
                }
                UpdateEvent?.Invoke();
                return;
            }
            //校检  
            if (MainWindowViewModel.isCheck == true)
            {

                bool isCheckData = true;
                for (int k = 0; k < data2.Length; k++)
                {
                    if (readbytes[k] != data2[k])
                    {
                        isCheckData = false;
                        MainWindowViewModel.UpdateErrorResult = 2;
                        UpdateEvent?.Invoke();

                        return;
                    }
                }
                if (isCheckData)
                {
                    MainWindowViewModel.UpdateErrorResult = 3;
                    UpdateEvent?.Invoke();

                }
            }
            MainWindow.productModels.StatusValue = 97;
            if (MainWindowViewModel.isRuning)
            {
                MainWindowViewModel.UpdateErrorResult = 9;
                UpdateEvent?.Invoke();

                //程序运行
                if (Dfu_RunProgram(MainWindowViewModel.DfuDevice.Point, MainWindow.productModels.BeginAddress))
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

            MainWindow.productModels.StatusValue = 99;
        }
    }

    /// <summary>
    /// MG112用usb
    /// </summary>
    public class DfuDevice
    {
        /// <summary>
        /// Plain data holder filled by StructToClass. Point carries the native handle, and devices
        /// are closed through UsbClass.Dfu_Close.
        /// </summary>
        public DfuDevice()
        {
        }

        /// <summary>
        /// 设备路径
        /// </summary>
        public string DeviceString { get; set; }

        /// <summary>
        /// DFU设备名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// DFU设备句柄
        /// </summary>
        public IntPtr Point { get; set; }

        /// <summary>
        /// 串口描述
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// USB设备接口的PID
        /// </summary>
        public string Pid { get; set; }

        /// <summary>
        /// USB设备接口的VID
        /// </summary>
        public string Vid { get; set; }

        /// <summary>
        /// USB设备接口的硬件ID
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// BootLoader中的SRAM大小
        /// </summary>
        public string Size { get; set; }

        /// <summary>
        /// Flash的起始地址和结束地址
        /// </summary>
        public string Flash { get; set; }

        /// <summary>
        /// 设备通讯协议版本
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// 设备生产厂家
        /// </summary>
        public string Factory { get; set; }

        /// <summary>
        /// 设备产品型号
        /// </summary>
        public string Product { get; set; }

        /// <summary>
        /// 设备序列号
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// 设备类型
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// 最大支持的连续数据长度
        /// </summary>
        public Int32 MaxLength { get; set; }
    }
}
