/*
 * Loads the programmer panel's controls from a device configuration block, loads an image file,
 * validates it against the start address, and starts offline or online downloads on background
 * tasks. A single image goes through ProgOperationData, then WriteProgCfg and an option-byte
 * handler, and only then is handed to deviceProg. Several images are first normalised by
 * AddressLengthIsRight, which resolves addresses, aligns data, rejects overlaps, renumbers
 * segments by ascending address and assigns erase flags. They are then sent as config, first
 * segment, extend command, per-segment addresses and remaining segments, in that order. State is
 * shared through productModels, MainWindowViewModel statics and ProgClass statics such as
 * onlineFlag, offlineResult and onlineResult, while ProgButtonEnable locks the buttons during a
 * run.
 */
using NLog;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Path = System.IO.Path;
using BrivoBex.ViewModels;
using Panuon.UI.Silver;

namespace BrivoBex
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : WindowX
    {
        #region Prog_ConfigCommand
        /// <summary>
        /// Reads Con_Info at fixed offsets: 0 chip family sequence, 1–2 big-endian chip index, 3
        /// external power, 5 protocol tag, 6 speed, 7–10 big-endian start address, 11 operation
        /// tag, 12 SN enable, 14 SN increment, 16–23 SN address and origin, 30 erase mode, 31–32
        /// offline count, 33 comm reset. Any exception, such as an array shorter than 34 bytes or a
        /// non-numeric tag, is logged and stops the update partway, leaving earlier controls
        /// already changed.
        /// </summary>
        private void SetProgConfig(byte[] Con_Info)
        {
            try
            {
                // Defaults to 0, so when no model's Sequence equals Con_Info[0] the first family
                // in the combo box is selected.
                int i = 0;
                foreach (ProductPROGModel item in MainWindowViewModel.productPROGModels)
                {
                    if (Con_Info[0] == Convert.ToInt32(item.Sequence))
                    {
                        i = Convert.ToInt32(item.Number);
                        break;
                    }
                }
                // The family must be selected before ProgChipSelectIndex runs, because that method
                // looks up the chip list through ProgChipSelect.SelectedItem.
                ProgChipSelect.SelectedIndex = i;
                // Big-endian 16-bit chip index; bytes 0x01, 0x02 give 258.
                int Index = Con_Info[1] << 8 | Con_Info[2];
                ProgChipSelectIndex(Index);

                ProgExternalPowerSelect.SelectedIndex = Con_Info[3];

                ProgCommResetSelect.SelectedIndex = Con_Info[33];

                // Items are matched by their numeric Tag rather than by position; if no Tag
                // matches, the previous selection stays.
                foreach (System.Windows.Controls.ComboBoxItem item in ProgCommProtocolSelect.Items)
                {
                    string s = item.Tag.ToString();
                    if (Convert.ToInt32(s) == Con_Info[5])
                    {
                        ProgCommProtocolSelect.SelectedItem = item;
                        break;
                    }
                }

                ProgCommSpeedSelect.SelectedIndex = Con_Info[6];

                // Big-endian 32-bit address; bytes 08 00 00 00 give 0x08000000, shown as
                // "0x08000000" with lowercase hex digits padded to 8.
                int Address = (Con_Info[7] << 24) | (Con_Info[8] << 16) | (Con_Info[9] << 8) | (Con_Info[10]);
                string hexAddress = Convert.ToString(Address, 16).PadLeft(8, '0');
                productModels.BeginAddressProg = "0x" + hexAddress;

                foreach (System.Windows.Controls.ComboBoxItem item in CmbOperstion.Items)
                {
                    string s = item.Tag.ToString();
                    if (Convert.ToInt32(s) == Con_Info[11])
                    {
                        CmbOperstion.SelectedItem = item;
                        break;
                    }
                }

                // The SN text boxes are only rewritten when byte 12 equals 1; otherwise they keep
                // whatever they showed before.
                if (Con_Info[12] == 1)//snEnable
                {
                    SNenable.IsChecked = true;
                    Address = (Con_Info[16] << 24) | (Con_Info[17] << 16) | (Con_Info[18] << 8) | (Con_Info[19]);
                    hexAddress = Convert.ToString(Address, 16).PadLeft(8, '0');
                    SNaddressText.Text = "0x" + hexAddress.ToUpper();
                    // The increment is a single byte, so a value of 1 appears as "0x1".
                    SNIncText.Text = "0x" + Convert.ToString(Con_Info[14], 16).ToUpper();
                    Address = (Con_Info[20] << 24) | (Con_Info[21] << 16) | (Con_Info[22] << 8) | (Con_Info[23]);
                    // The origin is not padded, so an origin of 0x10 shows as "0x10" while the SN
                    // address above would show "0x00000010".
                    hexAddress = Convert.ToString(Address, 16);
                    SNOriginText.Text = "0x" + hexAddress.ToUpper();
                }
                else
                {
                    SNenable.IsChecked = false;
                }

                // Any value other than 1 falls back to full erase.
                if (Con_Info[30] == 1)
                {
                    ErasePageProg.IsChecked = true;
                }
                else
                {
                    EraseAllProg.IsChecked = true;
                }

                // 0xFFFF marks no limit: the box is unchecked and the count text is left
                // unchanged. Bytes 0x00, 0x0A give "0xa" with the box checked.
                int offlineTimes = Con_Info[31] << 8 | Con_Info[32];
                if (offlineTimes == 0xFFFF)
                {
                    OffLineNumber.IsChecked = false;
                }
                else
                {
                    OffLineNumberText.Text = "0x" + Convert.ToString(offlineTimes, 16);
                    OffLineNumber.IsChecked = true;
                }
                MainWindowViewModel.Logger.Info(FindResource("Info20"));
            }
            catch (Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
                return;
            }
        }

        /// <summary>
        /// Finds the model whose Type equals the selected family's text, then the first chip in it
        /// whose Index equals index, and selects that chip's Name. Error41 is logged when the model
        /// list is empty or nothing matches.
        /// </summary>
        private void ProgChipSelectIndex(int index)
        {
            bool flag = false;
            if (MainWindowViewModel.productPROGModels.Count <= 0)
            {
                MainWindowViewModel.Logger.Error(FindResource("Error41"));
                return;
            }
            foreach (ProductPROGModel item in MainWindowViewModel.productPROGModels)
            {
                if (item.Type.Equals(ProgChipSelect.SelectedItem.ToString()))
                {
                    foreach (CoordsChip chip in item.Chips)
                    {
                        if ((Convert.ToInt32(chip.Index) == index))
                        {
                            ProgChipTypeSelect.SelectedItem = chip.Name;
                            flag = true;
                            break;
                        }
                    }
                    // Stops the outer scan after the first match so later models with the same
                    // Type cannot override the chosen chip.
                    if (flag)
                    {
                        break;
                    }
                }
            }
            if (!flag)
            {
                MainWindowViewModel.Logger.Error(FindResource("Error41"));
            }
        }

        /// <summary>
        /// Needs a connected programmer (ProgDevice). A remaining count of -1 is shown as "∞"; any
        /// other value is shown in hex, so 300 appears as "0x12C".
        /// </summary>
        private void OffLineRemainNumber_Click(object sender, RoutedEventArgs e)
        {
            if (!MainWindowViewModel.ProgDevice)
            {
                MainWindowViewModel.Logger.Error(FindResource("Warn10"));
                return;
            }
            try
            {
                int remainTimes = MainWindowViewModel.deviceProg.ReadRemainBurnTimes();
                if (remainTimes == -1)
                {
                    OffLineRemainNumberText.Text = "∞";
                }
                else
                {
                    OffLineRemainNumberText.Text = "0x" + remainTimes.ToString("X").ToUpper();
                }
            }
            catch (Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
            }

        }

        /// <summary>
        /// Clears the primary file's state before the dialog opens, so cancelling the dialog still
        /// leaves no primary image loaded. When a file is chosen, its path is stored and parsing is
        /// queued to the thread pool so the click handler returns at once.
        /// </summary>
        private void ProgSelectUpdateText_Click(object sender, RoutedEventArgs e)
        {
            string strFilter = "Files (*.bin, *.hex, *.s19) | *.bin; *.hex; *.s19";
            productModels.FilePathDownLoad = "";
            ProgFilePathText.Foreground = Brushes.Black;
            if (productModels.MultiDataList != null && productModels.MultiDataList.Count > 0)
            {
                foreach (MultiDataModel item in productModels.MultiDataList)
                {
                    if (item.Index == 0)
                    {
                        // The break is required: continuing a foreach over a List after Remove
                        // throws InvalidOperationException.
                        productModels.MultiDataList.Remove(item);
                        break;
                    }
                }
            }
            productModels.DataReal = new byte[] { };
            MainWindowViewModel.dfuFileList = new Dictionary<string, byte[]> { };
            MainWindowViewModel.FileErrorResult = 0;
            OpenFileDialog openFileDlg = new OpenFileDialog()
            {
                Filter = strFilter,
                RestoreDirectory = true,
                FilterIndex = 1
            };
            if (openFileDlg.ShowDialog() == true)
            {
                // FileEventFlag keeps FileEventHandle subscribed only once; without it, each file
                // selection would add another subscription and the handler would run repeatedly.
                if (!ControlUtils.FileEventFlag)
                {
                    ControlUtils.FileEvent += FileEventHandle;
                    ControlUtils.FileEventFlag = true;
                }
                productModels.FilePathDownLoad = openFileDlg.FileName;
                MainWindowViewModel.FilePath = productModels.FilePathDownLoad;
                ThreadPool.QueueUserWorkItem(ControlUtils.ThreatInputFile, productModels.FilePathDownLoad);
            }
        }

        /// <summary>
        /// Produces the image to program from DataReal, or an empty array on any failure, which
        /// callers test with Length &lt; 1. Checks run in order: data present, device connected,
        /// start address parses as hex, start address 4-byte aligned, then the aligned length is
        /// accepted.
        /// </summary>
        private byte[] ProgOperationData()
        {
            if (productModels.DataReal == null || productModels.DataReal.Length == 0)
            {
                MainWindowViewModel.Logger.Error(FindResource("Error16"));
                return new byte[] { };
            }

            if (!MainWindowViewModel.ProgDevice)
            {
                MainWindowViewModel.Logger.Error(FindResource("Warn10"));
                return new byte[] { };
            }
            int startAddress;
            try
            {
                // Convert.ToInt32 with base 16 accepts the "0x" prefix that SetProgConfig writes
                // into BeginAddressProg.
                startAddress = Convert.ToInt32(productModels.BeginAddressProg, 16);
            }
            catch (Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
                return new byte[] { };
            }
            // The start must be word aligned; 0x08000002 is rejected and the first address box
            // turns red.
            if (startAddress % 4 != 0)
            {
                ProgFilePathUpdateText0.Foreground = Brushes.Red;
                MainWindowViewModel.Logger.Error(FindResource("Error33"));
                return new byte[] { };
            }

            // The aligned buffer is accepted only when DataLengthRight returns its length
            // unchanged: 0 logs Error20, and any other difference logs Error49 and turns the file
            // path red.
            byte[] source = ControlUtils.DataAlignment(productModels.DataReal, startAddress);
            int length = source.Length;
            length = ControlUtils.DataLengthRight(length, startAddress);
            if (length == 0)
            {
                MainWindowViewModel.Logger.Error(FindResource("Error20"));
                return new byte[] { };
            }
            if (!(length == source.Length))
            {
                MainWindowViewModel.Logger.Error(FindResource("Error49"));
                ProgFilePathText.Foreground = Brushes.Red;
                return new byte[] { };
            }
            ProgFilePathText.Foreground = Brushes.Black;
            // Because length equals source.Length at this point, this is a full copy of the
            // aligned buffer.
            byte[] dataRight = new byte[length];
            for (int i = 0; i < length; i++)
            {
                dataRight[i] = source[i];
            }
            return dataRight;

        }

        /// <summary>
        /// Dispatcher.Invoke lets background tasks call this; it blocks the caller until the UI
        /// thread has applied the state to every download-related button.
        /// </summary>
        private void ProgButtonEnable(bool flag)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                DefaultConfig.IsEnabled = flag;
                WriteConfig.IsEnabled = flag;
                ReadConfig.IsEnabled = flag;
                OffLineRemainNumber.IsEnabled = flag;
                ProgSelectUpdateText.IsEnabled = flag;
                OfflineDown.IsEnabled = flag;
                OnlineDown.IsEnabled = flag;
                FWUpdate.IsEnabled = flag;
                FWVersion.IsEnabled = flag;
                AddFile.IsEnabled = flag;
                RemoveFile.IsEnabled = flag;
                ProgSelectUpdateText1.IsEnabled = flag;
                ProgSelectUpdateText2.IsEnabled = flag;
                ProgSelectUpdateText3.IsEnabled = flag;
                ProgSelectUpdateText4.IsEnabled = flag;

            }));
        }

        /// <summary>
        /// Offline download of one image. The config write carries the image length, and the
        /// option-byte step must succeed before the transfer starts on a background task. Failures
        /// before that task set StatusValue to 100 and unlock the buttons.
        /// </summary>
        private void OfflineDownOne()
        {
            byte[] progData = ProgOperationData();
            if (progData == null || progData.Length < 1)
            {
                return;
            }
            ProgButtonEnable(false);
            // onlineFlag is read by WriteProgCfg, so it must be set before the config is written.
            ProgClass.onlineFlag = false;
            WriteConfigOnly = false;
            if (WriteProgCfg(ProgClass.onlineFlag, progData.Length))
            {
                productModels.StatusValue = 0;
                // A count of 0 marks a single-file run for code that reads MutilCountNumber.
                MutilCountNumber = 0;
                PathDownCurrent = productModels.FilePathDownLoad;
                if (WriteProgOptionBytesOffLineHandle())
                {
                    // Only the transfer runs off the UI thread; this method returns as soon as the
                    // task starts.
                    Task task = new Task(() =>
                    {
                        MainWindowViewModel.deviceProg.OfflineDown(progData);
                    });
                    task.Start();
                }
                else
                {
                    productModels.StatusValue = 100;
                    ProgButtonEnable(true);
                }

            }
            else
            {
                productModels.StatusValue = 100;
                ProgButtonEnable(true);
            }
        }

        /// <summary>
        /// Offline download of several segments. Validation and ordering happen on the UI thread,
        /// and the device steps run on one background task in a fixed order. Segment 0 is the
        /// lowest address after AddressLengthIsRight renumbers the list.
        /// </summary>
        private void OfflineDownMulti()
        {
            if (productModels.MultiDataList == null || productModels.MultiDataList.Count == 0)
            {
                MainWindowViewModel.Logger.Error(FindResource("Error16"));
                return;
            }
            // Resolves addresses, replaces each Data with its aligned buffer, sets Length, Number
            // and EarseFlag, and rejects overlaps; everything below relies on those fields.
            if (!AddressLengthIsRight())
            {
                return;
            }
            ProgButtonEnable(false);
            ProgClass.onlineFlag = false;
            WriteConfigOnly = false;
            //--------------第一步发送配置命令
            byte[] cmd = SetProgCfgCmd(ProgClass.onlineFlag, 0);
            // An empty command means no config could be built for the selected family, logged as
            // Error38.
            if (cmd == null || cmd.Length < 1)
            {
                MainWindowViewModel.Logger.Error(ProgChipSelect.SelectedItem.ToString() + " : " + FindResource("Error38")?.ToString());
                ProgButtonEnable(true);
                return;
            }
            byte[] progData = new byte[] { };
            foreach (MultiDataModel item in productModels.MultiDataList)
            {
                if (item.Number == 0)
                {
                    // Normalises the address to 8 hex digits and patches it big-endian into
                    // cmd[11..14]; "0x08004000" becomes bytes 08 00 40 00.
                    string address = item.Address.Replace(" ", "").Replace("0x", "")
                        .Replace("0X", "").Trim().PadLeft(8, '0');
                    for (int k = 0; k < 4; k++)
                    {
                        cmd[11 + k] = Convert.ToByte(address.Substring(k * 2, 2), 16);
                    }
                    progData = item.Data;
                    if (progData == null || progData.Length < 1)
                    {
                        MainWindowViewModel.Logger.Error(FindResource("Error16")?.ToString() + " " + item.Path);
                        ProgButtonEnable(true);
                        return;
                    }
                    PathDownCurrent = item.Path;
                    break;
                }
            }
            productModels.StatusValue = 0;
            // A nonzero count marks a multi-segment run for code that reads MutilCountNumber.
            MutilCountNumber = productModels.MultiDataList.Count;
            Task task = new Task(() =>
            {
                if (!WriteProgCfgMulti(cmd))
                {
                    productModels.StatusValue = 100;
                    ProgButtonEnable(true);
                    return;
                }
                bool res = false;
                // The option-byte handler runs on the UI thread through Dispatcher.Invoke; res
                // carries its result back to this task.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    res = WriteProgOptionBytesOffLineHandle();
                }));
                if (!res)
                {
                    productModels.StatusValue = 100;
                    ProgButtonEnable(true);
                    return;
                }
                //-------------第二步发送编程命令
                MainWindowViewModel.deviceProg.OfflineDown(progData);
                // A nonzero offlineResult ends the task here without resetting StatusValue or the
                // buttons in this method.
                if (ProgClass.offlineResult != 0)
                {
                    return;
                }
                // One segment needs no extend commands, since OfflineDown has already sent it.
                if (productModels.MultiDataList.Count == 1)
                {
                    return;
                }
                productModels.StatusValue = 0;
                int extCount = productModels.MultiDataList.Count;
                // extCount includes segment 0, so the device is told the full number of segments.
                if (!ProgClass.Prog_ExtendCommand(extCount))
                {
                    MainWindowViewModel.Logger.Error(FindResource("Error42")?.ToString() + GetErrorCode());
                    productModels.StatusValue = 100;
                    ProgButtonEnable(true);
                    return;
                }
                //--------------第三步发送控制命令
                for (int i = 0; i < extCount; i++)
                {
                    foreach (MultiDataModel item in productModels.MultiDataList)
                    {
                        if (item.Number == i)
                        {
                            if (!ProgClass.Prog_ExtendCommandSetAddress(i,
                                Convert.ToUInt32(item.Address, 16), (uint)item.Length))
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
                //------------第四步发送数据

                for (int i = 1; i < extCount; i++)
                {
                    foreach (MultiDataModel item in productModels.MultiDataList)
                    {
                        if (item.Number == i)
                        {
                            progData = item.Data;
                            if (progData == null || progData.Length < 1)
                            {
                                MainWindowViewModel.Logger.Error(FindResource("Error16")?.ToString() + " " + item.Path);
                                productModels.StatusValue = 100;
                                ProgButtonEnable(true);
                                return;
                            }
                            PathDownCurrent = item.Path;
                            MainWindowViewModel.deviceProg.OfflineDownExtra(i, progData);
                            if (ProgClass.offlineResult != 0)
                            {
                                productModels.StatusValue = 100;
                                ProgButtonEnable(true);
                                return;
                            }
                            break;
                        }
                        // Runs for each non-matching item scanned before the match, resetting
                        // progress to 0 before the next segment.
                        productModels.StatusValue = 0;
                    }
                }
            });
            task.Start();
        }

        /// <summary>
        /// MultiDataNumber 0 selects the single-image path. PathDownCurrent is cleared first so a
        /// failed validation does not leave the previous path set.
        /// </summary>
        private void OfflineDown_Click(object sender, RoutedEventArgs e)
        {
            PathDownCurrent = "";
            if (MainWindowViewModel.MultiDataNumber == 0)
            {
                OfflineDownOne();
            }
            else
            {
                OfflineDownMulti();
            }
        }

        /// <summary>
        /// Online download of one image. Option-byte phase 1 runs before the transfer, and phase 2
        /// only after OnlineDown finishes with onlineResult 0.
        /// </summary>
        private void OnlineDownOne()
        {
            byte[] progData = ProgOperationData();
            if (progData == null || progData.Length < 1)
            {
                return;
            }
            ProgClass.onlineFlag = true;
            productModels.StatusValue = 0;
            WriteConfigOnly = false;
            ProgButtonEnable(false);
            if (WriteProgCfg(ProgClass.onlineFlag, progData.Length))
            {
                if (!WriteProgOptionBytesOnlineHandle(1))
                {
                    productModels.StatusValue = 100;
                    ProgButtonEnable(true);
                    return;
                }

                // The operation tag and SN flag are read here on the UI thread, because the task
                // below must not touch WPF controls.
                ComboBoxItem cbi = (ComboBoxItem)CmbOperstion.SelectedItem;
                byte selectOperation = (byte)Convert.ToInt32(cbi.Tag.ToString());
                bool snEnable = SNenable.IsChecked.Value;
                MutilCountNumber = 0;
                PathDownCurrent = productModels.FilePathDownLoad;
                Task task = new Task(() =>
                {
                    MainWindowViewModel.deviceProg.OnlineDown(selectOperation, snEnable, progData);
                    if (ProgClass.onlineResult == 0)
                    {
                        WriteProgOptionBytesOnlineHandle(2);
                    }
                });
                task.Start();
            }
            else
            {
                productModels.StatusValue = 100;
                ProgButtonEnable(true);
            }
        }

        /// <summary>
        /// Called from the background task. The device write runs on the calling thread, and only
        /// the logging, which reads ProgChipSelect, is marshalled to the UI thread. The Func's
        /// return value is discarded; res is returned.
        /// </summary>
        private bool WriteProgCfgMulti(byte[] cmd)
        {
            bool res = MainWindowViewModel.deviceProg.WriteProgConfig(cmd);
            this.Dispatcher.Invoke(new Func<bool>(() =>
            {
                if (res)
                {
                    MainWindowViewModel.Logger.Info(ProgChipSelect.SelectedItem.ToString() + " : " + FindResource("Info19")?.ToString());
                    return true;
                }
                else
                {
                    MainWindowViewModel.Logger.Error(ProgChipSelect.SelectedItem.ToString() + " : " +
                    FindResource("Error39")?.ToString() + GetErrorCode());
                    return false;
                }
            }));
            return res;
        }

        /// <summary>
        /// Prepares MultiDataList for a multi-segment download in several passes, each replacing
        /// the list. It resolves addresses, validates and aligns each segment, rejects overlaps,
        /// renumbers by ascending address and assigns erase flags. Any failure marks the relevant
        /// box red and returns false; an exception, such as a missing ProgFilePathUpdateText field,
        /// is logged and returns false.
        /// </summary>
        private bool AddressLengthIsRight()
        {
            try
            {
                List<MultiDataModel> models = new List<MultiDataModel>();

                foreach (MultiDataModel item in productModels.MultiDataList)
                {
                    // Each segment's address box is found by reflection as the non-public field
                    // "ProgFilePathUpdateText" plus its Index, matched case-insensitively.
                    object value = this.GetType().GetField("ProgFilePathUpdateText" + item.Index.ToString(),
                    System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(this);
                    TextBox addressText = (TextBox)value;
                    addressText.Foreground = Brushes.Black;
                    // Segment 0 always takes the main start address; the others must have a
                    // non-empty address box.
                    if (item.Index == 0)
                    {
                        item.Address = productModels.BeginAddressProg;
                    }
                    else
                    {
                        if (addressText.Text == "")
                        {
                            MainWindowViewModel.Logger.Error(FindResource("Error3"));
                            addressText.Foreground = Brushes.Red;
                            return false;
                        }

                        item.Address = addressText.Text;
                    }
                    models.Add(item);
                }
                productModels.MultiDataList = models;
                models = new List<MultiDataModel>();
                foreach (MultiDataModel item in productModels.MultiDataList)
                {
                    object value = this.GetType().GetField("ProgFilePathUpdateText" + item.Index.ToString(),
                    System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(this);
                    TextBox addressText = (TextBox)value;
                    // The box text is checked: code 0 passes, 1 logs Error4, and any other value
                    // logs Error3.
                    int j = ControlUtils.AddressTextMutilHandle(addressText.Text);
                    switch (j)
                    {
                        case 0:
                            addressText.Foreground = Brushes.Black;
                            break;
                        case 1:
                            addressText.Foreground = Brushes.Red;
                            MainWindowViewModel.Logger.Error(FindResource("Error4"));
                            return false;
                        case 2:
                            addressText.Foreground = Brushes.Red;
                            MainWindowViewModel.Logger.Error(FindResource("Error3"));
                            return false;
                        default:
                            addressText.Foreground = Brushes.Red;
                            MainWindowViewModel.Logger.Error(FindResource("Error3"));
                            return false;
                    }
                    int startAddress = Convert.ToInt32(item.Address, 16);
                    // Same 4-byte alignment rule as the single-image path; 0x08000004 passes and
                    // 0x08000006 fails.
                    if (startAddress % 4 != 0)
                    {
                        addressText.Foreground = Brushes.Red;
                        MainWindowViewModel.Logger.Error(FindResource("Error33"));
                        return false;
                    }
                    byte[] source = ControlUtils.DataAlignment(item.Data, startAddress);
                    int length = source.Length;
                    length = ControlUtils.DataLengthRight(length, startAddress);
                    if (length == 0)
                    {
                        MainWindowViewModel.Logger.Error(FindResource("Error20"));
                        addressText.Foreground = Brushes.Red;
                        return false;
                    }
                    if (!(length == source.Length))
                    {
                        MainWindowViewModel.Logger.Error(FindResource("Error49"));
                        addressText.Foreground = Brushes.Red;
                        return false;
                    }
                    // Data is replaced by the aligned buffer, and Length is what the overlap check
                    // and Prog_ExtendCommandSetAddress use.
                    item.Data = source;
                    item.Length = length;
                    models.Add(item);
                }
                productModels.MultiDataList = models;
                foreach (MultiDataModel item in productModels.MultiDataList)
                {
                    object value = this.GetType().GetField("ProgFilePathUpdateText" + item.Index.ToString(),
                    System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(this);
                    TextBox addressText = (TextBox)value;
                    foreach (MultiDataModel item1 in productModels.MultiDataList)
                    {
                        if (item.Index == item1.Index)
                        {
                            continue;
                        }
                        object value1 = this.GetType().GetField("ProgFilePathUpdateText" + item1.Index.ToString(),
                        System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(this);
                        TextBox addressText1 = (TextBox)value1;

                        // Rejects any segment whose start falls inside another's [start,
                        // start+Length). Because every pair is tested both ways, A at 0x1000 with
                        // length 0x200 and B at 0x1100 is caught when B is the outer item, and
                        // both boxes turn red.
                        if (Convert.ToInt32(item.Address, 16) >= Convert.ToInt32(item1.Address, 16) &&
                                Convert.ToInt32(item.Address, 16) < Convert.ToInt32(item1.Address, 16) + item1.Length)
                        {
                            MainWindowViewModel.Logger.Error(FindResource("Error52"));
                            addressText.Foreground = Brushes.Red;
                            addressText1.Foreground = Brushes.Red;
                            return false;
                        }
                    }
                }
                //========================对数据按照地址从小到大进行处理
                int[] AddrArray = new int[productModels.MultiDataList.Count];
                int Index1 = 0;
                foreach (MultiDataModel item1 in productModels.MultiDataList)
                {
                    AddrArray[Index1] = Convert.ToInt32(item1.Address, 16);
                    Index1++;
                }
                // Duplicate starts were already rejected above when lengths are nonzero, so each
                // sorted address maps to one segment. Addresses 0x3000 and 0x1000 become Numbers 1
                // and 0.
                Array.Sort(AddrArray);
                models = new List<MultiDataModel>();
                for (int i = 0; i < productModels.MultiDataList.Count; i++)
                {
                    MultiDataModel data = new MultiDataModel();
                    foreach (MultiDataModel item1 in productModels.MultiDataList)
                    {
                        if (AddrArray[i] == Convert.ToInt32(item1.Address, 16))
                        {
                            data = item1;
                            data.Number = i;
                            models.Add(data);
                            break;
                        }
                    }
                }
                productModels.MultiDataList = models;
                //=========================计算擦除标志位
                int earsFlag = 0;
                // Full erase gives segment 0 flag 0 and every later segment flag 2; page erase
                // gives a single segment flag 1.
                if (ErasePageProg.IsChecked == true)
                {
                    earsFlag = 1;
                }
                else
                {
                    earsFlag = 0;
                }
                models = new List<MultiDataModel>();
                if (earsFlag == 0)
                {
                    foreach (MultiDataModel item1 in productModels.MultiDataList)
                    {
                        if (item1.Number == 0)
                        {
                            item1.EarseFlag = earsFlag;
                        }
                        else
                        {
                            item1.EarseFlag = 2;
                        }
                        models.Add(item1);
                    }
                    productModels.MultiDataList = models;
                    return true;
                }
                models = new List<MultiDataModel>();
                if (productModels.MultiDataList.Count == 1)
                {
                    MultiDataModel data = productModels.MultiDataList[0];
                    data.EarseFlag = earsFlag;
                    models.Add(data);
                    productModels.MultiDataList = models;
                    return true;
                }
                models = new List<MultiDataModel>();
                int StartAddress = 0, EndAddress = 0;
                // In page-erase mode, each following segment whose start shares a flash sector
                // with the previous segment's last byte gets 2, so that sector is not erased again and
                // the previous data survives. Otherwise it gets 1.
                for (int i = 0; i < productModels.MultiDataList.Count - 1; i++)
                {
                    // Because the list is sorted by Number, segment i is met before segment i+1,
                    // so StartAddress is set before the break.
                    MultiDataModel data = new MultiDataModel();
                    foreach (MultiDataModel item1 in productModels.MultiDataList)
                    {
                        if (item1.Number == i)
                        {
                            // Despite its name, this is the previous segment's last byte;
                            // 0x08000000 with length 0x1000 gives 0x08000FFF.
                            StartAddress = Convert.ToInt32(item1.Address, 16) + item1.Length - 1;
                            if (i == 0)
                            {
                                MultiDataModel FirstData = item1;
                                FirstData.EarseFlag = 1;
                                models.Add(FirstData);
                            }
                        }
                        if (item1.Number == i + 1)
                        {
                            EndAddress = Convert.ToInt32(item1.Address, 16);
                            data = item1;
                            break;
                        }
                    }
                    data.EarseFlag = 1;
                    for (int j = 0; j < MainWindowViewModel.FlashSector.Count; j++)
                    {
                        // Each FlashSector row is read as hex strings: [0] first sector start, [1]
                        // sector count, [2] sector size. A row "08000000","4","4000" walks
                        // 0x08000000, 0x08004000 and so on. With a previous end of 0x08000FFF and
                        // a next start of 0x08002000, both fall in the first sector, so the flag
                        // is 2.
                        int sectorSize = Convert.ToInt32(MainWindowViewModel.FlashSector[j][2], 16);
                        int start = Convert.ToInt32(MainWindowViewModel.FlashSector[j][0], 16);
                        for (int k = 0; k < Convert.ToInt32(MainWindowViewModel.FlashSector[j][1], 16); k++)
                        {
                            int end = start + sectorSize;

                            if (StartAddress >= start && StartAddress < end)
                            {
                                if (EndAddress >= start && EndAddress < end)
                                {
                                    data.EarseFlag = 2;
                                }
                                else
                                {
                                    data.EarseFlag = 1;
                                }
                                // This break only leaves the sector walk of the current row; later
                                // FlashSector rows are still scanned.
                                break;
                            }
                            start = end;
                        }
                    }
                    // Every following segment is added, whether or not a listed sector holds
                    // its predecessor's end.
                    models.Add(data);
                }
                // The rebuilt list holds segment 0 plus each following segment, so its count
                // equals the original.
                productModels.MultiDataList = models;
            }
            catch (Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
                return false;
            }
            return true;
        }
        #endregion
    }
}
