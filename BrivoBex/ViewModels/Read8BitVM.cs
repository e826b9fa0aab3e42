/*
 * Reads a block of device memory and turns it into rows for an 8-bit hex view, with status
 * reported through a shared status code. The constructor and SubmitDataCommand check the requested
 * length, then start a background thread that picks one read path by device type: DFU, then ISP,
 * then the programmer, then link mode. The DFU and ISP paths read in chunks and advance a progress
 * value, while the programmer and link paths read in one call. Each path stores the bytes and
 * hands them to DataFor8Bit or DataForLink8Bit, which append 16-byte rows to
 * MainWindowViewModel.DataListRead8Model. Every outcome is sent by setting
 * MainWindowViewModel.ErrorResult first and then raising the static ErrorEvent.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BrivoBex.ViewModels
{
    /// <summary>
    /// Has no instance state of its own; every input, output and status value lives in static
    /// members of MainWindowViewModel and MainWindow.productModels.
    /// </summary>
    public class Read8BitVM
    {
        /// <summary>
        /// Takes no arguments, so subscribers must read MainWindowViewModel.ErrorResult to learn
        /// which status was raised.
        /// </summary>
        public delegate void Handle();
        /// <summary>
        /// Static, so all instances share one set of subscribers. Handlers run synchronously on the
        /// raising thread, which is often the background read thread.
        /// </summary>
        public static event Handle ErrorEvent;
        public static bool ErrorEventFlag = false;

        /// <summary>
        /// Wires the submit command, validates the length and starts the first read. Setting
        /// ErrorResult to 99 and raising the event comes first in both branches.
        /// </summary>
        public Read8BitVM()
        {
            if (MainWindowViewModel.LinkDevice)
            {
                MainWindowViewModel.ErrorResult = 99;
                ErrorEvent?.Invoke();
                MainWindow.productModels.SubmitCommand = new DelegateCommand(SubmitDataCommand);
            }
            else
            {
                MainWindowViewModel.ErrorResult = 99;
                ErrorEvent?.Invoke();
                MainWindow.productModels.SubmitCommand = new DelegateCommand(SubmitDataCommand);
                // Link mode skips this check because its data comes from MainWindow.LinkData, not
                // from a length and address. Any non-zero result is reported as status 1 and
                // returns before a thread is started. SubmitCommand is already wired, so the user
                // can correct the length and submit again.
                var readSize = ControlUtils.DataLengthRead(MainWindow.productModels.DataLengthRead);
                if (readSize != 0)
                {
                    MainWindowViewModel.ErrorResult = 1;
                    ErrorEvent?.Invoke();
                    return;
                }
            }
            // The read runs off the calling thread. Only the first matching device branch runs,
            // and if no device flag is set the thread ends without raising anything.
            System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(() =>
            {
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
                    // Raising status 30 is synchronous, so a subscriber can change ErrorResult to
                    // 31 before the check below runs. In that case the event is raised again and
                    // the read is skipped.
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
            }));
            thread.Start();
        }

        /// <summary>
        /// 输出 8位数据 ProgDevice
        /// </summary>
        private void SetDataGridProg()
        {
            // Reads the whole range in one call and reports 3 (read failed or exception), 20 (rows
            // built) or 4 (row building failed).
            try
            {
                // Both fields are parsed as base-16 text. A "0x" prefix is accepted, and text that
                // is not hex throws into the catch and gives status 3.
                int read_len = Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16);
                uint read_address = Convert.ToUInt32(MainWindow.productModels.ReadBeginAddress, 16);
                byte[] read_datas = MainWindowViewModel.deviceProg.ReadOnlineData(read_address, read_len);
                if (read_datas == null || read_datas.Length < 1)
                {
                    MainWindowViewModel.ErrorResult = 3;
                    ErrorEvent?.Invoke();
                    return;
                }
                // The row list is replaced, not cleared, before DataFor8Bit appends to
                // MainWindowViewModel.DataListRead8Model.
                MainWindowViewModel.DataListRead8Model = new ObservableCollection<Read8Model>();

                // ToArray gives productModels.Datas its own array, separate from the buffer
                // returned by the device.
                MainWindow.productModels.Datas = read_datas.ToArray();
                if (DataFor8Bit(read_datas))
                {
                    MainWindowViewModel.ErrorResult = 20;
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
        /// 输出 8位数据 ISP
        /// </summary>
        private void SetDataGrid_Isp()
        {
            // Reads in chunks of at most IspDataLength bytes, so one large range becomes several
            // Isp_Read calls.
            try
            {
                int read_len = Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16);
                // The chunk count is rounded up. For example, if IspDataLength were 256, a length
                // of 0x3E8 (1000) gives 1000 / 256 = 3.9, which rounds up to 4 chunks. A length of
                // 0 gives 0 chunks, leaves the list empty and ends in status 3 below.
                int count = (int)Math.Ceiling((double)read_len / MainWindowViewModel.IspDataLength);
                List<byte> read = new List<byte>();
                string read_address = MainWindow.productModels.ReadBeginAddress;
                byte[] read_datas = new byte[0];
                float spacing = ControlUtils.PercentCount(count, 100);
                for (int i = 0; i < count; i++)
                {
                    // A single chunk reads exactly read_len, because read_len may be smaller than
                    // IspDataLength.
                    if (count == 1)
                    {
                        read_datas = MainWindowViewModel.deviceCom.Isp_Read(read_address, read_len);
                    }
                    else if (i == count - 1)
                    {
                        // The last chunk reads only what is left. In the 1000-byte example with
                        // 256-byte chunks, i is 3, so 1000 - 768 = 232 bytes.
                        int last_length = read_len - MainWindowViewModel.IspDataLength * i;
                        read_datas = MainWindowViewModel.deviceCom.Isp_Read(read_address, last_length);
                    }
                    else
                    {
                        read_datas = MainWindowViewModel.deviceCom.Isp_Read(read_address, MainWindowViewModel.IspDataLength);
                    }

                    // Any empty chunk stops the whole read with status 3. The bytes gathered so
                    // far are dropped, and the row list and Datas keep their previous values.
                    if (read_datas == null || read_datas.Length < 1)
                    {
                        MainWindowViewModel.ErrorResult = 3;
                        ErrorEvent?.Invoke();
                        return;
                    }
                    read.AddRange(read_datas);
                    // The address moves forward by the full chunk size and is written back as hex
                    // without a prefix, for example "8000100". Convert.ToInt32 with base 16 parses
                    // it on the next pass just as it parses a "0x"-prefixed start address.
                    int address = Convert.ToInt32(read_address, 16);
                    address += MainWindowViewModel.IspDataLength;
                    read_address = address.ToString("X");
                    // The progress bar moves forward once per chunk.
                    MainWindow.productModels.StatusValue += spacing;
                }

                // This catches the zero-chunk case, where the loop never ran.
                if (read == null || read.Count < 1)
                {
                    MainWindowViewModel.ErrorResult = 3;
                    ErrorEvent?.Invoke();
                    return;
                }
                MainWindowViewModel.DataListRead8Model = new ObservableCollection<Read8Model>();

                MainWindow.productModels.Datas = read.ToArray();
                if (DataFor8Bit(read.ToArray()))
                {
                    MainWindowViewModel.ErrorResult = 20;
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
        /// 输出 8位数据 dfu 
        /// </summary>
        private void SetDataGrid()
        {
            try
            {
                int read_len = Convert.ToInt32(MainWindow.productModels.DataLengthRead, 16);
                // Same chunking scheme as the ISP path, but the chunk size comes from
                // DfuDevice.MaxLength.
                int count = (int)Math.Ceiling((double)read_len / MainWindowViewModel.DfuDevice.MaxLength);
                List<byte> read = new List<byte>();
                string read_address = MainWindow.productModels.ReadBeginAddress;
                float spacing = ControlUtils.PercentCount(count, 100);
                for (int i = 0; i < count; i++)
                {
                    if (count == 1)
                    {
                        // There is no per-chunk empty check here. A null result makes
                        // List.AddRange throw, and the catch turns that into status 3. An empty
                        // array adds nothing and the loop goes on.
                        read.AddRange(MainWindowViewModel.deviceUsb.Dfu_Read(read_address, read_len));
                    }
                    else if (i == count - 1)
                    {
                        int last_length = read_len - MainWindowViewModel.DfuDevice.MaxLength * i;
                        read.AddRange(MainWindowViewModel.deviceUsb.Dfu_Read(read_address, last_length));
                    }
                    else
                    {
                        read.AddRange(MainWindowViewModel.deviceUsb.Dfu_Read(read_address, MainWindowViewModel.DfuDevice.MaxLength));
                    }

                    // The address moves by MaxLength even after a short last chunk. That does not
                    // matter because the loop ends there.
                    int address = Convert.ToInt32(read_address, 16);
                    address += MainWindowViewModel.DfuDevice.MaxLength;
                    read_address = address.ToString("X");
                    MainWindow.productModels.StatusValue += spacing;
                }
                // Only the total matters here. For example, a zero length means no chunks ran and
                // the result is status 3.
                if (read == null || read.Count < 1)
                {
                    MainWindowViewModel.ErrorResult = 3;
                    ErrorEvent?.Invoke();
                    return;
                }
                MainWindowViewModel.DataListRead8Model = new ObservableCollection<Read8Model>();

                MainWindow.productModels.Datas = read.ToArray();
                if (DataFor8Bit(read.ToArray()))
                {
                    MainWindowViewModel.ErrorResult = 20;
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
        ///  联机模式
        /// </summary>
        private void SetDataGridLink()
        {
            // Link mode takes its bytes from MainWindow.LinkData using
            // MainWindowViewModel.linkstringdata rather than reading an address range. Unlike the
            // other paths, it does not store the bytes in productModels.Datas.
            try
            {
                byte[] read_datas = MainWindow.LinkData(MainWindowViewModel.linkstringdata);
                if (read_datas == null || read_datas.Length < 1)
                {
                    MainWindowViewModel.ErrorResult = 3;
                    ErrorEvent?.Invoke();
                    return;
                }
                MainWindowViewModel.DataListRead8Model = new ObservableCollection<Read8Model>();

                // Uses the word-reversing row builder instead of DataFor8Bit. The outcome is still
                // reported as status 20 or 4.
                if (DataForLink8Bit(read_datas))
                {
                    MainWindowViewModel.ErrorResult = 20;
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
        /// 接收linkdll数据
        /// </summary>
        private void ReceivedMessage()
        {
            try
            {
                // Status 100 is raised before the read thread starts, so subscribers see it before
                // any result from the read.
                MainWindowViewModel.ErrorResult = 100;
                ErrorEvent?.Invoke();
                // Runs the same device dispatch as the constructor. Exceptions inside this thread
                // are not caught by the surrounding try, but each read method has its own catch.
                System.Threading.Thread thread = new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                {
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
                        ErrorEvent?.Invoke();
                        // Unlike the constructor's version, this branch returns once a subscriber
                        // has switched status 30 to 31.
                        if (MainWindowViewModel.ErrorResult == 31)
                        {
                            ErrorEvent?.Invoke();
                            return;
                        }
                        SetDataGridProg();
                    }
                    else if (MainWindowViewModel.LinkDevice)
                    {
                        SetDataGridLink();
                    }

                }));
                thread.Start();
            }
            catch
            {
                // The catch only covers raising status 100 and creating and starting the thread.
                // It resets the address to MainWindowViewModel.APM32StartAdress and the length to
                // 0x0400, then reports status 2.
                MainWindow.productModels.ReadBeginAddress = MainWindowViewModel.APM32StartAdress;
                MainWindow.productModels.DataLengthRead = "0x0400";
                MainWindowViewModel.ErrorResult = 2;
                ErrorEvent?.Invoke();
            }
}


        /// <summary>
        /// 判断8位转换狮是否完成
        /// </summary>
        private bool DataFor8Bit(byte[] bytes)
        {
            // Turns the bytes into rows of 16 cells, each shown as two uppercase hex digits. It
            // returns false only if an exception is thrown. An empty array adds no rows and still
            // returns true.
            try
            {
                int pars = 16;
                int indes = 0;
                // ControlUtils.GetASCII supplies one text entry per row. The indes counter takes
                // them in order, so a row is left without text once the list runs out.
                var str = ControlUtils.GetASCII(bytes);
                // The first row's address is the parsed ReadBeginAddress. For example,
                // "0x08000000" gives rows labeled 0x8000000, 0x8000010, 0x8000020 and so on, with
                // no zero padding.
                int str_address = Convert.ToInt32(MainWindow.productModels.ReadBeginAddress, 16);
                for (int index = 0; index < bytes.Length; index += pars)
                {
                    // Cells start out empty so that the unfilled cells of a short final row stay
                    // blank.
                    Read8Model model = new Read8Model()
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
                        DataF = "",
                    };

                    model.Address = "0x" + (str_address).ToString("X");
                    str_address = str_address + 16;

                    if (str.Count > indes)
                    {
                        model.ASSCII = str[indes];
                        indes++;
                    }
                    // Each check below stops at the end of the data and adds the partial row. For
                    // example, with 20 bytes the second row starts at index 16 and fills Data0 to
                    // Data3 from bytes 16 to 19. The check at index + 4 then equals 20, so the row
                    // is added and the loop ends.
                    model.Data0 = bytes[index].ToString("X2");

                    if ((index + 1) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.Data1 = bytes[index + 1].ToString("X2");

                    if ((index + 2) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.Data2 = bytes[index + 2].ToString("X2");

                    if ((index + 3) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.Data3 = bytes[index + 3].ToString("X2");

                    if ((index + 4) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.Data4 = bytes[index + 4].ToString("X2");

                    if ((index + 5) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.Data5 = bytes[index + 5].ToString("X2");

                    if ((index + 6) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.Data6 = bytes[index + 6].ToString("X2");

                    if ((index + 7) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.Data7 = bytes[index + 7].ToString("X2");

                    if ((index + 8) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.Data8 = bytes[index + 8].ToString("X2");

                    if ((index + 9) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.Data9 = bytes[index + 9].ToString("X2");

                    if ((index + 10) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.DataA = bytes[index + 10].ToString("X2");

                    if ((index + 11) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.DataB = bytes[index + 11].ToString("X2");

                    if ((index + 12) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.DataC = bytes[index + 12].ToString("X2");

                    if ((index + 13) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.DataD = bytes[index + 13].ToString("X2");

                    if ((index + 14) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.DataE = bytes[index + 14].ToString("X2");

                    if ((index + 15) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.DataF = bytes[index + 15].ToString("X2");

                    // A full 16-byte row is added here. The loop then moves index forward by pars
                    // (16) to the next row.
                    MainWindowViewModel.DataListRead8Model.Add(model);
                }
            }
            catch
            {
                // Rows added before the exception stay in the list, and the caller reports status
                // 4.
                return false;
            }

            return true;
        }

        /// <summary>
        /// linkdll 模式 字节数据转换
        /// </summary>
        private bool DataForLink8Bit(byte[] bytes)
        {
            // Builds the same 16-cell rows as DataFor8Bit, but the bytes are reversed within each
            // group of four. Cells 0 to 3 show bytes 3, 2, 1, 0 of the row, cells 4 to 7 show
            // bytes 7 to 4, and so on.
            try
            {
                int pars = 16;
                int indes = 0;
                var str = ControlUtils.GetASCII(bytes);
                // Row addresses start from ReadBeginAddress, as in DataFor8Bit, and advance by 16
                // per row.
                int str_address = Convert.ToInt32(MainWindow.productModels.ReadBeginAddress, 16);
                for (int index = 0; index < bytes.Length; index += pars)
                {
                    Read8Model model = new Read8Model()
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
                        DataF = "",
                    };

                    model.Address = "0x" + (str_address).ToString("X");
                    str_address = str_address + 16;

                    if (str.Count > indes)
                    {
                        model.ASSCII = str[indes];
                        indes++;
                    }
                    // This cell is read before any boundary check, so the row must have at least
                    // four bytes left. For a 4-byte word 11 22 33 44 the cells show 44 33 22 11.
                    model.Data0 = bytes[index + 3].ToString("X2");

                    // Each check still tests the position of the cell, not the source index it
                    // reads. When the remaining length is a multiple of four, this stops exactly
                    // after the last whole group. For example, with 20 bytes the second row shows
                    // bytes 19, 18, 17, 16, and the break comes at index + 4.
                    if ((index + 1) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.Data1 = bytes[index + 2].ToString("X2");

                    if ((index + 2) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.Data2 = bytes[index + 1].ToString("X2");

                    if ((index + 3) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.Data3 = bytes[index].ToString("X2");

                    if ((index + 4) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    // The second group of four starts here. Data4 takes the highest byte of bytes
                    // 4 to 7.
                    model.Data4 = bytes[index + 7].ToString("X2");

                    if ((index + 5) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.Data5 = bytes[index + 6].ToString("X2");

                    if ((index + 6) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.Data6 = bytes[index + 5].ToString("X2");

                    if ((index + 7) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.Data7 = bytes[index + 4].ToString("X2");

                    if ((index + 8) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    // The third group takes bytes 11 down to 8.
                    model.Data8 = bytes[index + 11].ToString("X2");

                    if ((index + 9) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.Data9 = bytes[index + 10].ToString("X2");

                    if ((index + 10) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.DataA = bytes[index + 9].ToString("X2");

                    if ((index + 11) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.DataB = bytes[index + 8].ToString("X2");

                    if ((index + 12) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    // The fourth group takes bytes 15 down to 12, which ends one reversed 16-byte
                    // row.
                    model.DataC = bytes[index + 15].ToString("X2");

                    if ((index + 13) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.DataD = bytes[index + 14].ToString("X2");

                    if ((index + 14) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.DataE = bytes[index + 13].ToString("X2");

                    if ((index + 15) >= bytes.Length)
                    {
                        MainWindowViewModel.DataListRead8Model.Add(model);
                        break;
                    }
                    model.DataF = bytes[index + 12].ToString("X2");

                    MainWindowViewModel.DataListRead8Model.Add(model);
                }
            }
            catch
            {
                // Any exception ends row building. Rows already appended stay visible, and the
                // caller reports status 4.
                return false;
            }

            return true;
        }
        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="obj"></param>
        private void SubmitDataCommand(Object obj)
        {
            // Handles the submit command in order: raise 99, check that a device is present, call
            // MainWindow.prog_writeDcskeytoread, validate the length unless in link mode, then
            // start the read through ReceivedMessage.
            MainWindowViewModel.ErrorResult = 99;
            ErrorEvent?.Invoke();
            // With no DFU, ISP, programmer or link device available, only status 5 is raised and
            // nothing is read.
            if (MainWindowViewModel.DfuDevice == null && !MainWindowViewModel.IspDevice && !MainWindowViewModel.ProgDevice && !MainWindowViewModel.LinkDevice)
            {
                MainWindowViewModel.ErrorResult = 5;
                ErrorEvent?.Invoke();
            }
            else
            {
                // A non-zero result re-raises the event without setting a new code, so subscribers
                // see whatever ErrorResult holds after this call. Nothing is read in that case.
                int result = MainWindow.prog_writeDcskeytoread();
                if (result != 0)
                {
                    ErrorEvent?.Invoke();
                    return;
                }
                // As in the constructor, link mode skips the length check because it does not read
                // by length. A failed check reports status 1.
                if (!MainWindowViewModel.LinkDevice)
                {
                    var readSize = ControlUtils.DataLengthRead(MainWindow.productModels.DataLengthRead);
                    if (readSize != 0)
                    {
                        MainWindowViewModel.ErrorResult = 1;
                        ErrorEvent?.Invoke();
                        return;
                    }
                }
                // Status 100 is raised, and the read then runs on a new background thread, so this
                // command handler returns before the data arrives.
                ReceivedMessage();
            }
        }
    }
}
