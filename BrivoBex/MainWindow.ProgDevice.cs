/*
 * Drives the USB programmer panel of the main window: it finds attached programmers, connects to
 * the one picked in the combo box, reads and upgrades its firmware, writes chip configuration and
 * option bytes, and turns completion codes from the native layer into log entries.
 * ProgRefreshBtn_Click registers native callbacks once, rebuilds the device list, and fills the
 * combo box; setting the selection then connects and runs the firmware check. Firmware updates run
 * on background tasks, and ProgErrorHandle and the USB add/remove callbacks report the result. The
 * flags BootLoderUpgrate and isProgUpdateFWSuccess carry state across the disconnect and reconnect
 * that an update causes, and MutilCountNumber counts outstanding programming results before the
 * buttons re-enable.
 */
using BrivoBex.ViewModels;
using BrivoBex.ViewModels.DuDefine;
using BrivoBex.ViewModels.ProgDefine;
using BrivoBex.ViewModels.RemoteDefine;
using Microsoft.Win32;
using NLog;
using NLog.Layouts;
using Panuon.UI.Silver;
using Panuon.UI.Silver.Core;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace BrivoBex
{
    public partial class MainWindow : WindowX
    {
        #region Prog

        private void ProgRefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            // Drops any open connection before the device list is rebuilt, so the old handle is
            // not reused after the devices are enumerated again.
            if (MainWindowViewModel.ProgDevice)
            {
                ProgClass.Prog_DeviceDisConnect();
                MainWindowViewModel.ProgDevice = false;
            }

            // ProgClassFlag makes registration happen only on the first refresh; without it, each
            // click would add another subscription to the three events and each result would be
            // handled several times.
            if (!ProgClass.ProgClassFlag)
            {
                // The delegates are stored in fields before their function pointers go to native
                // code, which keeps them reachable for as long as the native side may call them.
                ProgAddHandler = ProgAddUSBEventHandler;
                ProgClass.SetConnectCallBack(Marshal.GetFunctionPointerForDelegate(ProgAddHandler));

                ProgRemoveHandler = ProgRemoveUSBEventHandler;
                ProgClass.SetDisConnectCallBack(Marshal.GetFunctionPointerForDelegate(ProgRemoveHandler));

                ProgProgressValueHandler = ProgProgressValueChanged;
                ProgClass.GetProgressValueCallBack(Marshal.GetFunctionPointerForDelegate(ProgProgressValueHandler));

                ProgClass.ErrorHandleEvent += new ProgClass.Handle(ProgErrorHandle);
                ProgClass.ErrorOfflineHandleEvent += new ProgClass.Handle(ProgOfflineErrorHandle);
                ProgClass.ErrorOnlineHandleEvent += new ProgClass.Handle(ProgOnlineErrorHandle);
                ProgClass.ProgClassFlag = true;
            }

            // Clearing the static list before constructing a new ProgClass means
            // AddProgDeviceToCmb sees only what the new instance finds, or null if it finds
            // nothing.
            ProgClass.progDevices = null;
            MainWindowViewModel.deviceProg = new ProgClass();
            productModels.LatestFWVersion = ProgClass.Prog_FWLatestVersion;

            // Combo box work is marshalled to the UI thread because this method is also entered
            // from the native USB callbacks. Clearing SelectedItem first means the SelectedIndex =
            // 0 in AddProgDeviceToCmb is a real change, so ProgSelect_SelectionChanged fires and
            // connects.
            this.Dispatcher.Invoke(new Action(() => {
                ProgSelect.SelectedItem = null;
                AddProgDeviceToCmb();
            }));

            //读默认
            if (!ProgClass.ReadFlag)
            {
                // The default configuration is applied once, guarded by ReadFlag: it is read fresh
                // when none is cached, and a cached 35-byte block is copied into a 70-byte buffer
                // for ShowConfig. Cached data of any other length is skipped, but ReadFlag is
                // still set.
                if (progConfigDatas == null)
                {
                    ReadProgDefaultConfig();
                }
                else if (progConfigDatas != null && progConfigDatas.Length == 35)
                {
                    byte[] t = new byte[70];
                    Array.Copy(progConfigDatas, 0, t, 0, 35);
                    ShowConfig(t);
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        HandleProgChips(ProgChipTypeSelect.SelectedItem.ToString());
                    }));
                }
                ProgClass.ReadFlag = true;
            }
        }


        /// <summary>
        /// Handles the completion code of an online programming run. Most error branches add the
        /// device error code from GetErrorCode; PROG_ERR_PASS and PROG_ERR_HARD log only the
        /// resource text and the current file path. Codes not listed are not logged.
        /// </summary>
        private void ProgOnlineErrorHandle()
        {
            switch (ProgClass.onlineResult)
            {
                case (byte)EProgResult.PROG_COMM_SUCCESS:
                    MainWindowViewModel.Logger.Info(this.FindResource("Info22")?.ToString() + " " + PathDownCurrent);
                    break;
                case (byte)EProgResult.PROG_ERR_DEV:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error43")?.ToString() + GetErrorCode() + "; " + PathDownCurrent);
                    break;
                case (byte)EProgResult.PROG_ERR_PASS:
                    MainWindowViewModel.Logger.Warn(this.FindResource("Warn12")?.ToString() + " " + PathDownCurrent);
                    break;
                case (byte)EProgResult.PROG_ERR_BLANK:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error44")?.ToString() + GetErrorCode() + "; " + PathDownCurrent);
                    break;
                case (byte)EProgResult.PROG_ERR_FILLDNUM:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error45")?.ToString() + GetErrorCode() + "; " + PathDownCurrent);
                    break;
                case (byte)EProgResult.PROG_ERR_CHECKSUM:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error46")?.ToString() + GetErrorCode() + "; " + PathDownCurrent);
                    break;
                case (byte)EProgResult.PROG_ERR_HARD:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error2")?.ToString() + " " + PathDownCurrent);
                    break;
                case (byte)EProgResult.PROG_ERR_FAIL:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error47")?.ToString() + GetErrorCode() + "; " + PathDownCurrent);
                    break;
                case (byte)EProgResult.PROG_ERR_BUSY:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error48")?.ToString() + GetErrorCode() + "; " + PathDownCurrent);
                    break;
            }

            // Each result decrements MutilCountNumber without going below zero, and the buttons
            // re-enable only when it reaches zero. With three outstanding runs, the third callback
            // re-enables them.
            productModels.StatusValue = 100;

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
        /// Offline results are logged only when isStopAuto is set, so a running automatic loop
        /// stays quiet. A hardware error is logged in every case.
        /// </summary>
        private void ProgOfflineErrorHandle()
        {
            switch (ProgClass.offlineResult)
            {
                case (byte)EProgResult.PROG_COMM_SUCCESS:
                    if(MainWindowViewModel.isStopAuto)
                    {
                        MainWindowViewModel.Logger.Info(this.FindResource("Info21")?.ToString() + " " + PathDownCurrent);
                    }
                    break;
                case (byte)EProgResult.PROG_ERR_WRITE:
                    if(MainWindowViewModel.isStopAuto)
                    {
                        MainWindowViewModel.Logger.Error(this.FindResource("Error42")?.ToString() + GetErrorCode() + "; " + PathDownCurrent);
                    }
                    break;
                case (byte)EProgResult.PROG_ERR_READ:
                case (byte)EProgResult.PROG_ERR_ERASE:
                case (byte)EProgResult.PROG_ERR_ERCFG:
                case (byte)EProgResult.PROG_ERR_UPLOAD:
                    if (MainWindowViewModel.isStopAuto)
                    {
                        MainWindowViewModel.Logger.Error(this.FindResource("Error42")?.ToString() + " " + PathDownCurrent);
                    }
                    break;
                case (byte)EProgResult.PROG_ERR_HARD:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error2")?.ToString() + " " + PathDownCurrent);
                    break;
            }

            // While automatic mode continues after a success, the progress bar is reset to 0 for
            // the next cycle; every other outcome shows it as finished at 100.
            if (!MainWindowViewModel.isStopAuto && ProgClass.offlineResult == (byte)EProgResult.PROG_COMM_SUCCESS)
            {
                productModels.StatusValue = 0;
            }
            else
            {
                productModels.StatusValue = 100;
            }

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
        /// Rebuilds the socket combo box and the serial-number map from ProgClass.progDevices. The
        /// map is keyed by Serial_Number, so a repeated serial number would make Dictionary.Add
        /// throw. When no device is found, myDictionary stays null, a warning is logged and
        /// automatic mode is stopped.
        /// </summary>
        private void AddProgDeviceToCmb()
        {
            ProgSelect.Items.Clear();

            myDictionary = null;
            if (ProgClass.progDevices != null && ProgClass.progDevices.Count > 0)
            {
                myDictionary = new System.Collections.Generic.Dictionary<string, ProgClass.HID_DEVICE_INFO>();
                foreach (var device in ProgClass.progDevices)
                {
                    string t = device.Serial_Number;
                    ComboBoxItem c1 = new ComboBoxItem { Content = t };
                    ProgSelect.Items.Add(c1);
                    myDictionary.Add(t, device);
                }

               // Selecting index 0 raises ProgSelect_SelectionChanged, which connects to the first
               // device.
               ProgSelect.SelectedIndex = 0;
            }
            else
            {
                MainWindowViewModel.Logger.Warn(this.FindResource("Warn11"));
                if (!MainWindowViewModel.isStopAuto)
                {
                    MainWindowViewModel.isStopAuto = true;
                }
            }
        }

        /// <summary>
        /// Same as AddProgDeviceToCmb, but fills ProgrammerSelect for the Programmer device type.
        /// Both share myDictionary, so whichever ran last owns its contents.
        /// </summary>
        private void AddProgrammerDeviceToCmb()
        {
            ProgrammerSelect.Items.Clear();

            myDictionary = null;
            if (ProgClass.progDevices != null && ProgClass.progDevices.Count > 0)
            {
                myDictionary = new System.Collections.Generic.Dictionary<string, ProgClass.HID_DEVICE_INFO>();
                foreach (var device in ProgClass.progDevices)
                {
                    string t = device.Serial_Number;
                    ComboBoxItem c1 = new ComboBoxItem { Content = t };
                    ProgrammerSelect.Items.Add(c1);
                    myDictionary.Add(t, device);
                }

                ProgrammerSelect.SelectedIndex = 0;
            }
            else
            {
                MainWindowViewModel.Logger.Warn(this.FindResource("Warn11"));
                if (!MainWindowViewModel.isStopAuto)
                {
                    MainWindowViewModel.isStopAuto = true;
                }
            }
        }

        /// <summary>
        /// Reads the firmware version into productModels.CurrentFWVersion. It returns true only
        /// when a version was read and no bootloader upgrade is pending. An empty read logs an
        /// error and returns false. When BootLoderUpgrate is set, it always returns false so the
        /// caller skips the normal update offer.
        /// </summary>
        private bool GetProgFWversion(string progname)
        {
            productModels.CurrentFWVersion = "";

            string s = MainWindowViewModel.deviceProg.ReadFWVersion();

            if (s == "")
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error35")?.ToString() + GetErrorCode());
                return false;
            }

            productModels.CurrentFWVersion = s;

            if (!BootLoderUpgrate)
            {
                MainWindowViewModel.Logger.Info("Prog: " + progname + "; FW Version:  " + s);
            }
            else
            {
                // When a bootloader upgrade is pending, a version of "00.99" starts the main
                // firmware write. Any other version returns false without action, so
                // ProgSelect_SelectionChanged moves on to the next device.
                if (s.Equals("00.99"))
                {
                    MainWindowViewModel.Logger.Info(this.FindResource("Info27")?.ToString() + "Prog: " + progname + "; FW Version:  " + s);

                    // Runs off the UI thread so the firmware transfer does not block the window.
                    // The image path depends on the device type, and BootLoderUpgrate is cleared
                    // whether the image loaded or not.
                    Task task = new Task
                        (() =>
                        {
                            ProgButtonEnable(false);
                            string path = Prog_FW_Path;
                            if(MainWindowViewModel.deviceType == (int)EDeviceType.Programmer)
                            {
                                path = Programmer_FW_Path;
                            }
                            if (ReadBootLoader(path))
                            {
                                MainWindowViewModel.deviceProg.UpdateFirmware(ProgBootloaderByte);
                            }
                            else
                            {
                                MainWindowViewModel.Logger.Error(this.FindResource("Error36"));
                                ProgButtonEnable(true);
                                if (MainWindowViewModel.deviceType == (int)EDeviceType.Socket)
                                {
                                    ProgRefreshBtn_Click(this, null);
                                }
                                if (MainWindowViewModel.deviceType == (int)EDeviceType.Programmer)
                                {
                                    ProgrammerRefreshBtn_Click(this, null);
                                }
                            }
                            BootLoderUpgrate = false;
                        });
                    task.Start();

                    return false;
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Native progress callbacks; each one polls its library for the current percentage and
        /// pushes it to the bound progress value.
        /// </summary>
        private void ProgProgressValueChanged()
        {
            productModels.StatusValue = ProgClass.GetProgressData();
        }

        private void DfuProgressValueChanged()
        {
            productModels.StatusValue = UsbClass.GetProgressData();
        }

        private void IspProgressValueChanged()
        {
            productModels.StatusValue = ComClass.GetProgressData();
        }
        /// <summary>
        /// Called by native code when a programmer is plugged in. It logs completion of a firmware
        /// update only when the flag from ProgErrorHandle is set and no bootloader stage is
        /// pending. It then clears that flag and the outstanding-run count, and refreshes the list
        /// for the active device type, which reconnects.
        /// </summary>
        private void ProgAddUSBEventHandler()
        {
            try
            {
                MainWindowViewModel.Logger.Info(this.FindResource("Info15"));
                if (isProgUpdateFWSuccess)
                {
                    if (!BootLoderUpgrate)
                    {
                        MainWindowViewModel.Logger.Info(this.FindResource("Info24"));
                    }
                }
                isProgUpdateFWSuccess = false;
                MutilCountNumber = 0;

                ProgButtonEnable(true);
                if (MainWindowViewModel.deviceType == (int)EDeviceType.Socket)
                {
                    ProgRefreshBtn_Click(this, null);
                }
                if (MainWindowViewModel.deviceType == (int)EDeviceType.Programmer)
                {
                    ProgrammerRefreshBtn_Click(this, null);
                }
            }
            catch (Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Called by native code when a programmer is unplugged. A removal that follows a
        /// successful update is expected, because the device restarts, so only other removals warn,
        /// stop automatic mode, and refresh. The run count is cleared in both cases.
        /// </summary>
        private void ProgRemoveUSBEventHandler()
        {
            try
            {
                if (!isProgUpdateFWSuccess)
                {
                    MainWindowViewModel.Logger.Warn(this.FindResource("Warn10"));
                    if (!MainWindowViewModel.isStopAuto)
                    {
                        MainWindowViewModel.isStopAuto = true;
                    }
                    ProgButtonEnable(true);
                    if (MainWindowViewModel.deviceType == (int)EDeviceType.Socket)
                    {
                        ProgRefreshBtn_Click(this, null);
                    }
                    if (MainWindowViewModel.deviceType == (int)EDeviceType.Programmer)
                    {
                        ProgrammerRefreshBtn_Click(this, null);
                    }
                }
                MutilCountNumber = 0;
            }
            catch (Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
            }

        }

        /// <summary>
        /// Connects to the selected serial number and checks its firmware. Also called directly
        /// with null arguments from FWVersion_Click.
        /// </summary>
        private void ProgSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (ProgSelect.Items == null || ProgSelect.SelectedItem == null)
                {
                    return;
                }

                // During a pending bootloader upgrade, every listed device is connected in turn.
                // The first one that reports "00.99" has its firmware write started by
                // GetProgFWversion, and the handler returns, leaving BootLoderUpgrate for that
                // task to clear. If none matches, the flag is cleared here.
                if (BootLoderUpgrate)
                {
                    foreach (var progCard in myDictionary)
                    {
                        MainWindowViewModel.ProgDevice = ProgClass.Prog_DeviceConnect(progCard.Value);
                        if (MainWindowViewModel.ProgDevice)
                        {
                            if (!GetProgFWversion(progCard.Key))
                            {
                                if (productModels.CurrentFWVersion.Equals("00.99"))
                                {
                                    return;
                                }
                            }
                        }
                    }

                    BootLoderUpgrate = false;
                }

                string name = ((ComboBoxItem)ProgSelect.SelectedItem).Content.ToString();
                // A serial number missing from the map, or a failed connect, falls through to mark
                // the device disconnected and log a warning.
                if (myDictionary.ContainsKey(name))
                {
                    MainWindowViewModel.ProgDevice = ProgClass.Prog_DeviceConnect(myDictionary[name]);
                    if (MainWindowViewModel.ProgDevice)
                    {
                        // The update offer runs only when GetProgFWversion returned true, that is,
                        // when a version was read and no bootloader stage is pending.
                        if (GetProgFWversion(name))
                        {
                            ProgUpdateFWVersion(false);
                        }
                        return;
                    }
                }
                MainWindowViewModel.ProgDevice = false;
                MainWindowViewModel.Logger.Warn(this.FindResource("Warn10"));
            }
            catch (Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Starts a firmware update. With isForce false it returns early when either version is
        /// empty, or when the latest version is not newer and the current one is not "00.99".
        /// Versions are compared as text, so "00.30" sorts after "00.28". The user is asked to
        /// confirm unless a bootloader stage is required or the device reports "00.99".
        /// </summary>
        private void ProgUpdateFWVersion(bool isForce)
        {
            BootLoderUpgrate = false;
            isProgUpdateFWSuccess = false;

            if (!isForce)
            {
                if (string.IsNullOrEmpty(productModels.CurrentFWVersion) || string.IsNullOrEmpty(productModels.LatestFWVersion))
                {
                    return;
                }

                if (string.Compare(productModels.LatestFWVersion, productModels.CurrentFWVersion) <= 0)
                {
                    if (!productModels.CurrentFWVersion.Equals("00.99"))
                    {
                        return;
                    }
                }

                // No prompt is shown when the current version is below "00.28" and an update
                // exists. For example, current "00.25" with latest "00.31" goes straight to the
                // bootloader path.
                if (!(string.Compare(productModels.CurrentFWVersion, "00.28") < 0 && string.Compare(productModels.LatestFWVersion, productModels.CurrentFWVersion) > 0) && !productModels.CurrentFWVersion.Equals("00.99"))
                {
                    MessageBoxResult val = MessageBox.Show(this.FindResource("Info16").ToString(), this.FindResource("Info17").ToString(), MessageBoxButton.YesNo);
                    if (val == MessageBoxResult.No)
                    {
                        return;
                    }
                }
            }

            // From here the update is committed. The buttons stay disabled until ProgErrorHandle
            // or a failure branch re-enables them.
            productModels.StatusValue = 0;
            ProgButtonEnable(false);

            Task task = new Task(() =>
            {
                // This test is repeated inside the task, so a forced update of a device below
                // "00.28" also takes the bootloader path.
                if (string.Compare(productModels.CurrentFWVersion, "00.28") < 0 && string.Compare(productModels.LatestFWVersion, productModels.CurrentFWVersion) > 0)
                {
                    if (ReadBootLoader(Prog_Boot_Path))
                    {
                        MainWindowViewModel.Logger.Warn(this.FindResource("Warn20"));
                    }
                    else
                    {
                        MainWindowViewModel.Logger.Warn(this.FindResource("Error56"));
                        productModels.StatusValue = 100;
                        ProgButtonEnable(true);
                        return;
                    }

                    // BootLoderUpgrate is set before the bootloader write. When the device
                    // reconnects, ProgSelect_SelectionChanged then looks for the "00.99" version
                    // and writes the main firmware.
                    BootLoderUpgrate = true;
                    MainWindowViewModel.deviceProg.UpdateFirmwareBoot(ProgBootloaderByte);
                }
                else
                {
                    // Direct update path. The Programmer device type uses its own image file;
                    // every other type uses Prog_FW_Path.
                    string path = Prog_FW_Path;
                    if (MainWindowViewModel.deviceType == (int)EDeviceType.Programmer)
                    {
                        path = Programmer_FW_Path;
                    }
                    if (ReadBootLoader(path))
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
        /// Reports the result of a firmware or bootloader write and releases the loaded image. On
        /// success it sets isProgUpdateFWSuccess and returns early. It does not re-enable the
        /// buttons or clear BootLoderUpgrate, so the reconnect that follows can finish a two-stage
        /// upgrade. Every failure code clears the flag and re-enables the buttons.
        /// </summary>
        private void ProgErrorHandle()
        {
            productModels.StatusValue = 100;

            ProgBootloaderByte = null;
            switch (ProgClass.ProgErrorResult)
            {
                case (byte)EProgResult.PROG_ERR_SUCCESS:
                    isProgUpdateFWSuccess = true;
                    MainWindowViewModel.Logger.Warn(this.FindResource("Info18"));
                    return;
                case (byte)EProgResult.PROG_ERR_UP:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error37")?.ToString() + GetErrorCode());
                    break;
                case (byte)EProgResult.PROG_ERR_HARD_UP:
                case (byte)EProgResult.PROG_ERR_READ_UP:
                case (byte)EProgResult.PROG_ERR_ERASE_UP:
                case (byte)EProgResult.PROG_ERR_WRITE_UP:
                case (byte)EProgResult.PROG_ERR_BOOT_FILE:
                case (byte)EProgResult.PROG_ERR_UP_FILE:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error37"));
                    break;
                case (byte)EProgResult.PROG_ERR_READ_FILE:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error36"));
                    break;
                case (byte)EProgResult.PROG_ERR_WRITE_DONE:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error2"));
                    break;
            }

            BootLoderUpgrate = false;
            ProgButtonEnable(true);
        }

        #endregion

        #region 按钮

        /// <summary>
        /// A manual update always forces the transfer, skipping the version comparison and the
        /// confirmation prompt, but it still requires an open connection.
        /// </summary>
        private void FWUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (!MainWindowViewModel.ProgDevice)
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Warn10"));
                return;
            }
            ProgUpdateFWVersion(true);
        }

        /// <summary>
        /// Re-reads the firmware version by running the selection handler for the active device
        /// type. That handler may also offer an update.
        /// </summary>
        private void FWVersion_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindowViewModel.deviceType == (int)EDeviceType.Socket)
            {
                ProgSelect_SelectionChanged(this, null);
            }
            if (MainWindowViewModel.deviceType == (int)EDeviceType.Programmer)
            {
                ProgrammerSelect_SelectionChanged(this, null);
            }
        }

        /// <summary>
        /// Resets the panel to defaults. The controls differ only in which combo boxes are touched
        /// and in the external power index, which is 0 for Socket and 1 for Programmer.
        /// </summary>
        private void DefaultConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (MainWindowViewModel.deviceType == (int)EDeviceType.Socket)
                {
                    ProgChipSelect.SelectedIndex = 0;
                    ProgExternalPowerSelect.SelectedIndex = 0;
                    ProgCommResetSelect.SelectedIndex = 0;
                    ProgCommProtocolSelect.SelectedIndex = 1;
                    ProgCommSpeedSelect.SelectedIndex = 0;
                }
                if (MainWindowViewModel.deviceType == (int)EDeviceType.Programmer)
                {
                    ProgrammerChipSelect.SelectedIndex = 0;
                    ProgrammerExternalPowerSelect.SelectedIndex = 1;
                    ProgrammerCommResetSelect.SelectedIndex = 0;
                    ProgrammerCommProtocolSelect.SelectedIndex = 1;
                    ProgrammerCommSpeedSelect.SelectedIndex = 0;
                }
                CmbOperstion.SelectedIndex = 0;
                SNenable.IsChecked = false;
                EraseAllProg.IsChecked = true;
                OffLineNumber.IsChecked = false;

                // The serial-number address starts at MainWindowViewModel.APM32StartAdress. The
                // counters and offline count return to hexadecimal text with black foreground.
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
        /// Offline option-byte write, run on the UI thread because it reads OptionByteSelect. It
        /// returns true when option bytes are off or the feature flag is clear. Otherwise it
        /// announces the byte count and then sends the bytes, and returns true only if both steps
        /// succeed.
        /// </summary>
        private bool WriteProgOptionBytesOffLineHandle()
        {
            if (ProgClass.W_Option)
            {
                if (OptionByteSelect.IsChecked == true)
                {
                    byte[] OBUpdates = GetOBUpdataBytes();
                    if (OBUpdates == null || OBUpdates.Length == 0)
                    {
                        return false;
                    }

                    if (ProgClass.Prog_WriteOptionByte(OBUpdates.Length, ProgClass.onlineFlag))
                    {
                        if (MainWindowViewModel.deviceProg.WriteOptionBytes(OBUpdates, OBUpdates.Length))
                        {
                            MainWindowViewModel.Logger.Info(this.FindResource("Info14"));
                            return true;
                        }
                        MainWindowViewModel.Logger.Error(this.FindResource("Error29")?.ToString() + GetErrorCode());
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
        /// Online counterpart in two phases: num 1 only announces the length, and num 2 only sends
        /// the bytes. Any other num returns false when option bytes are selected. Dispatcher.Invoke
        /// lets a worker thread read the checkbox and get the result back.
        /// </summary>
        private bool WriteProgOptionBytesOnlineHandle(int num)
        {
            if (ProgClass.W_Option)
            {
                return this.Dispatcher.Invoke(() => {

                    if (OptionByteSelect.IsChecked == true)
                    {
                        byte[] OBUpdates = GetOBUpdataBytes();
                        if (OBUpdates == null || OBUpdates.Length == 0)
                        {
                            return false;
                        }

                        if (num == 1)
                        {
                            if (!ProgClass.Prog_WriteOptionByte(OBUpdates.Length, ProgClass.onlineFlag))
                            {
                                MainWindowViewModel.Logger.Error(this.FindResource("Error29")?.ToString() + GetErrorCode());
                                return false;
                            }
                            return true;
                        }
                        else if (num == 2)
                        {
                            if (MainWindowViewModel.deviceProg.WriteOptionBytes(OBUpdates, OBUpdates.Length))
                            {
                                MainWindowViewModel.Logger.Info(this.FindResource("Info14"));
                                return true;
                            }
                            MainWindowViewModel.Logger.Error(this.FindResource("Error29")?.ToString() + GetErrorCode());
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
        /// Writes only the configuration, with the online flag off. WriteConfigOnly makes
        /// SNaddressIsRight accept any parsable address, since no image data is being programmed.
        /// </summary>
        private void WriteConfig_Click(object sender, RoutedEventArgs e)
        {
            if (!MainWindowViewModel.ProgDevice)
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Warn10"));
                return;
            }
            
            ProgClass.onlineFlag = false;
            productModels.StatusValue = 0;            

            WriteConfigOnly = true;
            // Option bytes are written only after the configuration write succeeds. The thread
            // immediately hands the work back to the UI thread, so the progress value is already
            // set to 100 before that write runs.
            if (WriteProgCfg(ProgClass.onlineFlag, 0))
            {
                Thread thread = new Thread(new ThreadStart(() =>
                {
                    this.Dispatcher.Invoke(new Action(() => { WriteProgOptionBytesOffLineHandle(); }));
                }));
                thread.Start();
            }
            productModels.StatusValue = 100;
        }

        /// <summary>
        /// Builds the configuration command for the active device type and sends it. An empty or
        /// null command is reported as a build error before anything is sent.
        /// </summary>
        private bool WriteProgCfg(bool onLine,int dataLength)
        {
            byte[] setCmds = null;
            string Chip_name = string.Empty;
            if (MainWindowViewModel.deviceType == (int)EDeviceType.Socket)
            {
                Chip_name = ProgChipSelect.SelectedItem.ToString();
                setCmds = SetProgCfgCmd(onLine, dataLength);
            }
            if (MainWindowViewModel.deviceType == (int)EDeviceType.Programmer)
            {
                Chip_name = ProgrammerChipSelect.SelectedItem.ToString();
                setCmds = SetProgrammerCfgCmd(onLine, dataLength);
            }
            if (setCmds == null || setCmds.Length < 1)
            {
                MainWindowViewModel.Logger.Error(Chip_name + " : " + this.FindResource("Error38")?.ToString());
                return false;
            }

            if (MainWindowViewModel.deviceProg.WriteProgConfig(setCmds))
            {
                MainWindowViewModel.Logger.Info(Chip_name + " : " + this.FindResource("Info19")?.ToString());
                return true;
            }
            else
            {
                MainWindowViewModel.Logger.Error(Chip_name + " : " + this.FindResource("Error39")?.ToString() + GetErrorCode());
                return false;
            }
        }


        /// <summary>
        /// Checks the serial-number address against the image data. It returns false when the
        /// address is inside the aligned span of the single image or of any multi-image block. For
        /// example, with start 0x08000000 and an aligned length of 0x400, 0x08000200 is rejected
        /// and 0x08000400 is accepted. An unparsable address reaches the catch and returns false.
        /// </summary>
        private bool SNaddressIsRight()
        {
            try
            {
                string strAddress = SNaddressText.Text;
                // Parsing happens before the WriteConfigOnly check, so a malformed address fails
                // even in configuration-only mode. Base-16 conversion accepts an optional "0x"
                // prefix.
                int address = Convert.ToInt32(strAddress,16);
                if(WriteConfigOnly)
                {
                    return true;
                }

                if ((productModels.DataReal == null || productModels.DataReal.Length == 0) && 
                    (productModels.MultiDataList == null || productModels.MultiDataList.Count == 0))
                {
                    return true;
                }

                // MultiDataNumber selects which source is checked. When it is zero and only
                // MultiDataList holds data, neither branch returns and control reaches the final
                // false.
                if (MainWindowViewModel.MultiDataNumber == 0)
                {
                    if (productModels.DataReal != null && productModels.DataReal.Length != 0)
                    {
                        int _StartAddr = Convert.ToInt32(productModels.BeginAddressProg, 16);
                        byte[] progDatas = ControlUtils.DataAlignment(productModels.DataReal, _StartAddr);
                        int len = progDatas.Length;

                        if (address >= _StartAddr && address < (_StartAddr + len))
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
                        foreach (var List in productModels.MultiDataList)
                        {
                            int _StartAddr = Convert.ToInt32(List.Address, 16);
                            byte[] progDatas = ControlUtils.DataAlignment(List.Data, _StartAddr);
                            int len = progDatas.Length;

                            if (address >= _StartAddr && address < (_StartAddr + len))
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

            }
            return false;
        }

        /// <summary>
        /// Returns the Data type code when a chip whose name starts with "G32A1085" gets an address
        /// in [0x08040000, 0x08048000). It returns 0 for other chips, addresses outside that range,
        /// or text that does not parse. For example, 0x08047FFF is inside the range and 0x08048000
        /// is not.
        /// </summary>
        private byte IsG32A1085DFlash(string chipname, string address)
        {
            byte returns = 0x00;
            try
            {
                if(!chipname.StartsWith("G32A1085"))
                {
                    return returns;
                }
                int ad = Convert.ToInt32(address, 16);
                if (ad >= Convert.ToInt32("0x08040000", 16) && ad < Convert.ToInt32("0x08048000", 16))
                {
                    return (byte)EG32A1085DType.Data;
                }
            }
            catch
            {

            }
            return returns;
        }

        #endregion
    }
}
