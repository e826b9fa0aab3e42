/*
 * Connects to a device in ISP mode over a serial port and loads its details into the window. It
 * also saves and clears the log view, refreshes the programmer list, and handles a programmer
 * callback. IspConnect, IspReConnect, IspReConnect_F002 and IspReConnect_Auto each check the port,
 * baud rate and hex timeout, then call Isp_Open and branch on its result code. The full connect
 * then queries MCU info, product info, flash size, version, options, UID and chip types, in that
 * order. State is shared through static fields of MainWindowViewModel and ComClass.
 * IspReConnect_Auto compares the device against the chip name and UID saved by an earlier connect.
 */
using BrivoBex.ViewModels;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NLog;
using System.IO;
using Panuon.UI.Silver;
using System.Windows.Documents;
using System.Text;
using BrivoBex.Evrevia;
using BrivoBex.Commons;
using BrivoBex.Class;
using BrivoBex.Evrevia.DFU;
using System.Media;

namespace BrivoBex
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : WindowX
    {

        #region ISP 设备下载

        /// <summary>
        /// Reopens the ISP port with the same checks as the other connect methods, but stops after
        /// the open and read-protection step. It returns false on a missing selection, a bad
        /// timeout, result codes 1 to 4, or a read-protected device; any other result code returns
        /// true.
        /// </summary>
        private bool IspReConnect_F002()
        {
            ComboBoxItem ComboBoxItem1 = (ComboBoxItem)this.ComSelect.SelectedItem;
            if (ComboBoxItem1 == null)
            {
                return false;
            }
            if (this.BaudrateSelect.SelectedItem == null)
            {
                MainWindowViewModel.Logger.Warn(this.FindResource("Warn8"));
                return false;
            }
            try
            {
                // The timeout is parsed as base-16 only to check it, and the result is discarded.
                // "3E8" passes, while "1G" logs Error30 and returns before the port is touched.
                // Isp_Open still receives the raw text.
                string str1 = Convert.ToInt32(this.TimeOutCom.Text, 0x10).ToString();
            }
            catch
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error30"));
                return false;
            }
            // IspDeviceFlag is raised before Isp_Open, so it is already true while the open runs.
            // Among the result codes, only code 1 clears it again here.
            MainWindowViewModel.IspDeviceFlag = true;
            int num1 = MainWindowViewModel.deviceCom.Isp_Open(ComboBoxItem1.Content.ToString(), ((ComboBoxItem)this.BaudrateSelect.SelectedItem).Content.ToString(), this.TimeOutCom.Text);
            switch (num1)
            {
                case 0:
                    MainWindowViewModel.IspDevice = true;
                    // When the device reports read protection, the user is asked whether to remove
                    // it. The method returns false whether the answer is yes or no, so the caller
                    // does not go on with a protected device.
                    if (ComClass.Isp_GetProtcetStatus())
                    {
                        this.ProtectEventHandle();
                        if (MessageBoxResult.Yes == System.Windows.MessageBox.Show(this.FindResource("Warn0").ToString(), this.FindResource("Warn1").ToString(), MessageBoxButton.YesNo))
                        {
                            this.RemoveIspReadProtection();
                            return false;
                        }
                        MainWindowViewModel.Logger.Warn(this.FindResource("Warn2"));
                        return false;
                    }
                    break;

                case 1:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error32"));
                    MainWindowViewModel.IspDeviceFlag = false;
                    ComClass.Isp_CloseDev();
                    this.DisConnectDfuDevice();
                    return false;

                case 2:
                case 3:
                case 4:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error31"));
                    ComClass.Isp_CloseDev();
                    this.DisConnectDfuDevice();
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Works as a toggle. If IspDeviceFlag is already set, the call only disconnects. Otherwise
        /// it opens the port and queries the device step by step, disconnecting on the first failed
        /// query. On success it fills the UI, locks the port controls and switches to the 32-bit
        /// read view.
        /// </summary>
        private void IspConnect()
        {
            ComboBoxItem ComboBoxItem1 = (ComboBoxItem)this.ComSelect.SelectedItem;
            if (ComboBoxItem1 == null)
            {
                return;
            }
            if (MainWindowViewModel.IspDeviceFlag)
            {
                this.DisConnectDfuDevice();
                return;
            }
            if (this.BaudrateSelect.SelectedItem == null)
            {
                MainWindowViewModel.Logger.Warn(this.FindResource("Warn8"));
                return;
            }
            try
            {
                string str1 = Convert.ToInt32(this.TimeOutCom.Text, 0x10).ToString();
            }
            catch
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error30"));
                return;
            }

            // StatusValue starts at 0 here. It reaches 100 on the protection branch, on result
            // code 1, or once the options have been read.
            productModels.StatusValue = 0;

            MainWindowViewModel.IspDeviceFlag = true;
            int num1 = MainWindowViewModel.deviceCom.Isp_Open(ComboBoxItem1.Content.ToString(), ((ComboBoxItem)this.BaudrateSelect.SelectedItem).Content.ToString(), this.TimeOutCom.Text);
            switch (num1)
            {
                case 0:
                    MainWindowViewModel.IspDevice = true;
                    if (ComClass.Isp_GetProtcetStatus())
                    {
                        this.ProtectEventHandle();
                        if (MessageBoxResult.Yes == System.Windows.MessageBox.Show(this.FindResource("Warn0").ToString(), this.FindResource("Warn1").ToString(), MessageBoxButton.YesNo))
                        {
                            this.RemoveIspReadProtection();
                        }
                        else
                        {
                            MainWindowViewModel.Logger.Warn(this.FindResource("Warn2"));
                        }

                        productModels.StatusValue = 100;
                        return;
                    }
                    break;

                case 1:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error32"));
                    MainWindowViewModel.IspDeviceFlag = false;
                    ComClass.Isp_CloseDev();
                    this.DisConnectDfuDevice();

                    productModels.StatusValue = 100;
                    return;

                case 2:
                case 3:
                case 4:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error31"));
                    ComClass.Isp_CloseDev();
                    this.DisConnectDfuDevice();
                    return;
            }

            // The MCU info query comes before ComClass.PID is used. The PID is passed to
            // ReadProductInfo with any 0x or 0X prefix removed, so "0x0431" becomes "0431". The
            // stored PID is not changed, because Replace returns a new string.
            if (!MainWindowViewModel.deviceCom.Isp_GetMcuInfo())
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error1"));
                this.DisConnectDfuDevice();
                return;
            }

            if (!this.ReadProductInfo(ComClass.PID.Replace("0x", "").Replace("0X", "")))
            {
                MainWindowViewModel.Logger.Error(this.FindResource("XmlError"));
                this.DisConnectDfuDevice();
                return;
            }


            // If the PID is exactly "0006", flashCap is set to 24 and no flash size query is made.
            // Any other PID has its flash size queried at productModels.FlashAddress. The
            // comparison uses the stored PID, prefix included.
            if (ComClass.PID == "0006")
            {
                ComClass.flashCap = 24;
            }
            else
            {
                if (!MainWindowViewModel.deviceCom.Isp_GetFlashSize(productModels.FlashAddress))
                {
                    MainWindowViewModel.Logger.Error(this.FindResource("Error1"));
                    this.DisConnectDfuDevice();
                    return;
                }
            }

            if (!MainWindowViewModel.deviceCom.Isp_GetVersion())
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error1"));
                this.DisConnectDfuDevice();
                return;
            }

            // When ReadComOption fails, the method returns without logging or disconnecting here.
            if (!this.ReadComOption())
            {
                return;
            }

            productModels.StatusValue = 100;

            try
            {
                // The UID length is UidLegth parsed as hex, so "C" reads 12 bytes. A null or empty
                // result, or an exception, logs Error58 and disconnects. The bytes kept in
                // DeviceUID are what IspReConnect_Auto later compares against.
                byte[] bytes1 = MainWindowViewModel.deviceCom.Isp_Read(productModels.UidAddress, Convert.ToInt32(productModels.UidLegth, 16));
                if ((bytes1 == null) || (bytes1.Length < 1))
                {
                    MainWindowViewModel.Logger.Error(this.FindResource("Error58"));
                    this.DisConnectDfuDevice();
                    return;
                }
                MainWindowViewModel.DeviceUID = bytes1;
            }
            catch
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error58"));
                this.DisConnectDfuDevice();
                return;
            }

            // The chip type list comes back as one ';'-separated string in a 256-character buffer.
            // "A;B" splits into two entries, which SetIspContent uses to fill the chip combo box.
            StringBuilder builder1 = new StringBuilder(0x100);
            builder1.Clear();
            if (!ComClass.Isp_GetChipType(builder1, 0x100))
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error34"));
                this.DisConnectDfuDevice();
                return;
            }
            string[] strArray1 = builder1.ToString().Split(new char[] { ';' });
            if ((strArray1 == null) || (strArray1.Length < 1))
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error34"));
                this.DisConnectDfuDevice();
                return;
            }
            // SetIspContent fills the flash fields and the chip list. Only after that are the port
            // selector and refresh button locked and the connect button relabelled as disconnect.
            this.SetIspContent(strArray1);
            this.ComSelect.IsEnabled = false;
            this.ComRefreshBtn.IsEnabled = false;
            this.ConnectBtn.SetResourceReference(ContentControl.ContentProperty, "BtnDisConnectText");
            MainWindowViewModel.Logger.Info(this.FindResource("Info2"));
            // Setting IsChecked from code does not raise a WPF Click event, so the handler is
            // called directly to apply the 32-bit read view.
            this.Radio32ReadText.IsChecked = true;
            this.Radio32ReadText_Click(this, null);



        }
        /// <summary>
        /// Runs the same sequence as IspConnect, but with two differences. It has no toggle check,
        /// so it always tries to open even when IspDeviceFlag is set. It does not switch the read
        /// view at the end.
        /// </summary>
        private void IspReConnect()
        {
            ComboBoxItem ComboBoxItem1 = (ComboBoxItem)this.ComSelect.SelectedItem;
            if (ComboBoxItem1 == null)
            {
                return;
            }
            if (this.BaudrateSelect.SelectedItem == null)
            {
                MainWindowViewModel.Logger.Warn(this.FindResource("Warn8"));
                return;
            }
            try
            {
                string str1 = Convert.ToInt32(this.TimeOutCom.Text, 0x10).ToString();
            }
            catch
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error30"));
                return;
            }

            productModels.StatusValue = 0;

            MainWindowViewModel.IspDeviceFlag = true;
            int num1 = MainWindowViewModel.deviceCom.Isp_Open(ComboBoxItem1.Content.ToString(), ((ComboBoxItem)this.BaudrateSelect.SelectedItem).Content.ToString(), this.TimeOutCom.Text);
            switch (num1)
            {
                case 0:
                    MainWindowViewModel.IspDevice = true;
                    if (ComClass.Isp_GetProtcetStatus())
                    {
                        this.ProtectEventHandle();
                        if (MessageBoxResult.Yes == System.Windows.MessageBox.Show(this.FindResource("Warn0").ToString(), this.FindResource("Warn1").ToString(), MessageBoxButton.YesNo))
                        {
                            this.RemoveIspReadProtection();
                        }
                        else
                        {
                            MainWindowViewModel.Logger.Warn(this.FindResource("Warn2"));
                        }
                        productModels.StatusValue = 100;
                        return;
                    }
                    break;

                case 1:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error32"));
                    MainWindowViewModel.IspDeviceFlag = false;
                    ComClass.Isp_CloseDev();
                    this.DisConnectDfuDevice();
                    productModels.StatusValue = 100;
                    return;

                case 2:
                case 3:
                case 4:
                    MainWindowViewModel.Logger.Error(this.FindResource("Error31"));
                    ComClass.Isp_CloseDev();
                    this.DisConnectDfuDevice();
                    return;
            }

            if (!MainWindowViewModel.deviceCom.Isp_GetMcuInfo())
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error1"));
                this.DisConnectDfuDevice();
                return;
            }

            if (!this.ReadProductInfo(ComClass.PID.Replace("0x", "").Replace("0X", "")))
            {
                MainWindowViewModel.Logger.Error(this.FindResource("XmlError"));
                this.DisConnectDfuDevice();
                return;
            }

            if (ComClass.PID == "0006")
            {
                ComClass.flashCap = 24;
            }
            else
            {
                if (!MainWindowViewModel.deviceCom.Isp_GetFlashSize(productModels.FlashAddress))
                {
                    MainWindowViewModel.Logger.Error(this.FindResource("Error1"));
                    this.DisConnectDfuDevice();
                    return;
                }
            }

            if (!MainWindowViewModel.deviceCom.Isp_GetVersion())
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error1"));
                this.DisConnectDfuDevice();
                return;
            }

            if (!this.ReadComOption())
            {
                return;
            }

            productModels.StatusValue = 100;

            try
            {
                byte[] bytes1 = MainWindowViewModel.deviceCom.Isp_Read(productModels.UidAddress, Convert.ToInt32(productModels.UidLegth, 16));
                if ((bytes1 == null) || (bytes1.Length < 1))
                {
                    MainWindowViewModel.Logger.Error(this.FindResource("Error58"));
                    this.DisConnectDfuDevice();
                    return;
                }
                MainWindowViewModel.DeviceUID = bytes1;
            }
            catch
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error58"));
                this.DisConnectDfuDevice();
                return;
            }

            StringBuilder builder1 = new StringBuilder(0x100);
            builder1.Clear();
            if (!ComClass.Isp_GetChipType(builder1, 0x100))
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error34"));
                this.DisConnectDfuDevice();
                return;
            }
            string[] strArray1 = builder1.ToString().Split(new char[] { ';' });
            if ((strArray1 == null) || (strArray1.Length < 1))
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error34"));
                this.DisConnectDfuDevice();
                return;
            }
            this.SetIspContent(strArray1);
            this.ComSelect.IsEnabled = false;
            this.ComRefreshBtn.IsEnabled = false;
            this.ConnectBtn.SetResourceReference(ContentControl.ContentProperty, "BtnDisConnectText");
            MainWindowViewModel.Logger.Info(this.FindResource("Info2"));
        }
        /// <summary>
        /// Reconnects for automatic mode and logs less than the manual paths. It returns true only
        /// when the new device's chip entry equals the saved DeviceIspChipname and its UID counts
        /// as new, or when the UID repeats while isStopAuto is set. isStopAuto is set true on a
        /// missing port, a missing baud rate, a bad timeout or a product info failure.
        /// </summary>
        private bool IspReConnect_Auto()
        {
            ComboBoxItem ComboBoxItem1 = (ComboBoxItem)this.ComSelect.SelectedItem;
            if (ComboBoxItem1 == null)
            {
                MainWindowViewModel.isStopAuto = true;
                return false;
            }
            if (this.BaudrateSelect.SelectedItem == null)
            {
                MainWindowViewModel.Logger.Warn(this.FindResource("Warn8"));
                MainWindowViewModel.isStopAuto = true;
                return false;
            }
            try
            {
                string str1 = Convert.ToInt32(this.TimeOutCom.Text, 0x10).ToString();
            }
            catch
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error30"));
                MainWindowViewModel.isStopAuto = true;
                return false;
            }
            MainWindowViewModel.IspDeviceFlag = true;
            int num1 = MainWindowViewModel.deviceCom.Isp_Open(ComboBoxItem1.Content.ToString(), ((ComboBoxItem)this.BaudrateSelect.SelectedItem).Content.ToString(), this.TimeOutCom.Text);
            switch (num1)
            {
                case 0:
                    MainWindowViewModel.IspDevice = true;
                    // A read-protected device is not prompted for here. The method logs Warn2 and
                    // returns false, and it leaves the port open and IspDeviceFlag set.
                    if (ComClass.Isp_GetProtcetStatus())
                    {
                        MainWindowViewModel.Logger.Warn(this.FindResource("Warn2"));
                        return false;
                    }
                    break;

                case 1:
                    MainWindowViewModel.IspDeviceFlag = false;
                    ComClass.Isp_CloseDev();
                    this.DisConnectDfuDevice();
                    return false;
                case 2:
                case 3:
                case 4:
                    ComClass.Isp_CloseDev();
                    this.DisConnectDfuDevice();
                    return false;
            }

            if (!MainWindowViewModel.deviceCom.Isp_GetMcuInfo())
            {
                this.DisConnectDfuDevice();
                return false;
            }

            if (!this.ReadProductInfo(ComClass.PID.Replace("0x", "").Replace("0X", "")))
            {
                MainWindowViewModel.isStopAuto = true;
                MainWindowViewModel.Logger.Error(this.FindResource("XmlError"));
                this.DisConnectDfuDevice();
                return false;
            }

            if (ComClass.PID == "0006")
            {
                ComClass.flashCap = 24;
            }
            else
            {
                if (!MainWindowViewModel.deviceCom.Isp_GetFlashSize(productModels.FlashAddress))
                {
                    this.DisConnectDfuDevice();
                    return false;
                }
            }

            if (!MainWindowViewModel.deviceCom.Isp_GetVersion())
            {
                this.DisConnectDfuDevice();
                return false;
            }

            StringBuilder builder1 = new StringBuilder(0x100);
            builder1.Clear();
            if (!ComClass.Isp_GetChipType(builder1, 0x100))
            {
                this.DisConnectDfuDevice();
                return false;
            }
            string[] strArray1 = builder1.ToString().Split(new char[] { ';' });
            if ((strArray1 == null) || (strArray1.Length < 1))
            {
                this.DisConnectDfuDevice();
                return false;
            }
            // Walks the chip entries and acts on the first one whose text contains flashCap in
            // decimal. With flashCap 64, an entry containing "64" is taken. If that entry differs
            // from the saved DeviceIspChipname, the device is rejected. If no entry matches, the
            // loop ends and the method disconnects below.
            for (int i = 0; i < strArray1.Length; i++)
            {

                if (strArray1[i].Contains(Convert.ToString(ComClass.flashCap)))
                {
                    if (!MainWindowViewModel.DeviceIspChipname.Equals(strArray1[i]))
                    {
                        this.DisConnectDfuDevice();
                        return false;
                    }

                    if (!this.ReadComOption())
                    {
                        return false;
                    }
                    try
                    {
                        byte[] bytes1 = MainWindowViewModel.deviceCom.Isp_Read(productModels.UidAddress, Convert.ToInt32(productModels.UidLegth, 16));
                        if ((bytes1 == null) || (bytes1.Length < 1))
                        {
                            this.DisConnectDfuDevice();
                            return false;
                        }
                        // Compares the new UID byte by byte with the saved one over the new UID's
                        // length. With saved {1,2,3} and read {1,2,3}, j reaches 3, which equals
                        // the length. While automatic mode runs, such a repeat is rejected and
                        // disconnected. When isStopAuto is set, or a byte differs, the device is
                        // accepted.
                        if ((MainWindowViewModel.DeviceUID != null) && (MainWindowViewModel.DeviceUID.Length > 0))
                        {
                            int j;
                            for (j = 0; j < bytes1.Length; j++)
                            {
                                if (MainWindowViewModel.DeviceUID[j] != bytes1[j])
                                {
                                    break;
                                }
                            }
                            if (j == bytes1.Length)
                            {
                                if (!MainWindowViewModel.isStopAuto)
                                {
                                    this.DisConnectDfuDevice();
                                    return false;
                                }
                            }
                        }
                        // The accepted UID replaces the saved one, so the next automatic pass
                        // compares against this device.
                        MainWindowViewModel.DeviceUID = bytes1;
                    }
                    catch
                    {
                        this.DisConnectDfuDevice();
                        return false;
                    }

                    // Sets the same flash fields as SetIspContent, without the 0x0431 remap and
                    // without refilling the chip list. With flashCap 64 the size is 65536, shown
                    // as "0x10000". With a start of "0x08000000" the end is "0x8010000", in lower
                    // case because ToUpper is not applied to it.
                    MainWindowViewModel.deviceFlashSize = ComClass.flashCap * 1024;
                    productModels.FlashSize = "0x" + Convert.ToString(ComClass.flashCap * 1024, 16).ToUpper();
                    productModels.DeviceID = "0x" + ComClass.PID.Replace("0x", "").Replace("0X", "");
                    productModels.FlashEndAddress = "0x" + Convert.ToString(MainWindowViewModel.deviceFlashSize + Convert.ToInt32(productModels.FlashStartAddress, 16), 16);
                    productModels.FWVersion = ComClass.firmwareVer;
                    MainWindowViewModel.Logger.Info(this.FindResource("Info2"));
                    return true;
                }
            }

            this.DisConnectDfuDevice();
            return false;
        }

        /// <summary>
        /// Clears and refills the chip combo box, then selects the first entry whose text contains
        /// flashCap. It also records that entry as DeviceIspChipname and sets L072Mark from whether
        /// the name contains "APM32L072". If no entry matches, DeviceIspChipname and L072Mark keep
        /// their earlier values.
        /// </summary>
        private void AddIspDeviceChipsToCmb(string[] chips)
        {
            this.ChipTypeSelect.Items.Clear();
            if ((chips == null) || (chips.Length == 0))
            {
                return;
            }
            foreach (string str1 in chips)
            {
                ComboBoxItem ComboBoxItem2 = new ComboBoxItem()
                {
                    Content = str1
                };
                this.ChipTypeSelect.Items.Add(ComboBoxItem2);
            }
            for (int i = 0; i < chips.Length; i++)
            {
                // Matching is by substring of the decimal value. With flashCap 24, any entry with
                // "24" anywhere in its text qualifies, and the first such entry wins.
                if (chips[i].Contains(Convert.ToString(ComClass.flashCap)))
                {
                    this.ChipTypeSelect.SelectedIndex = i;
                    MainWindowViewModel.DeviceIspChipname = chips[i];
                    if (MainWindowViewModel.DeviceIspChipname.Contains("APM32L072"))
                    {
                        MainWindowViewModel.L072Mark = true;
                    }
                    else
                    {
                        MainWindowViewModel.L072Mark = false;
                    }
                    return;
                }
            }
        }
        /// <summary>
        /// Derives the display fields from ComClass values. Flash size is flashCap times 1024, so
        /// 24 gives 24576, shown as "0x6000". The end address is that size added to
        /// FlashStartAddress parsed as hex.
        /// </summary>
        private void SetIspContent(string[] chips)
        {
            MainWindowViewModel.deviceFlashSize = ComClass.flashCap * 1024;
            productModels.FlashSize = "0x" + Convert.ToString(ComClass.flashCap * 1024, 16).ToUpper();
            productModels.DeviceID = "0x" + ComClass.PID.Replace("0x", "").Replace("0X", "");
            // A DeviceID of "0x0431" is shown as "0x0433". Every other ID is shown as read.
            if (productModels.DeviceID.Equals("0x0431"))
            {
                productModels.DeviceID = "0x0433";
            }
            productModels.FlashEndAddress = "0x" + Convert.ToString(MainWindowViewModel.deviceFlashSize + Convert.ToInt32(productModels.FlashStartAddress, 16), 16);
            productModels.FWVersion = ComClass.firmwareVer;
            // The chip list is filled last because its selection depends on flashCap, which is
            // already final by this point.
            this.AddIspDeviceChipsToCmb(chips);

        }
        #endregion
        /// <summary>
        /// Writes the plain text of RtbLogger to the chosen .txt file and logs Info5 afterwards.
        /// Any exception, for example from a locked file, is swallowed without a message.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveFileDialog sfd = new SaveFileDialog
                {
                    Filter = "File (*.txt) | *.txt"
                };
                if (sfd.ShowDialog() == true)
                {
                    StreamWriter sw = File.CreateText(sfd.FileName);
                    TextRange richText = new TextRange(RtbLogger.Document.ContentStart, RtbLogger.Document.ContentEnd);
                    sw.Write(richText.Text);
                    sw.Flush();
                    sw.Close();
                    MainWindowViewModel.Logger.Info(this.FindResource("Info5"));
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes every block from the log view and then adds back one paragraph holding a single
        /// CRLF, so the document is left with exactly one block.
        /// </summary>
        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            RtbLogger.Document.Blocks.Clear();
            Run t = new Run("\r\n");
            Paragraph tp = new Paragraph();
            tp.Inlines.Add(t);
            RtbLogger.Document.Blocks.Add(tp);

        }
        /// <summary>
        /// Disconnects any connected programmer, registers the native callbacks once, creates a new
        /// ProgClass, shows its latest firmware version and rebuilds the programmer list on the UI
        /// thread.
        /// </summary>
        private void ProgRefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindowViewModel.ProgDevice)
            {
                ProgClass.Prog_DeviceDisConnect();
                MainWindowViewModel.ProgDevice = false;
            }


            // ProgClassFlag makes registration happen only once. Repeating the += lines would run
            // each error handler several times per event. The delegates are kept in fields because
            // native code holds pointers from GetFunctionPointerForDelegate, and a collected
            // delegate would leave those pointers invalid.
            if (!ProgClass.ProgClassFlag)
            {

                ProgAddHandler = new DeviceAddRemoveHandler(ProgAddUSBEventHandler);
                ProgClass.SetConnectCallBack(Marshal.GetFunctionPointerForDelegate(ProgAddHandler));
                ProgRemoveHandler = new DeviceAddRemoveHandler(ProgRemoveUSBEventHandler);
                ProgClass.SetDisConnectCallBack(Marshal.GetFunctionPointerForDelegate(ProgRemoveHandler));

                ProgProgressValueHandler = ProgProgressValueChanged;
                ProgClass.GetProgressValueCallBack(Marshal.GetFunctionPointerForDelegate(ProgProgressValueHandler));

                ProgClass.ErrorHandleEvent += ProgErrorHandle;
                ProgClass.ErrorOfflineHandleEvent += ProgOfflineErrorHandle;
                ProgClass.ErrorOnlineHandleEvent += ProgOnlineErrorHandle;
                ProgClass.ProgClassFlag = true;
            }

            // progDevices is cleared before the new ProgClass instance is created.
            ProgClass.progDevices = null;
            MainWindowViewModel.deviceProg = new ProgClass();

            productModels.LatestFWVersion = ProgClass.FWLatestVersion;

            // Dispatcher.Invoke runs synchronously on the UI thread. The selection is cleared
            // before AddProgDeviceToCmb rebuilds the list.
            Dispatcher.Invoke(() =>
            {
                ProgSelect.SelectedItem = null;
                AddProgDeviceToCmb();
            });

        }

       
        #region 烧录回调

        /// <summary>
        /// Logs the online download result for PathDownCurrent. Result 0 logs as info and 2 as a
        /// warning. Every other listed case logs an error, all with GetErrorCode except 6. Values
        /// outside 0 to 8 log nothing but still run the steps below.
        /// </summary>
        private void ProgOnlineErrorHandle()
        {
            switch (ProgClass.onlineResult)
            {
                case 0:
                    MainWindowViewModel.Logger.Info($"{FindResource("Info22")}{" "}{PathDownCurrent}");
                    break;
                case 1:
                    MainWindowViewModel.Logger.Error($"{FindResource("Error43")}{GetErrorCode()}{"; "}{PathDownCurrent}");
                    break;
                case 2:
                    MainWindowViewModel.Logger.Warn($"{FindResource("Warn12")}{" "}{PathDownCurrent}");
                    break;
                case 3:
                    MainWindowViewModel.Logger.Error($"{FindResource("Error44")}{GetErrorCode()}{"; "}{PathDownCurrent}");
                    break;
                case 4:
                    MainWindowViewModel.Logger.Error($"{FindResource("Error45")}{GetErrorCode()}{"; "}{PathDownCurrent}");
                    break;
                case 5:
                    MainWindowViewModel.Logger.Error($"{FindResource("Error46")}{GetErrorCode()}{"; "}{PathDownCurrent}");
                    break;
                case 6:
                    MainWindowViewModel.Logger.Error($"{FindResource("Error2")}{" "}{PathDownCurrent}");
                    break;
                case 7:
                    MainWindowViewModel.Logger.Error($"{FindResource("Error47")}{GetErrorCode()}{"; "}{PathDownCurrent}");
                    break;
                case 8:
                    MainWindowViewModel.Logger.Error($"{FindResource("Error48")}{GetErrorCode()}{"; "}{PathDownCurrent}");
                    break;

            }
            productModels.StatusValue = 100;

            // Each callback counts down one device. When MutilCountNumber reaches 0, the program
            // buttons are enabled again. With 3 pending, the third callback enables them. If the
            // count is already 0, it stays 0 and the buttons are enabled on every call.
            if (MutilCountNumber > 0)
            {
                MutilCountNumber = MutilCountNumber - 1;
            }
            if (MutilCountNumber == 0)
            {
                ProgButtonEnable(true);
            }
        }
        #endregion
    }
}
