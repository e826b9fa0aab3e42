/*
 * Connects, reads and disconnects USB DFU devices for the main window, and mirrors a device's
 * option bytes into the window's controls. An interactive path (DfuConnect, then
 * OptionBytesReadHandle) and an auto path (DfuConnect_Auto, then OptionBytesReadHandle_Auto) both
 * end in SetOptionBytes. That method decodes the MainWindowViewModel.OptionBytes buffer into combo
 * boxes, text boxes and the checkbox lists held by productModels. Connection state lives in static
 * MainWindowViewModel flags (DfuDevice, DfuDeviceFlag, IspDevice, ProgDevice, isStopAuto).
 * DisConnectDfuDevice resets those flags and the UI. Two LostFocus handlers check typed
 * hexadecimal addresses and colour the text box red until the input passes.
 */
using BrivoBex.ViewModels;
using Microsoft.Win32;
using NLog;
using Panuon.UI.Silver;
using System;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace BrivoBex
{
    public partial class MainWindow : WindowX
    {
        #region 私有方法

        /// <summary>
        /// DFU断开连接
        /// </summary>
        private void DisConnectDfuDevice()
        {
            // Everything runs through Dispatcher.Invoke, so callers on worker threads can reach
            // the controls, and the call blocks until the UI thread has finished the reset.
            this.Dispatcher.Invoke(() =>
            {
                // The ISP and programmer connections are closed whatever isStopAuto holds; only
                // the UI and model reset below depends on it.
                if (MainWindowViewModel.IspDevice)
                {
                    ComClass.Isp_CloseDev();
                }
                if (MainWindowViewModel.ProgDevice)
                {
                    ProgClass.Prog_DeviceDisConnect();
                }
                // While an automatic run is active (isStopAuto false), only the hardware is
                // closed, and the selected device, loaded data and control states are left in
                // place for the next cycle.
                if (!MainWindowViewModel.isStopAuto) return;
                UserConfig_Special.Visibility = Visibility.Hidden;
                ChkDownload.Visibility = Visibility.Hidden;
                ChkCheck.IsEnabled = true;
                AutoChkCheck.IsEnabled = true;
                AutoChkDownload.Visibility = Visibility.Hidden;
                BtnCRCcheck.Visibility = Visibility.Hidden;
                // With DfuDevice back to null, the next DfuConnect call takes its connect branch
                // instead of its disconnect branch.
                MainWindowViewModel.DfuDevice = null;
                MainWindowViewModel.IspDevice = false;
                MainWindowViewModel.ProgDevice = false;
                MainWindowViewModel.IsM3101 = true;
                Read32VM = null;
                Read16VM = null;
                Read8VM = null;

                // Loaded read and download data is dropped, so nothing from the previous chip
                // carries over to the next device.
                productModels.DataList = null;
                productModels.DataListRead16Model = null;
                productModels.DataListRead8Model = null;
                productModels.DataReal = new byte[0];
                productModels.DataRealMutil = new byte[0];
                productModels.MultiDataList = null;
                productModels.DfuAddressList = null;
                MainWindowViewModel.MultiDataNumber = 0;
                productModels.UidAddress = "0x00000000";
                productModels.UidLegth = "0x00";
                // The connect button goes back to its connect caption, and the port, USB and
                // baud-rate selectors are unlocked for a new choice.
                this.ConnectBtn.SetResourceReference(ContentControl.ContentProperty, "BtnConnectText");
                UsbSelect.IsEnabled = true;
                UsbRefreshBtn.IsEnabled = true;
                ComSelect.IsEnabled = true;
                ComRefreshBtn.IsEnabled = true;
                BaudrateSelect.IsEnabled = true;
                ChipTypeSelect.Items.Clear();

                // The disconnect message is logged only if a DFU or ISP connection was actually
                // marked as established; repeated resets stay silent.
                if (MainWindowViewModel.DfuDeviceFlag || MainWindowViewModel.IspDeviceFlag)
                {
                    MainWindowViewModel.Logger.Info(FindResource("Info3"));
                }
                MainWindowViewModel.DfuDeviceFlag = false;
                MainWindowViewModel.IspDeviceFlag = false;
                ClearPM();
                DfuFileAddress.Visibility = Visibility.Hidden;
                // The device lists are refreshed only when CommucationTypeFlag is already true;
                // the flag is then forced to true, so a caller that cleared it skips exactly one
                // refresh.
                if (CommucationTypeFlag)
                {
                    ComRefreshBtn_Click(this, null);
                    UsbRefreshBtn_Click(this, null);
                }
                CommucationTypeFlag = true;
                // The read tab comes back unless both the M3101 flag is set and deviceType is 0.
                if (!MainWindowViewModel.M3101Flag|| MainWindowViewModel.deviceType != 0)
                {
                    ReadText_Tab.Visibility = Visibility.Visible;
                    ReadText_Tab.IsEnabled = true;
                }
                productModels.StatusValue = 100;
                productModels.DataAddressIsEnabled = true;
                productModels.FilePathDownLoad = "";
                ClearMultiDataInfo();
            });
        }

        /// <summary>
        /// 清除多烧录文件
        /// </summary>
        private void ClearMultiDataInfo()
        {
            // Each of the four multi-file download slots gets an empty path, the default start
            // address text "0x08000000", and a hidden row.
            productModels.FilePathDownLoad = "";
            ProgFilePathText1.Text = "";
            ProgFilePathText2.Text = "";
            ProgFilePathText3.Text = "";
            ProgFilePathText4.Text ="";
            ProgFilePathUpdateText1.Text = "0x08000000";
            ProgFilePathUpdateText2.Text = "0x08000000";
            ProgFilePathUpdateText3.Text = "0x08000000";
            ProgFilePathUpdateText4.Text = "0x08000000";
            ProgFile1.Visibility = Visibility.Hidden;
            ProgFile2.Visibility = Visibility.Hidden;
            ProgFile3.Visibility = Visibility.Hidden;
            ProgFile4.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// 断开设备连接
        /// </summary>
        private void DisConnectDevices()
        {
            // Tears down every channel that the flags show as open: the ISP port, the programmer
            // (disconnect before exit), the DFU USB handle, and the linked child process.
            this.Dispatcher.Invoke(() =>
            {
                if (MainWindowViewModel.IspDevice)
                {
                    ComClass.Isp_CloseDev();
                }
                if (MainWindowViewModel.ProgDevice)
                {
                    ProgClass.Prog_DeviceDisConnect();
                    ProgClass.Prog_DeviceExit();
                }
                if (MainWindowViewModel.deviceUsb != null)
                {
                    MainWindowViewModel.deviceUsb.Dfu_Close();
                }
                if (MainWindowViewModel.LinkDevice)
                {
                    // For a linked device, a single "q" line is written to the standard input of
                    // the child process held in the process field.
                    string str = "q";
                    process.StandardInput.WriteLine(str);
                }
            });
        }

        /// <summary>
        /// Auto-mode teardown: closes only the ISP port, logs two warnings, and clears AutoRunFlag;
        /// it leaves DFU and programmer state as it is.
        /// </summary>
        private void DisConnectDevices_Auto()
        {
            this.Dispatcher.Invoke(() =>
            {
                if (MainWindowViewModel.IspDevice)
                {
                    ComClass.Isp_CloseDev();
                }
                MainWindowViewModel.Logger.Warn(this.FindResource("Warn18"));
                MainWindowViewModel.Logger.Warn(this.FindResource("Warn19"));
                AutoRunFlag = false;
            });
        }

        /// <summary>
        /// 枚举到托辊器复制枚举信息到显示信息
        /// </summary>
        /// <param name="dd"></param>
        private void SetUSBContent(DfuDevice dd)
        {
            // Copies the enumerated device's descriptor fields into productModels for display, and
            // converts its flash size for later range checks.
            MainWindowViewModel.deviceFlashSize = FlashSizeConvert(dd.Flash);
            productModels.PID = dd.Pid;
            productModels.VID = dd.Vid;
            productModels.DeviceDFUName = dd.Name;
            productModels.USBVersion = dd.Version;
            productModels.Factory = dd.Factory;
            productModels.SerialNumberUsb = dd.SerialNumber;
            productModels.DeviceStringUsb = dd.DeviceString;
            productModels.DeviceDFUChipName = dd.Type;
            productModels.PacketLength = dd.Size;
            // L072Mark is a case-sensitive substring test on the chip type, so any type name that
            // contains "APM32L072" sets it.
            MainWindowViewModel.L072Mark = productModels.DeviceDFUChipName.Contains("APM32L072");
        }

        /// <summary>
        /// 枚举到托辊器选择复制枚举信息到显示信息
        /// </summary>
        /// <param name="dd"></param>
        private void SetUSBContentSelect(DfuDevice dd)
        {
            // Lighter version of SetUSBContent: it copies only PID, VID, manufacturer and chip
            // type, and leaves the flash size, serial and packet length alone.
            productModels.PID = dd.Pid;
            productModels.VID = dd.Vid;
            productModels.Factory = dd.Factory;
            productModels.DeviceDFUChipName = dd.Type;
            MainWindowViewModel.L072Mark = productModels.DeviceDFUChipName.Contains("APM32L072");
        }

        /// <summary>
        /// 读取DFU上Option bytes状态，成功后连接设备并下拉到相应芯片Flash空间
        /// </summary>
        private void DfuConnect()
        {
            // Works as a toggle. With no device bound it connects the device picked in UsbSelect;
            // with one already bound it disconnects. An empty enumeration always disconnects.
            if (MainWindowViewModel.deviceUsb.DfuDevices == null || MainWindowViewModel.deviceUsb.DfuDevices.Count < 1)
            {
                DisConnectDfuDevice();
                return;
            }
            ComboBoxItem ss = (ComboBoxItem)UsbSelect.SelectedItem;
            if (ss == null) return;
            if (MainWindowViewModel.DfuDevice == null)
            {
                // The device is matched by exact equality between its Content string and the
                // selected combo item's content; if nothing matches, DfuDevice stays null and the
                // method returns quietly.
                foreach (var dd in MainWindowViewModel.deviceUsb.DfuDevices)
                {
                    if(dd.Content == ss.Content.ToString())
                    {
                        MainWindowViewModel.DfuDevice = dd;
                        break;
                    }
                }
                if (MainWindowViewModel.DfuDevice == null) return;
                bool empty = false;
                // The chip type must appear in productDFUModels. An unsupported device is unbound,
                // an error is logged, and the USB list is refreshed.
                foreach (var pd in MainWindowViewModel.productDFUModels)
                {
                    if (pd.DeviceName == MainWindowViewModel.DfuDevice.Type)
                    {
                        empty = true;
                        break;
                    }
                }
                if (!empty)
                {
                    MainWindowViewModel.DfuDevice = null;
                    MainWindowViewModel.Logger.Error(this.FindResource("Warn23"));
                    UsbRefreshBtn_Click(this, null);
                    return;
                }
                SetUSBContent(MainWindowViewModel.DfuDevice);
                // Every "0x" or "0X" is removed from the device Id before the product description
                // lookup; for example "0x0413" becomes "0413".
                bool initResult = ReadProductInfo(MainWindowViewModel.DfuDevice.Id.Replace("0x", "").Replace("0X", ""));
                // If the product description fails to load, the device is disconnected; otherwise
                // the option bytes are read, and the read decides whether the connection is shown
                // as established.
                if (!initResult)
                {
                    DisConnectDfuDevice();
                    MainWindowViewModel.Logger.Error(this.FindResource("XmlError"));
                }
                else OptionBytesReadHandle();
            }
            else
            {
                DisConnectDfuDevice();
            }
        }

        /// <summary>
        /// Auto-mode connect. Returns true only if a matching supported device of the expected chip
        /// type is found, is not the unit recorded last time, and its option bytes read without
        /// protection.
        /// </summary>
        private bool DfuConnect_Auto()
        {
            if (MainWindowViewModel.deviceUsb != null)
            {
                MainWindowViewModel.deviceUsb.Dfu_Close();
            }
            // A fresh UsbClass is constructed each cycle after the old handle is closed, so
            // DfuDevices shows the devices present now.
            MainWindowViewModel.deviceUsb = new UsbClass();
            if (MainWindowViewModel.deviceUsb.DfuDevices == null || MainWindowViewModel.deviceUsb.DfuDevices.Count < 1)
            {
                return false;
            }
            ComboBoxItem ss = (ComboBoxItem)UsbSelect.SelectedItem;
            // With no USB selection, automatic mode cannot continue, so isStopAuto is set and the
            // next DisConnectDfuDevice does a full reset.
            if (ss == null)
            {
                MainWindowViewModel.isStopAuto = true;
                return false;
            }
            bool haveDevice = false;
            foreach (var dd in MainWindowViewModel.deviceUsb.DfuDevices)
            {
                if (dd.Content == ss.Content.ToString())
                {
                    MainWindowViewModel.DfuDevice = dd;
                    haveDevice = true;
                    break;
                }
            }
            if (!haveDevice) return false;
            haveDevice = false;
            foreach (var pd in MainWindowViewModel.productDFUModels)
            {
                if (pd.DeviceName == MainWindowViewModel.DfuDevice.Type)
                {
                    haveDevice = true;
                    break;
                }
            }
            if (!haveDevice) return false;
            // A device whose serial number, device string and version all equal the stored ones is
            // treated as the unit just processed and is rejected. For example, the same board
            // still plugged in yields false until a different one appears.
            if(MainWindowViewModel.DfuDevice.SerialNumber.Equals(productModels.SerialNumberUsb) && MainWindowViewModel.DfuDevice.DeviceString.Equals(productModels.DeviceStringUsb) && MainWindowViewModel.DfuDevice.Version.Equals(productModels.USBVersion))
            {
                return false;
            }
            // The new device must have exactly the chip type recorded from the previous
            // connection, so one auto run stays on one chip model.
            if (!MainWindowViewModel.DfuDevice.Type.Equals(productModels.DeviceDFUChipName)) return false;
            SetUSBContent(MainWindowViewModel.DfuDevice);
            // A description load failure stops automatic mode: isStopAuto is set before
            // DisConnectDfuDevice, so the disconnect runs its full reset.
            bool initResult =  ReadProductInfo(MainWindowViewModel.DfuDevice.Id.Replace("0x", "").Replace("0X",""));
            if (!initResult)
            {
                MainWindowViewModel.isStopAuto = true;
                DisConnectDfuDevice();
                MainWindowViewModel.Logger.Error(this.FindResource("XmlError"));
                return false;
            }
            else return OptionBytesReadHandle_Auto();
        }

        private bool OptionBytesReadHandle_Auto()
        {
            // OptionsSize holds a hexadecimal string; for example "10" parses to 16 bytes to read
            // from OptionsStartAddress. The result code picks the branch below, and codes other
            // than 0 to 3 fall through to false.
            int result = MainWindowViewModel.deviceUsb.CheckReadProtect(productModels.OptionsStartAddress, Convert.ToInt32(productModels.OptionsSize,16));
            switch (result)
            {
                case 0:
                    // A read-protected device is not handled in auto mode: a warning is logged and
                    // false is returned, with no prompt and no unprotect attempt.
                    if (UsbClass.dfuReadProtect)
                    {
                        MainWindowViewModel.Logger.Warn(this.FindResource("Warn2"));
                        return false;
                    }
                    // The first successful read marks the DFU connection and logs the connect
                    // message. Later reads log a different message and refresh the option-byte
                    // string before the controls are updated.
                    if (!MainWindowViewModel.DfuDeviceFlag)
                    {
                        MainWindowViewModel.DfuDeviceFlag = true;
                        MainWindowViewModel.Logger.Info(this.FindResource("Info2"));
                    }
                    else
                    {
                        MainWindowViewModel.Logger.Info(this.FindResource("Info4"));
                        SetOptionbytesString();
                    }
                    SetOptionBytes();
                    return true;
                case 1:
                    MainWindowViewModel.Logger.Error(this.FindResource("XmlError"));
                    break;
                case 2:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error2"));
                    break;
                case 3:
                    // Only result code 3 also disconnects. Codes 1 and 2 just log, and the device
                    // stays bound.
                    MainWindowViewModel.Logger.Error(this.FindResource("Error1"));
                    DisConnectDfuDevice();
                    break;
            }
            return false;
        }

        private void OptionBytesReadHandle()
        {
            // Interactive counterpart of OptionBytesReadHandle_Auto, using the same result codes.
            // On read protection it asks the user instead of failing silently.
            int result = MainWindowViewModel.deviceUsb.CheckReadProtect(productModels.OptionsStartAddress, Convert.ToInt32(productModels.OptionsSize,16));
            switch (result)
            {
                case 0:
                    if (UsbClass.dfuReadProtect)
                    {
                        // If the user agrees to remove read protection, RemoveDfuReadProtect runs.
                        // If the user declines, the device is still shown as connected (button
                        // caption, locked selectors, DfuDeviceFlag), but with a warning and
                        // without decoding option bytes.
                        ProtectEventHandle();
                        if (MessageBoxResult.Yes == MessageBox.Show(this.FindResource("Warn0").ToString(), this.FindResource("Warn1").ToString(), MessageBoxButton.YesNo))
                        {
                            RemoveDfuReadProtect();
                        }
                        else
                        {
                            this.ConnectBtn.SetResourceReference(ContentControl.ContentProperty, "BtnDisConnectText");
                            this.UsbSelect.IsEnabled = false;
                            this.UsbRefreshBtn.IsEnabled = false;
                            MainWindowViewModel.DfuDeviceFlag = true;
                            MainWindowViewModel.Logger.Warn(this.FindResource("Warn2"));
                        }
                        return;
                    }
                    if (!MainWindowViewModel.DfuDeviceFlag)
                    {
                        // On first connection the selectors are locked, and the 32-bit read view
                        // is selected by setting the radio button and calling its click handler
                        // directly, since setting IsChecked alone does not invoke that handler.
                        this.ConnectBtn.SetResourceReference(ContentControl.ContentProperty, "BtnDisConnectText");
                        UsbSelect.IsEnabled = false;
                        UsbRefreshBtn.IsEnabled = false;
                        Radio32ReadText.IsChecked = true;
                        Radio32ReadText_Click(this, null);
                        MainWindowViewModel.DfuDeviceFlag = true;
                        MainWindowViewModel.Logger.Info(this.FindResource("Info2"));
                    }
                    else
                    {
                        MainWindowViewModel.Logger.Info(this.FindResource("Info4"));
                        SetOptionbytesString();
                    }
                    SetOptionBytes();
                    break;
                case 1:
                    MainWindowViewModel.Logger.Error(this.FindResource("XmlError"));
                    break;
                case 2:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error2"));
                    break;
                case 3:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error1"));
                    DisConnectDfuDevice();
                    break;
            }
        }


        /// <summary>
        /// 设置Option bytes值
        /// </summary>
        private void SetOptionBytes()
        {
            // The four list properties are detached from productModels while their items are
            // edited, and the finally block reattaches them even on an early return or exception.
            // Because vmWRP may be swapped for the SPR-mode list, the list that ends up in
            // WriteProtectList can differ from the one taken here.
            var vmUserConfig = productModels.UserConfigList;
            var vmF003UserConfig = productModels.UserF003ConfigList;
            var vmKeyUserConfig = productModels.UserKeyConfigList;
            var vmWRP = productModels.WriteProtectList;
            productModels.UserConfigList = null;
            productModels.UserF003ConfigList = null;
            productModels.UserKeyConfigList = null;
            productModels.WriteProtectList = null;
            // Each return inside this lambda leaves only the lambda. It skips the remaining items
            // and the write-protect thread, but the finally block still restores the lists.
            this.Dispatcher.Invoke(() => 
            {
                try
                {
                // tempInt, wrLength and temp8 persist across loop items. The write-protection case
                // relies on this to keep numbering checkbox names across several items that share
                // an address.
                int tempInt = 0;
                int wrLength = 0;
                CheckBoxOptionModel temp8 = null;
                // Decoding needs both a non-empty option-byte definition list and a non-empty
                // OptionBytes buffer read from the device; otherwise Error27 is logged.
                if (MainWindowViewModel.productOptionBytes != null && MainWindowViewModel.productOptionBytes.Count > 0 && MainWindowViewModel.OptionBytes != null && MainWindowViewModel.OptionBytes.Length != 0)
                {
                    foreach (var item in MainWindowViewModel.productOptionBytes)
                    {
                        //搜索是否有对应类别与名称的Option bytes
                        int[] result1 = OptionBytesHandle.GetOptionByteIndex(item.CategoryName, item.Name, productModels.OptionsStartAddress);
                        // The lookup result is used as [0] = byte index into OptionBytes, [1] =
                        // field width in bits, [2] = bit offset inside that byte. Any item that
                        // cannot be located stops all decoding.
                        if (result1==null||result1.Length<1)
                        {
                            MainWindowViewModel.Logger.Error(this.FindResource("Error27"));
                            return;
                        }
                        switch (item.CategoryName)
                        {
                            //更新RDP
                            case "Read Out Protection":
                                if (item.Name == "RPROT")
                                {
                                    var result = OptionBytesHandle.GetOptionByteValue(item.CategoryName, item.Name);
                                    if (result == null)
                                    {
                                        MainWindowViewModel.Logger.Error(this.FindResource("Error27"));
                                        return;
                                    }
                                    foreach (var t in result)
                                    {
                                        // Each candidate RDP value is parsed as hexadecimal and
                                        // compared with the whole byte; the first match becomes
                                        // the combo selection.
                                        if (Convert.ToInt32(t.Value, 16) == MainWindowViewModel.OptionBytes[result1[0]])
                                        {
                                            CmbRDP.SelectedItem = t.Value;
                                            break;
                                        }
                                    }
                                    // If no candidate matched and no selection is present, the
                                    // second entry (index 1) is selected, provided there are at
                                    // least two candidates.
                                    if (CmbRDP.SelectedItem == null && result.Count >= 2)
                                    {
                                        CmbRDP.SelectedIndex = 1;
                                    }
                                }
                                break;
                            //更新PCROP
                            case "PCROP Protection":
                                if (item.Name == "WPROTSEL")
                                {
                                    //更改界面相关状态
                                    foreach (ValueModel valueModel in vmUserConfig)
                                    {
                                        if (valueModel.Value == item.Name)
                                        {
                                            // Tests one bit. For example, byte 0x80 with offset 7
                                            // gives (0x80 >> 7) & 1 = 1, which checks the box and
                                            // switches to SPR mode.
                                            tempInt = MainWindowViewModel.OptionBytes[result1[0]] >> result1[2] & 1;
                                            valueModel.CheckedStatus = tempInt==1;
                                            //处理SPR模式下写保护问题
                                            if (tempInt == 1)
                                            {
                                                MainWindowViewModel.WriteProtectSPRMode = 1;
                                                if (WriteProtectListSPRMode != null && WriteProtectListSPRMode.Count > 0)
                                                {
                                                    // In SPR mode the write-protect checkboxes come from
                                                    // WriteProtectListSPRMode. Only write-protection
                                                    // items that follow this one in productOptionBytes
                                                    // use the swapped list, and it is what the finally
                                                    // block stores.
                                                    vmWRP = WriteProtectListSPRMode;
                                                }
                                                else
                                                {
                                                    MainWindowViewModel.Logger.Error(this.FindResource("Error27"));
                                                    return;
                                                }
                                            }
                                            else
                                            {
                                                MainWindowViewModel.WriteProtectSPRMode = 0;
                                            }
                                            break;
                                        }
                                    }
                                }
                                break;
                            //更新BOR
                            case "BOR Level":
                                if (item.Name == "BOR_LEV")
                                {
                                    var result = OptionBytesHandle.GetOptionByteValue(item.CategoryName, item.Name);
                                    if (result == null)
                                    {
                                        MainWindowViewModel.Logger.Error(this.FindResource("Error27"));
                                        return;
                                    }
                                    tempInt = 0;
                                    bool hasdata = false;
                                    // Builds a mask of result1[1] low bits. For example, a width
                                    // of 3 gives 1 + 2 + 4 = 7.
                                    for (int i = 0; i < result1[1]; i++)
                                    {
                                        tempInt += (int)Math.Pow(2, i);
                                    }
                                    // Shift and mask pull out the field. For example, byte 0x2C
                                    // (44) with offset 2 and width 3 gives (44 >> 2) & 7 = 11 & 7
                                    // = 3, which is then looked up among the candidate values.
                                    tempInt = MainWindowViewModel.OptionBytes[result1[0]] >> result1[2] & tempInt;
                                    foreach (var t in result)
                                    {
                                        if (Convert.ToInt32(t.Value, 16) == tempInt)
                                        {
                                            BORLEV.SelectedItem = t.Value;
                                            hasdata = true;
                                            break;
                                        }
                                    }
                                    // A field value that matches no candidate falls back to the
                                    // first BOR entry.
                                    if (!hasdata)
                                    {
                                        BORLEV.SelectedIndex = 0;
                                    }
                                }
                                break;
                            //更新用户配置项
                            case "User Configuration":
                                if (item.ParametersName == "USR_Config")
                                {
                                    foreach (F003ValueModel valueModel in vmF003UserConfig)
                                    {
                                        if (valueModel.F003Name == item.Name)
                                        {
                                            // A USR_Config entry shows its whole byte as uppercase
                                            // hex; for example 0x5a is shown as "0x5A".
                                            tempInt = MainWindowViewModel.OptionBytes[result1[0]];
                                            valueModel.F003Value = "0x" + Convert.ToString(tempInt, 16).ToUpper();
                                            break;
                                        }
                                    }
                                }
                                else if (item.ParametersName == "USR_SWD")
                                {
                                    var result = OptionBytesHandle.GetOptionByteValue(item.CategoryName, item.Name);
                                    if (result == null)
                                    {
                                        MainWindowViewModel.Logger.Error(this.FindResource("Error27"));
                                        return;
                                    }
                                    tempInt = MainWindowViewModel.OptionBytes[result1[0]];
                                    // Fields wider than one byte are put together big-endian from
                                    // consecutive bytes. For example, a 16-bit field with bytes
                                    // 0x5A then 0xA5 gives (0x5A << 8) + 0xA5 = 0x5AA5.
                                    wrLength = result1[1] / 8;
                                    if (wrLength > 1)
                                    {
                                        for (int i = 1; i < wrLength; i++)
                                        {
                                            tempInt = tempInt << 8;
                                            tempInt = tempInt + MainWindowViewModel.OptionBytes[result1[0] + i];
                                        }
                                    }
                                    bool hasdata = false;
                                    foreach (var t in result)
                                    {
                                        // SWD candidates are matched on RealValue, not Value,
                                        // while the combo is given the display Value.
                                        if (Convert.ToInt32(t.RealValue, 16) == tempInt)
                                        {
                                            CmbSWD.SelectedItem = t.Value;
                                            hasdata = true;
                                            break;
                                        }
                                    }
                                    // An unmatched SWD value selects the third combo entry (index
                                    // 2).
                                    if (!hasdata)
                                    {
                                        CmbSWD.SelectedIndex = 2;
                                    }
                                }
                                else if (item.ParametersName == "USER_KEY")
                                {
                                    foreach (F003ValueModel valueModel in vmKeyUserConfig)
                                    {
                                        if (valueModel.F003Name == item.Name)
                                        {
                                            // USER_KEY fields use the same big-endian multi-byte
                                            // assembly as USR_SWD, and are written into the key
                                            // list as uppercase hex.
                                            tempInt = MainWindowViewModel.OptionBytes[result1[0]];
                                            wrLength = result1[1] / 8;
                                            if (wrLength > 1)
                                            {
                                                for (int i = 1; i < wrLength; i++)
                                                {
                                                    tempInt = tempInt << 8;
                                                    tempInt = tempInt + MainWindowViewModel.OptionBytes[result1[0] + i];
                                                }
                                            }
                                            valueModel.F003Value = "0x" + Convert.ToString(tempInt, 16).ToUpper();
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    foreach (ValueModel valueModel in vmUserConfig)
                                    {
                                        // In M3101 mode (M3101Flag and IsM3101 set, deviceType 0),
                                        // a user option is a multi-byte value. Its checkbox is
                                        // checked when the value differs from the first RealValue
                                        // entry (split on ';') that is neither empty nor the
                                        // literal "0x55667788".
                                        if (MainWindowViewModel.M3101Flag && MainWindowViewModel.IsM3101 && MainWindowViewModel.deviceType == 0 )
                                        {
                                            if (valueModel.Value == item.Name)
                                            {
                                                tempInt = MainWindowViewModel.OptionBytes[result1[0]];
                                                wrLength = result1[1] / 8;
                                                if (wrLength > 1)
                                                {
                                                    for (int i = 1; i < wrLength; i++)
                                                    {
                                                        tempInt = tempInt << 8;
                                                        tempInt = tempInt + MainWindowViewModel.OptionBytes[result1[0] + i];
                                                    }
                                                }
                                                var values = valueModel.RealValue.Split(';');
                                                foreach (var subvalue in values)
                                                {
                                                    if (subvalue != "0x55667788" && subvalue != "")
                                                    {
                                                        valueModel.CheckedStatus = tempInt != Convert.ToInt32(subvalue, 16);
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        else{
                                            // In every other mode a user option is a single bit at
                                            // result1[2], and its checkbox follows that bit.
                                            if (valueModel.Value == item.Name)
                                            {
                                                tempInt = MainWindowViewModel.OptionBytes[result1[0]] >> result1[2] & 1;
                                                valueModel.CheckedStatus = tempInt == 1;
                                                break;
                                            }
                                        }
                                    }
                                }
                                break;
                            //更新写保护
                            case "Write Protection":
                                // temp1 counts bits into the current byte, temp2 counts bytes past
                                // result1[0], and writeProtectCount counts the bits consumed for
                                // this item, up to result1[1].
                                int temp1 = 0, temp2 = 0,writeProtectCount = 0;
                                int bitOffset = result1[2];
                                // wrLength is the suffix in checkbox names such as "WRP_0". It
                                // restarts at 0 on a new address, or when the item has a
                                // BitConfig. When an item shares the previous item's address and
                                // has an empty BitConfig, it continues from where the previous
                                // item stopped, for example WRP_8 after WRP_0 to WRP_7.
                                bool newAddress = temp8 == null || temp8.Address != item.Address;
                                if (newAddress)
                                {
                                    wrLength = 0;
                                }
                                else if (item.BitConfig!= "") 
                                {
                                    wrLength = 0;
                                }
                                foreach (ValueModel valueModel in vmWRP)
                                {
                                    if(valueModel.Value == item.ParametersName + "_" + wrLength.ToString())
                                    {
                                        // Operator precedence gives (byte >> (bitOffset + temp1))
                                        // & 1. For example, with offset 6 and 4 bits, the bits
                                        // read are bit 6 and bit 7 of the first byte, then bits 0
                                        // and 1 of the next byte.
                                        tempInt = MainWindowViewModel.OptionBytes[result1[0] + temp2] >> bitOffset + temp1 & 1;
                                        valueModel.CheckedStatus = tempInt == 1;
                                        temp1++;
                                        writeProtectCount++;
                                        wrLength++;
                                        // Crossing a byte boundary moves to the next byte and
                                        // resets both the running bit and the starting offset, so
                                        // the rest of the field is read from bit 0 upward.
                                        if ((bitOffset + temp1) % 8 == 0)
                                        {
                                            temp2++;
                                            temp1 = 0;
                                            bitOffset = 0;
                                        }
                                        // The loop stops once result1[1] checkboxes have been set,
                                        // even if the list holds more matching names.
                                        if (writeProtectCount >= result1[1])
                                        {
                                            break;
                                        }
                                    }
                                }
                                // The item is remembered so the next write-protection item can
                                // tell whether it continues the same address.
                                temp8 = item;
                                break;
                            //更新用户数据
                            case "User Data":
                                // User data bytes are shown whole, as uppercase hex, in the Data0
                                // or Data1 text box; other names in this category are ignored.
                                tempInt = MainWindowViewModel.OptionBytes[result1[0]];
                                if (item.Name == "Data0")
                                {
                                    TxtData0.Text = "0x" + Convert.ToString(tempInt, 16).ToUpper();
                                }else if(item.Name == "Data1")
                                {
                                    TxtData1.Text = "0x" + Convert.ToString(tempInt, 16).ToUpper();
                                }
                                break;
                        }
                    }

                    // Write-protect post-processing runs on a separate thread started after all
                    // items have been decoded, so it does not block the dispatcher call.
                    Thread thread = new Thread(OptionBytesHandle.WriteProtectHandle);
                    thread.Start();
                }
                else
                {
                    MainWindowViewModel.Logger.Error(this.FindResource("Error27"));
                }
                }
                finally
                {
                    productModels.UserConfigList = vmUserConfig;
                    productModels.UserF003ConfigList = vmF003UserConfig;
                    productModels.UserKeyConfigList = vmKeyUserConfig;
                    productModels.WriteProtectList = vmWRP;
                }
            });
        }

        #endregion


        #region 地址输入回调函数

        /// <summary>
        /// 查询地址失去焦点事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AddressReadText_LostFocus(object sender, RoutedEventArgs e)
        {
            // For a linked device the typed address is handed to Readlinkdata, and no format check
            // or colouring happens here.
            if (MainWindowViewModel.LinkDevice)
            {
                Readlinkdata();
                return;
            }
            int result = ControlUtils.ReadAddressTextHandle(AddressReadText.Text);
            // The box turns red first and goes back to black only when the check returns 0.
            // Results 1 and 2 log different errors, and any other result leaves it red without a
            // message.
            AddressReadText.Foreground = Brushes.Red;
            switch (result)
            {
                case 0:
                    AddressReadText.Foreground = Brushes.Black;
                    break;
                case 1:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error4"));
                    break;
                case 2:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error3"));
                    break;
            }
        }

        /// <summary>
        /// 更新文件起始地址失去焦点事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TxtStartAddressUpdateText_LostFocus(object sender, RoutedEventArgs e)
        {
            // The check result is stored in StartAddressResult for use elsewhere, before the
            // alignment test below, so a misaligned address can still have result 0 there.
            StartAddressResult = ControlUtils.AddressTextHandle(TxtStartAddressUpdateText.Text);
            TxtStartAddressUpdateText.Foreground = Brushes.Red;
            switch (StartAddressResult)
            {
                case 0: break;
                case 1:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error4"));
                    return;
                case 2:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error3"));
                    return;
            }
            try
            {
                // The text is parsed as hexadecimal (a "0x" prefix is accepted) and must be 4-byte
                // aligned. For example, "0x08000004" passes and turns black, while "0x08000002"
                // logs Error33 and stays red.
                int tempResult = Convert.ToInt32(TxtStartAddressUpdateText.Text, 16);
                if (tempResult % 4 != 0)
                {
                    MainWindowViewModel.Logger.Error(this.FindResource("Error33"));
                    return;
                }
            }
            catch
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error3"));
                return;
            }
            TxtStartAddressUpdateText.Foreground = Brushes.Black;
        }
        #endregion
    }
}
