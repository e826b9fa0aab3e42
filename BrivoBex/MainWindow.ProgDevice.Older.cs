/*
 * Manages the programmer units in the main window. It lists them by serial number, connects to the
 * selected one and reads its firmware version. It drives firmware and bootloader updates, and
 * writes or reads the unit's configuration and option bytes. The plug and unplug handlers, the
 * selection handler and the update and error handlers share state through BootLoderUpgrate,
 * isProgUpdateFWSuccess, MutilCountNumber and MainWindowViewModel.isStopAuto. An update starts in
 * ProgUpdateFWVersion, runs on a background Task and reports back through ProgErrorHandle; on
 * success the buttons stay disabled until the insertion handler enables them. SetProgCfgCmd packs
 * the control values into a 44-byte command, which WriteProgCfg sends before any option bytes are
 * written.
 */
using BrivoBex.ViewModels;

using Panuon.UI.Silver;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrivoBex
{
    /// <summary>
    /// 主窗口.
    /// </summary>    
    public partial class MainWindow : WindowX
    {
        /// <summary>
        /// 下载离线文件阶段错误处理.
        /// </summary>
        private void ProgOfflineErrorHandle()
        {
            // Maps the offline download result to a log entry. Codes 0 to 5 are logged only when
            // isStopAuto is set, so a running automatic sequence logs nothing for them, but code 6
            // is always logged. Values outside 0 to 6 log nothing.
            switch (ProgClass.offlineResult)
            {
                case 0:
                    if (MainWindowViewModel.isStopAuto)
                    {
                        MainWindowViewModel.Logger.Info(this.FindResource("Info21")?.ToString() + " " + PathDownCurrent);
                    }
                    break;
                case 5:
                    if (MainWindowViewModel.isStopAuto)
                    {
                        // Code 5 is the only case that appends GetErrorCode(); codes 1 to 4 use
                        // the same Error42 text without it.
                        MainWindowViewModel.Logger.Error(this.FindResource("Error42")?.ToString() + GetErrorCode() +"; "+PathDownCurrent);
                    }
                    break;
                case 1:
                case 2:
                case 3:
                case 4:
                    if (MainWindowViewModel.isStopAuto)
                    {
                        MainWindowViewModel.Logger.Error(this.FindResource("Error42")?.ToString() +" "+ PathDownCurrent);
                    }
                    break;
                case 6:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error2")?.ToString() + " " + PathDownCurrent);
                    break;
            }
            // The bar goes back to 0 only for a successful result while automatic mode is still
            // running; every other outcome sets it to 100.
            if (!MainWindowViewModel.isStopAuto && ProgClass.offlineResult == 0)
            {
                productModels.StatusValue = 0;
            }
            else
            {
                productModels.StatusValue = 100;
            }

            // MutilCountNumber holds the number of files still pending in a multi-file download.
            // It is decremented once per result, never below zero, and buttons return only when it
            // reaches zero. For example, with 3 files the third call takes it from 1 to 0 and
            // re-enables them; if it was already 0, they are re-enabled at once.
            if (MutilCountNumber > 0)
            {
                MutilCountNumber--;
            }
            if (MutilCountNumber == 0)
            {
                ProgButtonEnable(true);
            }
        }
		
		/// <summary>
        /// 将检测到的APM32设备添加到设备选择框.
        /// </summary>
        private void AddProgDeviceToCmb()
        {
            // Clearing the items can raise SelectionChanged with nothing selected, and
            // ProgSelect_SelectionChanged returns early in that case, so clearing before
            // myDictionary is rebuilt does no harm.
            ProgSelect.Items.Clear();
            // Left null when no device is found, so the map only ever describes the current list.
            myDictionary = null;
            if (ProgClass.progDevices != null && ProgClass.progDevices.Count > 0)
            {
                myDictionary = new Dictionary<string, ProgClass.HID_DEVICE_INFO>();
                foreach (ProgClass.HID_DEVICE_INFO item in ProgClass.progDevices)
                {
                    string progdata = item.Serial_Number;
                    System.Windows.Controls.ComboBoxItem progBoxItem = new System.Windows.Controls.ComboBoxItem
                    {
                        Content = progdata
                    };
                    ProgSelect.Items.Add(progBoxItem);
                    // Keyed by serial number, which is also the combo item's text that
                    // ProgSelect_SelectionChanged reads back to find the device. Two devices with
                    // the same serial number would make Add throw.
                    myDictionary.Add(progdata, item);
                }
                // Selecting the first item raises SelectionChanged, which connects to that device
                // and reads its firmware version.
                ProgSelect.SelectedIndex = 0;
            }
            else
            {
                MainWindowViewModel.Logger.Warn(this.FindResource("Warn11"));
                // With no programmer present, automatic operation is stopped.
                if (!MainWindowViewModel.isStopAuto)
                {
                    MainWindowViewModel.isStopAuto = true;
                }
            }
        }

        /// <summary>
        /// 获取PROG系列芯片的FW版本.
        /// </summary>
        /// <returns>FW版本获取成功返回True，失败返回False.</returns>
        private bool GetProgFWversion(string progname)
        {
            // Cleared first so that a failed read leaves no stale version for ProgUpdateFWVersion
            // or for the "00.99" check in ProgSelect_SelectionChanged.
            productModels.CurrentFWVersion = "";
            string temp = MainWindowViewModel.deviceProg.ReadFWVersion();

            // An empty string from ReadFWVersion is treated as a failed read.
            if (string.Equals(temp, string.Empty))
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error35")?.ToString() + GetErrorCode());
                return false;
            }
            else
            {
                productModels.CurrentFWVersion = temp;
                // Outside bootloader-upgrade mode, a successful read is logged and the method
                // returns true. In that mode it returns false whatever the version is.
                if (!BootLoderUpgrate)
                {
                    MainWindowViewModel.Logger.Info("Prog: "+ progname +"; FW Version:  " + temp);
                }
                else
                {
                    // A device reporting "00.99" receives the image from Prog_FW_Path through
                    // UpdateFirmware. The write runs on a background Task so this method returns
                    // at once.
                    if (temp.Equals("00.99"))
                    {
                        MainWindowViewModel.Logger.Info(this.FindResource("Info27")?.ToString() +"Prog: "+ progname+"; FW Version:  " + temp);                      
                        Task task = new Task(() =>
                        {                            
                            ProgButtonEnable(false);
                            if (ReadBootLoader(Prog_FW_Path))
                            {
                                MainWindowViewModel.deviceProg.UpdateFirmware(ProgBootloaderByte);
                            }
                            else
                            {
                                MainWindowViewModel.Logger.Error(this.FindResource("Error36"));
                                ProgButtonEnable(true);
                                // If the firmware file cannot be read, the buttons are re-enabled
                                // and the refresh handler is run.
                                ProgRefreshBtn_Click(this, null);
                            }
                            // Cleared inside the task whether or not the read succeeded, so later
                            // version reads take the normal branch.
                            BootLoderUpgrate = false;
                        });
                        task.Start();
                        // The caller sees false here while the update Task may still be running.
                        return false;
                    }
                    else
                    {
                        return false;
                    }
                }                
            }

            return true;
        }
        /// <summary>
        /// 刷新UI进度.
        /// </summary>
        private void ProgProgressValueChanged()
        {
            // Copies the ProgClass transfer progress into the bound StatusValue.
            productModels.StatusValue = ProgClass.GetProgressData();
        }

        /// <summary>
        /// 刷新UI进度.
        /// </summary>
        private void DfuProgressValueChanged()
        {
            // Copies the UsbClass transfer progress into the bound StatusValue.
            productModels.StatusValue = UsbClass.GetProgressData();
        }

        /// <summary>
        /// 刷新UI进度.
        /// </summary>
        private void IspProgressValueChanged()
        {
            // Copies the ComClass transfer progress into the bound StatusValue.
            productModels.StatusValue = ComClass.GetProgressData();
        }
		
		/// <summary>
        /// PROG系列芯片编程模式加载USB dLL事件处理函数.
        /// </summary>
        /// 
        private void ProgAddUSBEventHandler()
        {
            try
            {
                // Info15 is logged on every insertion. Info24 is added only when the previous
                // firmware update succeeded and no bootloader stage is pending.
                MainWindowViewModel.Logger.Info(this.FindResource("Info15"));
                if (isProgUpdateFWSuccess)
                {
                    if (!BootLoderUpgrate)
                    {
                        MainWindowViewModel.Logger.Info(this.FindResource("Info24"));
                    }                    
                }

                //设备插入后自动对FW升级标志位初始化 
                isProgUpdateFWSuccess = false;                
                //设备插入后将多文件下载数量初始化为0
                MutilCountNumber = 0;
                // After the update flag and the multi-file count are reset, the buttons are
                // enabled regardless of what the previous operation left.
                ProgButtonEnable(true);
               
                // Only device type 2 refreshes the programmer list automatically on insertion.
                if (MainWindowViewModel.deviceType == 2)
                {
                    ProgRefreshBtn_Click(this, null);
                }               
            }
            catch (Exception e)
            {
                MainWindowViewModel.Logger.Error(e.Message);
            }
        }

        /// <summary>
        /// PROG系列芯片编程模式卸载USB dLL事件处理函数.
        /// </summary>
        private void ProgRemoveUSBEventHandler()
        {
            try
            {
                // A removal while isProgUpdateFWSuccess is false is logged with Warn10 and stops
                // automatic mode. After a successful update the removal skips this and only resets
                // the count.
                if (!isProgUpdateFWSuccess)
                {
                    MainWindowViewModel.Logger.Warn(this.FindResource("Warn10"));
                    if (!MainWindowViewModel.isStopAuto)
                    {
                        MainWindowViewModel.isStopAuto = true;
                    }
                    ProgButtonEnable(true);

                    if (MainWindowViewModel.deviceType == 2)
                    {
                        ProgRefreshBtn_Click(this, null);
                    }
                }
                // With the count at zero, any later ProgOfflineErrorHandle call keeps it at zero
                // and re-enables the buttons.
                MutilCountNumber = 0;
            }
            catch (Exception e)
            {
                MainWindowViewModel.Logger.Error(e.Message);
            }
        }

        /// <summary>
        /// PROG设备选框选择事件处理函数.
        /// </summary>
        private void ProgSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Guards against the empty-selection event raised by Items.Clear in
                // AddProgDeviceToCmb, and against FWVersion_Click calls made while nothing is
                // selected.
                if (null == ProgSelect.Items || null == ProgSelect.SelectedItem)
                {
                    return;
                }

                // In bootloader-upgrade mode every listed device is connected in turn, not just
                // the selected one. The first that reports "00.99" has its firmware update started
                // by GetProgFWversion, and the handler ends there. If none does, the mode is
                // cleared and the selected device is handled normally.
                if (BootLoderUpgrate)
                {
                    foreach (var item in myDictionary)
                    {
                        MainWindowViewModel.ProgDevice = ProgClass.Prog_DeviceConnect(item.Value);
                        if (MainWindowViewModel.ProgDevice)
                        {
                            if (!GetProgFWversion(item.Key) && productModels.CurrentFWVersion.Equals("00.99"))
                            {
                                return;
                            }
                        }
                    }
                    BootLoderUpgrate = false;
                }

                // The item text is the serial number written by AddProgDeviceToCmb, so it indexes
                // myDictionary directly.
                string name = ((System.Windows.Controls.ComboBoxItem)ProgSelect.SelectedItem).Content.ToString();
                if (myDictionary.ContainsKey(name))
                {
                    MainWindowViewModel.ProgDevice = ProgClass.Prog_DeviceConnect(myDictionary[name]);
                    if (MainWindowViewModel.ProgDevice)
                    {
                        // Only a successful version read leads to the update check, which may
                        // prompt the user or start an update.
                        if (GetProgFWversion(name))
                        {
                            ProgUpdateFWVersion(false);
                        }

                        // ReadFlag makes the default configuration load and the chip handling run
                        // once, on the first successful connection, rather than on every
                        // selection.
                        if (!ProgClass.ReadFlag)
                        {
                            ReadProgDefaultConfig();
                            ProgClass.ReadFlag = true;
                            HandleProgChips(ProgChipTypeSelect.SelectedItem.ToString());
                        }
                        return;
                    }
                }

                // Reached when the serial number is unknown or the connection fails. ProgDevice
                // false makes the button handlers refuse to act.
                MainWindowViewModel.ProgDevice = false;
                MainWindowViewModel.Logger.Warn(this.FindResource("Warn10"));
            }
            catch (Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// PROG系列芯片FW升级方法.
        /// </summary>
        /// <param name="isForce">是否强制更新为true，否则为false.</param>
        private void ProgUpdateFWVersion(bool isForce)
        {
            // Both flags are reset before the decision, so a declined or skipped check leaves no
            // upgrade stage pending.
            BootLoderUpgrate = false;
            isProgUpdateFWSuccess = false;
            if (!isForce)
            {
                // Without both versions no comparison is possible, so a non-forced call does
                // nothing.
                if (string.IsNullOrEmpty(productModels.CurrentFWVersion) || string.IsNullOrEmpty(productModels.LatestFWVersion))
                {
                    return;
                }

                // string.Compare orders two-digit forms such as "00.30" and "00.27" the same way
                // as their numbers, so "00.30" against "00.27" is positive. When the latest
                // version is not newer, only a device reporting "00.99" continues.
                if (string.Compare(productModels.LatestFWVersion, productModels.CurrentFWVersion) <= 0)
                {
                    if (!productModels.CurrentFWVersion.Equals("00.99"))
                    {
                        return;
                    }
                }

                // Confirmation is asked when the current version is "00.28" or later and is not
                // "00.99". Earlier versions and forced calls go straight to the update.
                if ((string.Compare(productModels.CurrentFWVersion, "00.28") >= 0 || string.Compare(productModels.LatestFWVersion, productModels.CurrentFWVersion) <= 0)
                    && !productModels.CurrentFWVersion.Equals("00.99"))
                {
                    MessageBoxResult dr = System.Windows.MessageBox.Show(this.FindResource("Info16").ToString(), this.FindResource("Info17").ToString(), MessageBoxButton.YesNo);
                    if (dr == MessageBoxResult.No)
                    {
                        return;
                    }
                }
            }

            // The bar is reset and the buttons disabled before the Task starts. They are
            // re-enabled on the failure paths below or in ProgErrorHandle.
            productModels.StatusValue = 0;
            ProgButtonEnable(false);

            Task task = new Task(() =>
            {
                // A version before "00.28" with a newer release available first gets the
                // Prog_Boot_Path image through UpdateFirmwareBoot. BootLoderUpgrate is then set so
                // that the next version read in GetProgFWversion sends the Prog_FW_Path image. For
                // example, current "00.25" with latest "00.30" takes this branch, while current
                // "00.28" goes directly to the firmware branch.
                if (string.Compare(productModels.CurrentFWVersion, "00.28") < 0 && string.Compare(productModels.LatestFWVersion, productModels.CurrentFWVersion) > 0)
                {
                    if (ReadBootLoader(Prog_Boot_Path))
                    {
                        MainWindowViewModel.Logger.Warn(this.FindResource("Warn20"));
                    }
                    else
                    {
                        // A failed read ends the Task with the bar at 100 and the buttons enabled;
                        // BootLoderUpgrate stays false.
                        MainWindowViewModel.Logger.Warn(this.FindResource("Error56"));
                        productModels.StatusValue = 100;
                        ProgButtonEnable(true);
                        return;
                    }
                    BootLoderUpgrate = true;
                    MainWindowViewModel.deviceProg.UpdateFirmwareBoot(ProgBootloaderByte);
                }
                else
                {
                    if (ReadBootLoader(Prog_FW_Path))
                    {
                        MainWindowViewModel.deviceProg.UpdateFirmware(ProgBootloaderByte);
                    }
                    else
                    {
                        MainWindowViewModel.Logger.Error(this.FindResource("Error36"));
                        productModels.StatusValue = 100;
                        ProgButtonEnable(true);
                    }
                }
            });
            task.Start();
        }

        /// <summary>
        /// ProgErrorCheck判断ERROR CODE
        /// </summary>
        private void ProgErrorHandle()
        {
            // Runs when an update reports its result. The image buffer is dropped in every case.
            productModels.StatusValue = 100;
            ProgBootloaderByte = null;
            switch (ProgClass.ProgErrorResult)
            {             
                // Success sets isProgUpdateFWSuccess and returns early. BootLoderUpgrate therefore
                // survives for the second stage, and the buttons stay disabled until
                // ProgAddUSBEventHandler enables them on the next insertion.
                case (int)APM32_ReturnType.APM32_ERROR_NONE:
                    isProgUpdateFWSuccess = true;
                    MainWindowViewModel.Logger.Warn(this.FindResource("Info18"));
                    return;
                // Only the communication error appends GetErrorCode(). The listed step errors map
                // to fixed messages, and any other value falls to default and logs nothing.
                case (int)APM32_ReturnType.APM32_ERROR_COMM:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error37")?.ToString() + GetErrorCode());
                    break; 
                case (int)APM32_ReturnType.APM32_ERROR_STEP1:
                case (int)APM32_ReturnType.APM32_ERROR_STEP2:
                case (int)APM32_ReturnType.APM32_ERROR_STEP3:
                case (int)APM32_ReturnType.APM32_ERROR_STEP4:                
                case (int)APM32_ReturnType.APM32_ERROR_STEP5:                
                case (int)APM32_ReturnType.APM32_ERROR_STEP7:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error37"));

                    break;
                case (int)APM32_ReturnType.APM32_ERROR_STEP8:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error36"));
                    break;
                case (int)APM32_ReturnType.APM32_ERROR_STEP9:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error2"));

                    break;
                default:
                    break;
            }
            // Every path that is not a success clears the bootloader stage and gives the buttons
            // back.
            BootLoderUpgrate = false;
            ProgButtonEnable(true);
        }
       
        /// <summary>
        /// FW升级按键处理函数.
        /// </summary>
        private void FWUpdate_Click(object sender, RoutedEventArgs e)
        {
            // A forced update still needs a connected device, but it skips the version comparison
            // and the confirmation prompt.
            if (!MainWindowViewModel.ProgDevice)
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Warn10"));
                return;
            }
            ProgUpdateFWVersion(true);
        }
		
		/// <summary>
        /// 读取版本按键处理函数.
        /// </summary>
        private void FWVersion_Click(object sender, RoutedEventArgs e)
        {            
            // Re-running the selection handler reconnects the selected device and rereads its
            // version, which also repeats the update check.
            ProgSelect_SelectionChanged(this, null);
        }

        /// <summary>
        /// 恢复默认配置按键处理函数.
        /// </summary>
        private void DefaultConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
		// Resets each configuration control to its first entry or default text. With the empty
		// catch, a failure part-way leaves the remaining controls unchanged.
		ProgChipSelect.SelectedIndex = 0;                
                ProgExternalPowerSelect.SelectedIndex = 0;
                ProgCommResetSelect.SelectedIndex = 0;
                ProgCommProtocolSelect.SelectedIndex = 0;
                ProgCommSpeedSelect.SelectedIndex = 0;
                CmbOperstion.SelectedIndex = 0;
                SNenable.IsChecked = false;
                EraseAllProg.IsChecked = true;
                OffLineNumber.IsChecked = false;

                // The SN address defaults to APM32StartAdress from the view model and the counters
                // to 0x01. The colours go back to black, which clears any red error marking.
                SNaddressText.Text = MainWindowViewModel.APM32StartAdress;
                OffLineNumberText.Text = "0x01";
                SNOriginText.Text = "0x01";
                SNIncText.Text = "0x01";
                OffLineNumberText.Foreground = Brushes.Black;
                SNOriginText.Foreground = Brushes.Black;
                SNIncText.Foreground = Brushes.Black;
            }
            catch
            {

            }
            
        }

        /// <summary>
        /// 离线写option byte处理函数.
        /// </summary>
        /// <returns>成功返回True，失败返回False.</returns>
        private bool WriteProgOptionBytesOffLineHandle()
        {
            // Unless ProgClass.W_Option is set and the option-byte box is checked, there is
            // nothing to write and the method reports success.
            if (ProgClass.W_Option)
            {
                if (true == OptionByteSelect.IsChecked)
                {
                    // A missing or empty option-byte image fails without a log entry.
                    byte[] obbytes = GetOBUpdataBytes();
                    if ((null == obbytes) || (obbytes.Length == 0))
                    {
                        return false;
                    }

                    // Two steps: Prog_WriteOptionByte is given the length and mode, then
                    // WriteOptionBytes sends the bytes. A failure in either logs Error29 with the
                    // error code and returns false.
                    if (ProgClass.Prog_WriteOptionByte(obbytes.Length, ProgClass.onlineFlag))
                    {
                        if (MainWindowViewModel.deviceProg.WriteOptionBytes(obbytes, obbytes.Length))
                        {
                            MainWindowViewModel.Logger.Info(this.FindResource("Info14"));
                            return true;
                        }
                        else
                        {
                            MainWindowViewModel.Logger.Error(this.FindResource("Error29")?.ToString() + GetErrorCode());
                        }
                    }
                    else
                    {
                        MainWindowViewModel.Logger.Error(this.FindResource("Error29")?.ToString() + GetErrorCode());
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 在线模式写option byte处理函数.
        /// </summary>
        /// <param name="num">num = 1表示发送OB升级指令，num = 2表示下发配置信息.</param>
        /// <returns>始终返回True.</returns>
        private bool WriteProgOptionBytesOnlineHandle(int num)
        {
            if (ProgClass.W_Option)
            {
                // The work runs through Dispatcher.Invoke because it reads the OptionByteSelect
                // check box, so this method can be called from a worker thread. The lambda's true
                // or false is not passed on, so failures show only in the log.
                this.Dispatcher.Invoke(() =>
                {
                    if (true == OptionByteSelect.IsChecked)
                    {
                        byte[] obbytes = GetOBUpdataBytes();
                        if ((null == obbytes) || (obbytes.Length == 0))
                        {
                            return false;
                        }
                        // num 1 performs only the Prog_WriteOptionByte step and num 2 only the
                        // WriteOptionBytes step, the same two steps the offline handler does
                        // together. Any other num returns false inside the lambda.
                        if (num == 1)
                        {
                            if (!ProgClass.Prog_WriteOptionByte(obbytes.Length, ProgClass.onlineFlag))
                            {
                                MainWindowViewModel.Logger.Error(this.FindResource("Error29")?.ToString() + GetErrorCode());
                                return false;
                            }

                            return true;
                        }
                        else if (num == 2)
                        {
                            if (MainWindowViewModel.deviceProg.WriteOptionBytes(obbytes, obbytes.Length))
                            {
                                MainWindowViewModel.Logger.Info(this.FindResource("Info14"));
                                return true;
                            }
                            else
                            {
                                MainWindowViewModel.Logger.Error(this.FindResource("Error29")?.ToString() + GetErrorCode());
                            }
                        }
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                });
            }
            return true;
        }

        /// <summary>
        /// 单独写配置信息按键处理函数(离线).
        /// </summary>
        private void WriteConfig_Click(object sender, RoutedEventArgs e)
        {
            // onlineFlag is set to false before packing, so byte 3 of the command carries the
            // offline mode. WriteConfigOnly makes SNaddressIsRight skip the overlap check against
            // loaded data.
            if (!MainWindowViewModel.ProgDevice)
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Warn10"));
                return;
            }

            ProgClass.onlineFlag = false;
            productModels.StatusValue = 0;
            WriteConfigOnly = true;
            // A dataLength of 0 is packed into bytes 38 to 41. Option bytes follow only if the
            // configuration is accepted, and the new thread hands that write straight back to the
            // UI thread through Dispatcher.Invoke.
            if (WriteProgCfg(ProgClass.onlineFlag,0))
            {
                Thread thread = new Thread(() =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        WriteProgOptionBytesOffLineHandle();
                        
                    });
                });

                
                thread.Start();
            }

            // Set right after the thread starts, so it does not wait for the option-byte write.
            productModels.StatusValue = 100;
        }



        /// <summary>
        /// 写配置信息.
        /// </summary>
        /// <param name="onLine">是否是在线模式.</param>
        /// <returns>成功返回True，失败返回False.</returns>
        private bool WriteProgCfg(bool onLine, int dataLength)
        {
            // SetProgCfgCmd returns an empty array on any packing failure and has already logged
            // the specific cause; this adds the chip name to the error.
            byte[] cfgBytes = SetProgCfgCmd(onLine,dataLength);
            if ((null == cfgBytes) || (cfgBytes.Length < 1))
            {
                MainWindowViewModel.Logger.Error(ProgChipSelect.SelectedItem.ToString() + " : " + this.FindResource("Error38")?.ToString());
                return false;
            }
            if (MainWindowViewModel.deviceProg.WriteProgConfig(cfgBytes))
            {
                MainWindowViewModel.Logger.Info(ProgChipSelect.SelectedItem.ToString() + " : " + this.FindResource("Info19")?.ToString());
                return true;
            }
            else
            {             
                MainWindowViewModel.Logger.Error(ProgChipSelect.SelectedItem.ToString() + " : " + this.FindResource("Error39")?.ToString() + GetErrorCode());
                
                return false;
            }
        }
        /// <summary>
        /// Returns false when the SN address, read as hex, falls inside the data to be programmed,
        /// or when any address cannot be parsed. Write-config-only mode, or no loaded data at all,
        /// always passes.
        /// </summary>
        private bool SNaddressIsRight()
        {
            try
            {
                string addressString = SNaddressText.Text;
                int addrs_Val = Convert.ToInt32(addressString, 16);
                if (WriteConfigOnly)
                {
                    return true;
                }
                if ((productModels.DataReal == null || productModels.DataReal.Length == 0) && (productModels.MultiDataList == null || productModels.MultiDataList.Count == 0))
                {
                    return true;
                }
                // MultiDataNumber 0 means a single image at BeginAddressProg; otherwise each
                // MultiDataList entry is checked at its own address. The range end uses the length
                // after ControlUtils.DataAlignment. For example, start 0x1000 with an aligned
                // length of 0x400 rejects 0x1000 through 0x13FF and accepts 0x1400.
                if (MainWindowViewModel.MultiDataNumber == 0)
                {
                    if (productModels.DataReal != null || productModels.DataReal.Length != 0)
                    {                        
                            int startaddress = Convert.ToInt32(productModels.BeginAddressProg, 16);
                            byte[] newdata = ControlUtils.DataAlignment(productModels.DataReal, startaddress);
                            int newdataLength = newdata.Length;
                            if (addrs_Val >= startaddress && (addrs_Val < (startaddress + newdataLength)))
                            {
                                return false;
                            }
                            return true;                        
                    }
                }
                else
                {
                    if (productModels.MultiDataList != null && productModels.MultiDataList.Count > 0)
                    {
                        foreach (MultiDataModel item in productModels.MultiDataList)
                        {
                            int startaddress = Convert.ToInt32(item.Address, 16);
                            byte[] newdata = ControlUtils.DataAlignment(item.Data, startaddress);
                            int newdataLength = newdata.Length;
                            if (addrs_Val >= startaddress && (addrs_Val < (startaddress + newdataLength)))
                            {
                                return false;
                            }
                        }
                        return true;
                        
                    }
                   
                }
                
            }
            catch
            {
                // Any parse error, such as a non-hex SN or block address, counts as invalid.
                return false;
            }
            return false;
        }

        /// <summary>
        /// 配置信息命令包组包方法.
        /// </summary>
        /// <param name="onLine">是否是在线模式.</param>
        /// <returns>成功返回命令值，失败返回空值.</returns>
        private byte[] SetProgCfgCmd(bool onLine,int dataLength)
        {
            // 0x2C makes a 44-byte packet. Bytes not written below, namely 19, 42 and 43, stay
            // zero.
            byte[] buf = new byte[0x2C];
            try
            {
                // Bytes 0 and 1 are fixed values and byte 2 is the write-configuration command;
                // byte 3 selects online or offline mode.
                buf[0] = 0x55;
                buf[1] = 0x03;
                buf[2] = (int)APM32_ProgWriteCmd.WRITE_CFG_CMD;
                if (onLine)
                {
                    buf[3] = (int)ENTER_CODE_STATUS.ENTER_CODE_ALG;
                }
                else
                {
                    buf[3] = (int)ENTER_CODE_STATUS.DIS_PROT;
                }
                //清空
                int x = 4;
                for (; x < 38; x++)
                {
                    buf[x] = 0;
                }


                int dex = 0;
                // Byte 4 is the Sequence of the productPROGModels entry whose Type matches the
                // selected chip; if none matches it stays 0.
                foreach (var item in MainWindowViewModel.productPROGModels)
                {
                    if (item.Type.Equals(ProgChipSelect.SelectedItem.ToString()))
                    {
                        dex = Convert.ToInt32(item.Sequence);
                        break;
                    }
                }
                buf[4] = (byte)dex;
                // Multi-byte fields are big-endian, so productnumberProg 0x1234 puts 0x12 in byte
                // 5 and 0x34 in byte 6. The byte casts keep only the low bits, so values wider
                // than a field are truncated.
                buf[5] = (byte)(ProgClass.productnumberProg >> 8);
                buf[6] = (byte)ProgClass.productnumberProg;
                buf[7] = (byte)ProgExternalPowerSelect.SelectedIndex;
                // Byte 37 lies inside the cleared range 4 to 37, so this write must stay after the
                // clearing loop.
                buf[37] = (byte)ProgCommResetSelect.SelectedIndex;
                buf[8] = 1;

                //协议
                System.Windows.Controls.ComboBoxItem item1 = (System.Windows.Controls.ComboBoxItem)ProgCommProtocolSelect.SelectedItem;
                // Protocol and operation bytes come from each combo item's Tag, while the power,
                // reset and speed bytes use the selected index, so reordering those combo items
                // changes what is sent.
                buf[9] = (byte)Convert.ToInt32(item1.Tag.ToString());
                //波特率
                buf[10] = (byte)ProgCommSpeedSelect.SelectedIndex;

                
                //操作
                item1 = (System.Windows.Controls.ComboBoxItem)CmbOperstion.SelectedItem;
                buf[15] = (byte)Convert.ToInt32(item1.Tag.ToString());


                // SN fields: byte 16 is the enable flag, byte 17 is fixed at 4, byte 18 holds the
                // increment, bytes 20 to 23 the address and bytes 24 to 27 the start value. A bad
                // field turns its text box red and returns an empty array, which WriteProgCfg
                // treats as failure.
                if (true == SNenable.IsChecked)
                {
                    //SN使能
                    buf[16] = 1;
                    //SN字节数
                    buf[17] = 4;
                    try
                    {
                        SNIncText.Foreground = Brushes.Black;
                        // Convert.ToByte with base 16 rejects values above 0xFF, so an increment
                        // such as "0x100" fails here.
                        buf[18] = Convert.ToByte(SNIncText.Text, 16);
                    }
                    catch
                    {
                        SNIncText.Foreground = Brushes.Red;
                        MainWindowViewModel.Logger.Error(this.FindResource("Error3"));
                        return new byte[0];
                    }

                    if (!SNaddressIsRight())
                    {
                        SNaddressText.Foreground = Brushes.Red;
                        MainWindowViewModel.Logger.Error(this.FindResource("Error54"));
                        return new byte[0];
                    }
                    SNaddressText.Foreground = Brushes.Black;
                    string addressString = SNaddressText.Text;
                    // Spaces and any 0x prefix are removed, and the text is left-padded to eight
                    // hex digits and split into four bytes, most significant first. For example,
                    // "1000" becomes "00001000", giving bytes 00 00 10 00. Longer text keeps only
                    // its first eight digits.
                    addressString = addressString.Replace(" ", "").Replace("0x", "").Replace("0X", "").Trim().PadLeft(8, '0');

                    for (int _SNaddr = 0; _SNaddr < 4; _SNaddr++)
                    {
                        buf[20 + _SNaddr] = Convert.ToByte(addressString.Substring(_SNaddr * 2, 2), 16);
                    }
                    //SN起始位置
                    try
                    {
                        SNOriginText.Foreground = Brushes.Black;
                        // Parsed as a 64-bit value, but only its low 32 bits are packed, high byte
                        // first.
                        long value = Convert.ToInt64(SNOriginText.Text, 16);
                        buf[24] = (byte)(value >> 24);
                        buf[25] = (byte)(value >> 16);
                        buf[26] = (byte)(value >> 8);
                        buf[27] = (byte)(value);
                    }
                    catch
                    {
                        SNOriginText.Foreground = Brushes.Red;
                        MainWindowViewModel.Logger.Error(this.FindResource("Error3"));
                        return new byte[0];
                    }
                }
                else
                {
                    buf[16] = 0;
                }

                //Device ID
                buf[28] = (byte)(MainWindowViewModel.deviceIDProg >> 24);
                buf[29] = (byte)(MainWindowViewModel.deviceIDProg >> 16);
                buf[30] = (byte)(MainWindowViewModel.deviceIDProg >> 8);
                buf[31] = (byte)(MainWindowViewModel.deviceIDProg);
                //FLASH SIZE
                buf[32] = (byte)(ProgClass.flashSizeProg >> 8);
                buf[33] = (byte)(ProgClass.flashSizeProg);
                //文件地址
                string addressString1 = ProgFilePathUpdateText0.Text;
                // Uses the same conversion as the SN address to fill bytes 11 to 14. A non-hex
                // value throws, and the outer catch returns an empty array.
                addressString1 = addressString1.Replace(" ", "").Replace("0x", "").Replace("0X", "").Trim().PadLeft(8, '0');

                for (int _fActer = 0; _fActer < 4; _fActer++)
                {
                    buf[11 + _fActer] = Convert.ToByte(addressString1.Substring(_fActer * 2, 2), 16);
                }

                //删除方式
                if (true == ErasePageProg.IsChecked)
                {
                    buf[34] = 1;
                }
                else
                {
                    buf[34] = 0;
                }
                //脱机编号
                if (true == OffLineNumber.IsChecked)
                {
                    try
                    {
                        OffLineNumberText.Foreground = Brushes.Black;
                        // The offline number takes two bytes, high first, so "0x01" gives 00 01
                        // and bits above 16 are dropped.
                        int value = Convert.ToInt32(OffLineNumberText.Text.Trim(), 16);
                        buf[35] = (byte)(value >> 8);
                        buf[36] = (byte)(value);
                    }
                    catch
                    {
                        OffLineNumberText.Foreground = Brushes.Red;
                        MainWindowViewModel.Logger.Error(this.FindResource("Error3"));
                        return new byte[0];
                    }
                }
                else
                {
                    // With offline numbering off, both bytes are 0xFF.
                    buf[35] = 0xFF;
                    buf[36] = 0xFF;
                }

                // dataLength fills bytes 38 to 41 big-endian; for example, 0x12345 gives 00 01 23
                // 45.
                buf[38] = (byte)(dataLength >> 24);
                buf[39] = (byte)(dataLength >> 16);
                buf[40] = (byte)(dataLength >> 8);
                buf[41] = (byte)(dataLength);

            }
            catch (Exception e)
            {
                // Any other exception, such as a missing selection or a Tag that cannot be parsed,
                // is logged and also yields an empty array.
                MainWindowViewModel.Logger.Error(e.Message);
                return new byte[0];
            }

            return buf;
        }

        /// <summary>
        /// SN起始地址文本框失去焦点处理函数.
        /// </summary>
        private void SNaddressText_LostFocus(object sender, RoutedEventArgs e)
        {
            // ControlUtils.SnAddressTextHandle returns 0 for a valid address, and 1 and 2 log
            // different errors. The box is turned red first, so any result other than 0, including
            // unlisted codes, leaves it red.
            int num = ControlUtils.SnAddressTextHandle(SNaddressText.Text);
            SNaddressText.Foreground = Brushes.Red;
            switch (num)
            {
                case 0:
                    SNaddressText.Foreground = Brushes.Black;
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
        /// 文本框失去焦点处理函数.
        /// </summary>
        private void ProgFileAddressLostFocus(object sender, RoutedEventArgs e)
        {
            // The handler is shared by several boxes, so the text box comes from sender. It starts
            // red and turns black only after every check passes.
            TextBox tBox = (TextBox)sender;
            tBox.Foreground = Brushes.Red;
            try
            {
                int add_text = Convert.ToInt32(tBox.Text, 16);
                // The address must lie outside the option-byte range from OptionsStartAddress up
                // to OptionsStartAddress plus OptionsSize, and must be a multiple of 4. For
                // example, 0x1002 % 4 is 2 and is rejected, while 0x1004 passes.
                if(add_text >= Convert.ToInt32(productModels.OptionsStartAddress, 16) &&
                    add_text < (Convert.ToInt32(productModels.OptionsStartAddress, 16) + Convert.ToInt32(productModels.OptionsSize, 16)))
                {
                    MainWindowViewModel.Logger.Error(this.FindResource("Error51"));
                    return;
                }
                if(add_text % 4 != 0)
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
            // Only after these checks does ControlUtils.AddressTextProgHandle give the final
            // result, with the same code meanings as the SN address handler.
            int num = ControlUtils.AddressTextProgHandle(tBox.Text);
            switch (num)
            {
                case 0:
                    tBox.Foreground = Brushes.Black;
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
        /// 读取配置信息按键处理函数(离线).
        /// </summary>
        private void ReadConfig_Click(object sender, RoutedEventArgs e)
        {
            if (!MainWindowViewModel.ProgDevice)
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Warn10"));
                return;
            }

            // Reads the stored configuration, loads it into the controls with SetProgConfig, then
            // reads the option bytes. A null or empty reply stops before any control is changed.
            productModels.StatusValue = 0;
            byte[] buffer = MainWindowViewModel.deviceProg.ReadProgConfig();
            if ((null == buffer) || (buffer.Length < 1))
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error40")?.ToString() + GetErrorCode());
                productModels.StatusValue = 100;
                return;
            }
            SetProgConfig(buffer);
            ReadProgOptionBytes();
            productModels.StatusValue = 100;
        }
    }
}
