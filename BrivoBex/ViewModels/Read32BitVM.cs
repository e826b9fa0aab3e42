/*
 * Reads a block of device memory and shows it in a data grid as 32-bit hex words, four per row.
 * Construction binds the read command and, after a length check outside Link mode, starts a read
 * on a new thread; the command starts the same read through ReceivedMessage. The source is chosen
 * by connection state in the order DFU, ISP, programmer, Link, and results land in a fresh
 * MainWindowViewModel.DataList. Outcomes are passed as codes in the shared
 * MainWindowViewModel.ErrorResult and announced by the static ErrorEvent, with success here being
 * code 0.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;

namespace BrivoBex.ViewModels
{
    public class Read32BitVM
    {
        /// <summary>
        /// 委托处理事件
        /// </summary>
        public static event Handle ErrorEvent;

        /// <summary>
        /// 是否存在错误事件
        /// </summary>
        public static bool ErrorEventFlag = false;

        /// <summary>
        /// 委托
        /// </summary>
        public delegate void Handle();

        /// <summary>
        ///构造函数
        /// </summary>
        public Read32BitVM()
        {

            // Both branches raise 99 and bind the read command. Only outside Link mode is
            // DataLengthRead validated, and a failure there raises code 1 and leaves without
            // reading.
            if (MainWindowViewModel.LinkDevice)
            {
                MainWindowViewModel.ErrorResult = 99;
                ErrorEvent?.Invoke();
                MainWindow.productModels.SubmitCommand = new DelegateCommand(new Action<object>(SubmitDataCommand));
            }
            else
            {
                MainWindowViewModel.ErrorResult = 99;
                ErrorEvent?.Invoke();
                MainWindow.productModels.SubmitCommand = new DelegateCommand(new Action<object>(SubmitDataCommand));  //读取按钮
                int result = ControlUtils.DataLengthRead(MainWindow.productModels.DataLengthRead);//数据长度
                if (result != 0)
                {
                    MainWindowViewModel.ErrorResult = 1;
                    ErrorEvent?.Invoke();
                    return;
                }
            }
            // Runs on a new thread, so handlers raised by the readers run on it too. DFU wins if
            // several connection flags are set, and nothing runs if none is.
            new Thread(() =>
            {
                if (MainWindowViewModel.DfuDevice != null)
                {
                    SetDataGrid();
                }
                else if (MainWindowViewModel.IspDevice)
                {
                    SetDataGrid_Isp();
                }
                else if (MainWindowViewModel.ProgDevice)  //烧录模式下获取Flash数据
                {
                    // Handlers are called synchronously, so one may set ErrorResult to 31 in
                    // response to 30; the event is then raised again and the programmer read is
                    // skipped.
                    MainWindowViewModel.ErrorResult = 30;
                    ErrorEvent?.Invoke();
                    if (MainWindowViewModel.ErrorResult == 31)
                    {
                        ErrorEvent?.Invoke();
                    }
                    else
                    {
                        SetDataGridProg();
                    }
                }
                else if (MainWindowViewModel.LinkDevice)
                {
                    SetDataGridLink();
                }
            }).Start();
        }

        /// <summary>
        /// 显示Flash数据
        /// </summary>
        private void SetDataGridProg()
        {
            try
            {
                // Both fields are hex, and Convert with base 16 accepts a leading "0x". The whole
                // length is read in one call. Any exception ends in the catch, which raises
                // code 3.
                int length = System.Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16);
                uint beginAddress = System.Convert.ToUInt32(MainWindow.productModels.ReadBeginAddress, 16);
                // ReadOnlineData fetches the full length in one call; a null or empty result means
                // code 3.
                var bytes = MainWindowViewModel.deviceProg.ReadOnlineData(beginAddress, length);
                if (bytes == null || bytes.Length < 1)
                {
                    MainWindowViewModel.ErrorResult = 3;
                    ErrorEvent?.Invoke();
                    return;
                }
                // Replacing the collection drops the rows of the last read before DataFor32Bit
                // appends new ones.
                MainWindowViewModel.DataList = new ObservableCollection<Read32Model>();
                if (DataFor32Bit(bytes))
                {
                    // Code 0 marks success; 4 means DataFor32Bit threw and logged the message.
                    MainWindowViewModel.ErrorResult = 0;
                }
                else
                {
                    MainWindowViewModel.ErrorResult = 4;
                }
                ErrorEvent?.Invoke();
            }
            catch
            {
                MainWindowViewModel.ErrorResult = 3;
                ErrorEvent?.Invoke();
            }
        }

        /// <summary>
        /// ISP read in chunks of up to IspDataLength bytes, appended in order. Any exception, for
        /// example from parsing the fields, gives code 3.
        /// </summary>
        private void SetDataGrid_Isp()
        {
            try
            {
                int length = System.Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16);
                // Rounds up: 0x300 (768) bytes in 512-byte chunks gives 2 reads.
                int count = (int)Math.Ceiling((double)length / (double)MainWindowViewModel.IspDataLength);
                List<byte> bytes1 = new List<byte>();

                string beginAddress = MainWindow.productModels.ReadBeginAddress;
                byte[] bytes = new byte[0];
                float percentCount = ControlUtils.PercentCount(count, 100);

                for (int i = 0; i < count; i++)
                {
                    if (count == 1)
                    {
                        bytes= MainWindowViewModel.deviceCom.Isp_Read(beginAddress, length);
                    }
                    else if (i == count - 1)
                    {
                        // Bytes left for the final chunk: 768 - 512 * 1 = 256 in that example.
                        int lesslength = length - MainWindowViewModel.IspDataLength * i;
                        bytes= MainWindowViewModel.deviceCom.Isp_Read(beginAddress, lesslength);
                    }
                    else
                    {
                        bytes= MainWindowViewModel.deviceCom.Isp_Read(beginAddress, MainWindowViewModel.IspDataLength);
                    }
                    // One failed chunk ends the whole read with code 3 and leaves the previous
                    // grid in place, since DataList is only replaced later.
                    if (bytes == null || bytes.Length < 1)
                    {
                        MainWindowViewModel.ErrorResult = 3;
                        ErrorEvent?.Invoke();
                        return;
                    }
                    bytes1.AddRange(bytes);
                    int dataAdress = System.Convert.ToInt32(beginAddress, 16);
                    dataAdress = dataAdress + MainWindowViewModel.IspDataLength;
                    // Unlike the 16-bit view, the next address is padded to eight hex digits, so
                    // "0x1000" plus 512 becomes "00001200".
                    beginAddress = dataAdress.ToString("X").PadLeft(8, '0');
                    // Progress steps once per chunk by the amount PercentCount gives for the chunk
                    // count and 100.
                    MainWindow.productModels.StatusValue += percentCount;

                }

                // Reachable only with an empty list, which happens when the parsed length is zero
                // and no chunk is read.
                if (bytes1 == null || bytes1.Count < 1)
                {
                    MainWindowViewModel.ErrorResult = 3;
                    ErrorEvent?.Invoke();
                    return;
                }

                MainWindowViewModel.DataList = new ObservableCollection<Read32Model>();
                if (DataFor32Bit(bytes1.ToArray()))
                {
                    MainWindowViewModel.ErrorResult = 0;
                }
                else
                {
                    MainWindowViewModel.ErrorResult = 4;
                }
                ErrorEvent?.Invoke();
            }
            catch
            {
                MainWindowViewModel.ErrorResult = 3;
                ErrorEvent?.Invoke();
            }
        }

        /// <summary>
        /// 显示DFU数据
        /// </summary>
        private void SetDataGrid()
        {
            try
            {
                // DFU chunks use DfuDevice.MaxLength as their size, and the results go straight
                // into one list.
                int length = System.Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16);
                // For example, 3000 bytes with a MaxLength of 1024 gives 3 reads: 1024, 1024, then
                // 3000 - 2048 = 952.
                int count = (int)Math.Ceiling((double)length / (double)MainWindowViewModel.DfuDevice.MaxLength);
                List<byte> bytes = new List<byte>();
                string beginAddress = MainWindow.productModels.ReadBeginAddress;
                float percentCount = ControlUtils.PercentCount(count, 100);

                for (int i = 0; i < count; i++)
                {
                    if (count == 1)
                    {
                        // There is no per-chunk empty check here. A null chunk makes AddRange
                        // throw, and the method ends in the catch, which raises code 3.
                        bytes.AddRange(MainWindowViewModel.deviceUsb.Dfu_Read(beginAddress, length));
                    }
                    else if (i == count - 1)
                    {
                        int lesslength = length - MainWindowViewModel.DfuDevice.MaxLength * i;
                        bytes.AddRange(MainWindowViewModel.deviceUsb.Dfu_Read(beginAddress, lesslength));
                    }
                    else
                    {
                        bytes.AddRange(MainWindowViewModel.deviceUsb.Dfu_Read(beginAddress, MainWindowViewModel.DfuDevice.MaxLength));
                    }

                    int dataAdress = System.Convert.ToInt32(beginAddress, 16);
                    dataAdress = dataAdress + MainWindowViewModel.DfuDevice.MaxLength;
                    // The next chunk address is padded to eight hex digits, as in the ISP loop.
                    beginAddress = dataAdress.ToString("X").PadLeft(8, '0');
                    MainWindow.productModels.StatusValue += percentCount;

                }

                // The list is never null; it is empty when the length is zero or the reads
                // returned nothing.
                if (bytes == null || bytes.Count < 1)
                {
                    MainWindowViewModel.ErrorResult = 3;
                    ErrorEvent?.Invoke();
                    return;
                }

                MainWindowViewModel.DataList = new ObservableCollection<Read32Model>();
                if (DataFor32Bit(bytes.ToArray()))
                {
                    MainWindowViewModel.ErrorResult = 0;
                }
                else
                {
                    MainWindowViewModel.ErrorResult = 4;
                }
                ErrorEvent?.Invoke();
            }
            catch
            {
                MainWindowViewModel.ErrorResult = 3;
                ErrorEvent?.Invoke();
            }
        }
        /// <summary>
        /// LINK模式下获取数据
        /// </summary>
        private void SetDataGridLink()
        {
            try
            {
                // Link bytes come from MainWindow.LinkData on linkstringdata rather than from a
                // chunked device read, so DataLengthRead is not used.
                byte[] datalist = MainWindow.LinkData(MainWindowViewModel.linkstringdata);
                if (datalist == null || datalist.Length < 1)
                {
                    MainWindowViewModel.ErrorResult = 3;
                    ErrorEvent?.Invoke();
                    return;
                }
                MainWindowViewModel.DataList = new ObservableCollection<Read32Model>();
                // Formats with DataForLink32Bit, which keeps byte order as received.
                if (DataForLink32Bit(datalist))
                {
                    MainWindowViewModel.ErrorResult = 0;
                }
                else
                {
                    MainWindowViewModel.ErrorResult = 4;
                }
                ErrorEvent?.Invoke();
            }
            catch
            {
                MainWindowViewModel.ErrorResult = 3;
                ErrorEvent?.Invoke();
            }
        }



        /// <summary>
        /// 数据接收处理
        /// </summary>
        private void ReceivedMessage()
        {

            // Only raising code 100 and starting the thread are guarded; errors inside the thread
            // go to each reader's own catch.
            try
            {
                //显示等待对话框
                MainWindowViewModel.ErrorResult = 100;
                ErrorEvent?.Invoke();
                new Thread(() =>
                {
                    if (MainWindowViewModel.DfuDevice != null)
                    {
                        SetDataGrid();
                    }
                    else if (MainWindowViewModel.IspDevice)
                    {
                        SetDataGrid_Isp();
                    }
                    else if (MainWindowViewModel.ProgDevice)  //烧录模式下获取Flash数据
                    {
                        MainWindowViewModel.ErrorResult = 30;
                        ErrorEvent?.Invoke();
                        if (MainWindowViewModel.ErrorResult == 31)
                        {
                            ErrorEvent?.Invoke();
                        }
                        else
                        {
                            SetDataGridProg();
                        }
                    }
                    else if (MainWindowViewModel.LinkDevice)
                    {
                        SetDataGridLink();
                    }
                }).Start();
            }
            catch
            {
                // On failure the start address returns to APM32StartAdress and the length to
                // 0x0400 before code 2 is raised.
                MainWindow.productModels.ReadBeginAddress = MainWindowViewModel.APM32StartAdress;
                MainWindow.productModels.DataLengthRead = "0x0400";
                MainWindowViewModel.ErrorResult = 2;
                ErrorEvent?.Invoke();
            }
        }



        /// <summary>
        /// 按照32Bit显示
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        private bool DataFor32Bit(byte[] bytes)
        {
            // Builds one cell per four bytes, then puts four cells, 16 bytes, on each row. Returns
            // false only on an exception, and rows added before it remain.
            try
            {
                int count = 4;//每行指针
                int numder = 0;//每行开头赋数据值

                //将每四位合并32位Btye
                List<string> listData = new List<string>();
                for (int i = 0; i < bytes.Length; i += 4)
                {
                    // A tail shorter than four bytes is reversed the same way: a last pair 0x34,
                    // 0x12 gives "1234", and a single 0xAB gives "AB".
                    if (i + 1 >= bytes.Length)
                    {
                        listData.Add(bytes[i].ToString("X2"));
                    }
                    else if (i + 2 >= bytes.Length)
                    {
                        listData.Add(bytes[i + 1].ToString("X2") + bytes[i].ToString("X2"));
                    }
                    else if (i + 3 >= bytes.Length)
                    {
                        listData.Add(bytes[i + 2].ToString("X2") + bytes[i + 1].ToString("X2") + bytes[i].ToString("X2"));
                    }
                    else
                    {
                        if (bytes.Length > 3)
                        {
                            // Little-endian word: bytes 0x78, 0x56, 0x34, 0x12 give "12345678".
                            listData.Add(bytes[i + 3].ToString("X2") + bytes[i + 2].ToString("X2") + bytes[i + 1].ToString("X2") + bytes[i].ToString("X2"));
                        }
                    }

                }
                //亲求ASCII,传过去的形参是Byte[]类型传出list类型
                List<string> Str = ControlUtils.GetASCII(bytes);
                //起始字节转差
                int bitAddress = System.Convert.ToInt32(MainWindow.productModels.ReadBeginAddress, 16);
                // Rows hold four words, and the address label is padded to eight digits, so a
                // start of "0x1000" labels rows 0x00001000, 0x00001010 and so on.
                for (int i = 0; i < listData.Count; i += count)
                {
                    Read32Model model = new Read32Model()
                    {
                        Data0 = "",
                        Data4 = "",
                        Data8 = "",
                        DataC = "",
                    };   //创建新实例
                    //address递加，增加前的初始值
                    model.Address = "0x" + bitAddress.ToString("X").PadLeft(8, '0');
                    //address递增16位
                    bitAddress = bitAddress += 16;
                    // Each row takes the next GetASCII entry while any remain; later rows keep
                    // ASSCII unset.
                    if (Str.Count > numder)
                    {
                        model.ASSCII = Str[numder];
                        numder++;
                    }

                    model.Data0 = listData[i];
                    // The method returns true at the first missing cell after adding the partial
                    // row. With 24 bytes there are 6 words: the second row, at i = 4, gets Data0
                    // and Data4, then i + 2 = 6 exceeds the last index 5.
                    if (i + 1 >= bytes.Length || i + 1 > listData.Count - 1)
                    {
                        MainWindowViewModel.DataList.Add(model);
                        return true;
                    }

                    model.Data4 = listData[i + 1];
                    if (i + 2 >= bytes.Length || i + 2 > listData.Count - 1)
                    {
                        MainWindowViewModel.DataList.Add(model);
                        return true;
                    }

                    model.Data8 = listData[i + 2];
                    if (i + 3 >= bytes.Length || i + 3 > listData.Count - 1)
                    {
                        MainWindowViewModel.DataList.Add(model);
                        return true;
                    }

                    model.DataC = listData[i + 3];
                    // A full row; when the word count is a multiple of four the loop ends and true
                    // is returned below.
                    MainWindowViewModel.DataList.Add(model);
                }

            }
            catch (Exception ex)
            {
                // The exception message is logged, and false makes the caller raise code 4.
                MainWindowViewModel.Logger.Error(ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// LINK模式下获取32Bit数据display展示
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        private bool DataForLink32Bit(byte[] bytes)
        {
            // Link-mode version of DataFor32Bit. Bytes keep their received order, so 0x12, 0x34,
            // 0x56, 0x78 give "12345678". Row addresses start at ReadBeginAddress, where
            // Readlinkdata reads. Unlike DataForLink16Bit, the cells are not swapped.
            try
            {
                int count = 4;//每行指针
                int numder = 0;//每行开头赋数据值

                //将每四位合并32位Btye
                List<string> listData = new List<string>();
                for (int i = 0; i < bytes.Length; i += 4)
                {
                    // A short tail also keeps received order: a last pair 0x12, 0x34 gives "1234".
                    if (i + 1 >= bytes.Length)
                    {
                        listData.Add(bytes[i].ToString("X2"));
                    }
                    else if (i + 2 >= bytes.Length)
                    {
                        listData.Add(bytes[i].ToString("X2") + bytes[i + 1].ToString("X2"));
                    }
                    else if (i + 3 >= bytes.Length)
                    {
                        listData.Add(bytes[i].ToString("X2") + bytes[i + 1].ToString("X2") + bytes[i + 2].ToString("X2"));
                    }
                    else
                    {
                        if (bytes.Length > 3)
                        {
                            listData.Add(bytes[i].ToString("X2") + bytes[i + 1].ToString("X2") + bytes[i + 2].ToString("X2") + bytes[i + 3].ToString("X2"));
                        }
                    }

                }
                //亲求ASCII,传过去的形参是Byte[]类型传出list类型
                List<string> Str = ControlUtils.GetASCII(bytes);
                //起始字节转差
                int bitAddress = System.Convert.ToInt32(MainWindow.productModels.ReadBeginAddress, 16);
                for (int i = 0; i < listData.Count; i += count)
                {
                    Read32Model model = new Read32Model()
                    {
                        Data0 = "",
                        Data4 = "",
                        Data8 = "",
                        DataC = "",
                    };   //创建新实例
                    //address递加，增加前的初始值
                    model.Address = "0x" + bitAddress.ToString("X").PadLeft(8, '0');
                    //address递增16位
                    bitAddress = bitAddress += 16;
                    if (Str.Count > numder)
                    {
                        model.ASSCII = Str[numder];
                        numder++;
                    }

                    // From here the row layout matches DataFor32Bit, including the early return at
                    // the first missing cell.
                    model.Data0 = listData[i];
                    if (i + 1 >= bytes.Length || i + 1 > listData.Count - 1)
                    {
                        MainWindowViewModel.DataList.Add(model);
                        return true;
                    }

                    model.Data4 = listData[i + 1];
                    if (i + 2 >= bytes.Length || i + 2 > listData.Count - 1)
                    {
                        MainWindowViewModel.DataList.Add(model);
                        return true;
                    }

                    model.Data8 = listData[i + 2];
                    if (i + 3 >= bytes.Length || i + 3 > listData.Count - 1)
                    {
                        MainWindowViewModel.DataList.Add(model);
                        return true;
                    }

                    model.DataC = listData[i + 3];
                    MainWindowViewModel.DataList.Add(model);
                }

            }
            catch (Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// 读按钮事件
        /// </summary>
        /// <param name="obj"></param>
        private void SubmitDataCommand(object obj)
        {
            // Read command: raises 99 first, then 5 if no device of any kind is connected;
            // otherwise it validates and calls ReceivedMessage.
            MainWindowViewModel.ErrorResult = 99;
            ErrorEvent?.Invoke();
            //没有连接设备
            if (MainWindowViewModel.DfuDevice == null && !MainWindowViewModel.IspDevice && !MainWindowViewModel.ProgDevice && !MainWindowViewModel.LinkDevice)
            {
                MainWindowViewModel.ErrorResult = 5;
                ErrorEvent?.Invoke();
            }
            else
            {
                //连接设备后，在进入读取
                int inputvalidationresult = MainWindow.prog_writeDcskeytoread();
                // A non-zero result raises ErrorEvent with whatever ErrorResult holds after
                // prog_writeDcskeytoread, since no code is set here.
                if (inputvalidationresult != 0)
                {
                    ErrorEvent?.Invoke();
                }
                else
                {

                    // Link mode goes straight to ReceivedMessage, since its data does not depend
                    // on DataLengthRead.
                    if (!MainWindowViewModel.LinkDevice)
                    {
                        int result = ControlUtils.DataLengthRead(MainWindow.productModels.DataLengthRead);//数据长度
                        if (result != 0)
                        {
                            MainWindowViewModel.ErrorResult = 1;
                            ErrorEvent?.Invoke();
                        }
                        else
                        {
                            ReceivedMessage();
                        }
                    }
                    else
                    {
                        ReceivedMessage();
                    }

                }
            }

        }
    }
}
