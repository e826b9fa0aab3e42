/*
 * Reads a block of device memory and shows it as a hex table. The requested length is checked, and
 * then a background thread reads from whichever device is connected, starting at
 * productModels.ReadBeginAddress. The DFU device is tried first, then ISP, then Prog. The raw
 * bytes go into productModels.Datas, and DataFor8Bit turns them into 16-byte rows in
 * MainWindowViewModel.DataListRead8Model. Every outcome is reported by storing a code in the
 * static MainWindowViewModel.ErrorResult and then raising the static ErrorEvent, so handlers have
 * to read ErrorResult while the event is running. The constructor starts a read at once and wires
 * SubmitCommand, so each button press runs the same checks through SubmitDataCommand and
 * ReceivedMessage.
 */
using Forms;
using BrivoBex.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Usbdemo;

namespace BrivoBex.ViewModels
{
    /// <summary>
    /// 读取页面，发送按钮事件
    /// </summary>
    public class Read8BitVM
    {
        /// <summary>
        /// 读取错误提示，只是确定错误类型
        /// </summary>
        public static bool ErrorEventFlag = false;
        /// <summary>
        /// 读取错误提示，显示窗口
        /// </summary>
        public static event Handle ErrorEvent;
        /// <summary>
        /// 读取错误定义委托
        /// </summary>
        public delegate void Handle();

        /// <summary>
        /// 构造函数，初始化发送按钮命令并启动读取
        /// </summary>
        public Read8BitVM()
        {
            // Code 99 is raised before any validation, which is also the first step of
            // SubmitDataCommand. ErrorEvent and ErrorResult are static, so every instance and
            // every subscriber shares them, and each code is visible only until the next one is
            // written.
            MainWindowViewModel.ErrorResult = 99;
            if (ErrorEvent != null)
            {
                ErrorEvent();
            }
            //初始化发送按钮命令
            MainWindow.productModels.SubmitCommand = new DelegateCommand(SubmitDataCommand);
            //数据长度错误判断
            if (ControlUtils.DataLengthRead(MainWindow.productModels.DataLengthRead) != 0)
            {
                // A nonzero result from ControlUtils.DataLengthRead rejects the length with code
                // 1, and no read thread is started.
                MainWindowViewModel.ErrorResult = 1;
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
                return;
            }
            else
            {
                //启动读取线程
                new System.Threading.Thread(() =>
                {//线程
                 //判断DFU读取，Isp读取，Prog读取
                 //读取数据填写进ProductModels实体类里的Datas中
                 //错误信息判断通过写入MainWindowViewModel的ErrorResult静态变量中
                    if (MainWindowViewModel.DfuDevice != null)
                    {//DFU读取
                        // The devices are tested in a fixed order, so a non-null DfuDevice wins
                        // even when IspDevice or ProgDevice is also set. If none of the three is
                        // connected, the thread ends without setting any code.
                        SetDataGrid();
                    }
                    else if (MainWindowViewModel.IspDevice != false)
                    {//Isp读取
                        SetDataGrid_Isp();
                    }
                    else if (MainWindowViewModel.ProgDevice != false)
                    {//Prog读取
                        MainWindowViewModel.ErrorResult = 30;
                        if (ErrorEvent != null)
                        {
                            ErrorEvent();//显示出读取数据的进度条
                        }
                        // ErrorResult is read again after the handlers return. If a handler set it
                        // to 31 during the call above, the event is raised once more with 31 and
                        // nothing is read. Otherwise the value is still 30 and the Prog read runs.
                        if (MainWindowViewModel.ErrorResult == 31)
                        {
                            if (ErrorEvent != null)
                            {
                                ErrorEvent();
                            }
                        }
                        else
                        {
                            SetDataGridProg();
                        }
                    }
                }).Start();
            }

        }

