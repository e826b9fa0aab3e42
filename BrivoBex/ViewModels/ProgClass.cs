/*
 * Wraps a native programmer library through P/Invoke and adds managed helpers around its calls.
 * The constructor enumerates attached HID devices into the static progDevices list by walking a
 * linked list that the library returns. The instance methods forward configuration reads and
 * writes, firmware updates, and offline or online downloads to the library. Operations that report
 * through events do not return their status: they store it in static fields (ProgErrorResult,
 * offlineResult, onlineResult) and then raise a parameterless static event, so handlers must read
 * the field. CheckConfigAddress turns a product name into a flash size in flashSizeProg and an
 * identifier in MainWindowViewModel.deviceIDProg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.IO;
using BrivoBex.ViewModels;
using BrivoBex.ViewModels.RemoteDefine;
using System.Windows.Interop;
using System.Windows;

namespace BrivoBex.ViewModels
{
    /// <summary>
    /// dll接口
    /// </summary>
    public class ProgClass
    {        
        /// <summary>
        /// Dll函数结构
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
        public struct HID_DEVICE_INFO
        {
            /// <summary>
            /// Native address of the next node in the device list returned by Prog_GetDevices. The
            /// constructor follows it until it reads IntPtr.Zero, which ends the list.
            /// </summary>
            public IntPtr next;
            /// <summary>
            /// Inline, fixed-size ANSI character array of 260 chars rather than a pointer. Because
            /// the struct uses Pack = 1, every field's order and size must match the native layout
            /// exactly, or all later fields are read from the wrong offsets.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string Path;
            /// <summary>
            /// Two-byte unsigned USB identifiers. With Pack = 1 they sit directly after the
            /// 260-char path with no alignment gap.
            /// </summary>
            public ushort Vendor_Id;
            public ushort Product_Id;
            /// <summary>
            /// Fixed 64-char ANSI buffer. Marshalling stops at the first null, so shorter serials
            /// come back without trailing padding.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string Serial_Number;
            public ushort Release_Number;
            /// <summary>
            /// Fixed 32-char buffers. Longer native strings are cut to what fits in 32 chars.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Manufacturer_String;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Product_String;
            public ushort Usage_Page;
            public ushort Usage;
            /// <summary>
            /// Last field. Its offset depends on every fixed buffer size above, so changing any
            /// SizeConst moves it.
            /// </summary>
            public int Interface_Number;
        }

        #region dll函数定义
        /// <summary>
        /// dll函数
        /// </summary>
        public static List<HID_DEVICE_INFO> progDevices = null;
        /// <summary>
        /// dll函数
        /// </summary>
        public static bool ProgClassFlag = false;

        #region 委托事件定义
        /// <summary>
        /// 委托事件定义
        /// </summary>
        public delegate void Handle();
        /// <summary>
        /// 委托事件定义
        /// </summary>
        public static event Handle ErrorHandleEvent;
        /// <summary>
        /// 委托事件定义
        /// </summary>
        public static event Handle ErrorOfflineHandleEvent;
        /// <summary>
        /// 委托事件定义
        /// </summary>
        public static event Handle ErrorOnlineHandleEvent;
        #endregion

        /// <summary>
        /// 设置连接回调
        /// </summary>
        /// <param name="callBack"> </param>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "SetConnectCallBack", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void SetConnectCallBack(IntPtr callBack);

        /// <summary>
        /// 设置断连接回调
        /// </summary>
        /// <param name="callBack"> </param>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "SetDisConnectCallBack", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void SetDisConnectCallBack(IntPtr callBack);

        /// <summary>
        /// 获取进度值回调
        /// </summary>
        /// <param name="callBack"> </param>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "GetProgressValueCallBack", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void GetProgressValueCallBack(IntPtr callBack);

        /// <summary>
        /// 获取下载器链表
        /// </summary>
        /// <param name="flag">0-Prog_Mini 1-Prog_Std 2-Prog_Mini A版</param>
        /// <returns>设备链表的头指针</returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_GetDevices", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr Prog_GetDevices(Byte flag);

        /// <summary>
        /// 下载器断开连接
        /// </summary>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_DeviceDisConnect", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void Prog_DeviceDisConnect();

        /// <summary>
        /// 退出软件，释放内存
        /// </summary>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_DeviceExit", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern void Prog_DeviceExit();

        /// <summary>
        /// 下载器连接函数
        /// </summary>
        /// <param name="dev">选中的下载器</param>
        /// <returns>连接是否成功 true-连接成功 false-连接不成功</returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_DeviceConnect", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Prog_DeviceConnect(HID_DEVICE_INFO dev);

        /// <summary>
        /// 读取下载器固件版本
        /// </summary>
        /// <param name="fwVersion">输出固件版本</param>
        /// <param name="length">输出固件版本长度</param>
        /// <returns>读取固件版本是否成功</returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_ReadFWVerion", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Prog_ReadFWVerion(StringBuilder fwVersion, UInt32 length);

        /// <summary>
        /// 写下载器参数设置
        /// </summary>
        /// <param name="command">输入20个字节的命令</param>
        /// <param name="commandlength">输入的命令长度是否是20</param>
        /// <returns>写配置是否成功</returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_WriteProgCfgInfo", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Prog_WriteProgCfgInfo(byte[] command, byte commandlength);

        /// <summary>    
        /// 读下载器参数设置
        /// </summary>
        /// <param name="CfgInfo">输出下载器参数设置情况</param>
        /// <param name="length">输出下载器参数设置长度</param>
        /// <returns>读取是否成功</returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_ReadProgCfgInfo", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Prog_ReadProgCfgInfo(byte[] CfgInfo, Int32 length);

        /// <summary>
        /// 读取下载器剩余烧录次数
        /// </summary>
        /// <returns>剩余烧录次数</returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_ReadRemainBurnTimes", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern Int32 Prog_ReadRemainBurnTimes();

        /// <summary>    
        /// 离线下载
        /// </summary>
        /// <param name="data">写下载器存储器中的数据</param>
        /// <param name="length">数据长度</param>
        /// <returns>函数调用是否成功 0成功 其他失败 同时sErrorOfflineMsg会提示对应的消息</returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_OfflineDownload", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern Int32 Prog_OfflineDownload(byte[] data, Int32 length);

        /// <summary>
        /// 写下载器芯片的锁定位
        /// </summary>
        /// <param name="length">写下载器芯片的锁定位的长度</param>
        /// <returns>函数调用是否成功</returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_WriteOptionByte", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Prog_WriteOptionByte(Int32 length, bool onlineFlag);

        /// <summary>    
        /// 芯片选项字节写入
        /// </summary>
        /// <param name="Adddata">写下载器芯片选项字节的数据包</param>
        /// <returns>函数调用是否成功</returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_DcskeyWriteOptionByte", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Prog_DcskeyWriteOptionByte(byte[] Adddata , bool onlineFlag);

        /// <summary>    
        /// 写下载器芯片的锁定位
        /// </summary>
        /// <param name="data">写下载器存储器中的数据</param>
        /// <param name="length">数据长度</param>
        /// <returns>函数调用是否成功</returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_WriteOptionBytes", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Prog_WriteOptionBytes(byte[] data, Int32 length);        

        /// <summary>    
        /// 在线下载
        /// </summary>
        /// <param name="selectOperation">下载器需要进行的操作，1-擦除  2-烧录  3-烧录EEPROM  4-全擦</param>
        /// <param name="SNEnable"> </param>
        /// <param name="data">写下载器存储器中的数据</param>
        /// <param name="length">数据长度</param>
        /// <returns>函数调用是否成功 0成功 其他失败 同时sErrorOnlineMessageL会提示对应的消息</returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_OnlineOperation", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern Int32 Prog_OnlineOperation(byte selectOperation, bool SNEnable, byte[] data, Int32 length);

        /// <summary>    
        /// 在线下载
        /// </summary>
        /// <param name="selectOperation">下载器需要进行的操作，1-擦除  2-烧录  3-烧录EEPROM  4-全擦</param>
        /// <param name="SNEnable"> SN功能是否开启</param>
        /// <param name="data">写下载器存储器中的数据</param>
        /// <param name="length">数据长度</param>
        /// <param name="IsErase"> SN擦除是否开启</param>
        /// <returns>函数调用是否成功 0成功 其他失败 同时sErrorOnlineMessageL会提示对应的消息</returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_OnlineOperationExtra", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern Int32 Prog_OnlineOperationExtra(byte selectOperation, bool SNEnable, byte[] data, Int32 length, bool IsErase);

        /// <summary>    
        /// 读芯片的选项字节信息
        /// </summary>
        /// <param name="OptionInfo">读到的选项字节信息</param>
        /// <param name="legth">选项字节的长度</param>
        /// <returns>函数调用是否成功 0成功 其他失败 同时sErrorOnlineMessageL会提示对应的消息</returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_ReadOptionByte", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern Int32 Prog_ReadOptionByte(byte[] OptionInfo, Int32 legth);

        /// <summary>    
        /// 在线读取芯片内存
        /// </summary>
        /// <param name="startAddr">芯片存储器的起始地址</param>
        /// <param name="length">读取长度</param>
        /// <param name="data">读取的内存内容，输出</param>
        /// <returns>函数调用是否成功 true-成功  false-失败 同时sErrorOnlineMessageL会提示对应的消息</returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_OnlineRead", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Prog_OnlineRead(UInt32 startAddr, Int32 length, byte[] data);

        /// <summary>    
        /// 在线读取芯片UID
        /// </summary>
        /// <param name="startAddr">芯片UID的起始地址 </param>
        /// <param name="length">读取长度</param>
        /// <param name="data">读取的UID内容，输出</param>
        /// <returns>函数调用是否成功 true-成功  false-失败 同时sErrorOnlineMessageL会提示对应的消息</returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_OnlineReadUID", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Prog_OnlineReadUID(UInt32 startAddr, Int32 length, byte[] data);

        /// <summary>
        /// 固件升级
        /// </summary>
        /// <param name="data">升级固件包数据 </param>
        /// <param name="length">升级固件包长度</param>
        /// <returns>升级固件是否成功 0-成功   其他-失败</returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_UpdateProgFW", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern Int32 Prog_UpdateProgFW(byte[] data, Int32 length);

        /// <summary>
        /// 获取错误值
        /// </summary>
        /// <returns></returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "GetErrorData", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int GetErrorData();

        /// <summary>
        /// 获取进度值
        /// </summary>       
        /// <returns></returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "GetProgressData", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern float GetProgressData();

        /// <summary>
        /// 擦除芯片板卡组合
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_ExtendCommand", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Prog_ExtendCommand(Int32 number);

        /// <summary>
        /// 扩展命令设置起始地址和长度
        /// </summary>
        /// <param name="number"></param>
        /// <param name="address"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_ExtendCommandSetAddress", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Prog_ExtendCommandSetAddress(Int32 number, UInt32 address, UInt32 length);

        /// <summary>
        /// 离线下载扩展命令
        /// </summary>
        /// <param name="number"></param>
        /// <param name="data"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_OfflineDownloadExtendCommand", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern Int32 Prog_OfflineDownloadExtendCommand(Int32 number, byte[] data, Int32 length);

        /// <summary>
        /// 离线下载停止在线烧录
        /// </summary>
        /// <returns></returns>
        [DllImport("ProgDeviceDll.dll", EntryPoint = "Prog_OfflineCommand", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool Prog_OfflineCommand();
        #endregion

        /// <summary>
        /// 获取设备信息
        /// </summary>
        public ProgClass()
        {
            // The static list is replaced on every construction, so creating a new ProgClass
            // discards the previous enumeration for every reader of progDevices.
            progDevices = new List<HID_DEVICE_INFO>();
            // The library's device-type flag: 0 when the main view is set to the Programmer type,
            // otherwise 1 for every other device type, including Socket.
            byte devType = 1;
            if (MainWindowViewModel.deviceType == (int)EDeviceType.Programmer)
                devType = 0;

            // Head of the native list. A zero pointer means no devices were found, and progDevices
            // stays empty.
            IntPtr ptr = Prog_GetDevices(devType); ;
            IntPtr curPtr = ptr;
            while (curPtr != IntPtr.Zero)
            {
                // Copies the current native node into a managed struct. The string fields become
                // managed strings, so the list entries keep their values without pointing back at
                // the node's text buffers.
                HID_DEVICE_INFO dev = (HID_DEVICE_INFO)Marshal.PtrToStructure(curPtr, typeof(HID_DEVICE_INFO));
                progDevices.Add(dev);
                // Advances through the list using the copied next pointer. The loop ends when the
                // last node's next is zero.
                curPtr = dev.next;
            }
        }

        /// <summary>
        /// 读取固件版本
        /// </summary>
        public string ReadFWVersion()
        {
            // Returned unchanged when the library call fails, so callers see an empty string
            // rather than null.
            string strVer = string.Empty;
            // 32-char buffer whose Capacity is passed as the maximum length, so the library writes
            // at most that many characters into it.
            StringBuilder stbFwVersion = new StringBuilder(32);
            stbFwVersion.Clear();
            if (Prog_ReadFWVerion(stbFwVersion, (uint)stbFwVersion.Capacity))
            {
                // Reached only when the library reports success. The builder's content up to its
                // first null becomes the version string.
                strVer = stbFwVersion.ToString();
            }
            return strVer;
        }

        //倒计时升级
        public static bool ReadFlag = false;

        //升级固件版本文件
        /// <summary>
        /// 升级固件版本文件
        /// </summary>
        private static readonly byte[] tdesKey = new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F };
        private static readonly byte[] tdesIV = new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F };

        /// <summary>
        /// 最新固件版本
        /// </summary>
        public static readonly string Prog_FWLatestVersion = "00.33";
        /// <summary>
        /// 最新编程器版本
        /// </summary>
        public static readonly string Programmer_FWLatestVersion = "00.32";

        /// <summary>
        /// 固件升级
        /// </summary>
        /// <param name="bootData">固件升级文件内容</param>
        public void UpdateFirmwareBoot(byte[] bootData)
        {
            // Every path below sets ProgErrorResult and raises ErrorHandleEvent exactly once: the
            // early returns raise it themselves, and both the success path and the catch path fall
            // through to the invocation at the end.
            try
            {
                // Code 8 means no image. The event is raised before returning, so handlers still
                // see the result.
                if (bootData == null || bootData.Length == 0)
                {
                    ProgErrorResult = 8;
                    ErrorHandleEvent?.Invoke();
                    return;
                }
                byte[] srcData = null;
                // Triple DES works on 8-byte blocks, and with PaddingMode.None a partial block is
                // rejected, so the image is extended with zeros to the next multiple of 8.
                // Example: 13 bytes gives 13 + (8 - 5) = 16, with 3 zero bytes appended; 16 bytes
                // is already aligned and skips this.
                if (bootData.Length % 8 != 0)
                {
                    srcData = new byte[bootData.Length + (8 - (bootData.Length % 8))];
                    int iSrcSize;
                    for (iSrcSize = 0; iSrcSize < bootData.Length; iSrcSize++)
                    {
                        srcData[iSrcSize] = bootData[iSrcSize];
                    }
                    for (; iSrcSize < srcData.Length; iSrcSize++)
                    {
                        srcData[iSrcSize] = 0;
                    }
                }
                else
                {
                    // An aligned image is encrypted directly from the caller's array without
                    // copying. The encryptor writes its output to a new array, so the input is not
                    // modified.
                    srcData = bootData;
                }

                // Uses the 16-byte key, which selects two-key Triple DES.
                TripleDESCryptoServiceProvider tdesc = new TripleDESCryptoServiceProvider();
                // With no padding the output length equals the input length, which the check below
                // relies on.
                tdesc.Padding = PaddingMode.None;
                // ECB encrypts each 8-byte block on its own with the same key, so identical input
                // blocks produce identical output blocks.
                tdesc.Mode = CipherMode.ECB;
                ICryptoTransform desencrypt = tdesc.CreateEncryptor(tdesKey, tdesIV);
                //加密后的输出
                byte[] result = desencrypt.TransformFinalBlock(srcData, 0, srcData.Length);
                desencrypt.Dispose();
                // Guards the length invariant. Any mismatch reports code 1 and stops before
                // anything is sent to the device.
                if (result.Length != srcData.Length)
                {
                    ProgErrorResult = 1;
                    ErrorHandleEvent?.Invoke();
                    return;
                }
                // The library's return code is stored as is: 0 means success, and any other value
                // is a device-side failure code, distinct from the local codes 8, 1 and 9.
                ProgErrorResult = Prog_UpdateProgFW(result, result.Length);
            }
            catch (Exception ex)
            {
                // Only the message is logged. Code 9 then tells handlers that the update failed
                // with an exception rather than a device error.
                MainWindowViewModel.Logger.Error(ex.Message);
                ProgErrorResult = 9;
            }
            // Shared exit for the success and exception paths, so the event fires after the
            // library call completes and also after a caught exception.
            ErrorHandleEvent?.Invoke();
        }

        /// <summary>
        /// 固件升级
        /// </summary>
        /// <param name="peData">固件升级文件内容</param>
        public void UpdateFirmware(byte[] peData)
        {
            // Same steps, key, padding and result codes as UpdateFirmwareBoot. A change to the
            // cipher settings or error codes in one method leaves the other behaving differently.
            try
            {
                // Code 8 for a null or empty image, raised through the event before returning.
                if (peData == null || peData.Length == 0)
                {
                    ProgErrorResult = 8;
                    ErrorHandleEvent?.Invoke();
                    return;
                }
                byte[] srcData = null;
                // Zero-pads to the 8-byte block size. Example: 20 bytes becomes 24.
                if (peData.Length % 8 != 0)
                {
                    srcData = new byte[peData.Length + (8 - (peData.Length % 8))];
                    int iSrcSize;
                    for (iSrcSize = 0; iSrcSize < peData.Length; iSrcSize++)
                    {
                        srcData[iSrcSize] = peData[iSrcSize];
                    }
                    for (; iSrcSize < srcData.Length; iSrcSize++)
                    {
                        srcData[iSrcSize] = 0;
                    }
                }
                else
                {
                    srcData = peData;
                }
                // Two-key Triple DES in ECB mode without padding, so the output length equals the
                // padded input length.
                TripleDESCryptoServiceProvider tdesc = new TripleDESCryptoServiceProvider();
                tdesc.Padding = PaddingMode.None;
                tdesc.Mode = CipherMode.ECB;
                ICryptoTransform desencrypt = tdesc.CreateEncryptor(tdesKey, tdesIV);
                //加密后的输出
                byte[] result = desencrypt.TransformFinalBlock(srcData, 0, srcData.Length);
                desencrypt.Dispose();
                // Code 1 if the encrypted length differs from the padded length. The image is not
                // sent in that case.
                if (result.Length != srcData.Length)
                {
                    ProgErrorResult = 1;
                    ErrorHandleEvent?.Invoke();
                    return;
                }

                // Stores the library result directly; 0 means success.
                ProgErrorResult = Prog_UpdateProgFW(result, result.Length);
            }
            catch (Exception ex)
            {
                // Exceptions from encryption or the library call become code 9, followed by the
                // event below.
                MainWindowViewModel.Logger.Error(ex.Message);
                ProgErrorResult = 9;
            }
            // Raised once for the success and exception paths.
            ErrorHandleEvent?.Invoke();
        }

        /// <summary>
        /// 校验芯片配置地址
        /// </summary>
        /// <param name="productnameNow"></param>
        public static void CheckConfigAddress(string productnameNow)
        {
            // Any exception, including a NullReferenceException when the name is null, lands in
            // the catch block, which sets the same fallback values as an unknown name.
            try
            {
                // For APM32 names, the flash size comes from a single character in the name. The
                // identifier then comes from a chain of substring tests.
                if (productnameNow.StartsWith("APM32"))
                {
                    Int64 flashLength;
                    // Stays " " for names shorter than 13 characters. The switch then falls to
                    // default, and the flash size becomes 0.
                    string flashname = " ";
                    // Names longer than 13 use the fourth character from the end; names of exactly
                    // 13 use the third from the end. Example: a 13-character name ending in "BT6"
                    // yields "B", which gives 128 KB.
                    if (productnameNow.Length > 13)//缺省名字
                    {
                        flashname = productnameNow.Substring(productnameNow.Length - 4);
                    }
                    else if (productnameNow.Length == 13)//R
                    {
                        flashname = productnameNow.Substring(productnameNow.Length - 3);
                    }
                    // Keeps only the first character of the extracted tail. The switch below
                    // matches on that single character.
                    flashname = flashname.Substring(0, 1);
                    #region 设定芯片flash大小
                    // Maps the character to a size in KB. Digits run from 1 to 72, and letters
                    // continue upward, with "Z" (192) falling between "B" (128) and "C" (256).
                    // Matching is case-sensitive.
                    switch (flashname)
                    {//得到存储器及芯片型号
                        case "0":
                            flashLength = 1;     //1KB
                            break;

                        case "1":
                            flashLength = 2;     //2KB
                            break;

                        case "2":
                            flashLength = 4;     //4KB
                            break;

                        case "3":
                            flashLength = 8;     //8KB
                            break;

                        case "4":
                            flashLength = 16;    //16KB
                            break;

                        case "5":
                            flashLength = 24;    //24KB
                            break;

                        case "6":
                            flashLength = 32;    //32KB
                            break;

                        case "7":
                            flashLength = 48;    //48KB
                            break;

                        case "8":
                            flashLength = 64;    //64KB
                            break;

                        case "9":
                            flashLength = 72;    //72KB
                            break;

                        case "A":
                            flashLength = 96;    //96KB
                            break;

                        case "B":
                            flashLength = 128;   //128KB
                            break;

                        case "Z":
                            flashLength = 192;   //192KB
                            break;

                        case "C":
                            flashLength = 256;   //256KB
                            break;

                        case "D":
                            flashLength = 384;   //384KB
                            break;

                        case "E":
                            flashLength = 512;   //512KB
                            break;

                        case "F":
                            flashLength = 768;   //768KB
                            break;

                        case "G":
                            flashLength = 1024;  //1024KB
                            break;

                        case "H":
                            flashLength = 1536;  //1536KB
                            break;

                        case "I":
                            flashLength = 2048;  //2048KB
                            break;

                        // An unmatched character gives 0. For the families chosen by flash size
                        // below, 0 fits none of their ranges, so deviceIDProg keeps whatever value
                        // it had before.
                        default:
                            flashLength = 0;
                            break;
                    }
                    #endregion

                    #region 根据不同型号产品和存储器设置默认配置地址

                    // Order matters in this chain because several tests use Contains on prefixes.
                    // For example, "APM32F4" also matches F411, F425, F402 and F445, and "APM32F1"
                    // also matches F105 and F107, so the specific parts must be tested before the
                    // broad ones.
                    if (productnameNow.Contains("APM32F003") || productnameNow.Contains("APM32S003") ||
                        productnameNow.StartsWith("APM32A003"))
                    {
                        MainWindowViewModel.deviceIDProg = 0x00;  //F003
                    }
                    else if (productnameNow.Contains("APM32E030") || productnameNow.Contains("APM32A030"))
                    {
                        MainWindowViewModel.deviceIDProg = 0x0440;  //F030、E030  F031 比TYPE规则新2位
                    }
                    else if (productnameNow.Contains("APM32F035"))
                    {
                        MainWindowViewModel.deviceIDProg = 0x01;    //F035
                    }
                    else if (productnameNow.Contains("APM32M3514"))
                    {
                        MainWindowViewModel.deviceIDProg = 0x01;    //M3514
                        // M3514 replaces the size parsed from the name with a fixed 64 KB, which
                        // is what flashSizeProg receives below.
                        flashLength = 64;
                    }
                    else if (productnameNow.Contains("APM32F411"))
                    {
                        MainWindowViewModel.deviceIDProg = 0x0433;  //F411
                    }
                    else if (productnameNow.Contains("APM32F427") || productnameNow.Contains("APM32F425"))
                    {
                        MainWindowViewModel.deviceIDProg = 0x0419;  //F427/425
                    }
                    else if (productnameNow.Contains("APM32F402") || productnameNow.Contains("APM32F403") ||
                        productnameNow.Contains("APM32A403"))
                    {
                        MainWindowViewModel.deviceIDProg = 0x12;    //F402、F403、A403
                    }
                    else if (productnameNow.StartsWith("APM32F445"))
                    {
                        MainWindowViewModel.deviceIDProg = 0x30100; //F445
                    }
                    else if (productnameNow.StartsWith("APM32F446"))
                    {
                        MainWindowViewModel.deviceIDProg = 0x40100; //F446
                    }
                    else if (productnameNow.Contains("APM32E401"))
                    {
                        MainWindowViewModel.deviceIDProg = 0x0431;  //E401
                    }
                    else if (productnameNow.Contains("APM32F4") ||
                        productnameNow.Contains("APM32A407") || productnameNow.Contains("APM32H407"))
                    {
                        // Broad catch for the remaining F4 parts. It only sees names that the more
                        // specific F4 and E401 tests above did not claim.
                        MainWindowViewModel.deviceIDProg = 0x0413;  //F407、F405、A407、H407
                    }
                    else if (productnameNow.Contains("APM32F072") || productnameNow.Contains("APM32A072"))
                    {
                        // The identifier is set only for 64–128 KB. Outside that range, including
                        // 0 from an unknown character, deviceIDProg is left unchanged.
                        if (flashLength >= 64 && flashLength <= 128)
                            MainWindowViewModel.deviceIDProg = 0x448;///F072、A072
                    }
                    else if (productnameNow.Contains("APM32F030") || productnameNow.Contains("APM32S030"))
                    {
                        // F030 and S030 are split by flash size: 32 or 64 KB gives 0x0440, 256
                        // gives 0x0442, and 16 or 24 gives 0x444. Any other size leaves
                        // deviceIDProg unchanged.
                        if (flashLength == 32 || flashLength == 64)//F030
                        {
                            MainWindowViewModel.deviceIDProg = 0x0440;
                        }
                        else if (flashLength == 256)//F033
                        {
                            MainWindowViewModel.deviceIDProg = 0x0442;
                        }
                        else if (flashLength >= 16 && flashLength < 32)//F031
                        {
                            MainWindowViewModel.deviceIDProg = 0x444;
                        }
                    }
                    else if (productnameNow.Contains("APM32F051"))
                    {
                        MainWindowViewModel.deviceIDProg = 0x0440;  //F051
                    }
                    else if (productnameNow.Contains("APM32F107") || productnameNow.Contains("APM32F105"))
                    {
                        MainWindowViewModel.deviceIDProg = 0x0418;  //F107
                    }
                    else if (productnameNow.Contains("APM32F1") || productnameNow.Contains("APM32E1") ||
                        productnameNow.Contains("APM32S103") || productnameNow.Contains("APM32A103"))
                    {
                        // F1-family identifiers come from size ranges. For example, 128 KB gives
                        // 0x0410, but 48 KB and 192 KB ("Z") fall between the ranges and leave
                        // deviceIDProg unchanged.
                        if (flashLength >= 16 && flashLength <= 32)
                        {
                            MainWindowViewModel.deviceIDProg = 0x0412;  //F101\F102
                        }
                        else if (flashLength >= 64 && flashLength <= 128)
                        {
                            MainWindowViewModel.deviceIDProg = 0x0410;  //F103中等容量
                        }
                        else if (flashLength >= 256 && flashLength <= 512)
                        {
                            MainWindowViewModel.deviceIDProg = 0x0414;  //F103大容量
                        }
                        else if (flashLength >= 768 && flashLength <= 1024)
                        {
                            MainWindowViewModel.deviceIDProg = 0x0430;  //F103超大容量
                        }
                    }
                    else if (productnameNow.Contains("APM32F091") ||
                        productnameNow.Contains("APM32S091") || productnameNow.Contains("APM32A091"))
                    {
                        MainWindowViewModel.deviceIDProg = 0x0442;   //F091\S091\A091
                    }
                    else if (productnameNow.Contains("APM32L072"))
                    {
                        MainWindowViewModel.deviceIDProg = 0x0447;  //AL072
                    }

                    // Stored in KB. The largest value in the table, 2048, fits in a short.
                    flashSizeProg = (short)flashLength;

                    flashLength *= 1024;
                    #endregion
                }
                #region 精视G32配置地址
                else if (productnameNow.StartsWith("G32A1425"))
                {
                    // G32 families do not parse the name for a size. Each prefix sets a fixed size
                    // in KB and an identifier, and some G32 prefixes share an identifier with an
                    // APM32 part.
                    flashSizeProg = (short)256;
                    MainWindowViewModel.deviceIDProg = 0x30100;  //F445
                }
                else if (productnameNow.StartsWith("G32A1445"))
                {
                    flashSizeProg = (short)512;
                    MainWindowViewModel.deviceIDProg = 0x30100;  //F445
                }
                else if (productnameNow.StartsWith("G32A1465"))
                {
                    flashSizeProg = (short)1024;
                    MainWindowViewModel.deviceIDProg = 0x40100; //F446
                }
                else if (productnameNow.StartsWith("G32A1045"))
                {
                    flashSizeProg = (short)64;
                    MainWindowViewModel.deviceIDProg = 0x23;  //F1003FC
                }
                else if (productnameNow.StartsWith("G32A1065"))
                {
                    flashSizeProg = (short)128;
                    MainWindowViewModel.deviceIDProg = 0x22;  //F1003FD
                }
                else if (productnameNow.StartsWith("G32A1085") || productnameNow.StartsWith("G32A1035"))
                {
                    flashSizeProg = (short)288;
                    MainWindowViewModel.deviceIDProg = 0x15;  //F1003FE
                }
                else if (productnameNow.StartsWith("G32R501") || productnameNow.StartsWith("G32R502"))
                {
                    // Searches the whole name for a capital "C": its presence gives 256 KB, and
                    // otherwise 256 + 384 = 640 KB.
                    if (productnameNow.Contains("C"))
                    {
                        flashSizeProg = (short)256;
                    }
                    else
                    {
                        flashSizeProg = (short)(256 + 384);
                    }
                    MainWindowViewModel.deviceIDProg = 0x1FF0500;  //R501
                }
                else if (productnameNow.StartsWith("G32M3101"))
                {
                    flashSizeProg = (short)64;
                    MainWindowViewModel.deviceIDProg = 0x01;  //M3101
                }
                else if (productnameNow.StartsWith("G32F031") ||
                    productnameNow.StartsWith("G32M3114") || productnameNow.StartsWith("G32M3115") ||
                    productnameNow.StartsWith("G32M3122"))
                {
                    flashSizeProg = (short)64;
                    MainWindowViewModel.deviceIDProg = 0x02;  //F031,M314,M322
                }
                else if (productnameNow.StartsWith("G32F037"))
                {
                    flashSizeProg = (short)128;
                    MainWindowViewModel.deviceIDProg = 0x03;  //F037
                }
                else if (productnameNow.StartsWith("G32F401"))
                {
                    flashSizeProg = (short)64;
                    MainWindowViewModel.deviceIDProg = 0x04;  //F401
                }
                else if (productnameNow.StartsWith("G32F002"))
                {
                    flashSizeProg = (short)24;
                    MainWindowViewModel.deviceIDProg = 0x05;  //F002
                }
                else if (productnameNow.StartsWith("G32F020"))
                {
                    flashSizeProg = (short)64;
                    MainWindowViewModel.deviceIDProg = 0x06;  //F020
                }
                else if (productnameNow.StartsWith("G32R430"))
                {
                    flashSizeProg = (short)128;
                    MainWindowViewModel.deviceIDProg = 0x0479;  //R430
                }
                else if (productnameNow.StartsWith("G32F463") || productnameNow.StartsWith("G32F462"))
                {
                    flashSizeProg = (short)256;
                    MainWindowViewModel.deviceIDProg = 0x0421;  //F463,F462
                }
                #endregion
                else
                {   ////获取默认20字节信息
                    // An unrecognised prefix gets size 0 and identifier 0xFFF, the same pair the
                    // catch block sets.
                    flashSizeProg = 0;
                    MainWindowViewModel.deviceIDProg = 0xFFF;
                }
            }
            catch
            {
                // Same fallback pair as an unrecognised name, so callers see one result for both
                // bad and unknown input.
                flashSizeProg = 0;
                MainWindowViewModel.deviceIDProg = 0xFFF;
            }
        }

        /// <summary>
        /// 写Prog Info配置
        /// </summary>
        public bool WriteProgConfig(byte[] cmd)
        {
            try
            {
                // Returns false without calling the library when MainWindowViewModel.ProgDevice is
                // false.
                if (!MainWindowViewModel.ProgDevice)
                {
                    return false;
                }
                // The length is cast to byte, so arrays longer than 255 bytes wrap (256 becomes
                // 0). A null cmd throws on Length, which the catch turns into false.
                return Prog_WriteProgCfgInfo(cmd, (byte)cmd.Length);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 读取下载器参数
        /// </summary>
        public byte[] ReadProgConfig()
        {
            // Buffer size depends on the device type: 38 bytes for Socket and 39 for Programmer.
            // Any other type leaves it at 0, and a zero-length buffer is passed to the library.
            int legth = 0;
            if (MainWindowViewModel.deviceType == (int)EDeviceType.Socket)
            {
                legth = 38;
            }

            if (MainWindowViewModel.deviceType == (int)EDeviceType.Programmer)
            {
                legth = 39;
            }

            byte[] CfgInfo = new byte[legth];

            // The buffer is filled in place by the library and returned only on success.
            if (Prog_ReadProgCfgInfo(CfgInfo, legth))
            {
                return CfgInfo;
            }
            else
            {
                // An empty array signals failure. A successful read with length 0 also yields an
                // empty array, so Length alone cannot tell the two apart.
                return new byte[0];
            }
        }

        /// <summary>
        /// 读取下载器剩余烧录次数
        /// </summary>
        public int ReadRemainBurnTimes()
        {
            // Passes the library's count straight through without checking it.
            return Prog_ReadRemainBurnTimes();
        }

        /// <summary>
        /// 离线下载
        /// </summary>
        public static int offlineResult = 0;

        /// <summary>
        /// The result is stored in the static offlineResult before the event is raised, because the
        /// event carries no arguments. The event fires on success and on failure. data must not be
        /// null, since its Length is read first.
        /// </summary>
        public void OfflineDown(byte[] data)
        {
            offlineResult = Prog_OfflineDownload(data, data.Length);
            ErrorOfflineHandleEvent?.Invoke();
        }

        /// <summary>
        /// 离线下载(升级固件)
        /// </summary>
        public void OfflineDownList(byte[] data)
        {
            // Unlike OfflineDown, the event is raised only for a non-zero result, so success is
            // silent and callers must read offlineResult themselves.
            offlineResult = Prog_OfflineDownload(data, data.Length);

            if (ErrorOfflineHandleEvent != null && offlineResult != 0)
                ErrorOfflineHandleEvent();
        }

        /// <summary>
        /// 离线下载扩展命令
        /// </summary>
        public void OfflineDownExtra(int number, byte[] data)
        {
            // Same pattern as OfflineDown, with an extra command number passed to the library. The
            // event fires for every result.
            offlineResult = Prog_OfflineDownloadExtendCommand(number, data, data.Length);
            ErrorOfflineHandleEvent?.Invoke();
        }

        /// <summary>
        /// 离线下载扩展命令（升级固件用）
        /// </summary>
        public void OfflineDownExtraList(int number, byte[] data)
        {
            // Raises the offline event only on a non-zero result, as OfflineDownList does.
            offlineResult = Prog_OfflineDownloadExtendCommand(number, data, data.Length);

            if (ErrorOfflineHandleEvent != null && offlineResult != 0)
                ErrorOfflineHandleEvent();
        }

        /// <summary>
        /// 下载器写芯片选项字节
        /// </summary>
        public bool WriteOptionBytes(byte[] cmd, Int32 length)
        {
            // The caller supplies the length separately from the array, so it is passed to the
            // library as given.
            return Prog_WriteOptionBytes(cmd, length);
        }

        /// <summary>
        /// 在线下载
        /// </summary>
        public static int onlineResult = 0;
        public static bool onlineFlag = false;

        /// <summary>
        /// 在线下载
        /// </summary>
        public void OnlineDown(byte selectOperation, bool SNEnable, byte[] dataReal)
        {
            // Stores the library code in onlineResult, then raises the event for every outcome.
            // dataReal must not be null.
            onlineResult = Prog_OnlineOperation(selectOperation, SNEnable, dataReal, dataReal.Length);
            ErrorOnlineHandleEvent?.Invoke();
        }

        /// <summary>
        /// 在线下载扩展命令
        /// </summary>
        public void OnlineDownExtra(byte selectOperation, bool SNEnable, byte[] dataReal, bool isErase)
        {
            // Same as OnlineDown, but also passes the isErase flag. The event fires for every
            // result.
            onlineResult = Prog_OnlineOperationExtra(selectOperation, SNEnable, dataReal, dataReal.Length, isErase);
            ErrorOnlineHandleEvent?.Invoke();
        }

        /// <summary>
        /// 在线下载扩展命令
        /// </summary>
        public void OnlineDownExtraList(byte selectOperation, bool SNEnable, byte[] dataReal, bool isErase)
        {
            // Stores the result for every call, but handlers are notified only on failure, so a
            // successful run raises no event.
            onlineResult = Prog_OnlineOperationExtra(selectOperation, SNEnable, dataReal, dataReal.Length, isErase);

            if (ErrorOnlineHandleEvent != null && onlineResult != 0)
                ErrorOnlineHandleEvent();
        }

        public static bool W_Option = false;
        /// <summary>
        /// Flash size in KB written by CheckConfigAddress: 0 for an unknown name or a failure.
        /// </summary>
        public static short flashSizeProg = 0;
        public static int productnumberProg = 0;
        public static int productnumberProgrammer = 0;
        /// <summary>
        /// Last firmware-update outcome: 8 for an empty image, 1 for an encryption length mismatch,
        /// 9 for an exception, otherwise the library's return code.
        /// </summary>
        public static int ProgErrorResult = 0;

        /// <summary>
        /// 在线读取
        /// </summary>
        public byte[] ReadOnlineData(UInt32 startAddr, Int32 length)
        {
            // The buffer is sized by length, and a negative length throws OverflowException before
            // the library is called.
            byte[] bufferRead = new byte[length];
            if (Prog_OnlineRead(startAddr, length, bufferRead))
            {
                return bufferRead;
            }
            else
            {
                // An empty array signals a failed read.
                return new byte[0];
            }
        }

        /// <summary>
        /// 读取产品UID
        /// </summary>
        public byte[] ReadProgUID()
        {
            byte[] bufferRead;
            try
            {
                // UidLegth is parsed as hexadecimal; for example "10" gives a 16-byte buffer. A
                // null or non-hex value throws and falls through to the empty result.
                int uidLength = Convert.ToInt32(MainWindow.productModels.UidLegth, 16);
                bufferRead = new byte[uidLength];
                // The UID address is also parsed as hexadecimal. Values above UInt32 range throw
                // and are swallowed like any other error.
                if (Prog_OnlineReadUID(Convert.ToUInt32(MainWindow.productModels.UidAddress, 16), uidLength, bufferRead))
                {
                    return bufferRead;
                }
            }
            catch
            {
            }
            // Returned both when the library reports failure and when parsing or the call throws,
            // so callers cannot tell these cases apart.
            return new byte[0];
        }
    }
}
