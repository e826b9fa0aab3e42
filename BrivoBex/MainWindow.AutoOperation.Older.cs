/*
 * Runs an unattended production loop from the main window against whichever device kind is
 * attached: USB DFU, serial ISP or programmer. The start button copies the checkbox choices into
 * view-model flags, validates the inputs, locks the controls and starts two background threads.
 * AutoOperation performs mass erase, firmware download and option-byte update while AutoRunFlag is
 * set, then disconnects. ReconnectDevice polls for a newly attached device and sets AutoRunFlag
 * again. Both threads share MainWindowViewModel.isStopAuto and the progress value and exit once
 * isStopAuto becomes true; UI-bound calls are marshalled through the Dispatcher.
 */
using DeviceSDK;
using BrivoBex.ViewModels;
using Microsoft.Win32;
using NLog;
using Panuon.UI.Silver;
using System;
using System.Security.Policy;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace BrivoBex
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : WindowX
    {
        /// <summary>
        /// A flag of true means idle: controls are enabled, the button shows the start text and
        /// isStopAuto is set. A flag of false means running. All of this runs through
        /// Dispatcher.Invoke, so the worker thread can call it when it finishes.
        /// </summary>
        private void SetAutoMode(bool flag)
        {
            this.Dispatcher.Invoke(() =>
            {
                AutoEraseAll.IsEnabled = flag;
                AutoDownload.IsEnabled = flag;
                AutoBtnSelectUpdateText.IsEnabled = flag;
                AutoChkEraseUsed.IsEnabled = flag;
                AutoChkCheck.IsEnabled = flag;
                AutoChkRun.IsEnabled = flag;
                AutoOptionBytes.IsEnabled = flag;
                OBText_Tab.IsEnabled = flag;
                ProgText_Tab.IsEnabled = flag;
                productModels.StatusValue = 100;

                // A programmer that cannot write option bytes (ProgClass.W_Option false) keeps the
                // option-bytes checkbox disabled whatever the flag.
                if (MainWindowViewModel.ProgDevice && !ProgClass.W_Option)
                {
                    AutoOptionBytes.IsEnabled = false;
                }

                if (flag)
                {
                    AutoBtnRunUpdateText.SetResourceReference(Button.ContentProperty, "BtnStartText");
                    // Setting isStopAuto here is what makes both worker loops leave on their next
                    // check.
                    MainWindowViewModel.isStopAuto = true;
                    try
                    {
                        // On return to idle, the connection is dropped and a warning is logged for
                        // a DFU device with option-byte or run enabled, or for an ISP device with
                        // run enabled. An exception is only logged, so the rest of the UI restore
                        // still happens.
                        if ((MainWindowViewModel.DfuDevice != null && (MainWindowViewModel.isOptionBytesAuto || MainWindowViewModel.isRuningAuto))
                           || (MainWindowViewModel.IspDevice && MainWindowViewModel.isRuningAuto))
                        {
                            DisConnectDfuDevice();
                            MainWindowViewModel.Logger.Warn(this.FindResource("Warn23"));
                        }
                    }
                    catch (Exception ex)
                    {
                        MainWindowViewModel.Logger.Error(ex.Message);
                    }

                    // For a programmer, erase-used, verify and run stay disabled even when idle.
                    if (MainWindowViewModel.ProgDevice)
                    {
                        AutoChkEraseUsed.IsEnabled = false;
                        AutoChkCheck.IsEnabled = false;
                        AutoChkRun.IsEnabled = false;
                    }
                }
                else
                {
                    AutoBtnRunUpdateText.SetResourceReference(Button.ContentProperty, "BtnStopText");
                    MainWindowViewModel.isStopAuto = false;
                    MainWindowViewModel.Logger.Info(this.FindResource("Info26"));
                }
            });
        }
        /// <summary>
        /// Builds the programmer configuration command in online mode on the UI thread and writes
        /// it, then issues OnlineDown with the given operation code. The result is true only when
        /// ProgClass.onlineResult is 0 afterwards. An empty command logs an error and stops the
        /// automatic run.
        /// </summary>
        private bool OnlineProgErase_Auto(byte selectOperation)
        {
            ProgClass.onlineFlag = true;
            WriteConfigOnly = false;
            byte[] cmd = new byte[0];
            this.Dispatcher.Invoke(() =>
            {
                cmd = SetProgCfgCmd(ProgClass.onlineFlag); 
            });
            if (cmd == null || cmd.Length < 1)
            {
                MainWindowViewModel.Logger.Error($"{this.FindResource("Error38")}");
                MainWindowViewModel.isStopAuto = true;
                return false;
            }

            // Offset 34 of the command is forced to 0 for this online operation whatever
            // SetProgCfgCmd placed there, which needs a command of at least 35 bytes.
            cmd[34] = 0;
            if (MainWindowViewModel.deviceProg.WriteProgConfig(cmd))
            {
                MainWindowViewModel.deviceProg.OnlineDown(selectOperation, false, new byte[0]);
                return ProgClass.onlineResult == 0;
            }
            else
            {
                MainWindowViewModel.Logger.Error($"{ProgChipSelect.SelectedItem.ToString()} : {this.FindResource("Error39")}" + GetErrorCode());
                return false;
            }
        }

        /// <summary>
        /// 执行全擦除，Mass Erase
        /// </summary>
        /// <returns></returns>
        private bool EraseAll_Auto()
        {
            // Write protection blocks DFU and ISP devices only; the programmer path is allowed
            // through.
            if ((MainWindowViewModel.WriteProtect >= 1) && (!MainWindowViewModel.ProgDevice))
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error18"));
                return false;
            }

            productModels.StatusValue = 0;
            bool result;
            // Device kinds are tried in a fixed order: DFU first, then ISP, otherwise the
            // programmer. The programmer receives operation code 0x2 through OnlineProgErase_Auto.
            if (MainWindowViewModel.DfuDevice != null)
            {
                result = MainWindowViewModel.deviceUsb.Dfu_EraseAll();
            }
            else if (MainWindowViewModel.IspDevice)
            {
                result = ComClass.Isp_EraseAllMemory();
            }
            else
            {
                result = OnlineProgErase_Auto(0x2);
            }

            if (result)
            {
                MainWindowViewModel.Logger.Info(this.FindResource("Info10"));
            }
            else
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error22"));
            }
            productModels.StatusValue = 100;
            return result;
        }
        /// <summary>
        /// Writes a configuration-only command sized by the UID length, a hex string such as "0C"
        /// giving 12 bytes, then reads the chip UID and compares it with
        /// MainWindowViewModel.DeviceUID, which must hold at least that many bytes. If every byte
        /// matches while a run is active, it returns false, so the chip that was just processed
        /// does not count as a new one. Otherwise the new UID is stored and the result is true.
        /// Before a run starts, isStopAuto is true, so a matching UID still yields true.
        /// </summary>
        bool ProgReConnect_Auto()
        {
            ProgClass.onlineFlag = true;
            WriteConfigOnly = true;
            var cmd = SetProgCfgCmd(ProgClass.onlineFlag, Convert.ToInt32(productModels.UidLegth, 16));
            if (cmd == null || cmd.Length < 1)
            {
                MainWindowViewModel.isStopAuto = true;
                return false;
            }
            if (MainWindowViewModel.deviceProg.WriteProgConfig(cmd))
            {
                var data = MainWindowViewModel.deviceProg.ReadProgUID();
                if (data != null && data.Length >= Convert.ToInt32(productModels.UidLegth, 16))
                {
                    int j = 0;
                    for (; j < Convert.ToInt32(productModels.UidLegth, 16); j++)
                    {
                        if (MainWindowViewModel.DeviceUID[j] != data[j])
                        {
                            break;
                        }
                    }
                    if (j == Convert.ToInt32(productModels.UidLegth, 16))
                    {
                        if (MainWindowViewModel.isStopAuto == false)
                        {
                            return false;
                        }
                    }
                    MainWindowViewModel.DeviceUID = new byte[Convert.ToInt32(productModels.UidLegth, 16)];
                    Array.Copy(data, MainWindowViewModel.DeviceUID, Convert.ToInt32(productModels.UidLegth, 16));
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Picks the reconnect routine for the current device kind and runs it on the UI thread,
        /// returning its result. An exception is logged and reported as false, and no device kind
        /// at all also gives false.
        /// </summary>
        bool Reconnect_Auto()
        {
            bool reDevice = false;
            try
            {
                if (MainWindowViewModel.DfuDevice != null)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        reDevice = DfuConnect_Auto();
                    });
                }
                else if (MainWindowViewModel.IspDevice)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        reDevice = IspReConnect_Auto();
                    });
                }
                else if (MainWindowViewModel.ProgDevice)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        reDevice = ProgReConnect_Auto();
                    });
                }
            }
            catch (Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
            }
            return reDevice;
        }
        /// <summary>
        /// Polls every 50 ms on a background thread. While AutoRunFlag is false, it resets progress
        /// and tries to reconnect; success sets AutoRunFlag so AutoOperation runs the next cycle.
        /// The stop check follows the attempt, so one last reconnect may happen after a stop
        /// request.
        /// </summary>
        private void ReconnectDevice()
        {
            while (true)
            {
                if (AutoRunFlag == false)
                {
                    productModels.StatusValue = 0;
                    if (Reconnect_Auto())
                    {
                        AutoRunFlag = true;
                    }
                }
                if (MainWindowViewModel.isStopAuto)
                {
                    MainWindowViewModel.Logger.Info(this.FindResource("Info25"));
                    productModels.StatusValue = 100;
                    break;
                }
                Thread.Sleep(50);
            }

        }
        /// <summary>
        /// Programmer-only option write in three steps: write the configuration in config-only
        /// mode, prepare an option write of OptionBytes_Auto.Length bytes, then send the bytes. It
        /// returns true only if all three succeed. When W_Option is false after the configuration
        /// was written, it returns false without logging.
        /// </summary>
        private bool WriteConfig_Auto()
        {
            if (!MainWindowViewModel.ProgDevice)
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Warn10"));
                MainWindowViewModel.isStopAuto = true;
                productModels.StatusValue = 100;
                return false;
            }

            ProgClass.onlineFlag = true;
            WriteConfigOnly = true;
            var cmd = new byte[0];
            this.Dispatcher.Invoke(() =>
            {
                cmd = SetProgCfgCmd(ProgClass.onlineFlag);
            });
            
            if (cmd == null || cmd.Length < 1)
            {
                MainWindowViewModel.Logger.Error($"{this.FindResource("Error38")}");
                MainWindowViewModel.isStopAuto = true;
                productModels.StatusValue = 100;
                return false;
            }
            if (MainWindowViewModel.deviceProg.WriteProgConfig(cmd))
            {
                if (ProgClass.W_Option)
                {
                    if (ProgClass.Prog_WriteOptionByte(OptionBytes_Auto.Length, ProgClass.onlineFlag))
                    {
                        if (MainWindowViewModel.deviceProg.WriteOptionBytes(OptionBytes_Auto, OptionBytes_Auto.Length))
                        {
                            MainWindowViewModel.Logger.Info(this.FindResource("Info14"));
                            productModels.StatusValue = 100;
                            return true;
                        }
                    }
                    MainWindowViewModel.Logger.Error($"{this.FindResource("Error29")}" + GetErrorCode());
                }
            }
            else
            {
                MainWindowViewModel.Logger.Error($"{ProgChipSelect.SelectedItem.ToString()} : {this.FindResource("Error39")}" + GetErrorCode());
            }
            productModels.StatusValue = 100;
            return false;
        }

        /// <summary>
        /// 更新OPTION BYTE
        /// </summary>
        /// <returns></returns>
        private bool UpdateOption_Auto()
        {
            // The programmer is handled entirely by WriteConfig_Auto. DFU and ISP devices are
            // refused while read protection is active: DFU uses the cached ReadProtect flag, while
            // ISP queries the device.
            productModels.StatusValue = 0;
            if (MainWindowViewModel.ProgDevice)
            {
                if (ProgClass.W_Option)
                {
                    return WriteConfig_Auto();
                }
                else
                {
                    productModels.StatusValue = 100;
                    return false;
                }
            }
            if (MainWindowViewModel.DfuDevice != null)
            {
                if (MainWindowViewModel.ReadProtect)
                {
                    MainWindowViewModel.Logger.Error(this.FindResource("Warn2"));
                    productModels.StatusValue = 100;
                    return false;
                }
            }
            else if (MainWindowViewModel.IspDevice)
            {
                if (ComClass.Isp_GetProtcetStatus())
                {
                    MainWindowViewModel.Logger.Error(this.FindResource("Warn2"));
                    productModels.StatusValue = 100;
                    return false;
                }
            }


            // Locates the read-out protection field in the option-byte layout relative to
            // OptionsStartAddress. Its first index is used below to compare the current level with
            // the one selected in CmbRDP.
            var optionAddress = OptionBytesHandle.GetOptionByteIndex("Read Out Protection", "RPROT", productModels.OptionsStartAddress);

            if (optionAddress == null || optionAddress.Length < 1)
            {
                MainWindowViewModel.Logger.Error($"{this.FindResource("Error28")}");
                productModels.StatusValue = 100;
                return false;
            }
            bool reFlag = false;
            bool result = false;
            if (MainWindowViewModel.DfuDevice != null)
            {
                reFlag = true;
                int protectTemp = 0;
                this.Dispatcher.Invoke(() =>
                {
                    protectTemp = Convert.ToInt32(CmbRDP.SelectedItem.ToString(), 16);
                });
                // The combo text is parsed as hex, for example "AA" gives 170, and compared with
                // the stored option byte at that index. Whether they differ decides the second
                // argument to Dfu_WriteOptions; reFlag is always true on the DFU path.
                if (protectTemp != MainWindowViewModel.OptionBytes[optionAddress[0]])
                {
                    result = MainWindowViewModel.deviceUsb.Dfu_WriteOptions(OptionBytes_Auto, true, reFlag);
                }
                else
                {
                    result = MainWindowViewModel.deviceUsb.Dfu_WriteOptions(OptionBytes_Auto, false, reFlag);
                }
            }
            else if (MainWindowViewModel.IspDevice)
            {
                // The device ID "0x0006" uses its own write routine. Any other ISP device writes
                // OptionsSize bytes (parsed from hex) at OptionsStartAddress.
                if(productModels.DeviceID == "0x0006")
                {
                    result = Isp_WriteF002_Options(OptionBytes_Auto);
                }
                else
                {
                    result = MainWindowViewModel.deviceCom.Isp_Write(productModels.OptionsStartAddress, OptionBytes_Auto, Convert.ToInt32(productModels.OptionsSize, 16), 0);
                }
            }

            // After a successful write, a DFU device (reFlag) is logged with a warning and
            // disconnected. An ISP device has its port closed and is reconnected after one second
            // on the UI thread, which blocks the UI for that second.
            if (result)
            {
                if (reFlag)
                {
                    MainWindowViewModel.Logger.Warn(this.FindResource("Info0"));
                    DisConnectDfuDevice();
                }
                else
                {
                    MainWindowViewModel.Logger.Info(this.FindResource("Info14"));
                    if (MainWindowViewModel.IspDevice)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            ComClass.Isp_CloseDev();
                            Thread.Sleep(1000);
                            return IspReConnect_Auto();
                        });
                    }
                }
                productModels.StatusValue = 100;
                return true;
            }
            else
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error29"));
                productModels.StatusValue = 100;
                return false;
            }
        }
        /// <summary>
        /// Worker loop that runs one cycle each time AutoRunFlag is set and checks again every 50
        /// ms until isStopAuto is true. It then restores the idle UI through SetAutoMode(true). An
        /// exception ends the loop and is logged.
        /// </summary>
        private void AutoOperation()
        {
            try
            {
                while (!MainWindowViewModel.isStopAuto)
                {
                    if (AutoRunFlag)
                    {
                        // Each step runs only if the previous enabled step succeeded. For example,
                        // a failed erase skips download and option bytes, but
                        // DisConnectDevices_Auto still runs, and the option-byte result does not
                        // affect the cycle. A failure does not stop the loop unless the step
                        // itself sets isStopAuto.
                        bool stepOk = true;
                        if (MainWindowViewModel.isEraseAllAuto)
                        {
                            MainWindowViewModel.Logger.Info(this.FindResource("EraseWriteAll"));
                            stepOk = EraseAll_Auto();
                        }
                        if (stepOk && MainWindowViewModel.isDownloadAuto)
                        {
                            MainWindowViewModel.Logger.Info(this.FindResource("DownloadFile"));
                            stepOk = RunUpdateText_Auto();
                        }
                        if (stepOk && MainWindowViewModel.isOptionBytesAuto)
                        {
                            MainWindowViewModel.Logger.Info(this.FindResource("OptionBytesText"));
                            UpdateOption_Auto();
                        }

                        DisConnectDevices_Auto();
                    }
                    Thread.Sleep(50);
                }
                SetAutoMode(true);
            }
            catch (Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
            }
        }
        /// <summary>
        /// Produces the byte buffer sent to the programmer, or an empty array after logging an
        /// error. The program start address, taken from hex text, must be a multiple of 4:
        /// "08000004" passes, while "08000002" is rejected.
        /// </summary>
        private byte[] ProgOperationData_Auto()
        {
            if (productModels.DataReal == null || productModels.DataReal.Length == 0)
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error16"));
                return new byte[] { };
            }

            int length = Convert.ToInt32(productModels.BeginAddressProg, 16);
            {
                if (length % 4 != 0)
                {
                    MainWindowViewModel.Logger.Error($"{this.FindResource("Error33")}");
                    return new byte[] { };
                }
            }
            //数据对齐
            byte[] tmp = ControlUtils.DataAlignment(productModels.DataReal, length);

            //数据长度
            length = tmp.Length;

            // DataLengthRight checks the aligned length against the start address. A result of 0,
            // or one that differs from the aligned length, is treated as an error, so only an
            // unchanged length goes on to be copied.
            length = ControlUtils.DataLengthRight(length, Convert.ToInt32(productModels.BeginAddressProg, 16));
            if (length == 0)
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error20"));
                return new byte[] { };
            }
            else if (length != tmp.Length)
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error49"));
                return new byte[] { };
            }
            byte[] buf = new byte[length];
            for (int i = 0; i < length; i++)
            {
                buf[i] = tmp[i];
            }
            return buf;
        }
        /// <summary>
        /// Offline download: the prepared data determines the length in the configuration command,
        /// and the start address is patched into it. The configuration is written, the data is
        /// sent, and after a 3-second wait the offline command is issued. Missing data or a missing
        /// command sets isStopAuto, which ends the whole automatic run.
        /// </summary>
        private bool OfflineDownOne_Auto()
        {
            var tmp = ProgOperationData_Auto();
            if (tmp == null || tmp.Length < 1)
            {
                MainWindowViewModel.isStopAuto = true;
                return false;
            }
            ProgClass.onlineFlag = false;
            WriteConfigOnly = false;
            byte[] cmd = new byte[0];
            this.Dispatcher.Invoke(() =>
            {
                cmd = SetProgCfgCmd(ProgClass.onlineFlag, tmp.Length);
            });
            if (cmd == null || cmd.Length < 1)
            {
                MainWindowViewModel.Logger.Error($"{this.FindResource("Error38")}");
                MainWindowViewModel.isStopAuto = true;
                return false;
            }

            string address = productModels.BeginAddress;
            // Normalises the address text to eight hex digits. For example, "0x0800 1000" becomes
            // "08001000", and "1000" is padded to "00001000". Command offsets 11 to 14 then
            // receive the bytes 08, 00, 10, 00, most significant first.
            address = address.Replace(" ", "").Replace("0x", "").Replace("0X", "").Trim().PadLeft(8, '0');
            for (int i = 0; i < 4; i++)
            {
                cmd[11 + i] = Convert.ToByte(address.Substring(i * 2, 2), 16);
            }

            // The download counter is reset and the current file path recorded; the path is
            // appended to the failure message below.
            MutilCountNumber = 0;
            PathDownCurrent = productModels.FilePathDownLoad;

            if (MainWindowViewModel.deviceProg.WriteProgConfig(cmd))
            {
                MainWindowViewModel.deviceProg.OfflineDown(tmp);
                if (ProgClass.offlineResult == 0)
                {
                    MainWindowViewModel.Logger.Info(this.FindResource("Info28"));
                    productModels.StatusValue = 50;
                    // Progress shows 50 while the worker thread blocks for 3 seconds between
                    // sending the data and Prog_OfflineCommand.
                    Thread.Sleep(3000);
                    if (ProgClass.Prog_OfflineCommand())
                    {
                        MainWindowViewModel.Logger.Info(this.FindResource("Info8"));
                        productModels.StatusValue = 100;
                        return true;
                    }
                }
                MainWindowViewModel.Logger.Error(this.FindResource("Error24") + GetErrorCode() + "; " + PathDownCurrent);
            }
            else
            {
                MainWindowViewModel.Logger.Error($"{ProgChipSelect.SelectedItem.ToString()} : {this.FindResource("Error39")}" + GetErrorCode());
            }
            productModels.StatusValue = 100;
            return false;
        }

        /// <summary>
        /// 运行更新固件的操作
        /// </summary>
        /// <returns></returns>
        private bool RunUpdateText_Auto()
        {
            // Copies the automatic-mode verify and run choices into the shared flags read by the
            // update routines and clears isContinueUpdate. A programmer goes to
            // OfflineDownOne_Auto; DFU and ISP devices run UpdateFirmWareAuto, which reports
            // through UpdateErrorResult.
            MainWindowViewModel.isCheck = MainWindowViewModel.isCheckAuto;
            MainWindowViewModel.isRuning = MainWindowViewModel.isRuningAuto;
            MainWindowViewModel.isContinueUpdate = false;

            if (MainWindowViewModel.DfuDevice == null && !MainWindowViewModel.IspDevice && !MainWindowViewModel.ProgDevice)
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error17"));
                return false;
            }
            if ((MainWindowViewModel.WriteProtect >= 1) && (!MainWindowViewModel.ProgDevice))
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error18"));
                return false;
            }

            productModels.StatusValue = 0;
            MainWindowViewModel.UpdateErrorResult = 0;
            MainWindowViewModel.Logger.Info(this.FindResource("Info23"));
            if (productModels.DataReal != null && productModels.DataReal.Length != 0)
            {
                if (MainWindowViewModel.ProgDevice)
                {
                    return OfflineDownOne_Auto();
                }
                if (MainWindowViewModel.DfuDevice != null)
                {
                    MainWindowViewModel.deviceUsb.UpdateFirmWareAuto();
                }
                else if (MainWindowViewModel.IspDevice)
                {
                    MainWindowViewModel.deviceCom.UpdateFirmWareAuto();
                }
            }

            // Only codes 3, 9, 10 and 13 count as success. With no data loaded, the code stays at
            // the 0 set above, so the result is false. It is reset to 0 so the next cycle starts
            // clean.
            bool result = MainWindowViewModel.UpdateErrorResult == 3
                || (MainWindowViewModel.UpdateErrorResult == 9)
                || (MainWindowViewModel.UpdateErrorResult == 10)
                || (MainWindowViewModel.UpdateErrorResult == 13)
                ? true : false;
            productModels.StatusValue = 100;
            MainWindowViewModel.UpdateErrorResult = 0;
            return result;
        }
        /// <summary>
        /// The same button both starts and stops. While running, it only sets isStopAuto; the
        /// threads then exit and AutoOperation restores the idle UI.
        /// </summary>
        private void AutoBtnRunUpdateText_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindowViewModel.isStopAuto == false)
            {
                MainWindowViewModel.isStopAuto = true;
                return;
            }
            MainWindowViewModel.isCheckAuto = AutoChkCheck.IsChecked.Value;
            MainWindowViewModel.isRuningAuto = AutoChkRun.IsChecked.Value;
            MainWindowViewModel.isEraseAllAuto = AutoEraseAll.IsChecked.Value;
            MainWindowViewModel.isEraseUsedAuto = AutoChkEraseUsed.IsChecked.Value;
            MainWindowViewModel.isDownloadAuto = AutoDownload.IsChecked.Value;
            // A disabled option-bytes checkbox, such as on a programmer without option support,
            // forces option writing off even if it is ticked.
            if (AutoOptionBytes.IsEnabled)
            {
                MainWindowViewModel.isOptionBytesAuto = AutoOptionBytes.IsChecked.Value;
            }
            else
            {
                MainWindowViewModel.isOptionBytesAuto = false;
            }

            if (MainWindowViewModel.isDownloadAuto)
            {
                if (string.IsNullOrEmpty(productModels.FilePathDownLoad))
                {
                    MainWindowViewModel.Logger.Warn(this.FindResource("Warn5"));
                    return;
                }
                if (string.IsNullOrEmpty(AutoTxtStartAddressUpdateText.Text))
                {
                    MainWindowViewModel.Logger.Error(this.FindResource("Error15"));
                    return;
                }
                // Re-runs the address validation directly. Any non-zero StartAddressResult, with
                // the error it logged, aborts the start.
                AutoTxtStartAddressUpdateText_LostFocus(this, null);
                if (StartAddressResult != 0)
                {
                    return;
                }
                if (productModels.DataReal == null || productModels.DataReal.Length == 0)
                {
                    MainWindowViewModel.Logger.Error(this.FindResource("Error16"));
                    return;
                }
                // Mass erase makes erasing used sectors redundant, so erase-all takes precedence.
                if (MainWindowViewModel.isEraseAllAuto)
                {
                    MainWindowViewModel.isEraseUsedAuto = false;
                }
            }
            if (MainWindowViewModel.isOptionBytesAuto)
            {
                // Option bytes are captured once at start and reused for every cycle. An empty
                // result aborts the start.
                OptionBytes_Auto = GetOBUpdataBytes();

                if (OptionBytes_Auto == null || OptionBytes_Auto.Length == 0)
                {
                    return;
                }
            }


            if (MainWindowViewModel.DfuDevice == null && !MainWindowViewModel.IspDevice && !MainWindowViewModel.ProgDevice)
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error17"));
                return;
            }

            if (MainWindowViewModel.DfuDevice != null)
            {
                // Exactly one target must be present. DFU rejects more than one device, and COM
                // rejects more than two list entries, so three entries fail. For the programmer,
                // ProgReConnect_Auto runs before the device-count check.
                if (MainWindowViewModel.deviceUsb.DfuDevices != null && MainWindowViewModel.deviceUsb.DfuDevices.Count > 1)
                {
                    MainWindowViewModel.Logger.Error($"USB: {this.FindResource("Error55")}");
                    DisConnectDfuDevice();
                    return;
                }
            }
            else if (MainWindowViewModel.IspDevice)
            {
                if (ComSelect.Items.Count > 2)
                {
                    MainWindowViewModel.Logger.Error($"COM: {this.FindResource("Error55")}");
                    DisConnectDfuDevice();
                    return;
                }
            }
            else if(MainWindowViewModel.ProgDevice)
            {
                ProgReConnect_Auto();
                if(ProgClass.progDevices != null && ProgClass.progDevices.Count > 1)
                {
                    MainWindowViewModel.Logger.Error($"PROG: {this.FindResource("Error55")}");
                    DisConnectDfuDevice();
                    return;
                }
            }

            // The UI is locked and isStopAuto cleared before the threads start, so neither loop
            // exits immediately. AutoRunFlag starts true, so the first cycle uses the already
            // connected device without waiting for a reconnect.
            SetAutoMode(false);
            AutoRunFlag = true;
            new Thread(new ThreadStart(() => { AutoOperation(); })).Start();
            new Thread(new ThreadStart(() => { ReconnectDevice(); })).Start();
        }

        #region ChangAndChecked

        /// <summary>
        /// Checking option bytes reads them from a programmer, shows the option-byte tab and
        /// unchecks run. AutoChkRun_Checked enforces the reverse, so the two options exclude each
        /// other.
        /// </summary>
        private void AutoOptionBytes_Checked(object sender, RoutedEventArgs e)
        {
            if (MainWindowViewModel.ProgDevice)
            {
                ReadProgOptionBytes();
            }
            TabControl_Operation.SelectedItem = OBText_Tab;
            if (AutoChkRun.IsChecked == true)
            {
                AutoChkRun.IsChecked = false;
            }
        }

        /// <summary>
        /// Enabling download clears a previously chosen .DFU file (case-insensitive, so "fw.dfu"
        /// also matches) and its data, forcing a new file choice.
        /// </summary>
        private void AutoDownload_Checked(object sender, RoutedEventArgs e)
        {
            if (productModels.FilePathDownLoad.ToUpper().EndsWith(".DFU"))
            {
                productModels.FilePathDownLoad = string.Empty;
                productModels.DataReal = new byte[] { };
            }
        }
        /// <summary>
        /// Sets StartAddressResult to 0 only when the address passes AddressTextHandle and is a
        /// multiple of 4. Codes 1 and 2 from AddressTextHandle, a parse failure and misalignment
        /// each leave the text red and a non-zero result. For example, "0x08000002" parses to
        /// 134217730, which leaves remainder 2 modulo 4, so it is rejected with code 2.
        /// </summary>
        private void AutoTxtStartAddressUpdateText_LostFocus(object sender, RoutedEventArgs e)
        {
            StartAddressResult = ControlUtils.AddressTextHandle(AutoTxtStartAddressUpdateText.Text);
            AutoTxtStartAddressUpdateText.Foreground = Brushes.Red;
            switch (StartAddressResult)
            {
                case 1:
                    MainWindowViewModel.Logger.Error($"{this.FindResource("Error4")}");
                    return;
                case 2:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error3"));
                    return;
            }
            try
            {
                int hextemp = Convert.ToInt32(AutoTxtStartAddressUpdateText.Text, 16);
                if (hextemp % 4 != 0)
                {
                    StartAddressResult = 2;
                    MainWindowViewModel.Logger.Error($"{this.FindResource("Error33")}");
                    return;
                }
            }
            catch
            {
                StartAddressResult = 2;
                MainWindowViewModel.Logger.Error($"{this.FindResource("Error3")}");
                return;
            }
            AutoTxtStartAddressUpdateText.Foreground = Brushes.Black;
        }
        /// <summary>
        /// Checking run unchecks option bytes with a warning, keeping the two options mutually
        /// exclusive.
        /// </summary>
        private void AutoChkRun_Checked(object sender, RoutedEventArgs e)
        {
            if (AutoOptionBytes.IsChecked == true)
            {
                AutoOptionBytes.IsChecked = false;
                MainWindowViewModel.Logger.Warn($"{this.FindResource("Warn22")}");
            }
        }
        #endregion
    }
}
