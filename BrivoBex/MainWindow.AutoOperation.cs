/*
 * Drives the main window's file selection for up to four programming slots, and the automatic loop
 * that reconnects a device, then erases, downloads and writes option bytes on each pass. Slot
 * controls are found by reflection from a numbered name, so slot N uses the fields ending in N. A
 * background reconnect loop sets AutoRunFlag when a device is found, and AutoOperation runs the
 * chosen steps whenever that flag is set. Both loops poll every 50 ms and stop once
 * MainWindowViewModel.isStopAuto turns true. Device work branches on DFU, ISP or programmer, and
 * UI-bound reads go through Dispatcher.Invoke.
 */
using Microsoft.Win32;
using NLog;
using Panuon.UI.Silver;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows.Shell;
using System.Windows.Interop;
using System.Windows.Documents;
using BrivoBex.ViewModels;
using BrivoBex.ViewModels.RemoteDefine;
using System.Windows.Media.Animation;
using System.Windows.Automation.Provider;
using System.Runtime.CompilerServices;

namespace BrivoBex
{
    public partial class MainWindow : WindowX
    {
        /// <summary>
        /// Checks a hand-typed start address when its box loses focus. The text turns red first, so
        /// every early return leaves the box flagged. Only the last case of the switch turns it
        /// black again.
        /// </summary>
        private void ProgFilePathUpdateTextLostFocus(object sender, RoutedEventArgs e)
        {
            TextBox TempSender = (TextBox)sender;
            TempSender.Foreground = Brushes.Red;

            try
            {
                // Convert.ToInt32 with base 16 accepts an optional 0x prefix. A non-hex string
                // throws here and falls to the catch, which logs Error3.
                int currectAddress = Convert.ToInt32(TempSender.Text, 16);
                // Rejects addresses inside the option-byte area, a half-open range [start,
                // start+size). With start 0x1000 and size 0x20, the addresses 0x1000 to 0x101F are
                // refused, and 0x1020 passes this test.
                if (currectAddress >= Convert.ToInt32(productModels.OptionsStartAddress, 16) && (currectAddress < (Convert.ToInt32(productModels.OptionsStartAddress, 16) + Convert.ToInt32(productModels.OptionsSize, 16))))
                {
                    MainWindowViewModel.Logger.Error(FindResource("Error51"));
                    return;
                }
                // The address must be a multiple of 4. For example 0x1002 fails because 0x1002 % 4
                // is 2.
                if (currectAddress % 4 != 0)
                {
                    MainWindowViewModel.Logger.Error(FindResource("Error33"));
                    return;
                }
                if (!IsDflashCheck(currectAddress))
                {
                    MainWindowViewModel.Logger.Error(TempSender.Text + " : " + FindResource("Error8"));
                    return;
                }

            }
            catch
            {
                MainWindowViewModel.Logger.Error(FindResource("Error3"));
                return;
            }
            // Only a state of 0 restores the black text. States 1 and 2 log their own errors, and
            // any other value leaves the box red with no log.
            int state = ControlUtils.AddressTextMutilHandle(TempSender.Text);

            switch (state)
            {
                case 0:
                    TempSender.Foreground = Brushes.Black;
                    break;
                case 1:
                    MainWindowViewModel.Logger.Error(FindResource("Error4"));
                    break;
                case 2:
                    MainWindowViewModel.Logger.Error(FindResource("Error3"));
                    break;
            }

            return;
        }
        /// <summary>
        /// Lets the user pick a new file for one slot. It clears that slot's old entry and data,
        /// then parses the file on a worker thread.
        /// </summary>
        private void ProgSelectUpdateTextClick(object sender, RoutedEventArgs e)
        {
            Button TempSender = (Button)sender;
            // The slot number is the button name with its fixed prefix removed. For example
            // ProgSelectUpdateText2 gives "2", which then picks ProgFilePathText2 and
            // ProgFilePathUpdateText2.
            string strIndex = TempSender.Name.Replace("ProgSelectUpdateText", "").Trim();
            // GetField returns null when no field has that name, so a button whose suffix has no
            // matching text box throws on GetValue.
            object progObject = GetType().GetField("ProgFilePathText" + strIndex, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this);
            TextBox ProgFilePath = (TextBox)progObject;
            ProgFilePath.Text = "";
            ProgFilePath.Foreground = Brushes.Black;

            if (productModels.MultiDataList != null && productModels.MultiDataList.Count > 0)
            {
                // Removes only the first entry with this slot's Index. The break is needed because
                // a List enumerator throws on its next step once the list has changed.
                foreach (var item in productModels.MultiDataList)
                {
                    // Convert.ToInt32 throws a FormatException if the name suffix is not a whole
                    // number.
                    if (item.Index == Convert.ToInt32(strIndex))
                    {
                        productModels.MultiDataList.Remove(item);
                        break;
                    }
                }
            }
            // Clears the merged multi-file buffer and the file error code, so a cancelled dialog
            // still leaves this slot empty.
            productModels.DataRealMutil = new byte[0];
            MainWindowViewModel.FileErrorResult = 0;
            // The text before the bar is the label shown in the dialog. The text after it is the
            // semicolon-separated list of patterns.
            string strFilter = "Files (*.bin, *.hex, *.s19) | *.bin; *.hex; *.s19";
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = strFilter,
                RestoreDirectory = true,
                FilterIndex = 1
            };
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                // Subscribes FileEventHandle only once. The shared FileEventFlag keeps repeated
                // selections from adding the handler again.
                if (!ControlUtils.FileEventFlag)
                {
                    ControlUtils.FileEvent += FileEventHandle;
                    ControlUtils.FileEventFlag = true;
                }
                ProgFilePath.Text = dialog.FileName;
                MainWindowViewModel.FilePath = ProgFilePath.Text;
                MainWindowViewModel.AddressIsEnabled = false;

