/*
 * Runs the window's online programming flows and the handlers around them. The download button
 * sends each request down one of three paths: a no-data operation, a single-file download, or a
 * multi-file download. In the multi-file path, each file patches its address, length and erase
 * fields into one shared configuration command, and the work runs on a background task between
 * option-byte handling stages 1 and 2. On close, the current settings are written as a 35-byte hex
 * dump to myconfig.ini. The other handlers scale the layout through two coerced dependency
 * properties, switch tabs for auto mode, and manage up to four file slots that are found by
 * reflection on numbered field names and stored in productModels.MultiDataList.
 */
using BrivoBex.ViewModels;
using Microsoft.Win32;
using Panuon.UI.Silver;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrivoBex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : WindowX
    {
        #region 变量、属性及构造函数
        #region 按比例缩放
        /// <summary>
        /// CLR wrapper over xScaleValueProperty; CalculateScale writes it with the ratio of the
        /// current width to 1320 after coercion.
        /// </summary>
        public double xScaleValue
        {
            get
            {
                return (double)GetValue(xScaleValueProperty);
            }
            set
            {
                SetValue(xScaleValueProperty, value);
            }
        }
        /// <summary>
        /// CLR wrapper over yScaleValueProperty; CalculateScale writes it with the ratio of the
        /// current height to 780 after coercion.
        /// </summary>
        public double yScaleValue
        {
            get
            {
                return (double)GetValue(yScaleValueProperty);
            }
            set
            {
                SetValue(yScaleValueProperty, value);
            }
        }
        #endregion

        #endregion

        #region 多文件下载
        /// <summary>
        /// 多文件下载
        /// </summary>
        private void OnlineDownMulti()
        {
            // Stops before any state changes if no file slot has been loaded, so the buttons stay
            // enabled and the flags stay as they were.
            if (productModels.MultiDataList == null || productModels.MultiDataList.Count == 0)
            {
                MainWindowViewModel.Logger.Error(FindResource("Error16"));
                return;
            }

            if(!AddressLengthIsRight())
            {
                return;
            }

            // The online flag is set before SetProgCfgCmd because the command is built from it.
            ProgClass.onlineFlag = true;
            WriteConfigOnly = false;

            // The command is built once and reused for every file; the loop overwrites only the
            // erase, address and length bytes, so all other bytes carry over from this build.
            byte[] cmd = SetProgCfgCmd(ProgClass.onlineFlag);
            if (cmd == null || cmd.Length < 1)
            {
                MainWindowViewModel.Logger.Error(ProgChipSelect.SelectedItem.ToString()+" : "+ FindResource("Error38")?.ToString());
                return;
            }

            ComboBoxItem typeItem = (ComboBoxItem)(CmbOperstion.SelectedItem);
            // The selected operation's Tag holds a decimal number, which is narrowed to a byte
            // here.
            byte selectOperation = (byte)(Convert.ToInt32(typeItem.Tag.ToString()));

            bool snEnable = SNenable.IsChecked.Value;
            // Stays false until the last file, so the serial-number option is passed only to the
            // final file's download.
            bool snEnableTemp = false;

            // Buttons are disabled for the whole batch; each early exit inside the task enables
            // them again.
            ProgButtonEnable(false);
            MutilCountNumber = productModels.MultiDataList.Count;

            // The task runs the files one after another off the UI thread, so the waits for the
            // device do not block the window.
            Task task = new Task(() =>
            {
                // The outer index walks positions 0 to Count-1, and the inner scan picks each
                // entry whose Number equals it, so files are sent in Number order rather than list
                // order. An entry whose Number is outside that range is never sent, and entries
                // that share a Number are all sent at that position.
                for (int i = 0; i < productModels.MultiDataList.Count; i++)
                {
                    foreach (var multiData in productModels.MultiDataList)
                    {
                        if (i == multiData.Number)
                        {

                            byte[] dataTemp = multiData.Data;
                            // One slot without data stops the whole batch, and the files after it
                            // are not sent.
                            if (dataTemp == null || dataTemp.Length < 1)
                            {
                                MainWindowViewModel.Logger.Error(FindResource("Error16")?.ToString() + " " + multiData.Path);
                                ProgButtonEnable(true);
                                return;
                            }

                            productModels.StatusValue = 0;

                            // Byte 34 carries this file's erase flag; the value 2 also turns off
                            // the erase check below.
                            cmd[34] = (byte)multiData.EarseFlag;
                            // The address is normalised to eight hex digits and stored big-endian
                            // in bytes 11-14; for example, "0x0800 0000" becomes "08000000",
                            // giving 08 00 00 00.
                            string startAddress = multiData.Address.Replace(" ", "").Replace("0x", "").Replace("0X", "").Trim().PadLeft(8, '0');
                            for (int startAddressIndex = 0; startAddressIndex < 4; startAddressIndex++)
                            {
                                cmd[11 + startAddressIndex] = Convert.ToByte(startAddress.Substring(startAddressIndex * 2, 2), 16);
                            }

                            // The data length is stored big-endian in bytes 38-41; for example,
                            // 70000 bytes (0x00011170) gives 00 01 11 70.
                            int progLength = dataTemp.Length;
                            cmd[38] = (byte)(progLength >> 24);
                            cmd[39] = (byte)(progLength >> 16);
                            cmd[40] = (byte)(progLength >> 8);
                            cmd[41] = (byte)(progLength);
                            // Sends the patched command. A failure logs Error53 with the file path
                            // and ends the batch with progress set to 100.
                            if (WriteProgCfgMulti(cmd))
                            {
                                // Option-byte stage 1 runs only once, before the first file.
                                if (i == 0)
                                {
                                    if (!WriteProgOptionBytesOnlineHandle(1))
                                    {
                                        productModels.StatusValue = 100;
                                        ProgButtonEnable(true);
                                        return;
                                    }
                                }

                                bool chkErase = true;
                                if (multiData.EarseFlag == 2)
                                {
                                    chkErase = false;
                                }
                                // Records which file is being downloaded, as long as this file is
                                // the current one.
                                PathDownCurrent = multiData.Path;
                                if (i == productModels.MultiDataList.Count - 1)
                                {
                                    snEnableTemp = snEnable;
                                }

                                // OnlineDownExtra reports its outcome through
                                // ProgClass.onlineResult, and that value is checked immediately
                                // after it returns.
                                MainWindowViewModel.deviceProg.OnlineDownExtra(selectOperation, snEnableTemp, dataTemp, chkErase);
                                if (ProgClass.onlineResult != (byte)MirofenErrorCode.r_ok)
                                {
                                    productModels.StatusValue = 100;
                                    ProgButtonEnable(true);
                                    return;
                                }
                            }
                            else
                            {
                                MainWindowViewModel.Logger.Error(FindResource("Error53")?.ToString() + " " + multiData.Path);
                                productModels.StatusValue = 100;
                                ProgButtonEnable(true);
                                return;
                            }
                        }
                    }
                }

                // Stage 2 is reached only when every file completes without an early return; its
                // result is not checked.
                WriteProgOptionBytesOnlineHandle(2);
            });
            task.Start();
        }

        /// <summary>
        /// 无数据操作
        /// </summary>
        /// <param name="selectOperation"></param>
        private void OnlineOperationNodata(byte selectOperation)
        {
            // Unlike the multi-file path, the configuration write and option-byte stage 1 run on
            // the UI thread, and only the download itself runs on the task.
            ProgClass.onlineFlag = true;

            productModels.StatusValue = 0;
            WriteConfigOnly = false;
            ProgButtonEnable(false);
            if (WriteProgCfg(ProgClass.onlineFlag))
            {
                if (!WriteProgOptionBytesOnlineHandle(1))
                {
                    productModels.StatusValue = 100;
                    ProgButtonEnable(true);
                    return;
                }

                bool snEnable = SNenable.IsChecked.Value;
                // A count of zero marks this operation as having no file list.
                MutilCountNumber = 0;
                Task task = new Task(() =>
                {
                    // The operation is sent with an empty data array, because these operation
                    // codes carry no image.
                    MainWindowViewModel.deviceProg.OnlineDown(selectOperation, snEnable, new byte[0]);
                    // Stage 2 follows only a successful result.
                    if (ProgClass.onlineResult == (byte)MirofenErrorCode.r_ok)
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
        #endregion

        #region 下载按钮
        /// <summary>
        /// Operation tags 2, 3 and 4 need no file and go to OnlineOperationNodata. Every other tag
        /// goes to the single-file path when no extra slot has been added (MultiDataNumber is 0),
        /// and to the multi-file path otherwise.
        /// </summary>
        private void OnlineDown_Click(object sender, RoutedEventArgs e)
        {
            ComboBoxItem typeItem = (ComboBoxItem)(CmbOperstion.SelectedItem);
            byte selectOperation = (byte)(Convert.ToInt32(typeItem.Tag.ToString()));

            // Clears the last file path, so a no-data operation does not report a stale file.
            PathDownCurrent = "";
            if (selectOperation == 0x2 || selectOperation == 0x3|| selectOperation == 0x04)
            {
                OnlineOperationNodata(selectOperation);
            }
            else
            {
                if (MainWindowViewModel.MultiDataNumber == 0)
                {
                    OnlineDownOne();
                }
                else
                {
                    OnlineDownMulti();
                }
            }
        }
        #endregion

        /// <summary>
        /// Checking the option-byte box enables that tab, reads the current option bytes, and
        /// switches to the tab.
        /// </summary>
        private void OptionByteSelect_Checked(object sender, RoutedEventArgs e)
        {
            productModels.OBText_Tab_Enable = true;
            ReadProgOptionBytes();
            TabControl_Operation.SelectedItem = OBText_Tab;
        }

        private void OptionByteSelect_UnChecked(object sender, RoutedEventArgs e)
        {
            productModels.OBText_Tab_Enable = false;
        }

        #region 保存的数据
        /// <summary>
        /// Builds the 35-byte settings record saved on close. Any exception, such as bad hex in a
        /// text box or an empty selection, returns null, and then nothing is written.
        /// </summary>
        private string DataOfConfig()
        {
            try
            {
                string str = "";
                byte[] data = new byte[35];
                byte[] bytes = new byte[4];
                int seq = 0;
                // The chip's sequence value comes from the model whose Number equals the selected
                // chip index; if none matches, it stays 0.
                foreach (var item in MainWindowViewModel.productPROGModels)
                {
                    if (ProgChipSelect.SelectedIndex == Convert.ToInt32(item.Number))
                    {
                        seq = Convert.ToInt32(item.Sequence);
                        break;
                    }
                }
                data[0] = (byte)seq;
                // The product number is stored high byte first in bytes 1-2.
                data[1] = (byte)(ProgClass.productnumberProg >> 8);
                data[2] = (byte)ProgClass.productnumberProg;
                data[3] = (byte)ProgExternalPowerSelect.SelectedIndex;
                // Byte 33 holds the reset selection, and byte 4 is always 1.
                data[33] = (byte)ProgCommResetSelect.SelectedIndex;
                data[4] = (byte)1;
                ComboBoxItem typeItem = (ComboBoxItem)(ProgCommProtocolSelect.SelectedItem);
                data[5] = (byte)(Convert.ToInt32(typeItem.Tag.ToString()));
                data[6] = (byte)ProgCommSpeedSelect.SelectedIndex;
                typeItem = (ComboBoxItem)(CmbOperstion.SelectedItem);
                // Byte 11 holds the same operation tag that OnlineDown_Click reads.
                data[11] = (byte)(Convert.ToInt32(typeItem.Tag.ToString()));

                if (SNenable.IsChecked == true)
                {
                    data[12] = (byte)1;
                    data[13] = (byte)4;//Byte
                    // The serial increment must fit one hex byte; a value above FF throws, and the
                    // whole method returns null.
                    data[14] = Convert.ToByte(SNIncText.Text, 16);
                    string str3 = SNaddressText.Text;
                    // Short addresses are left-padded to eight digits before being split into four
                    // bytes.
                    str3 = str3.Replace(" ", "").Replace("0x", "").Replace("0X", "").PadLeft(8, '0');
                    for (int Index = 0; Index < 4; Index++)
                    {
                        bytes[Index] = Convert.ToByte(str3.Substring(Index * 2, 2), 16);
                    }
                    // The address bytes are stored in the order 2,1,3,0; for example, "12345678"
                    // gives 56 34 78 12 in bytes 16-19.
                    data[16] = (byte)(bytes[2]);
                    data[17] = (byte)(bytes[1]);
                    data[18] = (byte)(bytes[3]);
                    data[19] = (byte)(bytes[0]);
                    // The serial origin is stored in the order 1,2,3,0; for example, 0x12345678
                    // gives 34 56 78 12 in bytes 20-23.
                    Int64 temp = Convert.ToInt64(SNOriginText.Text, 16);
                    bytes[0] = (byte)(temp >> 24);
                    bytes[1] = (byte)(temp >> 16);
                    bytes[2] = (byte)(temp >> 8);
                    bytes[3] = (byte)temp;
                    data[20] = (byte)(bytes[1]);
                    data[21] = (byte)(bytes[2]);
                    data[22] = (byte)(bytes[3]);
                    data[23] = (byte)(bytes[0]);
                }
                else
                {
                    data[12] = 0;
                }

                // The start address is stored in the order 2,3,0,1; for example, "08000000" gives
                // 00 00 08 00 in bytes 7-10.
                var addressLeftTemp = productModels.BeginAddressProg;
                addressLeftTemp = addressLeftTemp.Replace(" ", "").Replace("0x", "").Replace("0X", "").PadLeft(8, '0');
                for (int Index = 0; Index < 4; Index++)
                {
                    bytes[Index] = Convert.ToByte(addressLeftTemp.Substring(Index * 2, 2), 16);
                }
                data[7] = (byte)(bytes[2]);
                data[8] = (byte)(bytes[3]);
                data[9] = (byte)(bytes[0]);
                data[10] = (byte)(bytes[1]);
                if (ErasePageProg.IsChecked == true)//适用于ISP
                {
                    data[30] = 1;
                }
                else
                {
                    data[30] = 0;
                }

                // The offline count is parsed as hex and stored big-endian in bytes 31-32; when
                // the box is unchecked, both bytes are 0xFF.
                if (OffLineNumber.IsChecked == true)
                {
                    int num = Convert.ToInt32(OffLineNumberText.Text.Trim(), 16);
                    data[31] = (byte)(num >> 8);
                    data[32] = (byte)(num);
                }
                else
                {
                    data[31] = 0xff;
                    data[32] = 0xff;
                }
                data[34] = 0;

                // ByteToHexString returns each byte as two hex digits followed by a space.
                // Replacing the spaces with line breaks puts one byte on each line, and Trim
                // removes the last break.
                str = ByteToHexString(data, 0, 35);
                if (str == null)
                {
                    return null;
                }

                //insert \n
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
        /// Produces "0A FF " for {0x0A, 0xFF}, with a space after each byte. A null array gives an
        /// empty string, and indexes past the end of the array are caught and return null.
        /// </summary>
        private string ByteToHexString(byte[] p, int start, int length)
        {
            try
            {
                string str = string.Empty;
                if (p != null)
                {
                    for (int i = 0; i < length; i++)
                    {
                       
                        str += (p[i + start]).ToString("X2");
                        str += " ";
                    }
                }
                return str;
            }
            catch
            {
                return null;
            }
        }

        #endregion


        /// <summary>
        /// Replaces myconfig.ini with the current settings. If the settings cannot be built, the
        /// method returns before setting the auto-stop flag and before disconnecting. Exceptions
        /// are swallowed, so the window still closes.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                if(File.Exists(SysDirectory + "\\myconfig.ini"))
                       File.Delete(SysDirectory + "\\myconfig.ini");
                string str = DataOfConfig();
                if (str == null)
                {
                    return;
                }

                // OpenOrCreate starts from an empty file here, because any earlier file was
                // deleted above.
                StreamWriter streamWriter = new StreamWriter(new FileStream(SysDirectory+"\\myconfig.ini", FileMode.OpenOrCreate));
                streamWriter.Write(str);
                streamWriter.Close();

                MainWindowViewModel.isStopAuto = true;
                DisConnectDevices();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Finds the configuration entries whose name matches the text box's ToolTip, and marks the
        /// box red when TxtDataHandle rejects the entry's value.
        /// </summary>
        private void F003Data_LostFocus(object sender, RoutedEventArgs e)
        {
            foreach (var item in productModels.UserF003ConfigList)
            {
                if (item.F003Name == ((TextBox)sender).ToolTip.ToString())
                {
                    if(!TxtDataHandle(item.F003Value))
                    {
                        ((TextBox)sender).Foreground = Brushes.Red;
                    }
                    else
                    {
                        ((TextBox)sender).Foreground = Brushes.Black;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the progress bar when the status returns to 0 and hides it once the status reaches
        /// 100; the work is done through Dispatcher.Invoke.
        /// </summary>
        private void ProgressBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                if (productModels.StatusValue == 0f)
                {
                    ProgressBarShow.Visibility = Visibility.Visible;
                }

                if (productModels.StatusValue >= 100f)
                {
                    ProgressBarShow.Visibility = Visibility.Collapsed;
                }
            }));

        }

        /// <summary>
        /// Selecting the read tab on device type 2 with no SubmitCommand set waits 50 ms on the UI
        /// thread. It then queues a worker that returns to the UI thread to check the 32-bit read
        /// option and run its click handler with null event args.
        /// </summary>
        private void TabControl_Operation_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (productModels == null)
            {
                return;
            }
            if (TabControl_Operation.SelectedItem == ReadText_Tab)
            {
                if (MainWindowViewModel.deviceType == 2)
                {
                    if (productModels.SubmitCommand == null)
                    {
                        Thread.Sleep(50);
                        ThreadPool.QueueUserWorkItem((obj) =>
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                Radio32ReadText.IsChecked = true;
                                Radio32ReadText_Click(this, null);
                            }));
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Choosing reset option index 1 shows a warning dialog and also logs it.
        /// </summary>
        private void ProgCommResetSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ProgCommResetSelect.SelectedIndex == 1)
            {
                MessageBox.Show(FindResource("Warn14").ToString(), FindResource("Warn1").ToString(),
                   MessageBoxButton.OK, MessageBoxImage.Warning);
                MainWindowViewModel.Logger.Warn(FindResource("Warn14"));
            }
        }

        /// <summary>
        /// Opens the English or the Chinese manual from the program folder, depending on the
        /// language flag. Process.Start hands the PDF to the shell; a missing file logs Error50,
        /// and any exception logs its message.
        /// </summary>
        private void DocumentBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string filepath = string.Empty;
                if (MainWindowViewModel.isEnglish)
                {
                    filepath = SysDirectory + @"\BrivoBex_User Manual.pdf";
                }
                else
                {
                    filepath = SysDirectory + @"\BrivoBex_User Manual_Chinese.pdf";
                }
                if (filepath != string.Empty && File.Exists(filepath))
                {
                    Process.Start(filepath);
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
        /// <summary>
        /// The first size event records the starting size. Scaling is skipped only while both the
        /// starting size and the current size are at least 1320x780; otherwise the scale is
        /// recomputed, so 1100x700 gives about 0.833 by 0.897.
        /// </summary>
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (InitFlag)
            {
                InitFlag = false;
                initX = ActualWidth;
                initY = ActualHeight;
            }

            if (initX >= 1320 && initY >= 780 && ActualWidth >= 1320 && ActualHeight >= 780)
            {
                return;
            }
            this.CalculateScale();
        }
        /// <summary>
        /// Static coerce callback that forwards to the instance method; for any object that is not
        /// a MainWindow, the value is returned unchanged.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            MainWindow mainWindow = o as MainWindow;
            if (mainWindow != null)
                return mainWindow.OnCoerceScaleValue((double)value);
            else return value;
        }
        /// <summary>
        /// Static change callback that forwards the old and new values to the instance hook.
        /// </summary>
        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            MainWindow mainWindow = o as MainWindow;
            if (mainWindow != null)
                mainWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }
        /// <summary>
        /// NaN becomes 1.0, and anything below 0.1 is raised to 0.1, so 0.05 becomes 0.1 while 0.5
        /// passes through.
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
        /// Each ratio is taken against 1320x780 and run through the static coerce on myMainWindow
        /// before it is stored; for example, a width of 660 gives 0.5.
        /// </summary>
        private void CalculateScale()
        {
            double yScale = ActualHeight / 780f;
            double xScale = ActualWidth / 1320f;
            xScaleValue = (double)OnCoerceScaleValue(myMainWindow, xScale);
            yScaleValue = (double)OnCoerceScaleValue(myMainWindow, yScale);
        }

        /// <summary>
        /// AutoOperationFlag true means auto mode is being entered, and the flag is flipped at the
        /// end. Entering hides the manual tabs, shows the auto tab, and locks the connection
        /// controls; when no device is connected, it shows an error but still switches. Leaving
        /// stops auto mode and restores the tab set for the device type.
        /// </summary>
        private void AutoOperationBtn_Click(object sender, RoutedEventArgs e)
        {
            if (AutoOperationFlag)
            {
                ReadText_Tab.Visibility = Visibility.Collapsed;
                UpdateText_Tab.Visibility = Visibility.Collapsed;
                OBText_Tab.Visibility = Visibility.Visible;
                EraseText_Tab.Visibility = Visibility.Collapsed;
                ProgText_Tab.Visibility = Visibility.Collapsed;
                AutoUpdateText_Tab.Visibility = Visibility.Visible;
                AutoOperationBtn.SetResourceReference(ContentControl.ContentProperty, "BtnAutoExitText");
                AutoOptionBytes.IsEnabled = true;
                AutoChkEraseUsed.IsEnabled = true;
                AutoChkCheck.IsEnabled = true;
                AutoChkRun.IsEnabled = true;
                CommunicationSelect.IsEnabled = false;
                CommunicationMode.IsEnabled = false;
                ConnectBtn.IsEnabled = false;
                TabControl_Operation.SelectedItem = AutoUpdateText_Tab;
                if (MainWindowViewModel.DfuDevice == null && !MainWindowViewModel.IspDevice && !MainWindowViewModel.ProgDevice)
                {
                    MessageBox.Show(FindResource("Error17").ToString(), FindResource("Warn1").ToString(),
                     MessageBoxButton.OK, MessageBoxImage.Error);
                    MainWindowViewModel.Logger.Error(FindResource("Error17"));
                }
                // A PROG device offers option bytes only when ProgClass.W_Option is set, and its
                // erase, check and run options are disabled.
                if (MainWindowViewModel.ProgDevice)
                {
                    productModels.OBText_Tab_Enable = ProgClass.W_Option;
                    AutoOptionBytes.IsEnabled = ProgClass.W_Option;
                    AutoChkEraseUsed.IsEnabled = false;
                    AutoChkCheck.IsEnabled = false;
                    AutoChkRun.IsEnabled = false;
                    OBText_Tab.Visibility =ProgClass.W_Option? Visibility.Visible: Visibility.Collapsed;
                }
            }
            else
            {
                MainWindowViewModel.isStopAuto = true;
                ReadText_Tab.Visibility = Visibility.Visible;
                AutoUpdateText_Tab.Visibility = Visibility.Collapsed;
                AutoOperationBtn.SetResourceReference(ContentControl.ContentProperty, "BtnAutoText");
                CommunicationSelect.IsEnabled = true;
                CommunicationMode.IsEnabled = true;
                ConnectBtn.IsEnabled = true;
                TabControl_Operation.SelectedItem = ReadText_Tab;
                // Device type 2 gets the programming tab in place of the update and erase tabs,
                // and its connect button stays disabled.
                if (MainWindowViewModel.deviceType == 2)
                {
                    UpdateText_Tab.Visibility = Visibility.Collapsed;
                    OBText_Tab.Visibility = ProgClass.W_Option ? Visibility.Visible : Visibility.Collapsed;
                    EraseText_Tab.Visibility = Visibility.Collapsed;
                    ProgText_Tab.Visibility = Visibility.Visible;
                    ConnectBtn.IsEnabled = false;
                }
                else
                {
                    UpdateText_Tab.Visibility = Visibility.Visible;
                    OBText_Tab.Visibility = Visibility.Visible;
                    EraseText_Tab.Visibility = Visibility.Visible;
                    ProgText_Tab.Visibility = Visibility.Collapsed;
                }
            }
            AutoOperationFlag = !AutoOperationFlag;
        }

        #region 多文件方法
        /// <summary>
        /// The box is marked red first and turns black only when every check passes. With
        /// OptionsStartAddress "1000" and OptionsSize "100", 0x1000-0x10FF is rejected as option
        /// space, 0x1102 fails the 4-byte alignment check, and 0x1100 goes on to
        /// AddressTextMutilHandle.
        /// </summary>
        private void ProgFilePathUpdateTextLostFocus(object sender, RoutedEventArgs e)
        {
            TextBox tBox = (TextBox)sender;
            tBox.Foreground = Brushes.Red;
            int result;
            try
            {
                int currentValue = Convert.ToInt32(tBox.Text, 16);
                if (currentValue >= Convert.ToInt32(productModels.OptionsStartAddress, 16)
                    && currentValue < Convert.ToInt32(productModels.OptionsStartAddress, 16) + Convert.ToInt32(productModels.OptionsSize, 16))
                {
                    MainWindowViewModel.Logger.Error(FindResource("Error51"));
                    return;
                }

                if (currentValue % 4 != 0)
                {
                    MainWindowViewModel.Logger.Error(FindResource("Error33"));
                    return;
                }
            }
            catch
            {
                MainWindowViewModel.Logger.Error(FindResource("Error3"));
                return;
            }

            // Result 0 clears the red mark, results 1 and 2 log an error, and any other result
            // leaves the box red with no log.
            result = ControlUtils.AddressTextMutilHandle(tBox.Text);
            switch (result)
            {
                case 0:
                    tBox.Foreground = Brushes.Black;
                    break;
                case 1:
                    MainWindowViewModel.Logger.Error(FindResource("Error4"));
                    break;
                case 2:
                    MainWindowViewModel.Logger.Error(FindResource("Error3"));
                    break;
            }
        }

        /// <summary>
        /// The slot number is the suffix of the button name, and it picks the matching
        /// ProgFilePathText field by reflection. The slot's old list entry and shared data are
        /// cleared before the dialog opens, so cancelling leaves the slot empty.
        /// </summary>
        private void ProgSelectUpdateTextClick(object sender, RoutedEventArgs e)
        {
            Button tempBtn = (Button)sender;
            string index = tempBtn.Name.Replace("ProgSelectUpdateText", "").Trim();

            object obj = GetType().GetField("ProgFilePathText" + index, BindingFlags.IgnoreCase | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
            TextBox tBox = (TextBox)obj;
            tBox.Text = "";
            tBox.Foreground = Brushes.Black;

            // The loop stops right after removing an entry, so the list is not enumerated further
            // after it changes.
            if (productModels.MultiDataList != null && productModels.MultiDataList.Count > 0)
            {
                foreach (var item in productModels.MultiDataList)
                {
                    if (item.Index == Convert.ToInt32(index))
                    {
                        productModels.MultiDataList.Remove(item);
                        break;
                    }
                }
            }

            productModels.DataRealMutil = new byte[0];
            MainWindowViewModel.FileErrorResult = 0;

            string filter = "Files (*.bin, *.hex, *.s19) | *.bin; *.hex; *.s19";
            var openFileDialog = new OpenFileDialog
            {
                Filter = filter,
                RestoreDirectory = true,
                FilterIndex = 1
            };

            if (openFileDialog.ShowDialog() == true)
            {
                // A static flag makes sure FileEventHandle is subscribed only once, however many
                // files are chosen.
                if (!ControlUtils.FileEventFlag)
                {
                    ControlUtils.FileEvent += new ControlUtils.Handle(FileEventHandle);
                    ControlUtils.FileEventFlag = true;
                }

                tBox.Text = openFileDialog.FileName;
                MainWindowViewModel.FilePath = tBox.Text;

                MainWindowViewModel.AddressIsEnabled = false;
                // Only .bin files leave the slot's address box editable.
                string autoExtension = Path.GetExtension(MainWindowViewModel.FilePath);
                if (autoExtension.ToLower().Equals(".bin"))
                {
                    MainWindowViewModel.AddressIsEnabled = true;
                }

                // Off the UI thread, the task sets the address box's state, loads the file for
                // this slot, and then writes MultiAddress back into the box; both writes are done
                // through the Dispatcher.
                Task task = new Task(() =>
                {
                    object addressObj = GetType().GetField("ProgFilePathUpdateText" + index, BindingFlags.IgnoreCase | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
                    TextBox addressBox = (TextBox)addressObj;
                    Dispatcher.Invoke(new Action(() =>
                    {
                        addressBox.IsEnabled = MainWindowViewModel.AddressIsEnabled;
                    }));

                    ControlUtils.ThreatInputFileMutil(index);

                    Dispatcher.Invoke(new Action(() =>
                    {
                        addressBox.Text = MainWindowViewModel.MultiAddress;
                    }));
                });
                task.Start();
            }
        }

        /// <summary>
        /// Allows at most four slots. Increments the count first, then reveals the grid, label and
        /// address box whose field names end in the new number, filling the address with the flash
        /// start address.
        /// </summary>
        private void AddFile_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindowViewModel.MultiDataNumber >= 4)
            {
                return;
            }

            if (productModels.MultiDataList == null)
            {
                productModels.MultiDataList = new List<MultiDataModel>();
            }

            MainWindowViewModel.MultiDataNumber++;
            object obj = GetType().GetField("Address" + (MainWindowViewModel.MultiDataNumber).ToString(), BindingFlags.IgnoreCase | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
            TextBlock lLabel = (TextBlock)obj;
            obj = GetType().GetField("ProgFile" + (MainWindowViewModel.MultiDataNumber).ToString(), BindingFlags.IgnoreCase | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
            Grid grid = (Grid)obj;
            obj = GetType().GetField("ProgFilePathUpdateText" + (MainWindowViewModel.MultiDataNumber).ToString(), BindingFlags.IgnoreCase | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
            TextBox tBox = (TextBox)obj;

            grid.Visibility = Visibility.Visible;
            // The label shows the resource text followed by the slot number, such as the
            // start-address text followed by 2.
            lLabel.SetResourceReference(TextBlock.TextProperty, "StartAddressText");
            lLabel.Text += (MainWindowViewModel.MultiDataNumber).ToString();
            tBox.Text = productModels.FlashStartAddress;
        }

        /// <summary>
        /// Removes only the highest slot: drops its list entry by Index, clears its path, hides its
        /// grid, and lowers the count. The address box keeps its text.
        /// </summary>
        private void RemoveFile_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindowViewModel.MultiDataNumber > 0)
            {
                object obj = GetType().GetField("ProgFilePathText" + (MainWindowViewModel.MultiDataNumber).ToString(), BindingFlags.IgnoreCase | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
                TextBox tBox = (TextBox)obj;
                obj = GetType().GetField("ProgFile" + (MainWindowViewModel.MultiDataNumber).ToString(), BindingFlags.IgnoreCase | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
                Grid grid = (Grid)obj;

                if (productModels.MultiDataList != null)
                {
                    foreach (var item in productModels.MultiDataList)
                    {
                        if (MainWindowViewModel.MultiDataNumber == item.Index)
                        {
                            productModels.MultiDataList.Remove(item);
                            break;
                        }
                    }
                }

                tBox.Text = "";
                grid.Visibility = Visibility.Collapsed;
                MainWindowViewModel.MultiDataNumber--;
            }
        }
        #endregion
    }
}