        /// <summary>
        /// Reads the whole length with one ReadOnlineData call, with no chunking and no progress
        /// updates, unlike the DFU and ISP paths.
        /// </summary>
        private void SetDataGridProg()
        {
            // Any exception, including a bad hex string or a device failure, is reported here as
            // error 3.
            try
            {
                // Both fields are parsed in base 16, so "0x0400" gives 1024 bytes. The address is
                // parsed as unsigned here but as signed in the other two paths.
                int len = Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16);
                uint ReadBeginAdd = Convert.ToUInt32(MainWindow.productModels.ReadBeginAddress, 16);
                byte[] bytes = MainWindowViewModel.deviceProg.ReadOnlineData(ReadBeginAdd, len);
                // A null or empty result gives code 3, and the grid and Datas keep their earlier
                // contents.
                if (bytes == null || bytes.Length < 1)
                {
                    MainWindowViewModel.ErrorResult = 3;
                    if (ErrorEvent != null)
                    {
                        ErrorEvent();
                    }
                    return;
                }
                //复位列表
                MainWindowViewModel.DataListRead8Model = new ObservableCollection<Read8Model>();
                // The list is replaced just before DataFor8Bit fills it, so no rows from an
                // earlier read remain. Datas keeps the raw bytes apart from the formatted rows.
                MainWindow.productModels.Datas = bytes.ToArray();
                //显示读取到的数据
                bool b = DataFor8Bit(bytes);
                // Code 20 means every row was built. Code 4 means DataFor8Bit caught an exception;
                // any rows it added before failing stay in the list, and Datas is already set.
                if (b)
                {
                    MainWindowViewModel.ErrorResult = 20;
                }
                else
                {
                    MainWindowViewModel.ErrorResult = 4;
                }
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
            }
            catch
            {
                MainWindowViewModel.ErrorResult = 3;
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
            }
        }
        /// <summary>
        /// Reads readlen bytes in chunks of at most IspDataLength and moves the address string
        /// forward by IspDataLength each pass. For example, with IspDataLength 256 and a length of
        /// "0x250" (592) starting at "0x1000": countLopp is ceil(592 / 256) = 3, and the reads are
        /// 256 bytes at 0x1000, 256 at 0x1100, and 592 - 2 * 256 = 80 at 0x1200.
        /// </summary>
        private void SetDataGrid_Isp()
        {
            try
            {
                int readlen = Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16);//读取数据长度
                int countLopp = (int)Math.Ceiling((double)readlen / (double)MainWindowViewModel.IspDataLength);//读取次数,满足每次不超过最大字节数
                List<byte> listBytes = new List<byte>();//存放读取到的数据
                string beginAdress = MainWindow.productModels.ReadBeginAddress;//起始地地址，为循环读取中地址每次加最大字节数,第一次为数据中设置的起始地址
                byte[] bytes = new byte[0];//读取到的数据
                // The per-chunk step comes from ControlUtils.PercentCount and is added to
                // StatusValue once after each good chunk. This method never resets StatusValue.
                float progressThisPoint = ControlUtils.PercentCount(countLopp, 100f);
                for (int i = 0; i < countLopp; i++)
                {
                    // With a single pass the read asks for exactly readlen bytes, which also
                    // covers a readlen smaller than IspDataLength.
                    if (countLopp == 1)
                    {//循环次数一次，根据数据长度读取数据
                        bytes = MainWindowViewModel.deviceCom.Isp_Read(beginAdress, readlen);//读数据
                    }
                    else
                    {//循环次数不是1，最后一次长度可能不足最大字节数
                        if (i == countLopp - 1)
                        {//循环的最后一次
                            int len = readlen - MainWindowViewModel.IspDataLength * i;//重新计算最后一次长度
                            bytes = MainWindowViewModel.deviceCom.Isp_Read(beginAdress, len);//读数据
                        }
                        else
                        {
                            bytes = MainWindowViewModel.deviceCom.Isp_Read(beginAdress, MainWindowViewModel.IspDataLength);//读数据,满足每次不超过最大字节数
                        }
                    }
                    // An empty chunk stops the whole read with code 3 and discards the chunks
                    // gathered so far. Progress that was already added stays in StatusValue.
                    if (bytes == null || bytes.Length < 1)
                    {
                        MainWindowViewModel.ErrorResult = 3;
                        if (ErrorEvent != null)
                        {
                            ErrorEvent();
                        }
                        return;
                    }
                    listBytes.AddRange(bytes);//放入数据
                    // The first address may carry a "0x" prefix, which Convert.ToInt32 in base 16
                    // accepts. Later addresses are written by ToString("X") with no prefix; for
                    // example, 0x1000 plus 256 becomes "1100".
                    int add = Convert.ToInt32(beginAdress, 16);
                    add += MainWindowViewModel.IspDataLength;//地址加最大字节数
                    beginAdress = add.ToString("X");//变换为字符串，供下次能够使用
                    MainWindow.productModels.StatusValue += progressThisPoint;//修改进度条值
                }
                // The list is empty here when countLopp is 0, for example with a length of 0,
                // because the loop never runs.
                if (listBytes == null || listBytes.Count < 1)
                {
                    MainWindowViewModel.ErrorResult = 3;
                    if (ErrorEvent != null)
                    {
                        ErrorEvent();
                    }
                    return;
                }
                //复位列表，并且把读取到的数据返回前台
                MainWindowViewModel.DataListRead8Model = new ObservableCollection<Read8Model>();
                // Same ending as the Prog path: replace the list, store the raw bytes, then code
                // 20 or 4 depending on DataFor8Bit.
                MainWindow.productModels.Datas = listBytes.ToArray();
                bool b = DataFor8Bit(listBytes.ToArray());
                if (b)
                {
                    MainWindowViewModel.ErrorResult = 20;
                }
                else
                {
                    MainWindowViewModel.ErrorResult = 4;
                }
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
            }
            catch
            {
                MainWindowViewModel.ErrorResult = 3;
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
            }
        }
        /// <summary>
        /// Uses the same chunking as SetDataGrid_Isp, but with DfuDevice.MaxLength as the chunk
        /// size, and Dfu_Read's result is added straight into listBytes.
        /// </summary>
        private void SetDataGrid()
        {
            try
            {
                int readlen = Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16);//读取数据长度
                // For example, a length of 0x0400 (1024) with a MaxLength of 1024 gives countLopp
                // 1, so the single-pass branch reads all 1024 bytes at once.
                int countLopp = (int)Math.Ceiling((double)readlen / (double)MainWindowViewModel.DfuDevice.MaxLength);//读取次数,满足每次不超过最大字节数
                List<byte> listBytes = new List<byte>();//存放读取到的数据
                string beginAdress = MainWindow.productModels.ReadBeginAddress;//起始地地址，为循环读取中地址每次加最大字节数,第一次为数据中设置的起始地址
                float progressThisPoint = ControlUtils.PercentCount(countLopp, 100f);
                for (int i = 0; i < countLopp; i++)
                {
                    if (countLopp == 1)
                    {//循环次数一次，根据数据字节数读取数据
                        listBytes.AddRange(MainWindowViewModel.deviceUsb.Dfu_Read(beginAdress, readlen));
                    }
                    else
                    {//循环次数不是1，最后一次字节数可能不足最大字节数
                        if (i == countLopp - 1)
                        {//循环的最后一次
                            int len = readlen - MainWindowViewModel.DfuDevice.MaxLength * i;//重新计算最后一次长度
                            listBytes.AddRange(MainWindowViewModel.deviceUsb.Dfu_Read(beginAdress, len));
                        }
                        else
                        {
                            listBytes.AddRange(MainWindowViewModel.deviceUsb.Dfu_Read(beginAdress, (int)MainWindowViewModel.DfuDevice.MaxLength));
                        }
                    }
                    // Unlike the ISP path, a null or empty chunk is not checked here. A null chunk
                    // makes AddRange throw, and the catch then ends the read with error 3.
                    int add = Convert.ToInt32(beginAdress, 16);
                    // The address moves forward by a full MaxLength even after the shorter last
                    // chunk, but it is not used again after the loop ends.
                    add += (int)MainWindowViewModel.DfuDevice.MaxLength;//地址加最大字节数
                    beginAdress = add.ToString("X");//变换为字符串，供下次能够使用
                    MainWindow.productModels.StatusValue += progressThisPoint;//修改进度条值
                }
                if (listBytes == null || listBytes.Count < 1)
                {
                    MainWindowViewModel.ErrorResult = 3;
                    if (ErrorEvent != null)
                    {
                        ErrorEvent();
                    }
                    return;
                }
                //复位列表，并且把读取到的数据返回前台
                MainWindowViewModel.DataListRead8Model = new ObservableCollection<Read8Model>();
                // The list is reset and filled only after every chunk has arrived, so a failed
                // read leaves the rows from the previous read visible.
                MainWindow.productModels.Datas = listBytes.ToArray();
                bool b = DataFor8Bit(listBytes.ToArray());
                if (b)
                {
                    MainWindowViewModel.ErrorResult = 20;
                }
                else
                {
                    MainWindowViewModel.ErrorResult = 4;
                }
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
            }
            catch
            {
                MainWindowViewModel.ErrorResult = 3;
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
            }
        }

        /// <summary>
        /// 读取消息中涉及的错误判断
        /// </summary>
        private void ReceivedMessage()
        {
            // Code 100 is raised before the thread starts, where the constructor raises 99. After
            // that, the device order and the codes match the constructor's thread.
            try
            {
                MainWindowViewModel.ErrorResult = 100;
                if (ErrorEvent != null)
                {
                    ErrorEvent();//显示出读取数据的进度条
                }
                //启动读取线程
                new System.Threading.Thread(() =>
                {//线程
                 //判断DFU读取，Isp读取，Prog读取
                 //读取数据填写进ProductModels实体类里的Datas中
                 //错误信息判断通过写入MainWindowViewModel的ErrorResult静态变量中
                    if (MainWindowViewModel.DfuDevice != null)
                    {//DFU读取
                        SetDataGrid();
                    }
                    else if (MainWindowViewModel.IspDevice != false)
                    {//Isp读取
                        SetDataGrid_Isp();
                    }
                    else if (MainWindowViewModel.ProgDevice != false)
                    {//Prog读取
                        // Same Prog check as in the constructor: a handler that sets ErrorResult
                        // to 31 during this call stops the read.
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
                        }
                        else
                        {
                            SetDataGridProg();
                        }
                    }
                }).Start();
            }
            catch
            {
                // This catch covers only creating and starting the thread. Exceptions thrown
                // inside the thread body run on another thread and never reach it. When it runs,
                // the address and length fields go back to APM32StartAdress and "0x0400", and code
                // 2 is raised.
                MainWindow.productModels.ReadBeginAddress = MainWindowViewModel.APM32StartAdress;
                MainWindow.productModels.DataLengthRead = "0x0400";
                MainWindowViewModel.ErrorResult = 2;
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
            }
        }

        /// <summary>
        /// 让读取到的数据显示在16列视窗里
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        private bool DataFor8Bit(byte[] bytes)
        {
            try
            {
                // Each pass builds one row for bytes i to i+15, and the row's address label starts
                // at ReadBeginAddress and grows by 0x10 per row. For example, 20 bytes starting at
                // 0x1000 give row "0x1000" with Data0 to DataF and row "0x1010" with Data0 to
                // Data3, and the method returns once i + 4 reaches 20.
                int Rows = 16;
                int Num = 0;
                // The strings from ControlUtils.GetASCII are handed out one per row, in order,
                // while any remain. Later rows are left without ASSCII assigned.
                List<string> data1 = ControlUtils.GetASCII(bytes);
                int addressInt = Convert.ToInt32(MainWindow.productModels.ReadBeginAddress, 16);
                for (int i = 0; i < bytes.Length; i += Rows)
                {
                    Read8Model product_Read = new Read8Model
                    {
                        Data0 = "",
                        Data2 = "",
                        Data3 = "",
                        Data4 = "",
                        Data5 = "",
                        Data6 = "",
                        Data7 = "",
                        Data8 = "",
                        Data9 = "",
                        DataA = "",
                        DataB = "",
                        DataC = "",
                        DataD = "",
                        DataE = "",
                        DataF = ""
                    };
                    product_Read.Address = "0x" + addressInt.ToString("X");//地址显示
                    addressInt = addressInt + 0x010;
                    if (data1.Count > Num)
                    {
                        product_Read.ASSCII = data1[Num];//ASCII
                        Num++;
                    }
                    product_Read.Data0 = bytes[i].ToString("X2");
                    // Each column is written only when its byte exists. At the end of the array
                    // the partly filled row is added and the method returns true, so a short last
                    // row never indexes past the array.
                    if (i + 0x01 >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(product_Read);
                        return true;
                    }
                    product_Read.Data1 = bytes[i + 0x01].ToString("X2");
                    if (i + 0x02 >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(product_Read);
                        return true;
                    }
                    product_Read.Data2 = bytes[i + 0x02].ToString("X2");
                    if (i + 0x03 >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(product_Read);
                        return true;
                    }
                    product_Read.Data3 = bytes[i + 0x03].ToString("X2");
                    if (i + 0x04 >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(product_Read);
                        return true;
                    }
                    product_Read.Data4 = bytes[i + 0x04].ToString("X2");
                    if (i + 0x05 >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(product_Read);
                        return true;
                    }
                    product_Read.Data5 = bytes[i + 0x05].ToString("X2");
                    if (i + 0x06 >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(product_Read);
                        return true;
                    }
                    product_Read.Data6 = bytes[i + 0x06].ToString("X2");
                    if (i + 0x07 >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(product_Read);
                        return true;
                    }
                    product_Read.Data7 = bytes[i + 0x07].ToString("X2");
                    if (i + 0x08 >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(product_Read);
                        return true;
                    }
                    product_Read.Data8 = bytes[i + 0x08].ToString("X2");
                    if (i + 0x09 >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(product_Read);
                        return true;
                    }
                    product_Read.Data9 = bytes[i + 0x09].ToString("X2");
                    if (i + 0x0A >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(product_Read);
                        return true;
                    }
                    product_Read.DataA = bytes[i + 0x0A].ToString("X2");
                    if (i + 0x0B >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(product_Read);
                        return true;
                    }
                    product_Read.DataB = bytes[i + 0x0B].ToString("X2");
                    if (i + 0x0C >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(product_Read);
                        return true;
                    }
                    product_Read.DataC = bytes[i + 0x0C].ToString("X2");
                    if (i + 0x0D >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(product_Read);
                        return true;
                    }
                    product_Read.DataD = bytes[i + 0x0D].ToString("X2");
                    if (i + 0x0E >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(product_Read);
                        return true;
                    }
                    product_Read.DataE = bytes[i + 0x0E].ToString("X2");
                    if (i + 0x0F >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(product_Read);
                        return true;
                    }
                    product_Read.DataF = bytes[i + 0x0F].ToString("X2");
                    MainWindowViewModel.DataListRead8Model.Add(product_Read);
                }
                // Reached when the length is an exact multiple of 16, or when bytes is empty, in
                // which case no row is added.
                return true;
            }
            catch
            {
                // Any exception, such as a ReadBeginAddress that is not hex, returns false. The
                // callers turn that into code 4, and rows already added stay in the list.
                return false;
            }
        }

        /// <summary>
        /// 发送按钮命令
        /// </summary>
        /// <param name="obj"></param>
        private void SubmitDataCommand(object obj)
        {
            //未进行连接，请进行连接
            MainWindowViewModel.ErrorResult = 99;
            if (ErrorEvent != null)
            {
                ErrorEvent();
            }
            //判断连接状态
            if (MainWindowViewModel.DfuDevice == null
                && MainWindowViewModel.IspDevice == false && MainWindowViewModel.ProgDevice == false)
            {
                // Unlike the constructor, the button refuses to read, with code 5, when none of
                // the DFU, ISP or Prog connections is present.
                MainWindowViewModel.ErrorResult = 5;
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
                return;
            }

            //数据长度错误判断，不为空且为16进制数值
            if (ControlUtils.DataLengthRead(MainWindow.productModels.DataLengthRead) != 0)
            {
                // Same length check as the constructor: a nonzero result from DataLengthRead gives
                // code 1 and no read.
                MainWindowViewModel.ErrorResult = 1;
                if (ErrorEvent != null)
                {
                    ErrorEvent();
                }
                return;
            }
            else
            {
                //读取消息中涉及的错误判断
                ReceivedMessage();
            }
            
         }
            
    }
}