                string extension = Path.GetExtension(MainWindowViewModel.FilePath);

                // Only raw .bin files let the user edit the start address. For the other formats
                // the address is taken from the parsed file.
                if (extension.ToLower().Equals(".bin"))
                {
                    MainWindowViewModel.AddressIsEnabled = true;
                }

                // The task is created cold and started explicitly below, so parsing runs off the
                // UI thread. Each access to a control is wrapped in Dispatcher.Invoke.
                Task<int> task = new Task<int>(() =>
                {
                    object ProgObject = GetType().GetField("ProgFilePathUpdateText" + strIndex, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this);
                    TextBox ProgFilePathUpdateText = (TextBox)ProgObject;
                    Dispatcher.Invoke(() =>
                    {
                        ProgFilePathUpdateText.IsEnabled = MainWindowViewModel.AddressIsEnabled;
                    });

                    // Once this returns, MultiAddress is read for non-bin files, so the parse must
                    // finish before the address box is filled.
                    ControlUtils.ThreatInputFileMutil(strIndex);
                    if (!extension.ToLower().Equals(".bin"))
                    {
                        Dispatcher.Invoke(() =>
                        {
                            ProgFilePathUpdateText.Text = MainWindowViewModel.MultiAddress;

                        });
                    }
                    return 0;
                });

