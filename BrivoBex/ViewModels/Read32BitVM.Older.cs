/*
 * Reads a block of device memory and shows it as rows of 32-bit words. The constructor and the
 * submit command check the length text, then start a background thread that picks the DFU, ISP or
 * programmer read path from the device state. The DFU and ISP paths read in chunks and carry an
 * 8-digit hex address string between chunks, while the programmer path reads in one call. The
 * collected bytes go to DataFor32Bit, which fills MainWindowViewModel.DataList. Results are
 * reported by setting the shared MainWindowViewModel.ErrorResult and then raising the static
 * ErrorEvent, and this path uses 0 as its success code.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

namespace BrivoBex.ViewModels
{
    /// <summary>
    /// All state lives in static fields on MainWindow.productModels and MainWindowViewModel.
    /// Instances differ only in which methods are bound to SubmitCommand.
    /// </summary>
    public class Read32BitVM
    {
        /// <summary>
        /// Static and parameterless, so it is shared by every instance. Subscribers must read
        /// MainWindowViewModel.ErrorResult to tell one notice from another.
        /// </summary>
        public static event Handle ErrorEvent;
        public delegate void Handle();
        public static bool ErrorEventFlag = false;
        /// <summary>
        /// 32位
        /// </summary>
        public Read32BitVM()
        {
            // Code 99 is raised as soon as the view model is built, before the length is checked.
            MainWindowViewModel.ErrorResult = 99;
            if (ErrorEvent != null)
            {
                ErrorEvent();
            }

            MainWindow.productModels.SubmitCommand = new DelegateCommand(SubmitDataCommand);
            // A nonzero result from ControlUtils.DataLengthRead rejects the length and raises code
            // 1. SubmitCommand is already rebound, so a later submit can retry.
            if (ControlUtils.DataLengthRead(MainWindow.productModels.DataLengthRead) != 0)
            {
                MainWindowViewModel.ErrorResult = 1;
                //提示：请先输入大于0小于10240的数据长度
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
                return;
            }
            // No device check is made here. A DFU device wins over ISP, and ISP wins over the
            // programmer. If no device is set, the thread does nothing and raises no event.
            new Thread(() => {
                if (MainWindowViewModel.DfuDevice != null)
                {
                    SetDataGrid();
                }
                else if (MainWindowViewModel.IspDevice)
                {
                    SetDataGrid_Isp();
                }
                else if (MainWindowViewModel.ProgDevice)
                {
                    // Handlers run synchronously here. Setting ErrorResult to 31 while handling
                    // code 30 stops the read before SetDataGridProg is called.
                    MainWindowViewModel.ErrorResult = 30;
                    if (ErrorEvent != null)
                    {
                        ErrorEvent();
                    }
                    if (MainWindowViewModel.ErrorResult == 31)
                    {
                        if (ErrorEvent != null)
                        {
                            ErrorEvent();
                        }
                        return;
                    }
                    SetDataGridProg();
                }
            }).Start();
        }

        /// <summary>
        /// Programmer read. It makes one ReadOnlineData call for the whole hex length at the hex
        /// start address, with no chunking or progress updates.
        /// </summary>
        private void SetDataGridProg()
        {
            try
            {
                int length = Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16);
                uint beginAddress = Convert.ToUInt32(MainWindow.productModels.ReadBeginAddress, 16);
                byte[] recBytes = MainWindowViewModel.deviceProg.ReadOnlineData(beginAddress, length);

                // A null or empty reply is reported as code 3 and leaves the current DataList
                // unchanged.
                if (recBytes == null || recBytes.Length < 1)
                {
                    MainWindowViewModel.ErrorResult = 3;
                    //提示：读取失败
                    if (ErrorEvent != null)
                    {
                        ErrorEvent();
                    }
                    return;
                }
                // The collection is replaced before filling. Success here is code 0, unlike the
                // 16-bit view, and failure is code 4.
                MainWindowViewModel.DataList = new ObservableCollection<Read32Model>();
                if (DataFor32Bit(recBytes))
                {
                    MainWindowViewModel.ErrorResult = 0;
                }
                else
                {
                    MainWindowViewModel.ErrorResult = 4;
                }
                //提示读取数据失败
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
            }
            catch
            {
                // Exceptions end the read and are reported as a read failure.
                MainWindowViewModel.ErrorResult = 3;
                //提示：读取失败
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
                return;
            }
        }
        /// <summary>
        /// ISP read in chunks of MainWindowViewModel.IspDataLength. The bytes are joined into
        /// bytesSum, and any empty chunk aborts the read.
        /// </summary>
        private void SetDataGrid_Isp()
        {
            try
            {
                int length = Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16);
                // Rounds up. For example, 0x0A00 (2560) bytes with 1024-byte chunks gives 3 reads:
                // 1024, 1024 and 512.
                int excuteCount = (int)Math.Ceiling((double)length / (double)MainWindowViewModel.IspDataLength);
                List<byte> bytesSum = new List<byte>();
                string beginAddress = MainWindow.productModels.ReadBeginAddress;
                byte[] recBytes = new byte[0];

                float percent = ControlUtils.PercentCount(excuteCount, 100);
                for (int i = 0; i < excuteCount; i++)
                {
                    if (excuteCount == 1)
                    {
                        // When one chunk is enough, the exact requested length is read rather than
                        // a full chunk.
                        recBytes = MainWindowViewModel.deviceCom.Isp_Read(beginAddress, length);
                    }
                    else if (i == excuteCount - 1)
                    {
                        // The final chunk reads only what remains after i full chunks.
                        int tempLength = length - MainWindowViewModel.IspDataLength * i;
                        recBytes = MainWindowViewModel.deviceCom.Isp_Read(beginAddress, tempLength);
                    }
                    else
                    {
                        recBytes = MainWindowViewModel.deviceCom.Isp_Read(beginAddress, MainWindowViewModel.IspDataLength);
                    }
                    // A failed chunk ends the whole read with code 3, and the bytes already
                    // gathered are dropped.
                    if (recBytes == null || recBytes.Length < 1)
                    {
                        MainWindowViewModel.ErrorResult = 3;
                        //提示：读取失败
                        if (ErrorEvent != null)
                        {
                            ErrorEvent();
                        }
                        return;
                    }

                    bytesSum.AddRange(recBytes);
                    //将起始地址加上每次读取的长度
                    int address = Convert.ToInt32(beginAddress, 16);
                    address = address + MainWindowViewModel.IspDataLength;
                    // The next address is padded to 8 hex digits with no "0x" prefix. For example,
                    // 0x08000000 plus 1024 gives "08000400".
                    beginAddress = address.ToString("X").PadLeft(8, '0');

                    // Progress grows by the step from ControlUtils.PercentCount only after a chunk
                    // succeeds.
                    MainWindow.productModels.StatusValue += percent;
                }
                // Only a zero-length request reaches this check with an empty list, because the
                // loop never runs in that case.
                if (bytesSum == null || bytesSum.Count < 1)
                {
                    MainWindowViewModel.ErrorResult = 3;
                    //提示：读取失败
                    if (ErrorEvent != null)
                    {
                        ErrorEvent();
                    }
                    return;
                }
                MainWindowViewModel.DataList = new ObservableCollection<Read32Model>();
                if (DataFor32Bit(bytesSum.ToArray()))
                {
                    MainWindowViewModel.ErrorResult = 0;
                }
                else
                {
                    MainWindowViewModel.ErrorResult = 4;
                }
                //提示读取数据失败
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
            }
            catch
            {
                MainWindowViewModel.ErrorResult = 3;
                //提示：读取失败
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
                return;
            }
        }
        /// <summary>
        /// APM32 DFU
        /// </summary>
        private void SetDataGrid()
        {
            // Same chunking as the ISP path, but using MainWindowViewModel.DfuDevice.MaxLength.
            // There is no per-chunk check, so a null reply makes AddRange throw, and the catch
            // reports code 3.
            try
            {
                int length = Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16);
                int excuteCount = (int)Math.Ceiling((double)length / (double)MainWindowViewModel.DfuDevice.MaxLength);//转化成userDevice.MaxLength对代取整
                List<byte> bytesSum = new List<byte>();
                string beginAddress = MainWindow.productModels.ReadBeginAddress;

                float percent = ControlUtils.PercentCount(excuteCount, 100);
                for (int i = 0; i < excuteCount; i++)
                {
                    if (excuteCount == 1)
                    {
                        bytesSum.AddRange(MainWindowViewModel.deviceUsb.Dfu_Read(beginAddress, length));
                    }
                    else if (i == excuteCount - 1)
                    {
                        // The last DFU chunk asks for the remainder, which is the length minus
                        // MaxLength times the number of earlier chunks.
                        int tempLength = length - MainWindowViewModel.DfuDevice.MaxLength * i;
                        bytesSum.AddRange(MainWindowViewModel.deviceUsb.Dfu_Read(beginAddress, tempLength));
                    }
                    else
                    {
                        bytesSum.AddRange(MainWindowViewModel.deviceUsb.Dfu_Read(beginAddress, MainWindowViewModel.DfuDevice.MaxLength));
                    }
                    //将起始地址加上每次读取的长度
                    int address = Convert.ToInt32(beginAddress, 16);
                    address = address + MainWindowViewModel.DfuDevice.MaxLength;
                    // The address string is advanced by MaxLength and padded to 8 hex digits, as
                    // in the ISP path.
                    beginAddress = address.ToString("X").PadLeft(8, '0');

                    MainWindow.productModels.StatusValue += percent;
                }
                if (bytesSum == null || bytesSum.Count < 1)
                {
                    MainWindowViewModel.ErrorResult = 3;
                    //提示：读取失败
                    if (ErrorEvent != null)
                    {
                        ErrorEvent();
                    }
                    return;
                }
                // Clears the rows, then converts. Success is code 0 and a conversion exception is
                // code 4.
                MainWindowViewModel.DataList = new ObservableCollection<Read32Model>();
                if (DataFor32Bit(bytesSum.ToArray()))
                {
                    MainWindowViewModel.ErrorResult = 0;
                }
                else
                {
                    MainWindowViewModel.ErrorResult = 4;
                }
                //提示读取数据失败
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
            }
            catch
            {
                MainWindowViewModel.ErrorResult = 3;
                //提示：读取失败
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
                return;
            }
        }
        /// <summary>
        /// 消息接收
        /// </summary>
        private void ReceivedMessage()
        {
            try
            {
                // Code 100 is raised on the calling thread, so it always comes before any code the
                // worker thread raises.
                MainWindowViewModel.ErrorResult = 100;
                //提示：正在读取数据，请稍后...
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
                // Repeats the constructor's device dispatch, including the programmer's 30/31
                // cancel handshake.
                new Thread(() => {
                    if (MainWindowViewModel.DfuDevice != null)
                    {
                        SetDataGrid();
                    }
                    else if (MainWindowViewModel.IspDevice)
                    {
                        SetDataGrid_Isp();
                    }
                    else if (MainWindowViewModel.ProgDevice)
                    {
                        MainWindowViewModel.ErrorResult = 30;
                        if (ErrorEvent != null)
                        {
                            ErrorEvent();
                        }
                        if (MainWindowViewModel.ErrorResult == 31)
                        {
                            if (ErrorEvent != null)
                            {
                                ErrorEvent();
                            }
                            return;
                        }
                        SetDataGridProg();
                    }
                }).Start();
            }
            catch
            {
                //还原默认信息
                MainWindow.productModels.ReadBeginAddress = MainWindowViewModel.APM32StartAdress;
                // The read length goes back to 0x0400 (1024 bytes) and the start address goes back
                // to MainWindowViewModel.APM32StartAdress, then code 2 is raised.
                MainWindow.productModels.DataLengthRead = "0x0400";
                MainWindowViewModel.ErrorResult = 2;
                //提示：二代的ISP通讯断开
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
            }
        }
        /// <summary>
        /// 将数据转换成32位显示
        /// </summary>
        /// <param name="bytes"></param>
        private bool DataFor32Bit(byte[] bytes)
        {
            #region 为了速率的话，改写此函数
            try
            {
                // Four words of four bytes each make one 16-byte row, so the address advances by
                // 16 per row.
                int stepCount = 4;
                int asciiCount = 0;
                List<string> data = new List<string>();
                /**需要分情况考虑，数据太长最终list里该剩余4个，
                 * 而不是只剩2两个可能会有问题**/
                for (int i = 0; i < bytes.Length; i += 4)
                {
                    // Each step takes up to four bytes in reverse order. For example, 0x78, 0x56,
                    // 0x34, 0x12 gives "12345678". A tail of one to three bytes gives a shorter
                    // string of 2, 4 or 6 digits.
                    if (i + 1 >= bytes.Length)  //1
                    {
                        data.Add(bytes[i].ToString("X2"));
                    }
                    else if (i + 2 >= bytes.Length) //2
                    {
                        data.Add(bytes[i + 1].ToString("X2") + bytes[i].ToString("X2"));
                    }
                    else if (i + 3 >= bytes.Length) //3
                    {
                        data.Add(bytes[i + 2].ToString("X2") + bytes[i + 1].ToString("X2") + bytes[i].ToString("X2"));
                    }
                    else  //4，肯定>3，因为1、2、3！
                    {
                        if (bytes.Length > 3)
                        {
                            data.Add(bytes[i + 3].ToString("X2") + bytes[i + 2].ToString("X2") + bytes[i + 1].ToString("X2") + bytes[i].ToString("X2"));
                        }
                    }
                }
                // One ASCII string per row is taken in order. Rows beyond the list's end keep
                // ASSCII unset.
                List<string> ASCII = ControlUtils.GetASCII(bytes);
                // Row numbering restarts from the current ReadBeginAddress text, not from the
                // address the chunk loop advanced.
                int address = Convert.ToInt32(MainWindow.productModels.ReadBeginAddress, 16);
                for (int i = 0; i < data.Count; i += stepCount)
                {
                    Read32Model dataList = new Read32Model()
                    {
                        Data0 = "",
                        Data4 = "",
                        Data8 = "",
                        DataC = ""
                    };
                    // The address is padded to 8 digits, so 0x08000000 shows as "0x08000000" and
                    // the next row as "0x08000010".
                    dataList.Address = "0x" + address.ToString("X").PadLeft(8, '0');
                    address = address += 16;
                    if (ASCII.Count > asciiCount)
                    {
                        dataList.ASSCII = ASCII[asciiCount];
                        asciiCount++;
                    }
                    dataList.Data0 = data[i + 0];
                    // Stops at the first missing word and adds the partial row with the remaining
                    // cells left as "". For example, 10 bytes give 3 words, so the row fills Data0
                    // to Data8 and returns at index 3.
                    if (i + 1 >= bytes.Length || i + 1 > data.Count - 1)
                    {
                        MainWindowViewModel.DataList.Add(dataList);
                        return true;
                    }
                    dataList.Data4 = data[i + 1];
                    if (i + 2 >= bytes.Length || i + 2 > data.Count - 1)
                    {
                        MainWindowViewModel.DataList.Add(dataList);
                        return true;
                    }
                    dataList.Data8 = data[i + 2];
                    if (i + 3 >= bytes.Length || i + 3 > data.Count - 1)
                    {
                        MainWindowViewModel.DataList.Add(dataList);
                        return true;
                    }
                    dataList.DataC = data[i + 3];
                    // A full four-word row is added. If data ends exactly on a row boundary, the
                    // loop finishes and the method returns true below.
                    MainWindowViewModel.DataList.Add(dataList);
                }
            }
            catch(Exception ex)
            {
                // Unlike the 16-bit view, the exception message is logged before returning false,
                // and the caller then reports code 4.
                MainWindowViewModel.Logger.Error(ex.Message);
                return false;
            }
            return true;
            #endregion
        }
        /// <summary>
        /// 全部读取,进行数据操作
        /// </summary>
        /// <param name="obj"></param>
        private void SubmitDataCommand(object obj)
        {
            // Code 99 is raised each time submit is pressed, before the device and length checks.
            MainWindowViewModel.ErrorResult = 99;
            if (ErrorEvent != null)
            {
                ErrorEvent();
            }
            // Code 5 is raised when no DFU device is present and neither the ISP nor the
            // programmer flag is set.
            if (MainWindowViewModel.DfuDevice == null && MainWindowViewModel.IspDevice == false && MainWindowViewModel.ProgDevice == false)
            {
                MainWindowViewModel.ErrorResult = 5;
                //提示：请连接USB或ISP
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
                return;
            }
            // The length is checked again at submit time, because the text may have changed since
            // the constructor ran.
            if (ControlUtils.DataLengthRead(MainWindow.productModels.DataLengthRead) != 0)
            {
                MainWindowViewModel.ErrorResult = 1;
                //提示：请先输入大于0小于10240的数据长度
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
                return;
            }
            // Both checks passed. ReceivedMessage raises code 100 and starts the background read,
            // so this returns before any data is shown.
            ReceivedMessage();
        }
    }
}
