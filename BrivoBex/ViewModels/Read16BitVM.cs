/*
 * Reads a block of device memory and turns it into rows of 16-bit hex words for a data grid. The
 * constructor and the read command both pick a source by connection state, in the order DFU, ISP,
 * programmer, then Link. Each runs that read on a new thread. Each reader fills a fresh
 * MainWindowViewModel.DataListRead16Model through DataFor16Bit or DataForLink16Bit. Outcomes are
 * written as a code to the shared MainWindowViewModel.ErrorResult and announced by raising the
 * static ErrorEvent, so handlers learn the result only through that value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;

namespace BrivoBex.ViewModels
{
    public class Read16BitVM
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
        /// 构造函数
        /// </summary>
        public Read16BitVM()
        {

            // In both branches the read command is bound and code 99 raised. Only the non-Link
            // branch checks the length field, since a Link read takes its bytes from
            // linkstringdata and never parses DataLengthRead.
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
                // A non-zero result from DataLengthRead raises code 1 and returns before the
                // thread is started, so no read runs on construction; the bound command still
                // works.
                if (result != 0)
                {
                    MainWindowViewModel.ErrorResult = 1;
                    ErrorEvent?.Invoke();
                    return;
                }
            }
            // The read runs on a new thread so the constructor returns at once, and ErrorEvent
            // handlers and writes to the shared view model then run on that thread. The else-if
            // chain gives DFU priority when several connection flags are set, and nothing runs
            // when none is.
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
                    // ErrorEvent handlers run synchronously, so a handler for code 30 can rewrite
                    // ErrorResult before the check below. If it leaves 31, the event is raised
                    // again with 31 and the programmer read is skipped.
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
        /// Programmer read. The whole length is fetched in one call, with no chunking or progress
        /// steps. Both fields are parsed as hexadecimal, and Convert with base 16 accepts a leading
        /// "0x", so "0x0400" gives 1024. Any exception ends the method in the catch, which raises
        /// code 3.
        /// </summary>
        private void SetDataGridProg()
        {
            try
            {
                int length = System.Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16);
                uint beginAddress = System.Convert.ToUInt32(MainWindow.productModels.ReadBeginAddress, 16);
                var bytes = MainWindowViewModel.deviceProg.ReadOnlineData(beginAddress, length);
                if (bytes == null || bytes.Length < 1)
                {
                    MainWindowViewModel.ErrorResult = 3;
                    ErrorEvent?.Invoke();
                    return;
                }
                // A new collection replaces the old one before formatting, so rows from an earlier
                // read are dropped; DataFor16Bit only appends to it.
                MainWindowViewModel.DataListRead16Model = new ObservableCollection<Read16Model>();
                // Code 10 reports success and 4 a formatting failure; on failure the collection
                // may still hold the rows added before the exception.
                if (DataFor16Bit(bytes))
                {
                    MainWindowViewModel.ErrorResult = 10;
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
        /// Reads over the ISP link in chunks of at most MainWindowViewModel.IspDataLength bytes,
        /// appends them in order and formats the whole buffer. Any exception, including a malformed
        /// length or address, ends in the catch with code 3.
        /// </summary>
        private void SetDataGrid_Isp()
        {
            try
            {
                int length = System.Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16);
                // Chunk count rounds up: a length of 0x400 (1024) with 256-byte chunks gives 4
                // reads, and a length of 1000 also gives 4, the last one shorter.
                int count = (int)Math.Ceiling((double)length / (double)MainWindowViewModel.IspDataLength);
                List<byte> bytes1 = new List<byte>();

                string beginAddress = MainWindow.productModels.ReadBeginAddress;
                byte[] bytes = new byte[0];
                float percentCount = ControlUtils.PercentCount(count, 100);
                for (int i = 0; i < count; i++)
                {
                    // With a single chunk the whole length is requested at once, which may be less
                    // than a full chunk.
                    if (count == 1)
                    {
                        bytes = MainWindowViewModel.deviceCom.Isp_Read(beginAddress, length);
                    }
                    else if (i == count - 1)
                    {
                        // The last chunk takes what is left: for 1000 bytes and 256-byte chunks, i
                        // is 3 and 1000 - 768 leaves 232.
                        int lesslength = length - MainWindowViewModel.IspDataLength * i;
                        bytes = MainWindowViewModel.deviceCom.Isp_Read(beginAddress, lesslength);
                    }
                    else
                    {
                        bytes = MainWindowViewModel.deviceCom.Isp_Read(beginAddress, MainWindowViewModel.IspDataLength);
                    }
                    // One empty or null chunk aborts the read with code 3; bytes already collected
                    // are discarded and the grid is not rebuilt.
                    if (bytes == null || bytes.Length < 1)
                    {
                        MainWindowViewModel.ErrorResult = 3;
                        ErrorEvent?.Invoke();
                        return;
                    }
                    bytes1.AddRange(bytes);
                    // The address string is parsed as hex, advanced by one full chunk and written
                    // back as uppercase hex with no prefix or padding, so "0x1000" plus 256
                    // becomes "1100". From the second chunk on, Isp_Read receives that bare form.
                    int dataAdress = System.Convert.ToInt32(beginAddress, 16);
                    dataAdress = dataAdress + MainWindowViewModel.IspDataLength;
                    beginAddress = dataAdress.ToString("X");
                    // Progress grows by the same step after each chunk, as computed by
                    // PercentCount from the chunk count and 100.
                    MainWindow.productModels.StatusValue += percentCount;

                }


                // Reached with an empty buffer when the length parses to zero, since the loop then
                // never runs.
                if (bytes1 == null || bytes1.Count < 1)
                {
                    MainWindowViewModel.ErrorResult = 3;
                    ErrorEvent?.Invoke();
                    return;
                }

                MainWindowViewModel.DataListRead16Model = new ObservableCollection<Read16Model>();
                if (DataFor16Bit(bytes1.ToArray()))
                {
                    MainWindowViewModel.ErrorResult = 10;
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
        /// DFU read: the same chunk loop as SetDataGrid_Isp, but the chunk size comes from
        /// DfuDevice.MaxLength and each result is appended straight into one list.
        /// </summary>
        private void SetDataGrid()
        {
            try
            {
                int length = System.Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16);
                // For example, 0x800 (2048) bytes with a MaxLength of 1024 gives 2 reads of 1024
                // each.
                int count = (int)Math.Ceiling((double)length / (double)MainWindowViewModel.DfuDevice.MaxLength);
                List<byte> bytes = new List<byte>();
                string beginAddress = MainWindow.productModels.ReadBeginAddress;
                float percentCount = ControlUtils.PercentCount(count, 100);

                for (int i = 0; i < count; i++)
                {
                    if (count == 1)
                    {
                        // This path has no per-chunk empty check. A null chunk makes AddRange
                        // throw, and the method ends in the catch, which raises code 3.
                        bytes.AddRange(MainWindowViewModel.deviceUsb.Dfu_Read(beginAddress, length));
                    }
                    else if (i == count - 1)
                    {
                        // For 1500 bytes and a MaxLength of 1024, the second and last read asks
                        // for 1500 - 1024 = 476.
                        int lesslength = length - MainWindowViewModel.DfuDevice.MaxLength * i;
                        bytes.AddRange(MainWindowViewModel.deviceUsb.Dfu_Read(beginAddress, lesslength));
                    }
                    else
                    {
                        bytes.AddRange(MainWindowViewModel.deviceUsb.Dfu_Read(beginAddress, MainWindowViewModel.DfuDevice.MaxLength));
                    }

                    // Advances the start address by a full MaxLength and stores it as unpadded
                    // uppercase hex, as the ISP loop does.
                    int dataAdress = System.Convert.ToInt32(beginAddress, 16);
                    dataAdress = dataAdress + MainWindowViewModel.DfuDevice.MaxLength;
                    beginAddress = dataAdress.ToString("X");
                    MainWindow.productModels.StatusValue += percentCount;

                }

                // bytes is created above and is never null; it is empty when the length is zero or
                // every read returned no bytes.
                if (bytes == null || bytes.Count < 1)
                {
                    MainWindowViewModel.ErrorResult = 3;
                    ErrorEvent?.Invoke();
                    return;
                }

                MainWindowViewModel.DataListRead16Model = new ObservableCollection<Read16Model>();
                if (DataFor16Bit(bytes.ToArray()))
                {
                    MainWindowViewModel.ErrorResult = 10;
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
                // Link data comes from MainWindow.LinkData applied to
                // MainWindowViewModel.linkstringdata, not from a device read, so no length or
                // chunking is involved.
                byte[] datalist = MainWindow.LinkData(MainWindowViewModel.linkstringdata);
                if (datalist == null || datalist.Length < 1)
                {
                    MainWindowViewModel.ErrorResult = 3;
                    ErrorEvent?.Invoke();
                    return;
                }

                MainWindowViewModel.DataListRead16Model = new ObservableCollection<Read16Model>();


                // DataForLink16Bit is used instead of DataFor16Bit because it keeps bytes in
                // received order and swaps neighbouring cells; it likewise appends to the new
                // collection.
                if (DataForLink16Bit(datalist))
                {
                    MainWindowViewModel.ErrorResult = 10;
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

            // The try covers only raising code 100 and creating and starting the thread;
            // exceptions inside the thread are handled by each reader's own catch.
            try
            {
                //显示等待对话框
                MainWindowViewModel.ErrorResult = 100;
                ErrorEvent?.Invoke();
                // Same source priority as the constructor: DFU, ISP, the programmer with its code
                // 30/31 step, then Link.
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
                // On failure the address field is reset to APM32StartAdress and the length to
                // 0x0400 before code 2 is raised.
                MainWindow.productModels.ReadBeginAddress = MainWindowViewModel.APM32StartAdress;
                MainWindow.productModels.DataLengthRead = "0x0400";
                MainWindowViewModel.ErrorResult = 2;
                ErrorEvent?.Invoke();
            }
        }

        /// <summary>
        /// 按照16Bit显示
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        private bool DataFor16Bit(byte[] bytes)
        {
            // Joins each byte pair little-endian into a four-digit hex word, then lays the words
            // out eight per row, each row standing for 16 bytes. Returns false only when an
            // exception is thrown, and rows added before that stay in the collection.
            try
            {
                int count = 8;
                int number = 0;
                List<string> listData = new List<string>();
                for (int i = 0; i < bytes.Length; i += 2)
                {

                    if (i + 1 < bytes.Length)
                    {

                        // Little-endian: bytes 0x34, 0x12 give "1234".
                        listData.Add(bytes[i + 1].ToString("X2") + bytes[i].ToString("X2"));
                    }
                    else
                    {
                        // An odd trailing byte becomes a two-digit cell, so 5 bytes give three
                        // cells, the last being "AB" for 0xAB.
                        listData.Add(bytes[i].ToString("X2"));
                    }

                }
                // ControlUtils.GetASCII gets the raw bytes, and its entries are handed out one per
                // row below.
                List<string> Str = ControlUtils.GetASCII(bytes);
                // The row address starts at the read start field parsed as hex: "0x1000" gives
                // 4096, and rows are labelled 0x1000, 0x1010 and so on.
                int bitAddress = System.Convert.ToInt32(MainWindow.productModels.ReadBeginAddress, 16);
                // i steps over eight words per pass, one row each, and the address advances by 16
                // after it is written.
                for (int i = 0; i < listData.Count; i += count)
                {
                    Read16Model model = new Read16Model()
                    {
                        Data0 = "",
                        Data2 = "",
                        Data4 = "",
                        Data6 = "",
                        Data8 = "",
                        DataA = "",
                        DataC = "",
                        DataE = "",
                    };   //创建新实例
                    //address递加，增加前的初始值
                    model.Address = "0x" + bitAddress.ToString("X");
                    //address递增16位
                    bitAddress = bitAddress += 16;
                    // Rows beyond the end of the ASCII list keep ASSCII unset.
                    if (Str.Count > number)
                    {
                        model.ASSCII = Str[number];
                        number++;
                    }

                    model.Data0 = listData[i];
                    // Each cell check ends the method at the first missing word, adding the
                    // partial row and returning true, while unused cells stay empty strings. With
                    // 20 bytes there are 10 words: the second row, at i = 8, gets Data0 and Data2,
                    // then i + 2 = 10 exceeds the last index 9 and it returns.
                    if (i + 1 >= bytes.Length || i + 1 > listData.Count - 1)
                    {
                        MainWindowViewModel.DataListRead16Model.Add(model);
                        return true;
                    }

                    model.Data2 = listData[i + 1];
                    if (i + 2 >= bytes.Length || i + 2 > listData.Count - 1)
                    {
                        MainWindowViewModel.DataListRead16Model.Add(model);
                        return true;
                    }

                    model.Data4 = listData[i + 2];
                    if (i + 3 >= bytes.Length || i + 3 > listData.Count - 1)
                    {
                        MainWindowViewModel.DataListRead16Model.Add(model);
                        return true;
                    }

                    model.Data6 = listData[i + 3];
                    if (i + 4 >= bytes.Length || i + 4 > listData.Count - 1)
                    {
                        MainWindowViewModel.DataListRead16Model.Add(model);
                        return true;
                    }

                    model.Data8 = listData[i + 4];
                    if (i + 5 >= bytes.Length || i + 5 > listData.Count - 1)
                    {
                        MainWindowViewModel.DataListRead16Model.Add(model);
                        return true;
                    }

                    model.DataA = listData[i + 5];
                    if (i + 6 >= bytes.Length || i + 6 > listData.Count - 1)
                    {
                        MainWindowViewModel.DataListRead16Model.Add(model);
                        return true;
                    }

                    model.DataC = listData[i + 6];
                    if (i + 7 >= bytes.Length || i + 7 > listData.Count - 1)
                    {
                        MainWindowViewModel.DataListRead16Model.Add(model);
                        return true;
                    }

                    model.DataE = listData[i + 7];
                    // A full row ends the pass; when the word count is a multiple of eight the
                    // loop runs out here and the method returns true below.
                    MainWindowViewModel.DataListRead16Model.Add(model);
                }

            }
            catch
            {
                // An exception, such as an unparsable ReadBeginAddress, makes the caller raise
                // code 4.
                return false;
            }
            return true;
        }

        /// <summary>
        /// LINK模式下获取16Bit数据display展示
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        private bool DataForLink16Bit(byte[] bytes)
        {
            // Link-mode version of DataFor16Bit. Bytes keep their received order, so 0x12, 0x34
            // give "1234". Row addresses start at ReadBeginAddress, where Readlinkdata reads.
            try
            {
                int count = 8;//每行指针
                int numder = 0;//每行开头赋数据值

                //将每两位合并16位Byte
                List<string> listData = new List<string>();
                for (int i = 0; i < bytes.Length; i += 2)
                {
                    if (i + 1 < bytes.Length)
                    {
                        listData.Add(bytes[i].ToString("X2") + bytes[i + 1].ToString("X2"));
                    }
                    else
                    {
                        listData.Add(bytes[i].ToString("X2"));
                    }

                }
                //亲求ASCII,传过去的形参是Byte[]类型传出list类型
                List<string> Str = ControlUtils.GetASCII(bytes);
                //起始字节转差
                int bitAddress = System.Convert.ToInt32(MainWindow.productModels.ReadBeginAddress, 16);
                for (int i = 0; i < listData.Count; i += count)
                {
                    Read16Model model = new Read16Model()
                    {
                        Data0 = "",
                        Data2 = "",
                        Data4 = "",
                        Data6 = "",
                        Data8 = "",
                        DataA = "",
                        DataC = "",
                        DataE = "",
                    };   //创建新实例
                    //address递加，增加前的初始值
                    model.Address = "0x" + bitAddress.ToString("X");
                    //address递增16位
                    bitAddress = bitAddress += 16;
                    if (Str.Count > numder)
                    {
                        model.ASSCII = Str[numder];
                        numder++;
                    }

                    // Cells are swapped in pairs: Data0 takes the second word of each pair and
                    // Data2 the first. Bytes 00 01 02 03 give words "0001" and "0203", shown as
                    // Data0 "0203" and Data2 "0001". When the pair has no second word, the lone
                    // word goes to Data0.
                    model.Data0 = i + 1 < listData.Count ? listData[i + 1] : listData[i];
                    if (i + 1 >= bytes.Length || i + 1 > listData.Count - 1)
                    {
                        MainWindowViewModel.DataListRead16Model.Add(model);
                        return true;
                    }

                    model.Data2 = listData[i];
                    if (i + 2 >= bytes.Length || i + 2 > listData.Count - 1)
                    {
                        MainWindowViewModel.DataListRead16Model.Add(model);
                        return true;
                    }

                    // The same pair swap applies to Data4 and Data6, Data8 and DataA, and DataC
                    // and DataE.
                    model.Data4 = i + 3 < listData.Count ? listData[i + 3] : listData[i + 2];
                    if (i + 3 >= bytes.Length || i + 3 > listData.Count - 1)
                    {
                        MainWindowViewModel.DataListRead16Model.Add(model);
                        return true;
                    }

                    model.Data6 = listData[i + 2];
                    if (i + 4 >= bytes.Length || i + 4 > listData.Count - 1)
                    {
                        MainWindowViewModel.DataListRead16Model.Add(model);
                        return true;
                    }

                    model.Data8 = i + 5 < listData.Count ? listData[i + 5] : listData[i + 4];
                    if (i + 5 >= bytes.Length || i + 5 > listData.Count - 1)
                    {
                        MainWindowViewModel.DataListRead16Model.Add(model);
                        return true;
                    }

                    model.DataA = listData[i + 4];
                    if (i + 6 >= bytes.Length || i + 6 > listData.Count - 1)
                    {
                        MainWindowViewModel.DataListRead16Model.Add(model);
                        return true;
                    }
                    model.DataC = i + 7 < listData.Count ? listData[i + 7] : listData[i + 6];
                    if (i + 7 >= bytes.Length || i + 7 > listData.Count - 1)
                    {
                        MainWindowViewModel.DataListRead16Model.Add(model);
                        return true;
                    }
                    model.DataE = listData[i + 6];
                    MainWindowViewModel.DataListRead16Model.Add(model);
                }

            }
            catch
            {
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
            // Handles the read button. It raises code 99, then code 5 when no DFU device is set
            // and no ISP, programmer or Link flag is on. Otherwise it validates and starts the
            // read through ReceivedMessage.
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
                // A non-zero result from MainWindow.prog_writeDcskeytoread raises ErrorEvent
                // without setting a code here, so handlers see whatever ErrorResult holds after
                // that call, possibly still 99.
                if (inputvalidationresult != 0)
                {
                    ErrorEvent?.Invoke();
                }
                else
                {
                    // Link reads skip the length check for the same reason as in the constructor.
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
