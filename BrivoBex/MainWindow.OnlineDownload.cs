/*
 * Validates download data, packs it into a device config command and sends it to the connected
 * device, and also handles several window events. A click on the download button chooses a path
 * from the selected operation tag and the multi-data state: an option-only operation, a single
 * file, a merged data list or a multi-file list. The two list paths check each item's address and
 * length, then send the items one after another on a background Task, reusing one config buffer
 * and changing its address, length and erase-flag bytes for each item. Option bytes are handled in
 * stage 1 before the first item and in stage 2 after the last. On close, the PROG and Programmer
 * settings are packed into 70 bytes and written to myconfig.ini as hex text. Other handlers
 * rescale the window, switch tabs for auto mode and colour invalid input.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrivoBex.ViewModels;
using BrivoBex.ViewModels.RemoteDefine;
using Microsoft.Win32;
using Panuon.UI.Silver;
using System.Collections.Concurrent;
using System.Windows.Threading;

namespace BrivoBex
{
    public partial class MainWindow : WindowX
    {
        #region//AddressLengthtoMultiDataIsRight 检查多数据列表的地址和长度，并确定擦除方式
        /// <summary>
        /// Checks every entry of towdatalist and stores its aligned data and length, then gives
        /// each entry an erase flag: 1 means erase, 2 means skip the erase, 0 means page erase is
        /// off. It logs the first problem it finds and returns false.
        /// </summary>
        private bool AddressLengthtoMultiDataIsRight()
        {
            try
            {
                foreach (MultiDataModel we in MainWindowViewModel.towdatalist)
                {
                    // AddressTextMutilHandle returns 0 for an accepted address. A result of 1 is
                    // logged as Error49 and any other value as Error3.
                    int addressResult = ControlUtils.AddressTextMutilHandle(we.Address);
                    switch (addressResult)
                    {
                        case 0:
                            break;
                        case 1:
                            MainWindowViewModel.Logger.Error(FindResource("Error49"));
                            return false;
                        default:
                            MainWindowViewModel.Logger.Error(FindResource("Error3"));
                            return false;
                    }
                    // The address is parsed as hex, so a "0x" prefix is accepted. The address must
                    // be a multiple of 4: 0x08001002 % 4 = 2, so it is rejected with Error33.
                    int address = System.Convert.ToInt32(we.Address, 16);
                    if (address % 4 != 0)
                    {
                        MainWindowViewModel.Logger.Error(FindResource("Error33"));
                        return false;
                    }
                    if (!IsDflashCheck(address))
                    {
                        MainWindowViewModel.Logger.Error(we.Address + " : " + FindResource("Error8"));
                        return false;
                    }
                    byte[] alignedData = ControlUtils.DataAlignment(we.Data, address);
                    int length = ControlUtils.DataLengthRight(alignedData.Length, address);
                    if (length == 0)
                    {
                        MainWindowViewModel.Logger.Error(FindResource("Error20"));
                        return false;
                    }
                    if (length != alignedData.Length)
                    {
                        MainWindowViewModel.Logger.Error(FindResource("Error49"));
                        return false;
                    }
                    we.Data = alignedData;
                    we.Length = length;
                }

                // These erase flags are read by the download loop. Flag 2 turns off erasing for
                // that item, and the flag is also copied into config byte 34.
                int eraseFlag = 0;
                if (ErasePageProg.IsChecked == true)
                {
                    eraseFlag = 1;
                }
                // With page erase off, the entry whose Index is 0 gets flag 0 and every other
                // entry gets 2.
                if (eraseFlag == 0)
                {
                    foreach (MultiDataModel we in MainWindowViewModel.towdatalist)
                    {
                        if (we.Index == 0)
                        {
                            we.EarseFlag = eraseFlag;
                        }
                        else
                        {
                            we.EarseFlag = 2;
                        }
                    }
                    return true;
                }
                // A single entry with page erase on always erases, so the sector walk below is not
                // needed.
                if (MainWindowViewModel.towdatalist.Count == 1)
                {
                    MainWindowViewModel.towdatalist[0].EarseFlag = eraseFlag;
                    return true;
                }

                //相邻两个数据在同一扇区时，后一个数据不再擦除
                int nextAddress = 0;
                // Each pass compares the entries numbered i and i+1. The entry numbered 0 is set
                // to erase, and each following entry erases only when it starts in a different
                // sector from the entry before it.
                int currentAddress = 0;
                for (int i = 0; i < MainWindowViewModel.towdatalist.Count - 1; i++)
                {
                    // If no entry has Number i+1, the flag below is written to this unused
                    // placeholder.
                    MultiDataModel nextData = new MultiDataModel();
                    foreach (MultiDataModel we in MainWindowViewModel.towdatalist)
                    {
                        if (we.Number == i)
                        {
                            currentAddress = System.Convert.ToInt32(we.Address, 16);
                            if (i == 0)
                            {
                                we.EarseFlag = 1;
                            }
                        }
                        if (we.Number == i + 1)
                        {
                            nextAddress = System.Convert.ToInt32(we.Address, 16);
                            nextData = we;
                            break;
                        }
                    }
                    // Each FlashSector row holds a hex start [0], a count [1] and a size [2]. Its
                    // sectors lie back to back from the start. For example, the row
                    // {"08000000","4","4000"} gives 0x08000000-0x08003FFF, 0x08004000-0x08007FFF
                    // and so on. If current is 0x08000100 and next is 0x08002000, both fall in the
                    // first sector, so next gets 2 and is not erased again.
                    for (int j = 0; j < MainWindowViewModel.FlashSector.Count; j++)
                    {
                        int sectorSize = System.Convert.ToInt32(MainWindowViewModel.FlashSector[j][2], 16);
                        int sectorStart = System.Convert.ToInt32(MainWindowViewModel.FlashSector[j][0], 16);
                        for (int k = 0; k < System.Convert.ToInt32(MainWindowViewModel.FlashSector[j][1], 16); k++)
                        {
                            int sectorEnd = sectorStart + sectorSize;
                            if (currentAddress >= sectorStart && currentAddress < sectorEnd)
                            {
                                if (nextAddress >= sectorStart && nextAddress < sectorEnd)
                                {
                                    nextData.EarseFlag = 2;
                                }
                                else
                                {
                                    nextData.EarseFlag = 1;
                                }
                                // This break leaves only the k loop. The remaining FlashSector
                                // rows are still scanned.
                                break;
                            }
                            sectorStart = sectorEnd;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse failures, such as a non-hex address, end up here and make the check fail.
                MainWindowViewModel.Logger.Error(ex.Message);
                return false;
            }
            return true;
        }
        #endregion

        #region//OnlineDowntoDataList 联机下载   合并文件或者多数据下载
        /// <summary>
        /// Downloads the towdatalist entries in Index order on a background Task and reports each
        /// failure through the log, the progress value and the re-enabled buttons.
        /// </summary>
        private void OnlineDowntoDataList()
        {
            if ((MainWindowViewModel.towdatalist == null) || (MainWindowViewModel.towdatalist.Count == 0))
            {
                MainWindowViewModel.Logger.Error(FindResource("Error16"));
                return;
            }
            if (!AddressLengthtoMultiDataIsRight())
            {
                return;
            }
            // The online flag is set before the config is built, so the builder receives true.
            ProgClass.onlineFlag = true;
            WriteConfigOnly = false;
            byte[] progConfig = null;
            String selectitem = String.Empty;
            // The device type decides which chip combo and which config builder are used. For any
            // other type progConfig stays null and the method stops with Error38.
            if (MainWindowViewModel.deviceType == (int)EDeviceType.Socket)
            {
                selectitem = ProgChipSelect.SelectedItem.ToString();
                progConfig = SetProgCfgCmd(ProgClass.onlineFlag, 0);
            }
            if (MainWindowViewModel.deviceType == (int)EDeviceType.Programmer)
            {
                selectitem = ProgrammerChipSelect.SelectedItem.ToString();
                progConfig = SetProgrammerCfgCmd(ProgClass.onlineFlag, 0);
            }
            if (progConfig == null || progConfig.Length < 1)
            {
                MainWindowViewModel.Logger.Error(selectitem + " : " + FindResource("Error38"));
                return;
            }

            //当前选择的操作
            ComboBoxItem comboqBoxItem = (ComboBoxItem)CmbOperstion.SelectedItem;
            // The operation code is the numeric Tag of the selected operation item.
            byte selectOperation = (byte)System.Convert.ToInt32(comboqBoxItem.Tag.ToString());

            // The SN choice is captured here, at click time, and the task body uses this copy.
            bool snEnable = (bool)SNenable.IsChecked;
            bool snEnableTemp = false;
            ProgButtonEnable(false);
            // MutilCountNumber is set to the number of items this run will send.
            MutilCountNumber = MainWindowViewModel.towdatalist.Count;
            Task OnlineDownMultiTask = new Task(() =>
            {
                // For each i from 0 to Count-1, every entry whose Index equals i is sent. An index
                // with no entry sends nothing, and entries sharing an index are each sent.
                for (int i = 0; i < MainWindowViewModel.towdatalist.Count; i++)
                {
                    foreach (MultiDataModel we in MainWindowViewModel.towdatalist)
                    {
                        if (i == we.Index)
                        {
                            byte[] bufffer = we.Data;
                            if (bufffer == null || bufffer.Length < 1)
                            {
                                MainWindowViewModel.Logger.Error(FindResource("Error16") + " " + we.Path);
                                ProgButtonEnable(true);
                                return;
                            }
                            // The same progConfig array is changed for each item. Byte 34 holds
                            // the erase flag, bytes 11-14 the address and bytes 38-41 the data
                            // length, both big-endian. A length of 0x1234 becomes 00 00 12 34.
                            productModels.StatusValue = 0.0f;
                            progConfig[34] = (byte)we.EarseFlag;
                            // Spaces and the 0x/0X prefix are removed and the rest is padded to 8
                            // hex digits. "0x1000" becomes "00001000", which is written as bytes
                            // 00 00 10 00.
                            string AddressString = (we.Address.Replace(" ", "")).Replace("0x", "").Replace("0X", "").Trim().PadLeft(8, '0');
                            for (int j = 0; j < 4; j++)
                            {
                                progConfig[11 + j] = System.Convert.ToByte(AddressString.Substring(j * 2, 2), 16);
                            }
                            progConfig[38] = (byte)(bufffer.Length >> 24);
                            progConfig[39] = (byte)(bufffer.Length >> 16);
                            progConfig[40] = (byte)(bufffer.Length >> 8);
                            progConfig[41] = (byte)bufffer.Length;
                            // If the config write fails, Error53 is logged with the item path and
                            // the whole run stops.
                            if (WriteProgCfgMulti(progConfig, selectitem))
                            {
                                //判断是否需要写配置 而且选项不是只读
                                if (i == 0)
                                {
                                    // Option-byte stage 1 runs once, before the first item. If it
                                    // fails, the run ends and the UI is restored.
                                    if (!WriteProgOptionBytesOnlineHandle(1))
                                    {
                                        productModels.StatusValue = 100f;
                                        ProgButtonEnable(true);
                                        return;
                                    }
                                }
                                // Flag 2 (same sector as the previous item) sends without erasing.
                                // Flags 0 and 1 both pass true.
                                bool eraseFlag = true;
                                if (we.EarseFlag == 2)
                                {
                                    eraseFlag = false;
                                }
                                PathDownCurrent = we.Path;
                                // snEnableTemp stays false until the last item, so the SN setting
                                // is passed only with the final download.
                                if (i == MainWindowViewModel.towdatalist.Count - 1)
                                {
                                    snEnableTemp = snEnable;
                                }
                                MainWindowViewModel.deviceProg.OnlineDownExtraList(selectOperation, snEnableTemp, bufffer, eraseFlag);
                                // A non-zero onlineResult after a download stops the remaining
                                // items.
                                if (ProgClass.onlineResult != 0)
                                {
                                    productModels.StatusValue = 100f;
                                    ProgButtonEnable(true);
                                    return;
                                }
                            }
                            else
                            {
                                MainWindowViewModel.Logger.Error(FindResource("Error53") + " " + we.Path);
                                productModels.StatusValue = 100f;
                                ProgButtonEnable(true);
                                return;
                            }
                        }
                    }
                }
                // Stage 2 runs after every item has been sent. Its result is not checked before
                // the completion log.
                WriteProgOptionBytesOnlineHandle(2);
                MainWindowViewModel.Logger.Info(FindResource("Info22") + " " + PathDownCurrent);
                ProgButtonEnable(true);
                productModels.StatusValue = 100f;
            });
            OnlineDownMultiTask.Start();
        }
        #endregion
        #region//OnlineDownMulti 联机下载   多数据下载
        /// <summary>
        /// Works like OnlineDowntoDataList but on productModels.MultiDataList. It validates with
        /// AddressLengthIsRight, orders items by Number instead of Index and sends each one through
        /// OnlineDownExtra.
        /// </summary>
        private void OnlineDownMulti()
        {
            if ((productModels.MultiDataList == null) || (productModels.MultiDataList.Count == 0))
            {
                MainWindowViewModel.Logger.Error(FindResource("Error16"));
                return;
            }
            if (!AddressLengthIsRight())
            {
                return;
            }
            ProgClass.onlineFlag = true;
            WriteConfigOnly = false;
            byte[] progConfig = null;
            string selectitem = string.Empty;
            if (MainWindowViewModel.deviceType == (int)EDeviceType.Socket)
            {
                selectitem = ProgChipSelect.SelectedItem.ToString();
                progConfig = SetProgCfgCmd(ProgClass.onlineFlag, 0);
            }
            if (MainWindowViewModel.deviceType == (int)EDeviceType.Programmer)
            {
                selectitem = ProgrammerChipSelect.SelectedItem.ToString();
                progConfig = SetProgrammerCfgCmd(ProgClass.onlineFlag, 0);
            }
            if (progConfig == null || progConfig.Length < 1)
            {
                MainWindowViewModel.Logger.Error(selectitem + " : " + FindResource("Error38"));
                return;
            }

            //当前选择的操作
            ComboBoxItem comboqBoxItem = (ComboBoxItem)CmbOperstion.SelectedItem;
            // Same operation-code lookup as the list path, taken from the Tag of the selected
            // item.
            byte selectOperation = (byte)System.Convert.ToInt32(comboqBoxItem.Tag.ToString());

            bool snEnable = (bool)SNenable.IsChecked;
            bool snEnableTemp = false;
            ProgButtonEnable(false);

            // MutilCountNumber is set to the number of files this run will send.
            MutilCountNumber = productModels.MultiDataList.Count;
            Task OnlineDownMultiTask = new Task(() =>
            {
                // Every entry whose Number equals i is sent on pass i, so files go out in Number
                // order.
                for (int i = 0; i < productModels.MultiDataList.Count; i++)
                {
                    foreach (MultiDataModel we in productModels.MultiDataList)
                    {
                        if (i == we.Number)
                        {
                            byte[] bufffer = we.Data;
                            if (bufffer == null || bufffer.Length < 1)
                            {
                                MainWindowViewModel.Logger.Error(FindResource("Error16") + " " + we.Path);
                                ProgButtonEnable(true);
                                return;
                            }
                            productModels.StatusValue = 0.0f;
                            // The per-item config bytes are the same as in the list path: erase
                            // flag at 34, address at 11-14 and length at 38-41, both big-endian.
                            progConfig[34] = (byte)we.EarseFlag;
                            string AddressString = (we.Address.Replace(" ", "")).Replace("0x", "").Replace("0X", "").Trim().PadLeft(8, '0');
                            for (int j = 0; j < 4; j++)
                            {
                                progConfig[11 + j] = System.Convert.ToByte(AddressString.Substring(j * 2, 2), 16);
                            }
                            progConfig[38] = (byte)(bufffer.Length >> 24);
                            progConfig[39] = (byte)(bufffer.Length >> 16);
                            progConfig[40] = (byte)(bufffer.Length >> 8);
                            progConfig[41] = (byte)bufffer.Length;
                            if (WriteProgCfgMulti(progConfig, selectitem))
                            {
                                //判断是否需要写配置 而且选项不是只读
                                if (i == 0)
                                {
                                    if (!WriteProgOptionBytesOnlineHandle(1))
                                    {
                                        productModels.StatusValue = 100f;
                                        ProgButtonEnable(true);
                                        return;
                                    }
                                }
                                bool eraseFlag = true;
                                if (we.EarseFlag == 2)
                                {
                                    eraseFlag = false;
                                }
                                PathDownCurrent = we.Path;
                                // As in the list path, the SN setting goes only with the last
                                // file.
                                if (i == productModels.MultiDataList.Count - 1)
                                {
                                    snEnableTemp = snEnable;
                                }
                                MainWindowViewModel.deviceProg.OnlineDownExtra(selectOperation, snEnableTemp, bufffer, eraseFlag);
                                if (ProgClass.onlineResult != 0)
                                {
                                    productModels.StatusValue = 100f;
                                    ProgButtonEnable(true);
                                    return;
                                }
                            }
                            else
                            {
                                MainWindowViewModel.Logger.Error(FindResource("Error53") + " " + we.Path);
                                productModels.StatusValue = 100f;
                                ProgButtonEnable(true);
                                return;
                            }
                        }
                    }
                }
                // On success this path ends with stage 2 alone, with no completion log.
                WriteProgOptionBytesOnlineHandle(2);
            });
            OnlineDownMultiTask.Start();
        }
        #endregion
        #region//OnlineOperationOnly         联机选项操作按键功能的相关
        /// <summary>
        /// Runs an option-only operation with no data. The config write and stage 1 run on the
        /// calling thread, and OnlineDown with an empty buffer runs on a Task. Stage 2 runs only
        /// when onlineResult comes back 0.
        /// </summary>
        private void OnlineOperationNodata(byte selectOperation)
        {
            ProgClass.onlineFlag = true;
            productModels.StatusValue = 0.0f;
            WriteConfigOnly = false;
            ProgButtonEnable(false);
            if (WriteProgCfg(ProgClass.onlineFlag, 0))
            {
                if (!WriteProgOptionBytesOnlineHandle(1))
                {
                    productModels.StatusValue = 100f;
                    ProgButtonEnable(true);
                    return;
                }
                bool snEnable = (bool)SNenable.IsChecked;
                // MutilCountNumber is 0 here because this operation sends no data items.
                MutilCountNumber = 0;
                Task OnlineDownOnlyTask = new Task(() =>
                {
                    MainWindowViewModel.deviceProg.OnlineDown(selectOperation, snEnable, new byte[0]);
                    if (ProgClass.onlineResult == 0)
                    {
                        WriteProgOptionBytesOnlineHandle(2);
                    }
                });
                OnlineDownOnlyTask.Start();
            }
            else
            {
                productModels.StatusValue = 100f;
                ProgButtonEnable(true);
                return;
            }
        }
        #endregion

        #region//OnlineDown_Click  联机下载相关
        /// <summary>
        /// Entry point of the download button. If a DCS key is pending, OK writes it first and
        /// continues only if that write succeeds, while Cancel aborts. The method then routes by
        /// operation code and multi-data state.
        /// </summary>
        private void OnlineDown_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindowViewModel.DCSKEYflag)
            {
                MessageBoxResult result = System.Windows.MessageBox.Show(FindResource("Info30") as string, FindResource("Info31") as string, System.Windows.MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (result == MessageBoxResult.OK)
                {
                    bool writeRes = prog_writeDcskey(true);
                    if (!writeRes)
                    {
                        return;
                    }
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
            }
            ComboBoxItem comboqBoxItem = (ComboBoxItem)CmbOperstion.SelectedItem;
            byte selectOperation = (byte)System.Convert.ToInt32(comboqBoxItem.Tag.ToString());
            // The current path is cleared before any download path sets it again.
            PathDownCurrent = "";
            // Operation tags 0x02, 0x03 and 0x04 carry no data and take the option-only path.
            if (selectOperation == 0x04 || selectOperation == 0x03 || selectOperation == 0x02)
            {
                //选项操作
                OnlineOperationNodata(selectOperation);
            }
            else
            {
                //数据操作下载数据前，先判断地址和长度是否都是4的倍数
                if ((MainWindowViewModel.MultiDataNumber == 0) && MainWindowViewModel.datalistflag == false)
                {
                    // A MultiDataNumber of 0 with datalistflag false means one file, and 0 with
                    // the flag true means the merged data list. Any non-zero MultiDataNumber
                    // selects the multi-file path whatever the flag is.
                    OnlineDownOne();//有一个要下载的文件情况
                }
                else if ((MainWindowViewModel.MultiDataNumber == 0) && MainWindowViewModel.datalistflag == true)
                {
                    OnlineDowntoDataList();
                }
                else
                {
                    //有选择多个文件下载情况
                    OnlineDownMulti();
                }
            }
        }
        #endregion
        #region//OptionByteSelect_Checked           勾选选项情况下的检查
        /// <summary>
        /// While option bytes are selected, the download button is hidden and the option-byte tab
        /// is shown.
        /// </summary>
        private void OptionByteSelect_Checked(object sender, RoutedEventArgs e)
        {
            OnlineDown.Visibility = Visibility.Hidden;
            TabControl_Operation.SelectedItem = OBText_Tab;
        }
        #endregion

        #region//OptionByteSelect_UnChecked       取消勾选选项情况下的检查
        private void OptionByteSelect_UnChecked(object sender, RoutedEventArgs e)
        {
            // Unchecking only shows the download button again. The selected tab is left as it is.
            OnlineDown.Visibility = Visibility.Visible;
        }
        #endregion
        #region//SaveProgConfig
        /// <summary>
        /// Keeps the PROG (deviceType 2) or Programmer (deviceType 4) settings shown now as the 35
        /// config bytes in the layout ShowConfig reads back; other modes keep nothing.
        /// </summary>
        private void SaveProgConfig()
        {
            // An exception, such as non-hex SN text, is logged. The saved array for that mode then
            // keeps its previous value, because the assignment happens only after GetConfigDatas
            // returns.
            try
            {
                if (MainWindowViewModel.deviceType == (int)EDeviceType.Socket)
                {
                    progConfigDatas = GetConfigDatas(ProgChipSelect, MainWindowViewModel.productPROGModels, ProgClass.productnumberProg,
                        ProgExternalPowerSelect, ProgCommProtocolSelect, ProgCommSpeedSelect, ProgCommResetSelect);
                }
                if (MainWindowViewModel.deviceType == (int)EDeviceType.Programmer)
                {
                    byte[] datas = GetConfigDatas(ProgrammerChipSelect, MainWindowViewModel.productProgrammerModels, ProgClass.productnumberProgrammer,
                        ProgrammerExternalPowerSelect, ProgrammerCommProtocolSelect, ProgrammerCommSpeedSelect, ProgrammerCommResetSelect);
                    // Byte 34 holds the buzzer index only for the Programmer. The PROG array
                    // leaves it 0.
                    datas[34] = (byte)ProgrammerBuzzerSelect.SelectedIndex;
                    programmerConfigDatas = datas;
                }
            }
            catch (Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Builds the 35-byte settings block from the given controls. Bytes 4, 13, 15 and 24-29 are
        /// never set and stay 0. When SN is off, bytes 12-23 also stay 0.
        /// </summary>
        private byte[] GetConfigDatas(ComboBox chipSelect, List<ProductPROGModel> models, int productNumber,
            ComboBox power, ComboBox protocol, ComboBox speed, ComboBox reset)
        {
            byte[] datas = new byte[35];
            // The model is the one whose Type matches the selected chip text. With no match, byte
            // 0 falls back to sequence "0".
            ProductPROGModel model = models.FirstOrDefault(m => m.Type.Equals(chipSelect.SelectedItem?.ToString()));
            datas[0] = (byte)Convert.ToInt32(model?.Sequence ?? "0");
            // The product number is stored big-endian in bytes 1-2. For example, 0x0102 gives 01
            // 02.
            datas[1] = (byte)(productNumber >> 8);
            datas[2] = (byte)productNumber;
            datas[3] = (byte)power.SelectedIndex;
            datas[5] = (byte)Convert.ToInt32((protocol.SelectedItem as ComboBoxItem)?.Tag ?? 0);
            datas[6] = (byte)speed.SelectedIndex;
            // The begin address is stored out of byte order: 7 holds bits 8-15, 8 holds bits 0-7,
            // 9 holds bits 24-31 and 10 holds bits 16-23. So 0x08001000 becomes 10 00 08 00.
            uint address = Convert.ToUInt32(productModels.BeginAddressProg, 16);
            datas[7] = (byte)(address >> 8);
            datas[8] = (byte)address;
            datas[9] = (byte)(address >> 24);
            datas[10] = (byte)(address >> 16);
            datas[11] = (byte)Convert.ToInt32((CmbOperstion.SelectedItem as ComboBoxItem)?.Tag ?? 0);
            if (SNenable.IsChecked == true)
            {
                datas[12] = 1;
                // The SN increment must parse as one hex byte. "FF" works, while "100" throws and
                // is caught in SaveProgConfig.
                datas[14] = Convert.ToByte(SNIncText.Text, 16);
                // The SN address order is 16 = bits 8-15, 17 = bits 16-23, 18 = bits 0-7 and 19 =
                // bits 24-31. So 0x0800F000 becomes F0 00 00 08.
                uint snAddress = Convert.ToUInt32(SNaddressText.Text, 16);
                datas[16] = (byte)(snAddress >> 8);
                datas[17] = (byte)(snAddress >> 16);
                datas[18] = (byte)snAddress;
                datas[19] = (byte)(snAddress >> 24);
                // The SN origin order is 20 = bits 16-23, 21 = bits 8-15, 22 = bits 0-7 and 23 =
                // bits 24-31. So 0x12345678 becomes 34 56 78 12. Bits above 31 are dropped.
                long origin = Convert.ToInt64(SNOriginText.Text, 16);
                datas[20] = (byte)(origin >> 16);
                datas[21] = (byte)(origin >> 8);
                datas[22] = (byte)origin;
                datas[23] = (byte)(origin >> 24);
            }
            datas[30] = (byte)(ErasePageProg.IsChecked == true ? 1 : 0);
            // The offline count is parsed as hex when checked, so "10" gives 00 10. When unchecked
            // the bytes are FF FF. Only the low 16 bits are kept.
            int offline = OffLineNumber.IsChecked == true ? Convert.ToInt32(OffLineNumberText.Text.Trim(), 16) : 0xFFFF;
            datas[31] = (byte)(offline >> 8);
            datas[32] = (byte)offline;
            datas[33] = (byte)reset.SelectedIndex;
            return datas;
        }
        #endregion
        #region//DataOfConfig 保存编程器配置参数
        /// <summary>
        /// Returns the 70 saved config bytes as hex text, one byte per line. Bytes 0-34 are the
        /// PROG block and bytes 35-69 the Programmer block. Any failure returns null.
        /// </summary>
        private string DataOfConfig()
        {
            try
            {
                string str = "";
                byte[] btTempConfigData = new byte[70];
                for (int i = 0; i < 70; i++)
                {
                    btTempConfigData[i] = 0;
                }
                // SaveProgConfig refreshes only the array for the current device type. The other
                // array keeps whatever it last held.
                SaveProgConfig();
                if (progConfigDatas != null && progConfigDatas.Length == 35)
                {
                    Array.Copy(progConfigDatas, 0, btTempConfigData, 0, 35);
                }
                if (programmerConfigDatas != null && programmerConfigDatas.Length == 35)
                {
                    Array.Copy(programmerConfigDatas, 0, btTempConfigData, 35, 35);
                }
                // With no block for either mode, null is returned and the caller writes no file.
                if (progConfigDatas == null && programmerConfigDatas == null)
                {
                    return null;
                }

                // A missing block is built by switching MainWindowViewModel.deviceType to that
                // mode and saving again, which reads that mode's controls. deviceType keeps the
                // value set here.
                if (progConfigDatas == null)
                {
                    MainWindowViewModel.deviceType = (int)EDeviceType.Socket;
                    SaveProgConfig();
                    Array.Copy(progConfigDatas, 0, btTempConfigData, 0, 35);
                }
                if (programmerConfigDatas == null)
                {
                    MainWindowViewModel.deviceType = (int)EDeviceType.Programmer;
                    SaveProgConfig();
                    Array.Copy(programmerConfigDatas, 0, btTempConfigData, 35, 35);
                }


                // Each byte becomes "XX " and the spaces are then turned into line breaks. For
                // example, 01 00 gives "01\r\n00". Trim removes the trailing break.
                str = ByteToHexString(btTempConfigData, 0, 70);
                if (str is null)
                {
                    return null;
                }
                str = str.Replace(" ", "\r\n");
                str = str.Trim();
                return str;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes length bytes starting at start as two-digit upper-case hex, each followed by a
        /// space. A null array gives an empty string, and an index out of range returns null.
        /// </summary>
        private string ByteToHexString(byte[] p, int start, int length)
        {
            try
            {
                string str1 = string.Empty;
                if (p != null)
                {
                    for (int i = 0; i < length; i++)
                    {
                        str1 += p[i + start].ToString("X2"); ;
                        str1 += " ";
                    }
                }
                return str1;
            }
            catch
            {
                return null;
            }
        }
        #endregion
        #region//MainWindow_Closing 关闭MainWinow窗口时需要运行的程序
        /// <summary>
        /// Saves the config to myconfig.ini, then sets the auto-stop flag and disconnects the
        /// devices. All exceptions are swallowed so the window still closes.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                string sDataOfConfig = DataOfConfig();
                if (sDataOfConfig != null)
                {
                    // The old file is deleted first because FileMode.OpenOrCreate does not
                    // truncate. Otherwise a shorter text would leave old bytes at the end of the
                    // file.
                    if (File.Exists(SysDirectory + "\\myconfig.ini"))
                    {
                        File.Delete(SysDirectory + "\\myconfig.ini");
                    }
                    StreamWriter streamWriter = new StreamWriter(new FileStream(SysDirectory + "\\myconfig.ini", FileMode.OpenOrCreate));
                    streamWriter.Write(sDataOfConfig);
                    streamWriter.Close();
                }
                MainWindowViewModel.isStopAuto = true;
                DisConnectDevices();
            }
            catch { }
        }
        #endregion
        #region//F003Data_LostFocus 内容战局框检验数据合法性
        /// <summary>
        /// Finds the F003 entry whose name matches the text box ToolTip and shows the text in red
        /// when TxtDataHandle rejects that entry's value, or in black when it accepts it.
        /// </summary>
        private void F003Data_LostFocus(object sender, RoutedEventArgs e)
        {
            foreach (F003ValueModel sv in productModels.UserF003ConfigList)
            {
                if (sv.F003Name == ((TextBox)sender).ToolTip.ToString())
                {
                    if (!TxtDataHandle(sv.F003Value))
                    {
                        ((TextBox)sender).Foreground = System.Windows.Media.Brushes.Red;
                    }
                    else
                    {
                        ((TextBox)sender).Foreground = System.Windows.Media.Brushes.Black;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// The progress bar is shown when StatusValue is 0 and hidden when it is 100 or more.
        /// Values in between leave its visibility unchanged.
        /// </summary>
        private void ProgressBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Action refreshAction = delegate ()
            {
                if (productModels.StatusValue == 0)
                {
                    ProgressBarShow.Visibility = Visibility.Visible;
                }
                if (productModels.StatusValue >= 100)
                {
                    ProgressBarShow.Visibility = Visibility.Hidden;
                }
            };
            this.Dispatcher.Invoke(refreshAction);
        }
        #region//TabControl_Operation_SelectionChanged  切换面板的相关功能
        /// <summary>
        /// When the Read tab is opened in PROG or Programmer mode and no SubmitCommand exists yet,
        /// the handler waits 50 ms on the UI thread. A pool thread then dispatches back to check
        /// Radio32ReadText and run its click handler, after this selection change has finished.
        /// </summary>
        private void TabControl_Operation_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (productModels == null)
            {
                return;
            }
            if (TabControl_Operation.SelectedItem == ReadText_Tab && (MainWindowViewModel.deviceType == (int)EDeviceType.Socket || MainWindowViewModel.deviceType == (int)EDeviceType.Programmer))
            {
                if (productModels.SubmitCommand == null)
                {
                    Thread.Sleep(50);
                    ThreadPool.QueueUserWorkItem(obj =>
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            Radio32ReadText.IsChecked = true;
                            Radio32ReadText_Click(this, null);
                        });
                    });
                }
            }

        }
        #endregion
        #region//ProgCommResetSelect_SelectionChanged  选择是否进行复位时的相关功能
        /// <summary>
        /// Choosing reset option index 1 shows the Warn14 warning box and also writes it to the
        /// log.
        /// </summary>
        private void ProgCommResetSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ProgCommResetSelect.SelectedIndex == 1)
            {
                System.Windows.MessageBox.Show(FindResource("Warn14").ToString(), FindResource("Warn1").ToString(), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                MainWindowViewModel.Logger.Warn(FindResource("Warn14"));
            }
        }
        #endregion

        /// <summary>
        /// Opens the English or Chinese user manual from SysDirectory, depending on the language
        /// flag. A missing file logs Error50, and errors from starting the process are logged.
        /// </summary>
        private void DocumentBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string filepath = string.Empty;
                if (MainWindowViewModel.isEnglish)
                {
                    filepath = SysDirectory + "\\BrivoBex_User Manual.pdf";
                }
                else
                {
                    filepath = SysDirectory + "\\BrivoBex_User Manual_Chinese.pdf";
                }

                if (filepath != string.Empty && File.Exists(filepath))
                {
                    System.Diagnostics.Process.Start(filepath);
                }
                else
                {
                    MainWindowViewModel.Logger.Error(FindResource("Error50"));
                }
            }
            catch (Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
            }
        }

        #region//MainWindow_SizeChanged 检测窗口大小发生改变时的相关动作
        /// <summary>
        /// The first size event records the starting size. If the window started at 1320x780 or
        /// larger and is still at least that size, no rescale happens. Otherwise the scale is
        /// recalculated. For example, a window that starts at 1000x700 always rescales.
        /// </summary>
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (this.InitFlag == true)
            {
                this.InitFlag = false;
                this.initX = this.ActualWidth;
                this.initY = this.ActualHeight;
            }
            if (initX >= 1320 && initY >= 780)
            {
                if (this.ActualWidth >= 1320 && this.ActualHeight >= 780) { return; }
            }
            CalculateScale();
        }
        #endregion

        #region//myMainWindow
        /// <summary>
        /// These scale factors are backed by dependency properties and set by CalculateScale.
        /// </summary>
        public double xScaleValue
        {
            get { return (double)GetValue(xScaleValueProperty); }
            set { SetValue(xScaleValueProperty, value); }
        }
        public double yScaleValue
        {
            get { return (double)GetValue(yScaleValueProperty); }
            set { SetValue(yScaleValueProperty, value); }
        }
        /// <summary>
        /// Static coerce callback. For a MainWindow it forwards to the instance coerce method, and
        /// for any other object it returns the value unchanged.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            MainWindow mainWindow = o as MainWindow;
            if (mainWindow != null)
                return mainWindow.OnCoerceScaleValue((double)value);
            else return value;
        }
        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            MainWindow mainWindow = o as MainWindow;
            if (mainWindow != null)
                mainWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }
        /// <summary>
        /// NaN becomes 1.0, and other values are clamped to at least 0.1.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;
            value = Math.Max(0.1, value);
            return value;
        }
        /// <summary>
        /// Empty hook that derived windows can override to react to scale changes.
        /// </summary>
        protected virtual void OnScaleValueChanged(double oldvalue, double newvalue)
        {

        }
        /// <summary>
        /// Scales relative to the 1320x780 design size. A 1980x1170 window gives 1.5 on both axes,
        /// while a width of 66 gives 0.05, which is raised to 0.1.
        /// </summary>
        private void CalculateScale()
        {
            double yScale = ActualHeight / 780f;
            double xScale = ActualWidth / 1320f;
            xScaleValue = (double)OnCoerceScaleValue(myMainWindow, xScale);
            yScaleValue = (double)OnCoerceScaleValue(myMainWindow, yScale);
        }
        #endregion
        #region//AutoOperationBtn
        /// <summary>
        /// Toggles auto mode; AutoOperationFlag true means auto mode is being entered. Entering
        /// shows the option-byte and auto tabs and locks the communication controls. Leaving sets
        /// the auto-stop flag and restores the tabs that fit the device type.
        /// </summary>
        private void AutoOperationBtn_Click(object sender, RoutedEventArgs e)
        {
            // A merge is run first if the files have not been merged yet.
            if (!MergeFileFlag)
            {
                MergeFileBtn_Click(this, null);
            }
            // The serial debugging tab is hidden in both directions. On exit it comes back only
            // when deviceType is 0.
            SerialDebugging_Tab.Visibility = Visibility.Hidden;
            if (AutoOperationFlag)
            {
                ReadText_Tab.Visibility = Visibility.Hidden;
                UpdateText_Tab.Visibility = Visibility.Hidden;
                OBText_Tab.Visibility = Visibility.Visible;
                EraseText_Tab.Visibility = Visibility.Hidden;
                ProgText_Tab.Visibility = Visibility.Hidden;
                AutoUpdateText_Tab.Visibility = Visibility.Visible;
                AutoOperationBtn.SetResourceReference(System.Windows.Controls.ContentControl.ContentProperty, "BtnAutoExitText");
                AutoOptionBytes.IsEnabled = true;
                AutoChkEraseUsed.IsEnabled = true;
                AutoChkCheck.IsEnabled = true;
                AutoChkRun.IsEnabled = true;
                AutoChkDownload.IsEnabled = true;
                CommunicationSelect.IsEnabled = false;
                CommunicationMode.IsEnabled = false;
                ConnectBtn.IsEnabled = false;
                TabControl_Operation.SelectedItem = AutoUpdateText_Tab;
                // With no DFU, ISP or programmer device, an error is shown and logged, but auto
                // mode is still entered.
                if (((MainWindowViewModel.DfuDevice == null) && (MainWindowViewModel.IspDevice == false) && (MainWindowViewModel.ProgDevice == false)))
                {
                    System.Windows.MessageBox.Show(FindResource("Error17").ToString(), FindResource("Warn1").ToString(), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    MainWindowViewModel.Logger.Error(FindResource("Error17"));
                }
                // For a programmer device only the option-byte choice can stay enabled, and only
                // if W_Option allows it. All the other auto checks are disabled.
                if (MainWindowViewModel.ProgDevice == true)
                {
                    AutoOptionBytes.IsEnabled = ProgClass.W_Option;
                    AutoChkEraseUsed.IsEnabled = false;
                    AutoChkCheck.IsEnabled = false;
                    AutoChkRun.IsEnabled = false;
                    AutoChkDownload.IsEnabled = false;
                    if (ProgClass.W_Option)
                    {
                        OBText_Tab.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        OBText_Tab.Visibility = Visibility.Collapsed;
                    }
                }
                if (MainWindowViewModel.M3101Flag && MainWindowViewModel.deviceType == 0)
                {
                    AutoChkCheck.IsEnabled = false;
                }
            }
            else
            {
                MainWindowViewModel.isStopAuto = true;
                if (MainWindowViewModel.M3101Flag && MainWindowViewModel.deviceType == 0)
                {
                    ReadText_Tab.Visibility = Visibility.Collapsed;
                }
                else
                {
                    ReadText_Tab.Visibility = Visibility.Visible;
                }

                AutoUpdateText_Tab.Visibility = Visibility.Hidden;
                AutoOperationBtn.SetResourceReference(System.Windows.Controls.ContentControl.ContentProperty, "BtnAutoText");
                CommunicationSelect.IsEnabled = true;
                CommunicationMode.IsEnabled = true;
                ConnectBtn.IsEnabled = true;
                if ((MainWindowViewModel.M3101Flag && MainWindowViewModel.deviceType == 0))
                {
                    TabControl_Operation.SelectedItem = UpdateText_Tab;
                }
                else
                {
                    TabControl_Operation.SelectedItem = ReadText_Tab;
                }

                // In Socket or Programmer mode the connect button stays disabled after leaving
                // auto mode, and the program tab is shown instead of update and erase.
                if (MainWindowViewModel.deviceType == (int)EDeviceType.Socket || MainWindowViewModel.deviceType == (int)EDeviceType.Programmer)
                {
                    UpdateText_Tab.Visibility = Visibility.Hidden;
                    if (ProgClass.W_Option)
                    {
                        OBText_Tab.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        OBText_Tab.Visibility = Visibility.Collapsed;
                    }
                    EraseText_Tab.Visibility = Visibility.Hidden;
                    ProgText_Tab.Visibility = Visibility.Visible;
                    ConnectBtn.IsEnabled = false;
                }
                else
                {
                    UpdateText_Tab.Visibility = Visibility.Visible;
                    OBText_Tab.Visibility = Visibility.Visible;
                    EraseText_Tab.Visibility = Visibility.Visible;
                    ProgText_Tab.Visibility = Visibility.Hidden;
                    if (MainWindowViewModel.deviceType == 0)
                    {
                        SerialDebugging_Tab.Visibility = Visibility.Visible;
                    }
                }
            }
            // The flag is flipped last, so the next click runs the other branch.
            AutoOperationFlag =! AutoOperationFlag;
        }
        #endregion

    }
}
