/*
 * Reads a block of device memory and shows it as rows of 16-bit words. The constructor and the
 * submit command both check the length text first, then start a background thread. That thread
 * picks one read path from the device state. The DFU and ISP paths read in chunks and move a hex
 * address string forward after each chunk, while the programmer path reads everything in one call.
 * Each path that gets data passes it to DataFor16Bit, which fills
 * MainWindowViewModel.DataListRead16Model. Every outcome is reported by first setting the shared
 * MainWindowViewModel.ErrorResult code and only then raising the static ErrorEvent, so that order
 * must be kept.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

namespace BrivoBex.ViewModels
{
    /// <summary>
    /// Keeps no instance state of its own. Each method reads and writes static fields on
    /// MainWindow.productModels and MainWindowViewModel, so two instances running at once share the
    /// same address, length, progress and result code.
    /// </summary>
    public class Read16BitVM
    {
        /// <summary>
        /// Static, so one subscription covers every instance. It carries no arguments, so handlers
        /// learn what happened only by reading MainWindowViewModel.ErrorResult at the moment they
        /// are called.
        /// </summary>
        public static event Handle ErrorEvent;
        public delegate void Handle();
        public static bool ErrorEventFlag = false;
        /// <summary>
        /// 16位
        /// </summary>
        public Read16BitVM()
        {
            // Code 99 is raised first, before any check, so subscribers see it once each time the
            // view model is built.
            MainWindowViewModel.ErrorResult = 99;
            if (ErrorEvent != null)
            {
                ErrorEvent();
            }

            // Wires the submit button to SubmitDataCommand, so later reads go through its device
            // and length checks before ReceivedMessage.
            MainWindow.productModels.SubmitCommand = new DelegateCommand(SubmitDataCommand);
            // A nonzero result from ControlUtils.DataLengthRead means the length text was
            // rejected. The read is then skipped, but SubmitCommand stays wired, so the user can
            // fix the length and submit again.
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

            // Unlike SubmitDataCommand, this path does not first check that a device is connected.
            // If no device flag is set, none of the branches match and the thread ends without
            // raising any event. A DFU device takes priority over ISP, and ISP over the
            // programmer.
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
                    // Handlers run synchronously on this thread. A handler that answers code 30
                    // can set ErrorResult to 31 before control returns here, and the read is then
                    // cancelled.
                    MainWindowViewModel.ErrorResult = 30;
                    if (ErrorEvent != null)
                    {
                        ErrorEvent();
                    }
                    // Raises the event again so subscribers see the 31 code that a handler stored,
                    // then ends without reading.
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
        /// Programmer read. Unlike the DFU and ISP paths it makes a single call for the whole
        /// length and does not update StatusValue.
        /// </summary>
        private void SetDataGridProg()
        {
            try
            {
                // Both the length and the start address are parsed as hex. Convert with base 16
                // accepts a leading "0x", so "0x0400" gives 1024 bytes.
                int length = Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16);
                uint beginAddress = Convert.ToUInt32(MainWindow.productModels.ReadBeginAddress, 16);
                byte[] recBytes = MainWindowViewModel.deviceProg.ReadOnlineData(beginAddress, length);

                // An empty reply is treated like a null one: both count as a failed read.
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
                // The collection is replaced before DataFor16Bit runs, so rows from an earlier
                // read never mix with the new ones.
                MainWindowViewModel.DataListRead16Model = new ObservableCollection<Read16Model>();
                // The success code is 10 and the conversion-failure code is 4. DataFor16Bit
                // returns false only when it throws, so a short or odd-length buffer still counts
                // as a success.
                if (DataFor16Bit(recBytes))
                {
                    MainWindowViewModel.ErrorResult = 10;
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
                // Any exception, such as a bad hex string or a link failure, ends the read and is
                // reported as a failed read with code 3.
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
        /// ISP read. It splits the length into chunks of MainWindowViewModel.IspDataLength, checks
        /// each reply, and joins them all into bytesSum.
        /// </summary>
        private void SetDataGrid_Isp()
        {
            try
            {
                int length = Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16);
                // Rounds up so a partial last chunk still gets its own read. For example, a length
                // of 0x0A00 (2560) with chunks of 1024 gives 3 reads.
                int excuteCount = (int)Math.Ceiling((double)length / (double)MainWindowViewModel.IspDataLength);
                List<byte> bytesSum = new List<byte>();
                string beginAddress = MainWindow.productModels.ReadBeginAddress;
                byte[] recBytes = new byte[0];

                // The per-chunk step added to StatusValue after each successful chunk. StatusValue
                // is added to and never reset here.
                float percent = ControlUtils.PercentCount(excuteCount, 100);
                for (int i = 0; i < excuteCount; i++)
                {
                    // A single chunk asks for the exact length, because IspDataLength may be
                    // larger than the request.
                    if (excuteCount == 1)
                    {
                        recBytes = MainWindowViewModel.deviceCom.Isp_Read(beginAddress, length);
                    }
                    else if (i == excuteCount - 1)
                    {
                        // The last chunk asks only for what is left. In the 2560 example, i is 2,
                        // so it asks for 2560 - 2048 = 512 bytes.
                        int tempLength = length - MainWindowViewModel.IspDataLength * i;
                        recBytes = MainWindowViewModel.deviceCom.Isp_Read(beginAddress, tempLength);
                    }
                    else
                    {
                        recBytes = MainWindowViewModel.deviceCom.Isp_Read(beginAddress, MainWindowViewModel.IspDataLength);
                    }
                    // One empty or null chunk ends the whole read with code 3, and the bytes
                    // gathered so far are thrown away.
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
                    // The address always moves forward by the full chunk size, even on the last
                    // chunk, where the length asked for may be smaller. The address is not used
                    // again after the loop.
                    address = address + MainWindowViewModel.IspDataLength;
                    // Written back without a "0x" prefix and without padding. For example,
                    // 0x08000400 becomes "8000400", which the base-16 parse accepts on the next
                    // pass.
                    beginAddress = address.ToString("X");

                    MainWindow.productModels.StatusValue += percent;
                }
                // bytesSum is never null here. This check only guards against a zero-length
                // request, where the loop does not run at all.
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
                MainWindowViewModel.DataListRead16Model = new ObservableCollection<Read16Model>();
                if (DataFor16Bit(bytesSum.ToArray()))
                {
                    MainWindowViewModel.ErrorResult = 10;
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
        /// DFU read. It chunks by MainWindowViewModel.DfuDevice.MaxLength in the same way as the
        /// ISP path, but it has no per-chunk reply check.
        /// </summary>
        private void SetDataGrid()
        {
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
                        // If Dfu_Read returns null, List.AddRange throws ArgumentNullException.
                        // The catch below then reports this as code 3.
                        bytesSum.AddRange(MainWindowViewModel.deviceUsb.Dfu_Read(beginAddress, length));
                    }
                    else if (i == excuteCount - 1)
                    {
                        // This is the remainder for the final chunk. For example, if the length is
                        // 2560 and MaxLength is 1024, the third read asks for 512 bytes.
                        int tempLength = length - MainWindowViewModel.DfuDevice.MaxLength * i;
                        bytesSum.AddRange(MainWindowViewModel.deviceUsb.Dfu_Read(beginAddress, tempLength));
                    }
                    else
                    {
                        bytesSum.AddRange(MainWindowViewModel.deviceUsb.Dfu_Read(beginAddress, MainWindowViewModel.DfuDevice.MaxLength));
                    }
                    //将起始地址加上每次读取的长度
                    int address = Convert.ToInt32(beginAddress, 16);
                    //读取的长度
                    address = address + MainWindowViewModel.DfuDevice.MaxLength;
                    // The next chunk starts at the old address plus MaxLength, written as
                    // unprefixed, unpadded hex.
                    beginAddress = address.ToString("X");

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
                // Clears the rows before filling them, as in the other paths. The result codes (10
                // for success, 4 for a conversion error) match the ISP and programmer paths.
                MainWindowViewModel.DataListRead16Model = new ObservableCollection<Read16Model>();
                if (DataFor16Bit(bytesSum.ToArray()))
                {
                    MainWindowViewModel.ErrorResult = 10;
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
                // Code 100 is raised on the calling thread before the worker starts, so
                // subscribers see it before any result code from the read.
                MainWindowViewModel.ErrorResult = 100;
                //提示：正在读取数据，请稍后...
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
                // Same device dispatch as the constructor, including the 30/31 handshake for the
                // programmer.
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
                // to MainWindowViewModel.APM32StartAdress before code 2 is reported.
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
        /// 将数据转换成16位显示
        /// </summary>
        /// <param name="bytes"></param>
        private bool DataFor16Bit(byte[] bytes)
        {
            #region 为了速率的话，改写此函数
            try
            {
                // Eight words of two bytes each make one 16-byte row, which is why the row address
                // goes up by 16.
                int stepCount = 8;
                int asciiCount = 0;
                List<string> data = new List<string>();
                // Pairs the bytes as little-endian words with the higher-address byte printed
                // first. For example, bytes 0x34, 0x12 become "1234". An odd final byte is added
                // alone as a two-digit string.
                for (int i = 0; i < bytes.Length; i += 2)
                {
                    if (i + 1 >= bytes.Length)
                    {
                        data.Add(bytes[i].ToString("X2"));
                    }
                    else
                    {
                        data.Add(bytes[i + 1].ToString("X2") + bytes[i].ToString("X2"));
                    }
                }
                // ControlUtils.GetASCII is expected to return one string per row, which is used in
                // order. If it returns fewer strings, later rows keep ASSCII unset.
                List<string> ASCII = ControlUtils.GetASCII(bytes);
                // Row addresses come from the current ReadBeginAddress text, not from the address
                // the DFU or ISP loop advanced, so the first row shows the start of the read.
                int address = Convert.ToInt32(MainWindow.productModels.ReadBeginAddress, 16);
                for (int i = 0; i < data.Count; i += stepCount)
                {
                    Read16Model dataList = new Read16Model()
                    {
                        Data0 = "",
                        Data2 = "",
                        Data4 = "",
                        Data6 = "",
                        Data8 = "",
                        DataA = "",
                        DataC = "",
                        DataE = ""
                    };
                    // This format has no padding. A start of 0x08000000 gives "0x8000000", and the
                    // next row gives "0x8000010".
                    dataList.Address = "0x" + address.ToString("X");
                    address = address += 16;
                    if (ASCII.Count > asciiCount)
                    {
                        dataList.ASSCII = ASCII[asciiCount];
                        asciiCount++;
                    }
                    // Every row gets at least Data0, because i is always a valid index into data
                    // within this loop.
                    dataList.Data0 = data[i + 0];
                    // Each check stops at the first word past the end of data. It adds the partial
                    // row, with the unused cells left as "", and returns true. For example, 20
                    // bytes make 10 words: the second row fills Data0 and Data2, then stops at
                    // index 10.
                    if (i + 1 >= bytes.Length || i + 1 > data.Count - 1)
                    {
                        MainWindowViewModel.DataListRead16Model.Add(dataList);
                        return true;
                    }
                    dataList.Data2 = data[i + 1];
                    if (i + 2 >= bytes.Length || i + 2 > data.Count - 1)
                    {
                        MainWindowViewModel.DataListRead16Model.Add(dataList);
                        return true;
                    }
                    dataList.Data4 = data[i + 2];
                    if (i + 3 >= bytes.Length || i + 3 > data.Count - 1)
                    {
                        MainWindowViewModel.DataListRead16Model.Add(dataList);
                        return true;
                    }
                    dataList.Data6 = data[i + 3];
                    if (i + 4 >= bytes.Length || i + 4 > data.Count - 1)
                    {
                        MainWindowViewModel.DataListRead16Model.Add(dataList);
                        return true;
                    }
                    dataList.Data8 = data[i + 4];
                    if (i + 5 >= bytes.Length || i + 5 > data.Count - 1)
                    {
                        MainWindowViewModel.DataListRead16Model.Add(dataList);
                        return true;
                    }
                    dataList.DataA = data[i + 5];
                    if (i + 6 >= bytes.Length || i + 6 > data.Count - 1)
                    {
                        MainWindowViewModel.DataListRead16Model.Add(dataList);
                        return true;
                    }
                    dataList.DataC = data[i + 6];
                    if (i + 7 >= bytes.Length || i + 7 > data.Count - 1)
                    {
                        MainWindowViewModel.DataListRead16Model.Add(dataList);
                        return true;
                    }
                    // A full row has all eight cells. If the loop ends here on an exact row
                    // boundary, control falls through to the final return true.
                    dataList.DataE = data[i + 7];
                    MainWindowViewModel.DataListRead16Model.Add(dataList);
                }
            }
            catch
            {
                // Any exception returns false without logging, and the caller reports it as code
                // 4.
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
            // Code 99 is raised before the checks each time submit is pressed, in the same way as
            // in the constructor.
            MainWindowViewModel.ErrorResult = 99;
            if (ErrorEvent != null)
            {
                ErrorEvent();
            }
            // A read needs at least one of the three links. Code 5 is raised when there is no DFU
            // device and both the ISP and programmer flags are false.
            if (MainWindowViewModel.DfuDevice == null && MainWindowViewModel.IspDevice == false && MainWindowViewModel.ProgDevice == false)
            {
                MainWindowViewModel.ErrorResult = 5;
                //提示：请连接USB或连接ISP
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
                return;
            }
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
            // Runs only after both checks pass. From here the read continues on a background
            // thread, so this command returns before any data arrives.
            ReceivedMessage();
        }
    }
}