                task.Start();
            }

        }
        /// <summary>
        /// Shows the next hidden slot, up to four. It fills in that slot's label and default start
        /// address.
        /// </summary>
        private void AddFile_Click(object sender, RoutedEventArgs e)
        {
            // MultiDataNumber counts the visible slots. At 4, further clicks do nothing.
            if (MainWindowViewModel.MultiDataNumber >= 4)
            {
                return;
            }


            if (productModels.MultiDataList == null)
            {
                productModels.MultiDataList = new List<MultiDataModel>();
            }


            // Incrementing first makes the number the index of the new slot. For example, going
            // from 1 to 2 reveals Address2, ProgFile2 and ProgFilePathUpdateText2.
            MainWindowViewModel.MultiDataNumber++;
            object AddressObject = GetType().GetField("Address" + MainWindowViewModel.MultiDataNumber.ToString(), BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this);
            System.Windows.Controls.TextBlock AddressText = (System.Windows.Controls.TextBlock)AddressObject;
            object progFileObject = GetType().GetField("ProgFile" + MainWindowViewModel.MultiDataNumber.ToString(), BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this);
            Grid ProgFileGird = (Grid)progFileObject;
            object progObject = GetType().GetField("ProgFilePathUpdateText" + MainWindowViewModel.MultiDataNumber.ToString(), BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this);
            TextBox ProgFilePathUpdateText = (TextBox)progObject;
            ProgFileGird.Visibility = Visibility.Visible;
            AddressText.SetResourceReference(TextBlock.TextProperty, "StartAddressText");
            // Appends the slot number to the localized label text that the resource reference just
            // set.
            AddressText.Text += MainWindowViewModel.MultiDataNumber.ToString();
            ProgFilePathUpdateText.Text = productModels.FlashStartAddress;
            // When the Dflash checkbox is shown, its state chooses between the D-flash and P-flash
            // start address. Otherwise the generic flash start stays in the box.
            if (productModels.DflashCheckVisibility == Visibility.Visible)
            {
                if (productModels.DflashCheck)
                {
                    ProgFilePathUpdateText.Text = MainWindowViewModel.DflashStartAddress;
                }
                else
                {
                    ProgFilePathUpdateText.Text = MainWindowViewModel.PflashStartAddress;
                }
            }
        }

        /// <summary>
        /// Hides only the highest visible slot, so slots are removed in reverse order of adding. It
        /// does nothing when no slot is shown.
        /// </summary>
        private void RemoveFile_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindowViewModel.MultiDataNumber > 0)
            {
                object progObject = GetType().GetField("ProgFilePathText" + MainWindowViewModel.MultiDataNumber.ToString(), BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this);
                TextBox ProgFilePathUpdateText = (TextBox)progObject;
                object progFileObject = GetType().GetField("ProgFile" + MainWindowViewModel.MultiDataNumber.ToString(), BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this);
                Grid ProgFileGird = (Grid)progFileObject;
                if (productModels.MultiDataList != null)
                {
                    // Drops the list entry whose Index equals the slot being removed. The break
                    // prevents enumerating a modified list.
                    foreach (var item in productModels.MultiDataList)
                    {
                        if (MainWindowViewModel.MultiDataNumber == item.Index)
                        {
                            productModels.MultiDataList.Remove(item);
                            break;
                        }
                    }
                }
                ProgFilePathUpdateText.Text = "";
                ProgFileGird.Visibility = Visibility.Collapsed;
                // Decrementing last keeps MultiDataNumber equal to the highest visible slot for
                // the next add or remove.
                MainWindowViewModel.MultiDataNumber--;
            }

        }

        #region Auto_Operation

        /// <summary>
        /// Switches the auto-mode controls between idle (flag true) and running (flag false). It
        /// runs on the UI thread, so background loops can call it.
        /// </summary>
        private void SetAutoMode(bool flag)
        {
            Dispatcher.Invoke(() =>
            {

                AutoEraseAll.IsEnabled = flag;
                AutoDownload.IsEnabled = flag;
                AutoBtnSelectUpdateText.IsEnabled = flag;
                AutoChkEraseUsed.IsEnabled = flag;
                AutoChkCheck.IsEnabled = flag;
                AutoChkRun.IsEnabled = flag;
                AutoChkDownload.IsEnabled = flag;
                AutoOptionBytes.IsEnabled = flag;
                OBText_Tab.IsEnabled = flag;
                ProgText_Tab.IsEnabled = flag;
                // Progress is shown full in both modes, so a stopped or starting run never shows a
                // partial bar.
                productModels.StatusValue = 100f;

                // After the general enable, the device rules override it. A programmer that cannot
                // write option bytes keeps that option disabled, and M3101 with device type 0
                // keeps the check option disabled.
                if (MainWindowViewModel.ProgDevice && !ProgClass.W_Option)
                {
                    AutoOptionBytes.IsEnabled = false;
                }
                if (MainWindowViewModel.M3101Flag && MainWindowViewModel.deviceType == 0)
                {
                    AutoChkCheck.IsEnabled = false;
                }
                if (flag)
                {
                    AutoBtnRunUpdateText.SetResourceReference(Button.ContentProperty, "BtnStartText");
                    // isStopAuto is the shared stop signal. Setting it true ends both the
                    // reconnect loop and the AutoOperation loop on their next poll.
                    MainWindowViewModel.isStopAuto = true;
                    try
                    {
                        // Drops a DFU connection when option bytes or running were part of the
                        // auto run, and drops ISP when running was. An exception here is only
                        // logged, so the controls still become idle.
                        if ((MainWindowViewModel.DfuDevice != null && (MainWindowViewModel.isOptionBytesAuto || MainWindowViewModel.isRuningAuto)) || (MainWindowViewModel.IspDevice && MainWindowViewModel.isRuningAuto))
                        {
                            DisConnectDfuDevice();
                            MainWindowViewModel.Logger.Warn(FindResource("Warn23"));
                        }
                    }
                    catch (Exception ex)
                    {
                        MainWindowViewModel.Logger.Error(ex.Message);
                    }
                    // Programmer devices keep the erase, check, run and download options locked
                    // even when idle.
                    if (MainWindowViewModel.ProgDevice)
                    {
                        AutoChkEraseUsed.IsEnabled = false;
                        AutoChkCheck.IsEnabled = false;
                        AutoChkRun.IsEnabled = false;
                        AutoChkDownload.IsEnabled = false;
                    }
                }
                else
                {
                    AutoBtnRunUpdateText.SetResourceReference(Button.ContentProperty, "BtnStopText");
                    MainWindowViewModel.isStopAuto = false;
                    MainWindowViewModel.Logger.Info(FindResource("Info26"));
                }
            });
        }
        /// <summary>
        /// Erases through a socket or programmer device. It builds the online config command,
        /// writes it, then runs the requested online operation.
        /// </summary>
        private bool OnlineProgErase_Auto(byte selectOperation)
        {
            ProgClass.onlineFlag = true;
            WriteConfigOnly = false;
            byte[] cmd = null;
            string selectitem = string.Empty;


            // The chip combo boxes belong to the UI, so both the command and the chip name are
            // built inside Dispatcher.Invoke.
            Dispatcher.Invoke(() =>
            {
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
            });

            // A null or empty command happens for any other device type. It logs Error38 and stops
            // the auto run.
            if (cmd == null || cmd.Length < 1)
            {
                MainWindowViewModel.Logger.Error(FindResource("Error38"));
                MainWindowViewModel.isStopAuto = true;
                return false;
            }

            // Byte 34 of the command is zeroed before sending, so the command must be at least 35
            // bytes long.
            cmd[34] = 0;
            if (MainWindowViewModel.deviceProg.WriteProgConfig(cmd))
            {
                MainWindowViewModel.deviceProg.OnlineDown(selectOperation, false, new byte[0]);
                // Success is read from ProgClass.onlineResult after OnlineDown, not from a return
                // value; 0 means success.
                return ProgClass.onlineResult == 0;
            }
            else
            {
                MainWindowViewModel.Logger.Error(selectitem + " : " + FindResource("Error39") + GetErrorCode());
                return false;
            }
        }

        /// <summary>
        /// Erases the whole target through whichever connection is active. It logs the outcome and
        /// returns it for AutoOperation's step chain.
        /// </summary>
        private bool EraseAll_Auto()
        {

            // Any write protection level of 1 or more blocks the erase, except on programmer
            // devices.
            if (MainWindowViewModel.WriteProtect >= 1 && !MainWindowViewModel.ProgDevice)
            {
                MainWindowViewModel.Logger.Error(FindResource("Error18"));
                return false;
            }
            productModels.StatusValue = 0f;

            bool flag = false;
            if (MainWindowViewModel.DfuDevice != null)
            {
                flag = MainWindowViewModel.deviceUsb.Dfu_EraseAll();
            }
            else if (MainWindowViewModel.IspDevice)
            {
                // M3101 parts use their own erase command, with a separate variant when ComPid is
                // 3.
                if (MainWindowViewModel.M3101Flag)
                {
                    if (MainWindowViewModel.ComPid == 3)
                    {
                        flag = ComClass.IspEraseAll_M_Ex();
                    }
                    else
                    {
                        flag = ComClass.IspEraseAll_M();
                    }
                }
                else
                {
                    flag = ComClass.Isp_EraseAllMemory();
                }
            }
            else
            {
                // With neither DFU nor ISP, the erase goes through the online programmer path with
                // operation code 2.
                flag = OnlineProgErase_Auto(2);
            }

            if (flag)
            {
                MainWindowViewModel.Logger.Info(FindResource("Info10"));
            }
            else
            {
                MainWindowViewModel.Logger.Error(FindResource("Error22"));
            }

            productModels.StatusValue = 100f;

            return flag;
        }

        /// <summary>
        /// Re-reads a programmer's UID to detect whether a new target has been attached. It returns
        /// true only when a UID worth starting a run for is found.
        /// </summary>
        private bool ProgReConnect_Auto()
        {
            ProgClass.onlineFlag = true;
            WriteConfigOnly = true;
            byte[] cmd = null;
            // Unlike the erase path, this builds the command straight from the combo boxes, so
            // callers invoke it on the UI thread. Reconnect_Auto does so.
            if (MainWindowViewModel.deviceType == (int)EDeviceType.Socket)
            {
                cmd = SetProgCfgCmd(ProgClass.onlineFlag, Convert.ToInt32(productModels.UidLegth, 16));

            }
            if (MainWindowViewModel.deviceType == (int)EDeviceType.Programmer)
            {
                cmd = SetProgrammerCfgCmd(ProgClass.onlineFlag, Convert.ToInt32(productModels.UidLegth, 16));
            }
            if (cmd == null || cmd.Length < 1)
            {
                MainWindowViewModel.isStopAuto = true;
                return false;
            }
            if (MainWindowViewModel.deviceProg.WriteProgConfig(cmd))
            {
                byte[] uidBuff;
                uidBuff = MainWindowViewModel.deviceProg.ReadProgUID();
                // UidLegth is a hex string. For example "0C" means the first 12 bytes are
                // compared, and the read must return at least that many.
                if (uidBuff != null && uidBuff.Length >= Convert.ToInt32(productModels.UidLegth, 16))
                {
                    int i = 0;
                    for (; i < Convert.ToInt32(productModels.UidLegth, 16); i++)
                    {
                        // Compares the stored UID with the fresh one byte by byte. i stops at the
                        // first difference.
                        if (MainWindowViewModel.DeviceUID[i] != uidBuff[i])
                            break;
                    }
                    // When all bytes match and the auto run is active, the same target is still
                    // attached. False is returned, so it is not programmed twice.
                    if (i == Convert.ToInt32(productModels.UidLegth, 16))
                    {
                        if (!MainWindowViewModel.isStopAuto)
                        {
                            return false;
                        }

                    }
                    // A different UID, or a match while stopped, replaces the stored UID with a
                    // copy of exactly UidLegth bytes.
                    MainWindowViewModel.DeviceUID = new byte[Convert.ToInt32(productModels.UidLegth, 16)];
                    Array.Copy(uidBuff, MainWindowViewModel.DeviceUID, Convert.ToInt32(productModels.UidLegth, 16));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Picks the reconnect routine for the active connection type and runs it on the UI thread.
        /// Any exception is logged, and false is returned.
        /// </summary>
        private bool Reconnect_Auto()
        {
            bool tempFlag = false;
            try
            {

                if (MainWindowViewModel.DfuDevice != null)
                {
                    Dispatcher.Invoke(() =>
                    {
                        tempFlag = DfuConnect_Auto();
                    });
                }
                else if (MainWindowViewModel.IspDevice)
                {
                    Dispatcher.Invoke(() =>
                    {
                        tempFlag = IspReConnect_Auto();
                    });
                }
                else if (MainWindowViewModel.ProgDevice)
                {
                    Dispatcher.Invoke(() =>
                    {
                        tempFlag = ProgReConnect_Auto();
                    });
                }
            }
            catch (Exception e)
            {
                MainWindowViewModel.Logger.Error(e.Message);
            }
            return tempFlag;
        }

        /// <summary>
        /// Polls every 50 ms. Whenever no run is pending, it tries to reconnect, and success sets
        /// AutoRunFlag for AutoOperation to pick up.
        /// </summary>
        private void ReconnectDevice()
        {
            while (true)
            {
                if (AutoRunFlag == false)
                {
                    productModels.StatusValue = 0f;
                    if (Reconnect_Auto())
                    {
                        AutoRunFlag = true;
                    }
                }

                // Checked on every pass, even right after a successful connect, so a stop request
                // ends this loop within about 50 ms.
                if (MainWindowViewModel.isStopAuto)
                {
                    MainWindowViewModel.Logger.Info(FindResource("Info25"));
                    productModels.StatusValue = 100f;
                    return;
                }
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Writes the programmer configuration and then the option bytes from OptionBytes_Auto. It
        /// is refused for non-programmer devices, which also stops the auto run.
        /// </summary>
        private bool WriteConfig_Auto()
        {
            if (!MainWindowViewModel.ProgDevice)
            {
                MainWindowViewModel.Logger.Error(FindResource("Warn10"));
                MainWindowViewModel.isStopAuto = true;
                productModels.StatusValue = 100f;
                return false;
            }
            ProgClass.onlineFlag = true;
            WriteConfigOnly = true;
            byte[] cmd = null;
            string selectitem = string.Empty;
            Dispatcher.Invoke(() =>
            {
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
            });

            if (cmd == null || cmd.Length < 1)
            {
                MainWindowViewModel.Logger.Error(FindResource("Error38"));
                MainWindowViewModel.isStopAuto = true;
                productModels.StatusValue = 100f;
                return false;
            }
            if (MainWindowViewModel.deviceProg.WriteProgConfig(cmd))
            {
                // With W_Option false, a successful config write still returns false, and nothing
                // is logged.
                if (ProgClass.W_Option)
                {
                    // The option byte length is sent first and the bytes second. A failure in
                    // either step logs Error29 with the device error code.
                    if (ProgClass.Prog_WriteOptionByte(OptionBytes_Auto.Length, ProgClass.onlineFlag))
                    {
                        if (MainWindowViewModel.deviceProg.WriteOptionBytes(OptionBytes_Auto, OptionBytes_Auto.Length))
                        {
                            MainWindowViewModel.Logger.Info(FindResource("Info14"));
                            productModels.StatusValue = 100f;
                            return true;
                        }
                    }
                    MainWindowViewModel.Logger.Error(FindResource("Error29") + GetErrorCode());
                }
            }
            else
            {
                MainWindowViewModel.Logger.Error(selectitem + " : " + FindResource("Error39") + GetErrorCode());
            }
            productModels.StatusValue = 100f;
            return false;
        }

        /// <summary>
        /// Returns a copy of data in which every 4-byte word, except words 0 and 4, has its byte
        /// order reversed. For example, bytes 4..7 of [a,b,c,d] become [d,c,b,a].
        /// </summary>
        private byte[] M3101_OBytes(byte[] data)
        {
            try
            {
                // p counts whole words only. Leftover bytes past the last multiple of 4 keep their
                // copied values.
                int p = data.Length / 4;
                byte[] temp = new byte[data.Length];
                Array.Copy(data, 0, temp, 0, data.Length);
                for (int i = 0; i < p; i++)
                {
                    if (i == 0 || i == 4)
                    {
                        continue;
                    }
                    for (int j = 0; j < 4; j++)
                    {
                        temp[j + i * 4] = data[3 - j + i * 4];
                    }
                }
                return temp;
            }
            catch
            {

            }
            // Reached only when the copy throws, for example when data is null. Callers then get
            // an empty array.
            return new byte[0];

        }

        /// <summary>
        /// Writes option bytes in the auto run, branching on the device type. Every exit sets
        /// progress back to 100.
        /// </summary>
        private bool UpdateOption_Auto()
        {
            productModels.StatusValue = 0f;
            // Programmer devices go through WriteConfig_Auto when they support option writing.
            // Otherwise the step fails at once.
            if (MainWindowViewModel.ProgDevice)
            {
                if (ProgClass.W_Option)
                {
                    return WriteConfig_Auto();
                }
                else
                {
                    productModels.StatusValue = 100f;
                    return false;
                }
            }
            // A read-protected DFU or non-M3101 ISP target refuses the write with Warn2.
            if (MainWindowViewModel.DfuDevice != null)
            {
                if (UsbClass.dfuReadProtect)
                {
                    MainWindowViewModel.Logger.Error(FindResource("Warn2"));
                    productModels.StatusValue = 100f;
                    return false;
                }
            }
            else if (MainWindowViewModel.IspDevice && !MainWindowViewModel.M3101Flag)
            {
                if (ComClass.Isp_GetProtcetStatus())
                {
                    MainWindowViewModel.Logger.Error(FindResource("Warn2"));
                    productModels.StatusValue = 100f;
                    return false;
                }
            }

            // Finds where the read-out protection byte sits in the option data. M3101 targets may
            // go on without it.
            int[] ProtectIndexs = OptionBytesHandle.GetOptionByteIndex("Read Out Protection", "RPROT", productModels.OptionsStartAddress);
            if ((ProtectIndexs == null || ProtectIndexs.Length < 1) && !MainWindowViewModel.M3101Flag)
            {
                MainWindowViewModel.Logger.Error(FindResource("Error28"));
                productModels.StatusValue = 100f;
                return false;
            }

            if (OptionBytes_Auto == null || OptionBytes_Auto.Length == 0)
            {
                MainWindowViewModel.Logger.Error(FindResource("Error28"));
                productModels.StatusValue = 100f;
                return false;
            }

            bool rdpFlag = false;
            bool writeResult = false;
            if (MainWindowViewModel.DfuDevice != null)
            {
                rdpFlag = true;
                int protectTemp = 0;
                Dispatcher.Invoke(() =>
                {
                    // The chosen RDP level is parsed as hex from the combo box on the UI thread.
                    protectTemp = Convert.ToInt32(CmbRDP.SelectedItem.ToString(), 16);
                });
                // The second argument to Dfu_WriteOptions is true only when the chosen level
                // differs from the byte currently read at the protection index.
                if (protectTemp != MainWindowViewModel.OptionBytes[ProtectIndexs[0]])//写入option,选择了与原来不一样的选项
                {
                    writeResult = MainWindowViewModel.deviceUsb.Dfu_WriteOptions(OptionBytes_Auto, true, rdpFlag);
                }
                else
                {
                    writeResult = MainWindowViewModel.deviceUsb.Dfu_WriteOptions(OptionBytes_Auto, false, rdpFlag);
                }
            }
            else if (MainWindowViewModel.IspDevice)
            {

                // Device ID 0x0006 uses its own ISP write routine.
                if (productModels.DeviceID == "0x0006")//F002
                {
                    writeResult = Isp_WriteF002_Options(OptionBytes_Auto);
                }
                else if (MainWindowViewModel.M3101Flag)
                {
                    byte[] address = new byte[4];
                    int addr = Convert.ToInt32(productModels.OptionsStartAddress, 16);
                    // Packs the option start address big-endian. For example 0x12345678 becomes 12
                    // 34 56 78.
                    address[0] = (byte)(addr >> 24);
                    address[1] = (byte)(addr >> 16);
                    address[2] = (byte)(addr >> 8);
                    address[3] = (byte)(addr);
                    byte[] data;
                    // ComPid 1 sends the word-swapped copy from M3101_OBytes. Other ComPid values
                    // send OptionBytes_Auto itself.
                    if (MainWindowViewModel.ComPid == 1)
                    {
                        data = M3101_OBytes(OptionBytes_Auto);
                    }
                    else
                    {
                        // data refers to the same array as OptionBytes_Auto. The four bytes set to
                        // 0xFF for ComPid 4 therefore stay changed for later passes.
                        data = OptionBytes_Auto;
                        if (MainWindowViewModel.ComPid == 4)//T921
                        {
                            data[4] = 0xff;
                            data[5] = 0xff;
                            data[6] = 0xff;
                            data[7] = 0xff;
                        }
                    }

                    // OptionsSize is parsed as hex into a single byte, so it must be at most 0xFF.
                    writeResult = ComClass.IspWriteOptionBytes_M(data, address, Convert.ToByte(productModels.OptionsSize, 16));
                }
                else
                {
                    writeResult = MainWindowViewModel.deviceCom.Isp_Write(productModels.OptionsStartAddress, OptionBytes_Auto, Convert.ToInt32(productModels.OptionsSize, 16), 0);
                }
            }
            if (writeResult)
            {
                // rdpFlag is only set on the DFU path, so a DFU write always ends by dropping the
                // device with a warning.
                if (rdpFlag)
                {
                    MainWindowViewModel.Logger.Warn(FindResource("Info0"));
                    DisConnectDfuDevice();
                }
                else
                {
                    MainWindowViewModel.Logger.Info(FindResource("Info14"));
                    if (MainWindowViewModel.IspDevice)
                    {
                        // ISP targets are closed, given one second, and reconnected on the UI
                        // thread. The reconnect result does not change this method's return value.
                        Dispatcher.Invoke(() =>
                        {
                            ComClass.Isp_CloseDev();
                            Thread.Sleep(1000);
                            return IspReConnect_Auto();
                        });

                    }
                }
                productModels.StatusValue = 100f;
                return true;
            }
            else
            {
                MainWindowViewModel.Logger.Error(FindResource("Error29"));
                productModels.StatusValue = 100f;
                return false;
            }
        }

        /// <summary>
        /// Runs on a worker thread until isStopAuto is set. Each time AutoRunFlag is set, it runs
        /// one programming pass and then disconnects.
        /// </summary>
        private void AutoOperation()
        {
            try
            {
                while (!MainWindowViewModel.isStopAuto)
                {
                    if (AutoRunFlag)
                    {
                        // For socket or programmer devices with DCSKEYflag set, the key step is
                        // called first with false and then with true. A failure returns straight
                        // away and ends the whole auto run.
                        if (MainWindowViewModel.DCSKEYflag && (MainWindowViewModel.deviceType == (int)EDeviceType.Socket || MainWindowViewModel.deviceType == (int)EDeviceType.Programmer))
                        {
                            bool writeDcsEnable = prog_writeDcskey(false);
                            if (!writeDcsEnable)
                            {
                                return;
                            }
                            bool writeDcs = prog_writeDcskey(true);
                            if (!writeDcs)
                            {
                                return;
                            }
                        }

                        // Each enabled step runs only if the one before it succeeded. A failed
                        // step skips the rest, but the device is still disconnected and the loop
                        // keeps polling.
                        bool stepResult = true;
                        if (MainWindowViewModel.isEraseAllAuto)
                        {
                            MainWindowViewModel.Logger.Info(FindResource("EraseWriteAll"));
                            stepResult = EraseAll_Auto();
                        }

                        if (stepResult && MainWindowViewModel.isDownloadAuto)
                        {
                            MainWindowViewModel.Logger.Info(FindResource("DownloadFile"));
                            stepResult = RunUpdateText_Auto();
                        }

                        if (stepResult && MainWindowViewModel.isOptionBytesAuto)
                        {
                            MainWindowViewModel.Logger.Info(FindResource("OptionBytesText"));
                            stepResult = UpdateOption_Auto();
                        }
                        DisConnectDevices_Auto();
                    }
                    Thread.Sleep(50);
                }
                // Reached only when the loop ends through isStopAuto. It puts the controls back
                // into idle mode.
                SetAutoMode(true);
            }
            catch (Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
            }
        }

        #endregion

        #region Programmer_ProgMode

        //将数据进行4对齐，且只截取4的整数倍数据
        private byte[] ProgOperationData_Auto()
        {
            // No loaded data gives Error16 and an empty result, which callers can treat as
            // failure.
            if (productModels.DataReal == null || productModels.DataReal.Length == 0)
            {
                MainWindowViewModel.Logger.Error(FindResource("Error16"));
                return new byte[0];
            }
            // The program start address must be 4-aligned before the data is aligned to it. For
            // example 0x0802 fails with Error33.
            int addrBegin = Convert.ToInt32(productModels.BeginAddressProg, 16);
            if (addrBegin % 4 != 0)
            {
                MainWindowViewModel.Logger.Error(FindResource("Error33"));
                return new byte[0];
            }
            byte[] data = ControlUtils.DataAlignment(productModels.DataReal, addrBegin);
            int dataLen = data.Length;

            // The length is checked after alignment. A result of 0 means nothing can be written
            // (Error20), and any other change from the aligned length is refused with Error49.
            dataLen = ControlUtils.DataLengthRight(dataLen, addrBegin);

            if (dataLen == 0)
            {
                MainWindowViewModel.Logger.Error(FindResource("Error20"));
                return new byte[0];
            }
            if (dataLen != data.Length)
            {
                MainWindowViewModel.Logger.Error(FindResource("Error49"));
                return new byte[0];
            }

            // dataLen equals data.Length here, so the loop copies the whole aligned buffer into a
            // new array.
            byte[] reviceData = new byte[dataLen];
            for (int i = 0; i < dataLen; i++)
            {
                reviceData[i] = data[i];
            }
            return reviceData;
        }

        #endregion
    }
}
