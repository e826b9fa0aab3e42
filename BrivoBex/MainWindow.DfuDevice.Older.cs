/*
 * Connects to and disconnects from a USB DFU device in the main window. It also shuts down the
 * serial ISP and programmer links, resets the device state held in productModels and
 * MainWindowViewModel, loads option bytes into the UI, and checks the address and length text
 * boxes. DfuConnect matches the UsbSelect choice to an enumerated DfuDevice and checks that its
 * chip type is listed in productDFUModels. It then fills productModels through SetUSBContent and
 * ReadProductInfo, and hands off to OptionBytesReadHandle, which calls CheckReadProtect and, on
 * success, SetOptionBytes. DfuConnect_Auto and OptionBytesReadHandle_Auto follow the same path
 * without dialogs and return a bool for automatic reconnection. DisConnectDfuDevice runs on the UI
 * thread, and it does the full reset only when MainWindowViewModel.isStopAuto is true.
 */
using BrivoBex.ViewModels;
using Panuon.UI.Silver;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrivoBex
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : WindowX
    {
        /// <summary>
        /// 清空productModels
        /// </summary>
        private void ClearPM()
        {
            // Clears the descriptor fields of the connected device: strings become empty and lists
            // become null. A few fields get defaults instead, so a later read starts from known
            // values rather than blanks.
            productModels.PID = "";
            productModels.VID = "";
            productModels.DeviceDFUName = "";
            productModels.DeviceID = "";
            // deviceIDProg lives on MainWindowViewModel rather than productModels, and it is reset
            // to 0x0fff here, not to zero.
            MainWindowViewModel.deviceIDProg = 0x0fff;
            // FlashSize and DataLengthRead go back to the hex text "0x0400" rather than an empty
            // string, so their text boxes still hold a parsable value after a disconnect.
            productModels.FlashSize = "0x0400";
            productModels.USBVersion = "";
            productModels.Factory = "";
            productModels.SerialNumberUsb = "";
            productModels.DeviceStringUsb = "";
            productModels.DeviceDFUChipName = "";
            productModels.PacketLength = "";
            MainWindowViewModel.DeviceIspChipname = string.Empty;
            productModels.DataLengthRead = "0x0400";
            productModels.DeviceType = "";
            // All four start-address fields (flash, write begin, read begin and program begin) are
            // reset to the same APM32StartAdress value.
            productModels.FlashStartAddress = MainWindowViewModel.APM32StartAdress;
            productModels.BeginAddress = MainWindowViewModel.APM32StartAdress;
            productModels.ReadBeginAddress = MainWindowViewModel.APM32StartAdress;
            productModels.BeginAddressProg = MainWindowViewModel.APM32StartAdress;
            productModels.EraseData = null;
            productModels.FWVersion = "";
            productModels.RDPList = null;
            productModels.RDPListToolTip = "";
            productModels.BORLEVList = null;
            productModels.BORLEVListToolTip = "";
            // These flags are strings, not bools, and "Hidden" marks the BOR level and user data
            // parts as hidden until option bytes are read again.
            productModels.BORLEVFlag = "Hidden";
            productModels.UserDataFlag = "Hidden";
            productModels.UserConfigList = null;
            productModels.UserF003ConfigList = null;
            productModels.WriteProtectList = null;
            // This list is a MainWindow member, not part of productModels. SetOptionBytes switches
            // to it when the WPROTSEL bit is set, and it logs Error27 if the list is null or empty
            // at that point.
            WriteProtectListSPRMode = null;
            productModels.DfuAddressList = null;
            productModels.CurrentFWVersion = "";
            productModels.LatestFWVersion = "";
            MainWindowViewModel.FlashSector = null;

        }

        /// <summary>
        /// 断开DFU设备
        /// </summary>
        private void DisConnectDfuDevice()
        {
            // Dispatcher.Invoke runs the lambda synchronously on the UI thread, so a worker thread
            // can call this method and will block until the reset has finished.
            Dispatcher.Invoke(new Action(() =>
            {
                //断开串口设备
                if (MainWindowViewModel.IspDevice)
                {
                    // The serial ISP and programmer links are closed before the isStopAuto check,
                    // so they are shut even when the rest of the reset is skipped.
                    ComClass.Isp_CloseDev();
                }
                // 断开下载串口设备
                if (MainWindowViewModel.ProgDevice)
                {
                    ProgClass.Prog_DeviceDisConnect();
                }
                // While isStopAuto is false, the method stops after closing the links and keeps
                // DfuDevice, the flags, the buffers and the stored USB serial, string and version.
                // DfuConnect_Auto compares the next device against those stored values.
                if (MainWindowViewModel.isStopAuto == false)
                {
                    return;
                }
                MainWindowViewModel.DfuDevice = null;
                MainWindowViewModel.IspDevice = false;
                MainWindowViewModel.ProgDevice = false;

                Read32VM = null;
                Read16VM = null;
                Read8VM = null;

                productModels.DataList = null;
                productModels.DataListRead16Model = null;
                productModels.DataListRead8Model = null;
                // The data buffers become empty arrays rather than null, so code that reads their
                // Length after a disconnect sees zero instead of a null.
                productModels.DataReal = new byte[0];
                productModels.DataRealMutil = new byte[0];
                productModels.MultiDataList = null;
                productModels.DfuAddressList = null;
                MainWindowViewModel.MultiDataNumber = 0x00;
                // The UID address and length go back to zero in the same hex-text form that the
                // text boxes use.
                productModels.UidAddress = "0x00000000";
                productModels.UidLegth = "0x00";

                // Restores the connect caption and re-enables both the USB and COM selectors,
                // undoing what OptionBytesReadHandle disables on connect.
                ConnectBtn.SetResourceReference(ContentProperty, "BtnConnectText");
                UsbSelect.IsEnabled = true;
                UsbRefreshBtn.IsEnabled = true;
                ComSelect.IsEnabled = true;
                ComRefreshBtn.IsEnabled = true;
                ChipTypeSelect.Items.Clear();
                // Info3 is logged only if a DFU or ISP connection was flagged. The flags are
                // cleared just after, so a second disconnect in a row logs nothing.
                if (MainWindowViewModel.DfuDeviceFlag || MainWindowViewModel.IspDeviceFlag)
                {
                    MainWindowViewModel.Logger.Info(FindResource("Info3"));
                }
                MainWindowViewModel.DfuDeviceFlag = false;
                MainWindowViewModel.IspDeviceFlag = false;

                // ClearPM runs after the flags are cleared, so it also resets FlashSize, the start
                // addresses and the option lists to their defaults.
                ClearPM();

                DfuFileAddress.Visibility = Visibility.Collapsed;

                // Both port lists are refreshed only if CommucationTypeFlag is true, and the flag
                // is then set back to true. A caller that sets it to false therefore skips exactly
                // one refresh.
                if (CommucationTypeFlag)
                {
                    ComRefreshBtn_Click(this, null);
                    UsbRefreshBtn_Click(this, null);
                }
                CommucationTypeFlag = true;
                // StatusValue is set to 100 and the data address input is re-enabled, so the
                // status shows as idle after a disconnect.
                productModels.StatusValue = 100;
                productModels.DataAddressIsEnabled = true;
                productModels.FilePathDownLoad = "";
                ClearMultiDataInfo();
            }));
        }


        /// <summary>
        /// Resets the four program-file slots: each path text is cleared, each address text goes
        /// back to 0x08000000 and each panel is collapsed. It sets WPF controls directly, so it
        /// must run on the UI thread, as it does from DisConnectDfuDevice.
        /// </summary>
        private void ClearMultiDataInfo()
        {
            productModels.FilePathDownLoad = "";
            ProgFilePathText1.Text = "";
            ProgFilePathText2.Text = "";
            ProgFilePathText3.Text = "";
            ProgFilePathText4.Text = "";
            ProgFilePathUpdateText1.Text = "0x08000000";
            ProgFilePathUpdateText2.Text = "0x08000000";
            ProgFilePathUpdateText3.Text = "0x08000000";
            ProgFilePathUpdateText4.Text = "0x08000000";
            ProgFile1.Visibility = Visibility.Collapsed;
            ProgFile2.Visibility = Visibility.Collapsed;
            ProgFile3.Visibility = Visibility.Collapsed;
            ProgFile4.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// 断开设备
        /// </summary>
        private void DisConnectDevices()
        {
            // Closes every link that is open: the ISP port, the programmer (disconnect, then exit)
            // and the USB DFU handle. Unlike DisConnectDfuDevice, it resets no state and no UI.
            Dispatcher.Invoke(new Action(() =>
            {
                //断开串口设备
                if (MainWindowViewModel.IspDevice)
                {
                    ComClass.Isp_CloseDev();
                }
                // 断开下载串口设备
                if (MainWindowViewModel.ProgDevice)
                {
                    ProgClass.Prog_DeviceDisConnect();
                    ProgClass.Prog_DeviceExit();
                }
                // 断开USB设备
                if (MainWindowViewModel.deviceUsb != null)
                {
                    // deviceUsb is closed but kept. DfuConnect_Auto closes it again before
                    // replacing it with a new UsbClass.
                    MainWindowViewModel.deviceUsb.Dfu_Close();
                }
            }));
        }

        /// <summary>
        /// 断开设备
        /// </summary>
        private void DisConnectDevices_Auto()
        {
            // Used when auto-run stops. It closes only the serial ISP link, logs Warn18 and
            // Warn19, and clears AutoRunFlag, leaving the USB and programmer connections as they
            // are.
            Dispatcher.Invoke(new Action(() =>
            {
                //断开串口设备
                if (MainWindowViewModel.IspDevice)
                {
                    ComClass.Isp_CloseDev();
                }
                MainWindowViewModel.Logger.Warn(FindResource("Warn18"));
                MainWindowViewModel.Logger.Warn(FindResource("Warn19"));
                AutoRunFlag = false;
            }));
        }

        /// <summary>
        /// Copies every descriptor of the chosen device into productModels, and converts its flash
        /// value with FlashSizeConvert into deviceFlashSize. DfuConnect_Auto later compares
        /// SerialNumberUsb, DeviceStringUsb, USBVersion and DeviceDFUChipName against the next
        /// device.
        /// </summary>
        private void SetUSBContent(DfuDevice dd)
        {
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
            // L072Mark is set on both branches, so a flag left by an earlier APM32L072 device
            // never carries over. Contains is a case-sensitive ordinal match, so only the exact
            // text "APM32L072" inside the type counts.
            if (productModels.DeviceDFUChipName.Contains("APM32L072"))
            {
                MainWindowViewModel.L072Mark = true;
            }
            else
            {
                MainWindowViewModel.L072Mark = false;
            }
        }

        /// <summary>
        /// Copies only PID, VID, factory and chip type, and updates L072Mark the same way. Flash
        /// size, name, serial number and packet length stay untouched.
        /// </summary>
        private void SetUSBContentSelect(DfuDevice dd)
        {
            productModels.PID = dd.Pid;
            productModels.VID = dd.Vid;
            productModels.Factory = dd.Factory;
            productModels.DeviceDFUChipName = dd.Type;
            if (productModels.DeviceDFUChipName.Contains("APM32L072"))
            {
                MainWindowViewModel.L072Mark = true;
            }
            else
            {
                MainWindowViewModel.L072Mark = false;
            }
        }


        /// <summary>
        /// DFU设备连接
        /// </summary>
        private void DfuConnect()
        {
            // With no enumerated DFU devices, this does a disconnect instead of a connect.
            if (MainWindowViewModel.deviceUsb.DfuDevices == null || MainWindowViewModel.deviceUsb.DfuDevices.Count < 1)
            {
                DisConnectDfuDevice();
                return;
            }
            // The selected item must be a ComboBoxItem, or the cast throws. With nothing selected,
            // the method returns without changing any state.
            ComboBoxItem cbi = (ComboBoxItem)UsbSelect.SelectedItem;

            if (cbi == null)
            {
                return;
            }
            // Acts as a toggle: with no current DfuDevice it connects, and with one already set it
            // disconnects.
            if (MainWindowViewModel.DfuDevice == null)
            {
                foreach (DfuDevice dd in MainWindowViewModel.deviceUsb.DfuDevices)
                {
                    // The device is found by comparing its Content string with the combo box
                    // item's content, and the first match wins.
                    if (dd.Content == cbi.Content.ToString())
                    {
                        MainWindowViewModel.DfuDevice = dd;
                        break;
                    }
                }
                // No device matched the selection, so DfuDevice stays null and nothing is logged.
                if (MainWindowViewModel.DfuDevice == null)
                {
                    return;
                }

                //是否在APM.xml中有该设备
                bool isHave = false;
                // The device's Type must equal a DeviceName in productDFUModels. Otherwise
                // DfuDevice is set back to null, Warn23 is logged and the USB list is refreshed.
                foreach (ProductDFUISPModel pdm in MainWindowViewModel.productDFUModels)
                {
                    if (pdm.DeviceName == MainWindowViewModel.DfuDevice.Type)
                    {
                        isHave = true;
                        break;
                    }
                }
                if (!isHave)
                {
                    MainWindowViewModel.DfuDevice = null;
                    MainWindowViewModel.Logger.Error(FindResource("Warn23"));
                    UsbRefreshBtn_Click(this, null);
                    return;
                }
                SetUSBContent(MainWindowViewModel.DfuDevice);
                // Every "0x" or "0X" in the Id is removed before the lookup, so "0x0410" becomes
                // "0410". If the lookup fails, the device is disconnected and XmlError is logged.
                if (!ReadProductInfo(MainWindowViewModel.DfuDevice.Id.Replace("0x", "").Replace("0X", "")))
                {
                    DisConnectDfuDevice();
                    MainWindowViewModel.Logger.Error(FindResource("XmlError"));
                    return;
                }
                // The connection is finished here: the read-protection check and the option-byte
                // load decide whether the UI switches to the connected state.
                OptionBytesReadHandle();
            }
            else
            {
                DisConnectDfuDevice();
            }
        }

        /// <summary>
        /// DFU设备连接自动重连
        /// </summary>
        private bool DfuConnect_Auto()
        {
            // Closes the previous UsbClass and creates a new one, so the DFU device list is
            // enumerated again. The method returns true only when OptionBytesReadHandle_Auto
            // succeeds.
            if (MainWindowViewModel.deviceUsb != null)
            {
                MainWindowViewModel.deviceUsb.Dfu_Close();
            }
            MainWindowViewModel.deviceUsb = new UsbClass();
            // If no device is present, it returns false and leaves isStopAuto unchanged, unlike
            // the case with no selection below.
            if (MainWindowViewModel.deviceUsb.DfuDevices == null || MainWindowViewModel.deviceUsb.DfuDevices.Count < 1)
            {
                return false;
            }

            ComboBoxItem cbi = (ComboBoxItem)UsbSelect.SelectedItem;
            if (cbi == null)
            {
                // With no selection, isStopAuto is set to true before returning false.
                MainWindowViewModel.isStopAuto = true;
                return false;
            }

            bool isFinded = false;
            foreach (DfuDevice dd in MainWindowViewModel.deviceUsb.DfuDevices)
            {
                if (dd.Content == cbi.Content.ToString())
                {
                    MainWindowViewModel.DfuDevice = dd;
                    isFinded = true;
                    break;
                }
            }

            if (!isFinded)
            {
                return false;
            }

            //是否在APM.xml中有该设备
            isFinded = false;
            foreach (ProductDFUISPModel pdm in MainWindowViewModel.productDFUModels)
            {
                if (pdm.DeviceName == MainWindowViewModel.DfuDevice.Type)
                {
                    isFinded = true;
                    break;
                }
            }
            if (!isFinded)
            {
                return false;
            }

            // A device whose serial number, device string and version all equal the stored ones
            // counts as the same device, and the method returns false. Only a different board
            // carrying the same chip type goes on.
            if (MainWindowViewModel.DfuDevice.SerialNumber.Equals(productModels.SerialNumberUsb) &&
               MainWindowViewModel.DfuDevice.DeviceString.Equals(productModels.DeviceStringUsb) &&
               MainWindowViewModel.DfuDevice.Version.Equals(productModels.USBVersion))
            {
                return false;
            }
            // The chip type must equal the one connected before, so auto mode never switches to
            // another product's option layout.
            if (!MainWindowViewModel.DfuDevice.Type.Equals(productModels.DeviceDFUChipName))
            {
                return false;
            }

            SetUSBContent(MainWindowViewModel.DfuDevice);

            if (!ReadProductInfo(MainWindowViewModel.DfuDevice.Id.Replace("0x", "").Replace("0X", "")))
            {
                // isStopAuto is set to true before DisConnectDfuDevice is called, so that the call
                // does the full state and UI reset instead of only closing the links.
                MainWindowViewModel.isStopAuto = true;
                DisConnectDfuDevice();
                MainWindowViewModel.Logger.Error(FindResource("XmlError"));
                return false;
            }
            return OptionBytesReadHandle_Auto();
        }

        /// <summary>
        /// 自动
        /// </summary>
        /// <returns></returns>
        private bool OptionBytesReadHandle_Auto()
        {
            // OptionsSize is parsed as base 16, so "10" gives 16, and Convert.ToInt32 with base 16
            // also accepts a "0x" prefix. Result codes 0 to 3 are handled, and any other value
            // falls through to false without a log.
            int check_Result = MainWindowViewModel.deviceUsb.CheckReadProtect(productModels.OptionsStartAddress, Convert.ToInt32(productModels.OptionsSize, 0x10));
            switch (check_Result)
            {
                case 0x00:
                    // In auto mode a read-protected chip only gives a warning and a false result;
                    // no dialog offers to remove the protection.
                    if (MainWindowViewModel.ReadProtect)
                    {
                        MainWindowViewModel.Logger.Warn(FindResource("Warn2"));
                        return false;
                    }
                    // The first connection sets DfuDeviceFlag and logs Info2. Later ones log Info4
                    // and call SetOptionbytesString, then both paths load the option bytes.
                    if (MainWindowViewModel.DfuDeviceFlag == false)
                    {
                        MainWindowViewModel.DfuDeviceFlag = true;
                        MainWindowViewModel.Logger.Info(FindResource("Info2"));
                    }
                    else
                    {
                        MainWindowViewModel.Logger.Info(FindResource("Info4"));
                        SetOptionbytesString();
                    }
                        SetOptionBytes();
                    return true;
                case 0x01:
                    MainWindowViewModel.Logger.Error(FindResource("XmlError"));
                    break;
                case 0x02:
                    MainWindowViewModel.Logger.Error(FindResource("Error2"));
                    break;
                // Code 3 also disconnects. If isStopAuto is false at that point, only the serial
                // and programmer links are closed.
                case 0x03:
                    MainWindowViewModel.Logger.Error(FindResource("Error1"));
                    DisConnectDfuDevice();
                    break;
            }
            return false;
        }

        /// <summary>
        /// The interactive version of OptionBytesReadHandle_Auto, with the same result codes. It
        /// can also ask to remove read protection and puts the UI into the connected state.
        /// </summary>
        private void OptionBytesReadHandle()
        {
            int check_Result = MainWindowViewModel.deviceUsb.CheckReadProtect(productModels.OptionsStartAddress, Convert.ToInt32(productModels.OptionsSize, 0x10));
            switch (check_Result)
            {
                case 0x00:
                    if (MainWindowViewModel.ReadProtect)
                    {
                        // If the user answers Yes, RemoveDfuReadProtect is called. If No, the UI
                        // is marked as connected and Warn2 is logged, but SetOptionBytes is not
                        // called, so the option lists are not loaded.
                        ProtectEventHandle();
                        if (MessageBoxResult.Yes == MessageBox.Show(FindResource("Warn0").ToString(), FindResource("Warn1").ToString(), MessageBoxButton.YesNo))
                        {
                            RemoveDfuReadProtect();
                        }
                        else
                        {
                            ConnectBtn.SetResourceReference(ContentProperty, "BtnDisConnectText");
                            UsbSelect.IsEnabled = false;
                            UsbRefreshBtn.IsEnabled = false;
                            MainWindowViewModel.DfuDeviceFlag = true;
                            MainWindowViewModel.Logger.Warn(FindResource("Warn2"));
                        }
                    }
                    else
                    {
                        if (MainWindowViewModel.DfuDeviceFlag == false)
                        {
                            ConnectBtn.SetResourceReference(ContentProperty, "BtnDisConnectText");
                            UsbSelect.IsEnabled = false;
                            UsbRefreshBtn.IsEnabled = false;
                            // Setting IsChecked from code does not raise Click in WPF, so the
                            // handler is called directly to set up the 32-bit read view.
                            Radio32ReadText.IsChecked = true;
                            Radio32ReadText_Click(this, null);
                            MainWindowViewModel.DfuDeviceFlag = true;
                            MainWindowViewModel.Logger.Info(FindResource("Info2"));
                        }
                        else
                        {
                            MainWindowViewModel.Logger.Info(FindResource("Info4"));
                            SetOptionbytesString();
                        }
                        SetOptionBytes();
                    }
                    break;
                case 0x01:
                    MainWindowViewModel.Logger.Error(FindResource("XmlError"));
                    break;
                case 0x02:
                    MainWindowViewModel.Logger.Error(FindResource("Error2"));
                    break;
                case 0x03:
                    MainWindowViewModel.Logger.Error(FindResource("Error1"));
                    DisConnectDfuDevice();
                    break;
            }
        }

        private void SetOptionBytes()
        {
            // The three lists are kept in locals and their properties are set to null while they
            // are edited. The finally block then assigns them back, which is a change from null
            // even when the same instances return.
            List<ValueModel> vmUserConfig = productModels.UserConfigList;
            List<F003ValueModel> vmF003UserConfig = productModels.UserF003ConfigList;  // for APM32F003
            List<ValueModel> vmWRP = productModels.WriteProtectList;
            productModels.UserConfigList = null;
            productModels.UserF003ConfigList = null;
            productModels.WriteProtectList = null;
            // Sets combo boxes and text boxes, so the work is marshalled to the UI thread. The
            // lists were taken before the call, on the caller's thread.
            Dispatcher.Invoke(new Action(() =>
            {
                int tempValue = 0x00;
                int wrpNum = 0x00;
                CheckBoxOptionModel tempModel = null;
                try
                {
                // Both the option-byte model list and the raw OptionBytes array must be non-empty;
                // otherwise only Error27 is logged.
                if (MainWindowViewModel.productOptionBytes != null && MainWindowViewModel.productOptionBytes.Count > 0 && MainWindowViewModel.OptionBytes != null && MainWindowViewModel.OptionBytes.Length > 0)
                {
                    foreach (CheckBoxOptionModel cbm in MainWindowViewModel.productOptionBytes)
                    {
                        // From its uses below, op_Index[0] is a byte index into OptionBytes,
                        // op_Index[1] is a width in bits and op_Index[2] is the starting bit
                        // within that byte.
                        int[] op_Index = OptionBytesHandle.GetOptionByteIndex(cbm.CategoryName, cbm.Name, productModels.OptionsStartAddress);
                        // Any lookup failure returns from the whole lambda, so later entries are
                        // skipped and the write-protect thread is not started. The finally block
                        // still restores the lists.
                        if (op_Index == null || op_Index.Length < 0x01)
                        {
                            MainWindowViewModel.Logger.Error(FindResource("Error27"));
                            return;
                        }

                        switch (cbm.CategoryName)
                        {
                            case "Read Out Protection":
                                if (cbm.Name == "RPROT")
                                {
                                    List<ValueModel> rdp_vm = OptionBytesHandle.GetOptionByteValue(cbm.CategoryName, cbm.Name);
                                    if (rdp_vm == null)
                                    {
                                        MainWindowViewModel.Logger.Error(FindResource("Error27"));
                                        return;
                                    }
                                    foreach (ValueModel vm in rdp_vm)
                                    {
                                        // Each RPROT value is a hex string compared with the raw
                                        // byte, and the first equal one is selected. If none
                                        // matches and there are at least two entries, index 1 is
                                        // selected.
                                        if (Convert.ToInt32(vm.Value, 0x10) == MainWindowViewModel.OptionBytes[op_Index[0x00]])
                                        {
                                            CmbRDP.SelectedItem = vm.Value;
                                            break;
                                        }
                                    }
                                    if (CmbRDP.SelectedItem == null)
                                    {
                                        if(rdp_vm.Count >= 2)
                                        {
                                            CmbRDP.SelectedIndex = 0x01;
                                        }
                                    }

                                }
                                break;
                            case "PCROP Protection":
                                if (cbm.Name == "WPROTSEL")
                                {
                                    foreach (ValueModel vm in vmUserConfig)
                                    {
                                        if (vm.Value == cbm.Name)
                                        {
                                            // Reads a single bit. For example, a byte of 0x80 with
                                            // op_Index[2] = 7 gives (0x80 >> 7) & 1 = 1, so the
                                            // box is checked.
                                            tempValue = (MainWindowViewModel.OptionBytes[op_Index[0x00]] >> op_Index[2]) & 0x01;
                                            vm.CheckedStatus = tempValue == 0x01 ? true : false;
                                            if (tempValue == 0x01)
                                            {
                                                // When WPROTSEL is set, vmWRP is switched to the
                                                // SPR-mode list for the Write Protection entries
                                                // processed later in this loop, and for the value
                                                // restored in finally. Entries handled before
                                                // WPROTSEL still use the normal list.
                                                MainWindowViewModel.WriteProtectSPRMode = 0x01;
                                                if (WriteProtectListSPRMode != null && WriteProtectListSPRMode.Count > 0)
                                                {
                                                    vmWRP = WriteProtectListSPRMode;
                                                }
                                                else
                                                {
                                                    MainWindowViewModel.Logger.Error(FindResource("Error27"));
                                                    return;
                                                }
                                            }
                                            else
                                            {
                                                MainWindowViewModel.WriteProtectSPRMode = 0x00;
                                            }
                                            break;
                                        }
                                    }
                                }
                                break;
                            case "BOR Level":
                                {
                                    if (cbm.Name == "BOR_LEV")
                                    {
                                        List<ValueModel> bor_vm = OptionBytesHandle.GetOptionByteValue(cbm.CategoryName, cbm.Name);
                                        if (bor_vm == null)
                                        {
                                            MainWindowViewModel.Logger.Error(FindResource("Error27"));
                                            return;
                                        }
                                        tempValue = 0x00;
                                        bool hvs = false;
                                        // Builds a mask of op_Index[1] low bits. A width of 3
                                        // gives 1+2+4 = 7, and a byte of 0x0C starting at bit 2
                                        // then gives (0x0C >> 2) & 7 = 3.
                                        for (int i = 0x00; i < op_Index[1]; i++)
                                        {
                                            tempValue += (Int32)Math.Pow(2, i);
                                        }
                                        tempValue = ((MainWindowViewModel.OptionBytes[op_Index[0x00]] >> op_Index[0x02]) & tempValue);
                                        foreach (ValueModel vm in bor_vm)
                                        {
                                            if (Convert.ToInt32(vm.Value, 0x10) == (tempValue))
                                            {
                                                BORLEV.SelectedItem = vm.Value;
                                                hvs = true;
                                                break;
                                            }
                                        }
                                        // If no BOR value equals the extracted field, the first
                                        // entry is selected rather than leaving the combo box
                                        // blank.
                                        if (hvs == false)
                                        {
                                            BORLEV.SelectedIndex = 0x00;
                                        }
                                    }
                                }
                                break;
                            case "User Configuration":
                                // USR_Config entries show the whole byte as uppercase hex: 0x5a
                                // becomes "0x5A". Other user configuration entries map a single
                                // bit to a checkbox.
                                if (cbm.ParametersName == "USR_Config")
                                {
                                    foreach (F003ValueModel vm in vmF003UserConfig)
                                    {
                                        if (vm.F003Name == cbm.Name)
                                        {
                                            tempValue = MainWindowViewModel.OptionBytes[op_Index[0x00]];
                                            vm.F003Value = "0x" + Convert.ToString(tempValue, 16).ToUpper();
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    foreach (ValueModel vm in vmUserConfig)
                                    {
                                        if (vm.Value == cbm.Name)
                                        {
                                            tempValue = (MainWindowViewModel.OptionBytes[op_Index[0x00]] >> op_Index[2]) & 0x01;
                                            vm.CheckedStatus = tempValue == 0x01 ? true : false;
                                            break;
                                        }
                                    }
                                }
                                break;
                            case "Write Protection":
                                // Each entry reads op_Index[1] consecutive bits, starting at byte
                                // op_Index[0], bit op_Index[2]. Each bit goes to the list item
                                // named ParametersName_N, where N comes from wrpNum.
                                int num2 = 0x00;
                                int bakOffset = 0x00;
                                int wrpNum2 = 0x00;
                                int bitIndex = op_Index[2];
                                bool isNext = false;
                                // isNext is true for the first write-protection entry, or when the
                                // address differs from the previous entry. Either way numbering
                                // restarts at 0. At the same address, a non-empty BitConfig also
                                // restarts it.
                                if (tempModel != null)
                                {
                                    if (tempModel != null)
                                    {
                                        isNext = tempModel.Address != cbm.Address ? true : false;
                                    }
                                    else
                                    {
                                        isNext = false;
                                    }
                                }
                                else
                                {
                                    isNext = true;
                                }
                                if(isNext)
                                {
                                    wrpNum = 0x00;
                                }
                                else
                                {
                                    if(cbm.BitConfig != "")
                                    {
                                        wrpNum = 0x00;
                                    }
                                }
                                // wrpNum goes up after each match and the foreach never restarts.
                                // For example, WRP_0 can be matched and then WRP_1, but only if
                                // WRP_1 comes after WRP_0 in the list.
                                foreach (ValueModel vm in vmWRP)
                                {
                                    if (vm.Value == cbm.ParametersName + "_" + wrpNum.ToString())
                                    {
                                        tempValue = (MainWindowViewModel.OptionBytes[op_Index[0x00] + bakOffset] >> (bitIndex + num2)) & 0x01;
                                        vm.CheckedStatus = tempValue == 0x01 ? true : false;
                                        num2++;
                                        wrpNum2++;
                                        wrpNum++;
                                        // Moves on to the next byte at each multiple of 8. With
                                        // bitIndex 6, two bits later (6 + 2) % 8 = 0, so reading
                                        // goes on at bit 0 of the next byte.
                                        if (((bitIndex + num2) % 8) == 0x00)
                                        {
                                            bakOffset++;
                                            num2 = 0x00;
                                            bitIndex = 0x00;
                                        }
                                        // Stops once op_Index[1] bits have been mapped, even if
                                        // more matching names follow.
                                        if (wrpNum2 >= op_Index[1])
                                        {
                                            break;
                                        }
                                    }
                                }
                                // Remembers this entry so that the next Write Protection entry can
                                // tell whether it shares the same address.
                                tempModel = cbm;
                                break;
                            case "User Data":
                                // Convert.ToString with base 16 gives lowercase hex, so 255
                                // becomes "ff" and is shown as "0xFF".
                                tempValue = MainWindowViewModel.OptionBytes[op_Index[0x00]];
                                if (cbm.Name == "Data0")
                                {
                                    TxtData0.Text = "0x" + Convert.ToString(tempValue, 16).ToUpper();
                                }
                                else if (cbm.Name == "Data1")
                                {
                                    TxtData1.Text = "0x" + Convert.ToString(tempValue, 16).ToUpper();
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    // WriteProtectHandle is started on a new thread only after every entry has
                    // been processed without an early return.
                    Thread threadTemp = new Thread(OptionBytesHandle.WriteProtectHandle);
                    threadTemp.Start();
                }
                else
                {
                    MainWindowViewModel.Logger.Error(FindResource("Error27"));
                }
                }
                finally
                {
                    // Restores the lists even after an early return or an exception. vmWRP may now
                    // be the SPR-mode list chosen above.
                    productModels.UserConfigList = vmUserConfig;
                    productModels.UserF003ConfigList = vmF003UserConfig;
                    productModels.WriteProtectList = vmWRP;
                }
            }));
        }


        /// <summary>
        /// 内存地址判断
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AddressReadText_LostFocus(object sender, RoutedEventArgs e)
        {
            // The box is set to red first and turns black only for code 0. Codes 1 and 2 also log
            // an error, and any other code leaves it red without a log.
            int Result = ControlUtils.ReadAddressTextHandle(AddressReadText.Text);
            AddressReadText.Foreground = Brushes.Red;
            switch (Result)
            {
                case 0x00:
                    AddressReadText.Foreground = Brushes.Black;
                    break;
                case 0x01:
                    MainWindowViewModel.Logger.Error(FindResource("Error4"));
                    break;
                case 0x02:
                    MainWindowViewModel.Logger.Error(FindResource("Error3"));
                    break;
            }
        }

        /// <summary>
        /// StartAddress Update上对应的文本框
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TxtStartAddressUpdateText_LostFocus(object sender, RoutedEventArgs e)
        {
            // The result is stored in StartAddressResult for use elsewhere. Codes 1 and 2 return
            // early and leave the text red, while other non-zero codes still go on to the hex and
            // alignment check.
            StartAddressResult = ControlUtils.AddressTextHandle(TxtStartAddressUpdateText.Text);
            TxtStartAddressUpdateText.Foreground = Brushes.Red;
            switch (StartAddressResult)
            {
                case 0x00:
                    break;
                case 0x01:
                    MainWindowViewModel.Logger.Error(FindResource("Error4"));
                    return;
                case 0x02:
                    MainWindowViewModel.Logger.Error(FindResource("Error3"));
                    return;
            }
            try
            {
                int addressDec = Convert.ToInt32(TxtStartAddressUpdateText.Text, 0x10);
                // The start address must be a multiple of 4. For example, 0x08000002 % 4 = 2 logs
                // Error33 and leaves the text red.
                if ((addressDec % 0x04) != 0x00)
                {
                    MainWindowViewModel.Logger.Error(FindResource("Error33"));
                    return;
                }
            }
            catch
            {
                // Text that cannot be parsed as hex logs Error3 and stays red.
                MainWindowViewModel.Logger.Error(FindResource("Error3"));
                return;
            }
            TxtStartAddressUpdateText.Foreground = Brushes.Black;
        }

        /// <summary>
        /// StartAddress和FlashSize判断
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataLengthReadText_LostFocus(object sender, RoutedEventArgs e)
        {
            // Codes 1 and 3 share Error4, 2 gives Error5 and 4 gives Error3. The text stays red
            // for every code except 0.
            int Result = ControlUtils.DataLengthRead(DataLengthReadText.Text);
            DataLengthReadText.Foreground = Brushes.Red;
            switch (Result)
            {
                case 0x00:
                    DataLengthReadText.Foreground = Brushes.Black;
                    break;
                case 0x01:
                case 0x03:
                    MainWindowViewModel.Logger.Error(FindResource("Error4"));
                    break;
                case 0x02:
                    MainWindowViewModel.Logger.Error(FindResource("Error5"));
                    break;
                case 0x04:
                    MainWindowViewModel.Logger.Error(FindResource("Error3"));
                    break;
            }
        }

        /// <summary>
        /// 32位读取Click事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Radio32ReadText_Click(object sender, RoutedEventArgs e)
        {
            // Needs some connection: a DFU device, the serial ISP or the programmer. Otherwise it
            // warns and changes no view.
            if (MainWindowViewModel.DfuDevice == null && !MainWindowViewModel.IspDevice && !MainWindowViewModel.ProgDevice)
            {
                MainWindowViewModel.Logger.Warn(FindResource("Warn3"));
                return;
            }
            if (DgReadDataRead32Text.Visibility == Visibility.Collapsed)
            {
                DgReadDataRead32Text.Visibility = Visibility.Visible;
            }
            DgReadDataRead16Text.Visibility = Visibility.Collapsed;
            DgReadDataRead8Text.Visibility = Visibility.Collapsed;
            // Switches to the 32-bit grid by hiding the 16-bit and 8-bit grids, and clears the
            // data list and progress before a new view model is made.
            productModels.DataList = null;
            productModels.StatusValue = 0.0f;
            // ErrorEvent and ErrorEventFlag are accessed through the type, so they are static. The
            // flag makes sure ErrorHandle is subscribed only once, however often this is clicked.
            if (Read32BitVM.ErrorEventFlag == false)
            {
                Read32BitVM.ErrorEvent += ErrorHandle;
                Read32BitVM.ErrorEventFlag = true;
            }
            // Each click creates a new view model and replaces the one held in Read32VM.
            Read32VM = new Read32BitVM();
        }
    }
}
