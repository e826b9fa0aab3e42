/*
 * Runs the main window's offline and online download flows for one image, a loaded data list, or
 * several images at user-set addresses. The offline click handler picks one of three paths from
 * MultiDataNumber and datalistflag. The multi-image path first calls AddressLengthIsRight, which
 * reads each address box by reflection, checks alignment, flash range, length and overlap, sorts
 * the images by address into Number order and assigns erase flags. Each path then disables the
 * buttons, sets ProgClass.onlineFlag and writes the configuration and option bytes. A background
 * task then sends the first image, registers every image's address and length through the extend
 * command, and sends the remaining images. Progress and failures go through
 * productModels.StatusValue, PathDownCurrent, MutilCountNumber and the logger.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BrivoBex.ViewModels;
using BrivoBex.ViewModels.RemoteDefine;
using Panuon.UI.Silver;

namespace BrivoBex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : WindowX
    {
        #region 脱机编程
        /// <summary>
        /// Sends the single image from ProgOperationData offline. It returns without touching the
        /// UI when that data is null or empty. Each failure after the buttons are disabled sets
        /// StatusValue to 100 and re-enables them.
        /// </summary>
        private void OfflineDownOne()
        {
            var data = ProgOperationData();
            if (null == data || data.Length < 1)
                return;

            ProgButtonEnable(false);
            // The flag must be false before WriteProgCfg, which is passed its value along with the
            // data length.
            ProgClass.onlineFlag = false;
            WriteConfigOnly = false;
            var result = WriteProgCfg(ProgClass.onlineFlag, data.Length);
            if (!result)
            {
                productModels.StatusValue = 100;
                ProgButtonEnable(true);
                return;
            }

            productModels.StatusValue = 0;
            // MutilCountNumber is zero here, while the list and multi paths set it to the number
            // of images.
            MutilCountNumber = 0;

            // PathDownCurrent is set before the option bytes are written and the download starts.
            PathDownCurrent = productModels.FilePathDownLoad;
            var downthre = WriteProgOptionBytesOffLineHandle();
            if (!downthre)
            {
                productModels.StatusValue = 100;
                ProgButtonEnable(true);
                return;
            }

            // Only the device transfer runs off the UI thread. This method does not wait for it,
            // and the task body neither re-enables the buttons nor sets StatusValue.
            var task = new Task(() =>
            {
                MainWindowViewModel.deviceProg.OfflineDown(data);
            });
            task.Start();
        }

        /// <summary>
        /// Offline download of the images in MainWindowViewModel.towdatalist. The configuration
        /// command carries the start address of the item with Number 0. Its data is sent first, and
        /// the other items follow as extended entries.
        /// </summary>
        private void OfflineDowntoDataList()
        {
            if (MainWindowViewModel.towdatalist == null || MainWindowViewModel.towdatalist.Count == 0)
            {
                MainWindowViewModel.Logger.Error(FindResource("Error16"));
                return;
            }

            if (!AddressLengthtoMultiDataIsRight())
                return;
            ProgButtonEnable(false);
            ProgClass.onlineFlag = false;
            WriteConfigOnly = false;
            byte[] cmd = null;
            var selectitem = string.Empty;
            // Only Socket and Programmer device types build a command. For any other type cmd
            // stays null and the error below is logged with an empty chip name.
            if (MainWindowViewModel.deviceType == (int)EDeviceType.Socket)
            {
                selectitem = ProgChipSelect.SelectedItem.ToString();
                cmd = SetProgCfgCmd(ProgClass.onlineFlag, 0);
            }
            if (MainWindowViewModel.deviceType == (int)EDeviceType.Programmer)
            {
                selectitem = ProgrammerChipSelect.SelectedItem.ToString();
                cmd = SetProgrammerCfgCmd(ProgClass.onlineFlag, 0);
            }

            if (cmd == null || cmd.Length < 1)
            {
                MainWindowViewModel.Logger.Error(selectitem + " : " + FindResource("Error38")?.ToString());
                ProgButtonEnable(true);
                return;
            }

            // If no item has Number 0, data stays this empty array and the command keeps the
            // address bytes it was built with.
            var data = new byte[0];
            foreach (var item in MainWindowViewModel.towdatalist)
            {
                if (item.Number == 0)
                {
                    // Normalizes the address to eight hex digits. For example, "0x8000400" becomes
                    // "8000400", then "08000400", and the loop writes 0x08, 0x00, 0x04, 0x00 into
                    // cmd[11] to cmd[14], most significant byte first.
                    var temp = item.Address.Replace(" ", "").Replace("0x", "").Replace("0X", "").Trim().PadLeft(8, '0');
                    for (var i = 0; i < 4; i++)
                    {
                        cmd[11 + i] = Convert.ToByte(temp.Substring(i *2 ,2),16);
                    }
                    data = item.Data;
                    if (data == null || data.Length < 1)
                    {
                        MainWindowViewModel.Logger.Error(FindResource("Error16")?.ToString()+ " "+item.Path);
                        ProgButtonEnable(true);
                        return;
                    }
                    PathDownCurrent = item.Path;
                    break;
                }
            }
            productModels.StatusValue = 0;
            // Set on the UI thread before the task starts.
            MutilCountNumber = MainWindowViewModel.towdatalist.Count;
            var task = new Task(() =>
            {
                // Runs on the background thread. WriteProgCfgMulti marshals only its logging to
                // the UI thread.
                var res = WriteProgCfgMulti(cmd, selectitem);
                if (!res)
                {
                    productModels.StatusValue = 100;
                    ProgButtonEnable(true);
                    return;
                }

                var downthre = false;
                // Dispatcher.Invoke runs this on the UI thread and blocks until it returns, so
                // downthre holds the real result at the check below.
                Dispatcher.Invoke(() =>
                {
                    downthre = WriteProgOptionBytesOffLineHandle();
                });
                if (!downthre)
                {
                    productModels.StatusValue = 100;
                    ProgButtonEnable(true);
                    return;
                }

                MainWindowViewModel.deviceProg.OfflineDownList(data);
                // A non-zero offlineResult ends the task here without changing StatusValue or the
                // buttons.
                if (ProgClass.offlineResult != 0)
                {
                    return;
                }

                productModels.StatusValue = 0;
                var count = MainWindowViewModel.towdatalist.Count;
                // Declares how many entries the extended command table holds, counting the image
                // already sent.
                var result = ProgClass.Prog_ExtendCommand(count);//设置命令扩展
                if (!result)
                {
                    MainWindowViewModel.Logger.Error(FindResource("Error42")?.ToString() + GetErrorCode());
                    productModels.StatusValue = 100;
                    ProgButtonEnable(true);
                    return;
                }

                // For each index from 0 to count - 1, finds the item whose Index matches and
                // registers its start and length. Convert.ToUInt32 with base 16 accepts the "0x"
                // prefix. An index with no matching item is skipped without error. Entries here
                // are keyed by Index, while the first image above was picked by Number.
                for (var i = 0; i < count; i++)
                {
                    foreach (var datalistmodel in MainWindowViewModel.towdatalist)
                    {
                        if (datalistmodel.Index == i)
                        {
                            //设置命令地址
                            result = ProgClass.Prog_ExtendCommandSetAddress(i, Convert.ToUInt32(datalistmodel.Address,16), (uint)datalistmodel.Length);
                            if (!result)
                            {
                                MainWindowViewModel.Logger.Error(FindResource("Error42")?.ToString() + GetErrorCode());
                                productModels.StatusValue = 100;
                                ProgButtonEnable(true);
                                return;
                            }
                            break;
                        }
                    }
                }

                // Starts at 1, leaving index 0 to the OfflineDownList call above. Each matching
                // item must have data, and the first transfer error stops the loop.
                for (var i = 1; i < count; i++)
                {
                    foreach (var datalistmodel in MainWindowViewModel.towdatalist)
                    {
                        if (datalistmodel.Index == i )
                        {
                            data = datalistmodel.Data;
                            if (data == null || data.Length < 1)
                            {
                                MainWindowViewModel.Logger.Error(FindResource("Error16")?.ToString() + " " + datalistmodel.Path);
                                productModels.StatusValue = 100;
                                ProgButtonEnable(true);
                                return;
                            }
                            PathDownCurrent = datalistmodel.Path;
                            MainWindowViewModel.deviceProg.OfflineDownExtraList(i, data);
                            if (ProgClass.offlineResult != 0)
                            {
                                productModels.StatusValue = 100;
                                ProgButtonEnable(true);
                                return;
                            }
                            break;
                        }
                        // Runs for every item scanned that does not match the current index.
                        productModels.StatusValue = 0;
                    }
                }
                // Reached only when every extended image was sent, so PathDownCurrent names the
                // last one.
                MainWindowViewModel.Logger.Info(FindResource("Info21")?.ToString() + " " + PathDownCurrent);
                ProgButtonEnable(true);
                productModels.StatusValue = 100;

            });
            task.Start();
        }

        /// <summary>
        /// Offline download of productModels.MultiDataList. AddressLengthIsRight has already given
        /// each item a Number by ascending address and set its length and erase flag. The image
        /// with Number 0 goes into the configuration command and is sent first. The others go out
        /// as extended entries keyed by Number.
        /// </summary>
        private void OfflineDownMulti()
        {
            if (productModels.MultiDataList == null || productModels.MultiDataList.Count == 0)
            {
                MainWindowViewModel.Logger.Error(FindResource("Error16"));
                return;
            }

            // AddressLengthIsRight replaces MultiDataList with a validated, sorted list.
            // Everything below depends on the Number values it assigns.
            if (!AddressLengthIsRight())
                return;
            ProgButtonEnable(false);
            ProgClass.onlineFlag = false;
            WriteConfigOnly = false;
            byte[] cmd = null;
            var selectitem = string.Empty;
            // Same command selection as the list path: only Socket and Programmer types produce a
            // command.
            if (MainWindowViewModel.deviceType == (int)EDeviceType.Socket)
            {
                selectitem = ProgChipSelect.SelectedItem.ToString();
                cmd = SetProgCfgCmd(ProgClass.onlineFlag, 0);
            }
            if (MainWindowViewModel.deviceType == (int)EDeviceType.Programmer)
            {
                selectitem = ProgrammerChipSelect.SelectedItem.ToString();
                cmd = SetProgrammerCfgCmd(ProgClass.onlineFlag, 0);
            }

            if (cmd == null || cmd.Length < 1)
            {
                MainWindowViewModel.Logger.Error(selectitem + " : " + FindResource("Error38")?.ToString());
                ProgButtonEnable(true);
                return;
            }

            var data = new byte[0];
            foreach (var item in productModels.MultiDataList)
            {
                if (item.Number == 0)
                {
                    // Same normalization as the list path. An address such as "0x08000000" fills
                    // cmd[11] to cmd[14] with 0x08, 0x00, 0x00, 0x00.
                    var temp = item.Address.Replace(" ", "").Replace("0x", "").Replace("0X", "").Trim().PadLeft(8, '0');
                    for (var i = 0; i < 4; i++)
                    {
                        cmd[11 + i] = Convert.ToByte(temp.Substring(i *2 ,2),16);
                    }
                    data = item.Data;
                    if (data == null || data.Length < 1)
                    {
                        MainWindowViewModel.Logger.Error(FindResource("Error16")?.ToString()+ " "+item.Path);
                        ProgButtonEnable(true);
                        return;
                    }
                    PathDownCurrent = item.Path;
                    break;
                }
            }
            productModels.StatusValue = 0;
            // Set on the UI thread before the task starts.
            MutilCountNumber = productModels.MultiDataList.Count;
            var task = new Task(() =>
            {
                var res = WriteProgCfgMulti(cmd, selectitem);
                if (!res)
                {
                    productModels.StatusValue = 100;
                    ProgButtonEnable(true);
                    return;
                }

                var downthre = false;
                // Blocks the background thread until the option bytes are written on the UI
                // thread.
                Dispatcher.Invoke(() =>
                {
                    downthre = WriteProgOptionBytesOffLineHandle();
                });
                if (!downthre)
                {
                    productModels.StatusValue = 100;
                    ProgButtonEnable(true);
                    return;
                }

                MainWindowViewModel.deviceProg.OfflineDown(data);
                if (ProgClass.offlineResult != 0)
                {
                    return;
                }
                // With one image, nothing beyond the first transfer is needed, so no extend
                // command is sent.
                if (productModels.MultiDataList.Count == 1)
                    return;
                productModels.StatusValue = 0;
                var count = productModels.MultiDataList.Count;
                var result = ProgClass.Prog_ExtendCommand(count);//设置命令扩展
                if (!result)
                {
                    MainWindowViewModel.Logger.Error(FindResource("Error42")?.ToString() + GetErrorCode());
                    productModels.StatusValue = 100;
                    ProgButtonEnable(true);
                    return;
                }

                // Number 0 is the lowest address, so entry i is registered with the i-th image in
                // address order.
                for (var i = 0; i < count; i++)
                {
                    foreach (var datalistmodel in productModels.MultiDataList)
                    {
                        if (datalistmodel.Number == i)
                        {
                            //设置命令地址
                            result = ProgClass.Prog_ExtendCommandSetAddress(i, Convert.ToUInt32(datalistmodel.Address,16), (uint)datalistmodel.Length);
                            if (!result)
                            {
                                MainWindowViewModel.Logger.Error(FindResource("Error42")?.ToString() + GetErrorCode());
                                productModels.StatusValue = 100;
                                ProgButtonEnable(true);
                                return;
                            }
                            break;
                        }
                    }
                }

                // Number 0 was sent by OfflineDown above, so this loop begins at 1 and uses
                // OfflineDownExtra with the entry's index.
                for (var i = 1; i < count; i++)
                {
                    foreach (var datalistmodel in productModels.MultiDataList)
                    {
                        if (datalistmodel.Number == i)
                        {
                            data = datalistmodel.Data;
                            if (data == null || data.Length < 1)
                            {
                                MainWindowViewModel.Logger.Error(FindResource("Error16")?.ToString() + " " + datalistmodel.Path);
                                productModels.StatusValue = 100;
                                ProgButtonEnable(true);
                                return;
                            }
                            PathDownCurrent = datalistmodel.Path;
                            MainWindowViewModel.deviceProg.OfflineDownExtra(i, data);
                            if (ProgClass.offlineResult != 0)
                            {
                                productModels.StatusValue = 100;
                                ProgButtonEnable(true);
                                return;
                            }
                            break;
                        }
                        productModels.StatusValue = 0;
                    }
                }
            });
            task.Start();
        }

        #region 脱机
        /// <summary>
        /// Checks whether an address may be a download target. When the Dflash option is hidden,
        /// every address passes. When it is shown, DflashCheck picks D-flash or P-flash, and the
        /// address must lie in [start, start + size). For example, with start 0x10000000 and size
        /// 0x8000, 0x10007FFC passes and 0x10008000 fails. A parse exception returns false.
        /// </summary>
        private bool IsDflashCheck(int address)
        {
            try
            {
                if (productModels.DflashCheckVisibility == Visibility.Visible)
                {
                    if (productModels.DflashCheck)
                    {
                        var dflashstart = Convert.ToInt32(MainWindowViewModel.DflashStartAddress, 16);
                        if (address >= dflashstart && address < dflashstart + MainWindowViewModel.DFlashSize)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        var pflashstart = Convert.ToInt32(MainWindowViewModel.PflashStartAddress, 16);
                        if (address >= pflashstart && address < pflashstart + MainWindowViewModel.PFlashSize)
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }
        #endregion
        #region 脱机下载
        /// <summary>
        /// When DCSKEYflag is set, the user must confirm. OK writes the key first and stops if that
        /// fails, and Cancel aborts. A MultiDataNumber of zero chooses the single-image or
        /// data-list path by datalistflag. Any other value goes to the multi-image path whatever
        /// datalistflag is.
        /// </summary>
        private void OfflineDown_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindowViewModel.DCSKEYflag)
            {
                var res = MessageBox.Show((string)FindResource("Info30"), (string)FindResource("Info31"), MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (res == MessageBoxResult.OK)
                {
                    var downdcsres = prog_writeDcskey(false);
                    if (!downdcsres)
                        return;
                }
                else if (res == MessageBoxResult.Cancel)
                    return;
            }
            // Cleared before the chosen path sets it to the file being sent.
            PathDownCurrent = "";
            if (MainWindowViewModel.MultiDataNumber == 0 && !MainWindowViewModel.datalistflag)
            {
                OfflineDownOne();
            }
            else if (MainWindowViewModel.MultiDataNumber == 0 && MainWindowViewModel.datalistflag)
            {
                OfflineDowntoDataList();
            }
            else
            {
                OfflineDownMulti();
            }

        }
        #endregion

        #region DCSKEY
        /// <summary>
        /// Packs hex strings into a fixed 32-byte buffer. Each two hex digits become one byte,
        /// filled in order across the strings, and unused bytes stay zero. For example, {"0x0102",
        /// "A0"} gives 01 02 A0 followed by 29 zero bytes. A "0x" prefix is stripped in place in
        /// the caller's array. An odd digit count, a bad digit or more than 32 bytes throws, and
        /// the method returns null.
        /// </summary>
        private static byte[] Dcskeytobytes(string[] cc)
        {
            try
            {
                var source = new byte[32];
                var pos = 0;
                for (var i = 0; i < cc.Length; i++)
                {
                    if (cc[i].ToLower().StartsWith("0x")) cc[i] = cc[i].Substring(2);
                    for (var index = 0; index < cc[i].Length; index += 2)
                    {
                        var temp2 = cc[i].Substring(index, 2);
                        source[pos++] = Convert.ToByte(temp2, 16);
                    }
                }
                return source;
            }
            catch
            {
                return null;
            }
        }
        #endregion
        #endregion
        #region 联机编程

        #region 单个bin联机下载
        /// <summary>
        /// Online download of the single image from ProgOperationData. The configuration and option
        /// bytes with phase 1 are written on the UI thread. The transfer runs on a task, and option
        /// bytes with phase 2 are written only when onlineResult is zero.
        /// </summary>
        private void OnlineDownOne()
        {
            var data = ProgOperationData();
            if (null == data || data.Length < 1)
                return;

            // onlineFlag must be true before WriteProgCfg reads it.
            ProgClass.onlineFlag = true;
            productModels.StatusValue = 0;
            WriteConfigOnly = false;

            ProgButtonEnable(false);
            var result = WriteProgCfg(ProgClass.onlineFlag, data.Length);
            if (!result)
            {
                productModels.StatusValue = 100;
                ProgButtonEnable(true);
                return;
            }

            var downthre = WriteProgOptionBytesOnlineHandle(1);
            if (!downthre)
            {
                productModels.StatusValue = 100;
                ProgButtonEnable(true);
                return;
            }

            // The operation and SN setting are read here on the UI thread, so the task only uses
            // these captured values. The Tag is parsed as an int and truncated to a byte.
            // IsChecked.Value throws if the checkbox is in its null state.
            var comItem = (ComboBoxItem)CmbOperstion.SelectedItem;
            byte selectOperation = (byte)Convert.ToInt32(comItem.Tag.ToString());
            var snEnable = SNenable.IsChecked.Value;

            MutilCountNumber = 0;
            PathDownCurrent = productModels.FilePathDownLoad;
            var task = new Task(() =>
            {
                MainWindowViewModel.deviceProg.OnlineDown(selectOperation, snEnable, data);
                if (ProgClass.onlineResult == 0)
                {
                    // Runs on the background task, not through the dispatcher.
                    WriteProgOptionBytesOnlineHandle(2);
                }
            });
            task.Start();
        }
        #endregion

        #region 多个bin联机下载

        /// <summary>
        /// 命令下载正常性确认（如果全部下载也不行，则判断芯片是否更改属性）
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="itemname"></param>
        /// <returns></returns>
        private bool WriteProgCfgMulti(byte[] cmd,string itemname)
        {
            // WriteProgConfig runs on the calling thread, which is a background task in both multi
            // paths. Only the log lines go through Dispatcher.Invoke. The method returns res; the
            // value returned inside the dispatched lambda is not used.
            var res = MainWindowViewModel.deviceProg.WriteProgConfig(cmd);
            Dispatcher.Invoke(()=>
            {
                if (res)
                {
                    MainWindowViewModel.Logger.Info(itemname + " : " + FindResource("Info19")?.ToString());
                    return true;
                }
                else
                {
                    MainWindowViewModel.Logger.Error(itemname + " : " + FindResource("Error39")?.ToString() + GetErrorCode());
                    return false;
                }
            });
            return res;
        }


        #endregion

        #endregion


        #region 地址范围判断
        /// <summary>
        /// 判断当前设置是否有问题，混编模式下，BD3501地址或者地址区间是否重叠
        /// </summary>
        /// <returns></returns>
        private bool AddressLengthIsRight501(List<MultiDataModel> datalist)
        {
            // Overlap check for DCSKEY mode. When the list has an address starting "0x001" and one
            // starting "0x080", each "0x001" address is moved into the 0x08000000 window by its
            // offset from 0x00100000. Every ordered pair of images is then checked so that no
            // start lies inside another's range. Any exception, including a missing address box,
            // is logged and returns false.
            try
            {
                var dflag_1 = false;
                var dflag_2 = false;
                foreach (var datalistmodel in productModels.MultiDataList)
                {
                    // Plain prefix tests on the text, so the address must be written with a
                    // lowercase "0x" and leading zeros.
                    if (datalistmodel.Address.StartsWith("0x001"))
                    {
                        dflag_1 = true;
                    }
                    if (datalistmodel.Address.StartsWith("0x080"))
                    {
                        dflag_2 = true;
                    }
                }
                // datalist2 is the same list object, and MultiDataModel is a class, so the
                // rewrites below change the items held in productModels.MultiDataList.
                var datalist2 = productModels.MultiDataList;
                if (dflag_1 && dflag_2)
                {
                    foreach (var datalistmodel in datalist2)
                    {
                        if (datalistmodel.Address.StartsWith("0x001"))
                        {
                            // For example, "0x00100400" gives an offset of 0x400 and a new address
                            // of 0x08000400, stored as "0x8000400" because the X format does not
                            // pad.
                            var data1 = Convert.ToInt32(datalistmodel.Address, 16) - Convert.ToInt32("0x00100000", 16);
                            var data2 = Convert.ToInt32("0x08000000", 16) + data1;
                            var res = $"0x{data2:X}";
                            datalistmodel.Address = res;
                        }
                    }
                }

                foreach (var datalistmodel in datalist2)
                {
                    // The address box for an image is the non-public field named
                    // ProgFilePathUpdateText plus its Index, matched ignoring case. A missing
                    // field makes GetValue throw, and the catch returns false.
                    var address1control = GetType().GetField("ProgFilePathUpdateText" + datalistmodel.Index, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                    var result1 = address1control.GetValue(this);
                    var control1 = (TextBox)result1;
                    foreach (var datalistmodel1 in datalist2)
                    {
                        if (datalistmodel.Index == datalistmodel1.Index)
                        {
                            continue;
                        }

                        var address2control = GetType().GetField("ProgFilePathUpdateText" + datalistmodel1.Index, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                        var result2 = address2control.GetValue(this);
                        var control2 = (TextBox)result2;
                        // Fails when this image's start is inside [other start, other start +
                        // other length). For example, A at 0x08000000 with length 0x800 and B at
                        // 0x08000400 fail. Both orders of every pair are tested, so either image
                        // starting inside the other is caught.
                        if (Convert.ToInt32(datalistmodel.Address,16) >= Convert.ToInt32(datalistmodel1.Address,16) && Convert.ToInt32(datalistmodel.Address,16) < (Convert.ToInt32(datalistmodel1.Address,16) + datalistmodel1.Length))
                        {
                            MainWindowViewModel.Logger.Error(FindResource("Error64"));
                            control1.Foreground = Brushes.Red;
                            control2.Foreground = Brushes.Red;
                            return false;
                        }
                    }
                }

            }
            catch(Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 多bin模式下，确保地址和长度，生成多bin列表，最终下载用的列表，主要用于BD3500 和 BD3501混编模式
        /// </summary>
        /// <returns></returns>
        private bool AddressLengthIsRight()
        {
            // Validates and rebuilds MultiDataList for the multi-image download. Image 0 takes
            // BeginAddressProg, and the others take their box text. Each image is then checked for
            // format, 4-byte alignment, flash range and length, followed by an overlap check. The
            // list is sorted by address into Number order, and erase flags are set. A failing box
            // turns red, an error is logged and false is returned. An exception is logged and also
            // returns false.
            try
            {
                var datalist = new List<MultiDataModel>();
                foreach (var datalistmodel in productModels.MultiDataList)
                {
                    var addresscontrol = GetType().GetField("ProgFilePathUpdateText" + datalistmodel.Index, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                    var result = addresscontrol.GetValue(this);
                    var control = (TextBox)result;
                    // Every box is reset to black first, so only boxes that fail in this run stay
                    // red.
                    control.Foreground = Brushes.Black;
                    if (datalistmodel.Index == 0)
                    {
                        datalistmodel.Address = productModels.BeginAddressProg;
                    }
                    else
                    {
                        if (control.Text == "")
                        {
                            MainWindowViewModel.Logger.Error(FindResource("Error3"));
                            control.Foreground = Brushes.Red;
                            return false;
                        }//地址不能为空
                        datalistmodel.Address = control.Text;
                    }
                    datalist.Add(datalistmodel);
                }
                productModels.MultiDataList = datalist;
                datalist = new List<MultiDataModel>();
                foreach (var datalistmodel in productModels.MultiDataList)
                {
                    var Addresscontrol = GetType().GetField("ProgFilePathUpdateText" + datalistmodel.Index, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                    var result = Addresscontrol.GetValue(this);
                    var control = ((TextBox)result);

                    // Validates the box text for every image, including image 0, whose address
                    // came from BeginAddressProg. Code 0 passes, code 1 logs Error4, and any other
                    // code logs Error3.
                    var rescode = BrivoBex.ViewModels.ControlUtils.AddressTextMutilHandle(control.Text);
                    switch (rescode)
                    {
                        case 0:
                            control.Foreground = Brushes.Black;
                            break;
                        case 1:
                            control.Foreground = Brushes.Red;
                            MainWindowViewModel.Logger.Error(FindResource("Error4"));
                            return false;
                        case 2:
                            control.Foreground = Brushes.Red;
                            MainWindowViewModel.Logger.Error(FindResource("Error3"));
                            return false;
                        default:
                            control.Foreground = Brushes.Red;
                            MainWindowViewModel.Logger.Error(FindResource("Error3"));
                            return false;
                    }
                    var address = Convert.ToInt32(datalistmodel.Address, 16);


                    // Start addresses must be multiples of 4. For example, 0x08000402 is rejected.
                    if (address % 4 != 0)
                    {
                        control.Foreground = Brushes.Red;
                        MainWindowViewModel.Logger.Error(FindResource("Error33"));
                        return false;
                    }

                    if (!IsDflashCheck(address))
                    {
                        control.Foreground = Brushes.Red;
                        MainWindowViewModel.Logger.Error(datalistmodel.Address + " : " + FindResource("Error8"));//下载地址必须位于Flash模块内
                        return false;
                    }

                    // DataAlignment produces the data to store, and DataLengthRight checks its
                    // length at this address. A result of 0 rejects the length. A result that
                    // differs from the aligned length also rejects it. Data and Length are
                    // replaced only when the two agree.
                    var ss = BrivoBex.ViewModels.ControlUtils.DataAlignment(datalistmodel.Data, address);
                    var length = ss.Length;
                    length = BrivoBex.ViewModels.ControlUtils.DataLengthRight(length, address);
                    if (length == 0)
                    {
                        MainWindowViewModel.Logger.Error(FindResource("Error20"));//长度错误
                        control.Foreground = Brushes.Red;
                        return false;
                    }
                    if (length != ss.Length)
                    {
                        MainWindowViewModel.Logger.Error(FindResource("Error49"));//存在长度不满足条件的补齐
                        control.Foreground = Brushes.Red;
                        return false;
                    }
                    datalistmodel.Data = ss;
                    datalistmodel.Length = length;
                    datalist.Add(datalistmodel);
                }
                productModels.MultiDataList = datalist;
                // DCSKEY mode uses the 501 check, which may also rewrite addresses. Otherwise the
                // same pairwise start-inside-range test runs here and reports Error52.
                if (MainWindowViewModel.DCSKEYflag)
                {
                    var dflag = AddressLengthIsRight501(productModels.MultiDataList);
                    if (!dflag) return false;
                }
                else
                {
                    foreach (var datalistmodel in productModels.MultiDataList)
                    {
                        var address1control = GetType().GetField("ProgFilePathUpdateText" + datalistmodel.Index, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                        var result1 = address1control.GetValue(this);
                        var control1 = (TextBox)result1;
                        foreach (var datalistmodel1 in productModels.MultiDataList)
                        {
                            if (datalistmodel.Index == datalistmodel1.Index)
                            {
                                continue;
                            }

                            var address2control = GetType().GetField("ProgFilePathUpdateText" + datalistmodel1.Index, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
                            var result2 = address2control.GetValue(this);
                            var control2 = (TextBox)result2;
                            if (Convert.ToInt32(datalistmodel.Address, 16) >= Convert.ToInt32(datalistmodel1.Address, 16) && Convert.ToInt32(datalistmodel.Address, 16) < (Convert.ToInt32(datalistmodel1.Address, 16) + datalistmodel1.Length))//如果不同Address，且起始位置在其他bin之内
                            {
                                MainWindowViewModel.Logger.Error(FindResource("Error52"));//存在重复的地址范围，请检查设置
                                control1.Foreground = Brushes.Red;
                                control2.Foreground = Brushes.Red;
                                return false;
                            }
                        }
                    }
                }

                //以上可以确认地址范围没有覆盖范围，写入顺序对地址进行排序 
                var addresslsit = new int[productModels.MultiDataList.Count];
                var index2 = 0;
                foreach (var datalistmodel in productModels.MultiDataList)
                {
                    addresslsit[index2] = Convert.ToInt32(datalistmodel.Address, 16);
                    index2++;
                }
                Array.Sort(addresslsit);
                datalist = new List<MultiDataModel>();
                for (int i = 0; i < productModels.MultiDataList.Count; i++)
                {
                    var datalistmodel = new MultiDataModel();
                    foreach (var temp in productModels.MultiDataList)
                    {
                        if (addresslsit[i] == Convert.ToInt32(temp.Address, 16))
                        {
                            datalistmodel = temp;
                            datalistmodel.Number = i;
                            datalist.Add(datalistmodel);
                            break;
                        }
                    }
                }

                productModels.MultiDataList = datalist;

                var flag = 0;
                // Without page erase, only image 0 gets flag 0 and every other image gets flag 2.
                // With page erase, flags depend on sector sharing below.
                if (ErasePageProg.IsChecked.GetValueOrDefault())
                {
                    flag = 1;
                }
                else
                {
                    flag = 0;
                }
                datalist = new List<MultiDataModel>();
                if (flag == 0)
                {
                    foreach (var datalistmodel in productModels.MultiDataList)
                    {
                        if (datalistmodel.Number == 0)
                        {
                            datalistmodel.EarseFlag = flag;
                        }
                        else
                        {
                            datalistmodel.EarseFlag = 2;
                        }
                        datalist.Add(datalistmodel);
                    }
                    productModels.MultiDataList = datalist;
                    return true;
                }
                datalist = new List<MultiDataModel>();
                // With page erase and a single image, that image gets flag 1.
                if (productModels.MultiDataList.Count == 1)
                {
                    var datalistmodel = productModels.MultiDataList[0];
                    datalistmodel.EarseFlag = flag;
                    datalist.Add(datalistmodel);
                    productModels.MultiDataList = datalist;
                    return true;
                }

                datalist = new List<MultiDataModel>();
                var address1temp = 0;
                var address2temp = 0;
                // Walks adjacent pairs in Number order. Image 0 is added with flag 1 on the first
                // pass, and each pass adds image i + 1. The final list holds image 0 followed by
                // every later image once. Because the list is in Number order, item i is seen
                // before item i + 1, so the break does not skip it.
                for (int i = 0; i < productModels.MultiDataList.Count - 1; i++)
                {
                    var datalistmodel = new MultiDataModel();
                    foreach (var models in productModels.MultiDataList)
                    {
                        if (models.Number == i)
                        {
                            // Address of the last byte of image i. For example, a start of
                            // 0x08000000 with length 0x800 gives 0x080007FF.
                            address2temp = Convert.ToInt32(models.Address, 16) + models.Length - 1;
                            if (i == 0)
                            {
                                //0,进行擦除
                                var item = models;
                                item.EarseFlag = 1;
                                datalist.Add(item);
                            }
                        }
                        if (models.Number == (i + 1))
                        {
                            //擦除判断fromaddress
                            address1temp = Convert.ToInt32(models.Address, 16);
                            datalistmodel = models;
                            break;
                        }
                    }

                    // Stays 1 when the last byte of the previous image falls in no listed sector.
                    datalistmodel.EarseFlag = 1;
                    for (int l = 0; l < MainWindowViewModel.FlashSector.Count; l++)
                    {
                        // Each FlashSector row holds hex strings for a start address, a sector
                        // count and a sector size. The inner loop steps through that group one
                        // sector at a time.
                        var singlelength = Convert.ToInt32(MainWindowViewModel.FlashSector[l][2], 16);
                        var flashfromAddress = Convert.ToInt32(MainWindowViewModel.FlashSector[l][0], 16);
                        for (int m = 0; m < Convert.ToInt32(MainWindowViewModel.FlashSector[l][1], 16); m++)
                        {
                            var flashtoAddress = flashfromAddress + singlelength;
                            if (address2temp >= flashfromAddress && address2temp < flashtoAddress)
                            {
                                // The last byte of the previous image is compared with the next
                                // start. With 0x800-byte sectors from 0x08000000, an image at
                                // 0x08000400 following one that ends below it in that sector
                                // shares the sector and gets flag 2, while one at 0x08000800 after
                                // an image ending at 0x080007FF gets flag 1.
                                if (address1temp >= flashfromAddress && address1temp < flashtoAddress)
                                {
                                    datalistmodel.EarseFlag = 2;
                                }
                                else
                                {
                                    datalistmodel.EarseFlag = 1;
                                }
                                // Leaves only the sector walk of this row. Later rows are still
                                // scanned, and a later match would overwrite the flag.
                                break;
                            }
                            flashfromAddress = flashtoAddress;
                        }
                    }
                    datalist.Add(datalistmodel);
                }
                // The rebuilt list is what the multi path reads by Number for the command address,
                // the extend entries and the extra transfers.
                productModels.MultiDataList = datalist;
            }
            catch(Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
                return false;
            }
            return true;
        }
        #endregion
    }
}
