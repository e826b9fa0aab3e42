/*
 * Connects the main window to a chip over a serial port in in-system programming mode and fills
 * the product model with what the chip reports; two handlers at the end save or clear the log box.
 * IspConnect toggles the link, and IspReConnect and IspReConnect_Auto read the selected port, baud
 * rate and hex timeout, then run the Isp_M_ flow when M3101Flag is set and the Isp_O_ flow
 * otherwise. Each flow opens the port, reads chip identity, loads product data through
 * ReadProductInfo, gets option bytes and the UID, and then SetIspContent or its own code writes
 * flash size, device ID, end address and firmware version. State is shared through static members
 * of MainWindowViewModel and ComClass and through productModels, so later steps depend on values
 * set by earlier ones. The _Auto variants log less, never prompt, and refuse a chip whose UID
 * equals the stored one unless isStopAuto is set.
 */
using BrivoBex.ViewModels;
using NLog;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using Panuon.UI.Silver;
using System;
using System.IO;
using System.IO.Ports;
using System.Resources;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.TextFormatting;
using Timer = System.Timers.Timer;


namespace BrivoBex
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : WindowX
    {

        #region IspDevice
        /// <summary>
        /// Manual connect for the Isp_O_ flow; it returns true only after every step succeeds and
        /// the chip list is shown. Return code 0 from Isp_Open is the one that continues, 1 and 2
        /// to 4 end the attempt.
        /// </summary>
        private bool Isp_O_Connect(string portName)
        {
            // The baud rate is the selected combo item's text and the timeout is TimeOutCom as
            // typed; IspReConnect checks both before calling this.
            int isp_O_Flag = MainWindowViewModel.deviceCom.Isp_Open(portName, ((ComboBoxItem)BaudrateSelect.SelectedItem).Content.ToString(), TimeOutCom.Text);
            switch (isp_O_Flag)
            {
                case 0:
                    {
                        MainWindowViewModel.IspDevice = true;
                        // A read-protected chip ends the connect here: the user is asked whether
                        // to remove protection, and either answer returns false, so the rest of
                        // the flow only runs on an unprotected chip.
                        if (ComClass.Isp_GetProtcetStatus() == true)
                        {
                            ProtectEventHandle();
                            if (MessageBoxResult.Yes == MessageBox.Show(this.FindResource("Warn0").ToString(), this.FindResource("Warn1").ToString(), MessageBoxButton.YesNo))
                            {
                                RemoveIspReadProtection();
                            }
                            else
                            {
                                MainWindowViewModel.Logger.Warn(FindResource(("Warn2")));
                            }
                            // StatusValue is set to 100 on this exit just as on a completed
                            // connect.
                            productModels.StatusValue = 100;
                            return false;
                        }
                        break;
                    }
                // Code 1 also clears IspDeviceFlag, which IspReConnect set before the attempt, so
                // the next IspConnect call tries to connect instead of disconnecting.
                case 1:
                    {
                        MainWindowViewModel.Logger.Error(this.FindResource("Error32"));
                        MainWindowViewModel.IspDeviceFlag = false;
                        ComClass.Isp_CloseDev();
                        DisConnectDfuDevice();
                        productModels.StatusValue = 100;
                        return false;
                    }
                // Codes 2 to 4 share one message and close the device but leave IspDeviceFlag and
                // StatusValue as they are.
                case 2:
                case 3:
                case 4:
                    {
                        MainWindowViewModel.Logger.Error(this.FindResource("Error31"));
                        ComClass.Isp_CloseDev();
                        DisConnectDfuDevice();
                        return false;
                    }
            }
            // Each query from here on stops at its first failure, logging and disconnecting before
            // returning false.
            if (!MainWindowViewModel.deviceCom.Isp_GetMcuInfo())
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error1"));
                DisConnectDfuDevice();
                return false;
            }

            //Load chip information
            if (!ReadProductInfo(ComClass.PID.Replace("0x", "").Replace("0X", "")))
            {
                // ReadProductInfo gets the PID with any "0x" or "0X" prefix stripped, so "0x0431"
                // is looked up as "0431"; false means no product data for that ID.
                MainWindowViewModel.Logger.Error(this.FindResource("XmlError"));
                DisConnectDfuDevice();
                return false;

            }

            //Get FlashSize
            if (ComClass.PID == "0006")
            {
                // The exact string "0006" skips the chip query and fixes the capacity at 24;
                // SetIspContent later turns it into 24 * 1024 = 24576 bytes, shown as "0x6000".
                ComClass.flashCap = 24;
            }
            else
            {
                // The flash size is queried at productModels.FlashAddress, which ReadProductInfo
                // has just loaded for this PID, so product data must be read before this call.
                if (!MainWindowViewModel.deviceCom.Isp_GetFlashSize(productModels.FlashAddress))
                {
                    MainWindowViewModel.Logger.Error(this.FindResource("Error1"));
                    DisConnectDfuDevice();
                    return false;
                }
            }

            //get Version
            if (!MainWindowViewModel.deviceCom.Isp_GetVersion())
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error1"));
                DisConnectDfuDevice();
                return false;
            }

            //get OptionByte
            if (!ReadComOption())
            {
                // No message is logged on this exit.
                return false;
            }

            // StatusValue reaches 100 before the UID and chip type reads, so a failure in those
            // later steps leaves it at 100.
            productModels.StatusValue = 100;

            // Read UID
            try
            {
                // The UID is read from productModels.UidAddress with a length parsed as hex from
                // UidLegth, so "C" reads 12 bytes; a parse error or read exception goes to the
                // catch below.
                byte[] uid = MainWindowViewModel.deviceCom.Isp_Read(productModels.UidAddress, Convert.ToInt32(productModels.UidLegth, 16));
                if (uid == null || uid.Length < 1)
                {
                    MainWindowViewModel.Logger.Error(this.FindResource("Error58"));
                    DisConnectDfuDevice();
                    return false;
                }
                // The stored UID is what the _Auto flows compare against to recognise the same
                // chip again.
                MainWindowViewModel.DeviceUID = uid;
            }
            catch
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error58"));
                DisConnectDfuDevice();
                return false;
            }

            //获取支持型号
            StringBuilder sb1 = new StringBuilder(256);
            sb1.Clear();
            // The 256-character buffer is split on ';' below, so each chip name is one entry;
            // "A;B" gives two names.
            if (!ComClass.Isp_GetChipType(sb1, 256))
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error34"));
                DisConnectDfuDevice();
                return false;
            }
            string[] typeArray = sb1.ToString().Split(';');

            if (typeArray == null || typeArray.Length < 1)
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error34"));
                DisConnectDfuDevice();
                return false;
            }
            else
            {
                // SetIspContent writes chip attributes into productModels and fills the chip combo
                // box, selecting the entry that matches flashCap.
                this.SetIspContent(typeArray);
            }
            return true;
        }

        /// <summary>
        /// Unattended counterpart of Isp_O_Connect: the same steps with fewer log lines and no
        /// prompt, plus checks that the chip name matches DeviceIspChipname and that the UID
        /// differs from the stored one. Any mismatch or failure returns false.
        /// </summary>
        private bool Isp_O_Connect_Auto(string portName)
        {
            int isp_O_Flag = MainWindowViewModel.deviceCom.Isp_Open(portName, ((ComboBoxItem)BaudrateSelect.SelectedItem).Content.ToString(), TimeOutCom.Text);
            switch (isp_O_Flag)
            {
                case 0:
                    {
                        MainWindowViewModel.IspDevice = true;
                        // A protected chip only logs a warning and returns false;
                        // IspReConnect_Auto then disconnects.
                        if (ComClass.Isp_GetProtcetStatus() == true)
                        {
                            MainWindowViewModel.Logger.Warn(FindResource(("Warn2")));
                            return false;
                        }
                        break;
                    }
                case 1:
                    {
                        MainWindowViewModel.IspDeviceFlag = false;
                        ComClass.Isp_CloseDev();
                        DisConnectDfuDevice();
                        return false;
                    }
                case 2:
                case 3:
                case 4:
                    {
                        ComClass.Isp_CloseDev();
                        DisConnectDfuDevice();
                        return false;
                    }
            }
            if (!MainWindowViewModel.deviceCom.Isp_GetMcuInfo())
            {
                DisConnectDfuDevice();
                return false;
            }
            //Load chip information
            if (!ReadProductInfo(ComClass.PID.Replace("0x", "").Replace("0X", "")))
            {
                // A missing product entry is the only failure in this method that sets isStopAuto;
                // the other failures leave it unchanged.
                MainWindowViewModel.isStopAuto = true;
                MainWindowViewModel.Logger.Error(this.FindResource("XmlError"));
                DisConnectDfuDevice();
                return false;

            }

            //Get FlashSize
            if (ComClass.PID == "0006")
            {
                ComClass.flashCap = 24;
            }
            else
            {
                if (!MainWindowViewModel.deviceCom.Isp_GetFlashSize(productModels.FlashAddress))
                {
                    DisConnectDfuDevice();
                    return false;
                }
            }

            //get Version
            if (!MainWindowViewModel.deviceCom.Isp_GetVersion())
            {
                DisConnectDfuDevice();
                return false;
            }

            //获取支持型号
            StringBuilder sb1 = new StringBuilder(256);
            sb1.Clear();
            if (!ComClass.Isp_GetChipType(sb1, 256))
            {
                DisConnectDfuDevice();
                return false;
            }
            string[] typeArray = sb1.ToString().Split(';');

            if (typeArray == null || typeArray.Length < 1)
            {
                DisConnectDfuDevice();
                return false;
            }
            // The list is scanned for the first name containing flashCap as decimal text, so with
            // flashCap 64 any name containing "64" matches. That name must equal
            // DeviceIspChipname, which AddIspDeviceChipsToCmb set during a manual connect. If no
            // name matches, the loop ends and false is returned at the bottom.
            for (int i = 0; i < typeArray.Length; i++)
            {
                if (typeArray[i].Contains(Convert.ToString(ComClass.flashCap)))
                {
                    if (!MainWindowViewModel.DeviceIspChipname.Equals(typeArray[i]))
                    {
                        DisConnectDfuDevice();
                        return false;
                    }
                    //get OptionByte
                    if (!ReadComOption())
                    {
                        return false;
                    }
                    //Read UID
                    try
                    {
                        byte[] uid = MainWindowViewModel.deviceCom.Isp_Read(productModels.UidAddress, Convert.ToInt32(productModels.UidLegth, 16));
                        if (uid == null || uid.Length < 1)
                        {
                            DisConnectDfuDevice();
                            return false;
                        }
                        // The comparison runs only when a UID is already stored; it walks the new
                        // UID and stops at the first differing byte.
                        if (MainWindowViewModel.DeviceUID != null && MainWindowViewModel.DeviceUID.Length != 0)
                        {
                            int j = 0;
                            for (; j < uid.Length; j++)
                            {
                                if (MainWindowViewModel.DeviceUID[j] != uid[j])
                                {
                                    break;
                                }
                            }
                            // j equals the length only when every byte matched, i.e. the UID is
                            // unchanged; then the connect is refused unless isStopAuto is set, so
                            // an automatic run only proceeds on a chip with a different UID.
                            if (j == uid.Length)
                            {
                                if (!MainWindowViewModel.isStopAuto)
                                {
                                    DisConnectDfuDevice();
                                    return false;
                                }
                            }
                        }
                        // The new UID replaces the stored one, so the next automatic connect
                        // compares against this chip.
                        MainWindowViewModel.DeviceUID = uid;
                    }
                    catch
                    {
                        DisConnectDfuDevice();
                        return false;
                    }
                    //保存型号属性
                    MainWindowViewModel.deviceFlashSize = ComClass.flashCap * 1024;
                    // flashCap counts KiB: with flashCap 64, deviceFlashSize is 65536 and
                    // FlashSize is "0x10000".
                    productModels.FlashSize = "0x" + Convert.ToString(ComClass.flashCap * 1024, 16).ToUpper();
                    productModels.DeviceID = "0x" + ComClass.PID.Replace("0x", "").Replace("0X", "");
                    // The end address is start plus size in lowercase hex: start 0x8000000 with
                    // size 0x10000 gives "0x8010000", the address just past the last flash byte.
                    productModels.FlashEndAddress = "0x" + Convert.ToString(MainWindowViewModel.deviceFlashSize + Convert.ToInt32(productModels.FlashStartAddress, 16), 16);// 芯片结束地址
                    productModels.FWVersion = ComClass.firmwareVer;

                    MainWindowViewModel.Logger.Info(this.FindResource("Info2"));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Manual connect for the Isp_M_ flow. Chip identity, protection, flash size and UID all
        /// come from one IspGet_M reply, and the chip name comes from a fixed table keyed by the
        /// product ID.
        /// </summary>
        private bool Isp_M_Connect(string portName)
        {
            // Unlike Isp_O_Connect, any return code outside 0 to 4 also fails, through the default
            // branch.
            int isp_M_flag = MainWindowViewModel.deviceCom.IspM_Open(portName, ((ComboBoxItem)BaudrateSelect.SelectedItem).Content.ToString(), TimeOutCom.Text);
            switch (isp_M_flag)
            {
                case 0:
                    MainWindowViewModel.IspDevice = true;
                    break;
                case 1:
                    {
                        MainWindowViewModel.Logger.Error(this.FindResource("Error32"));
                        MainWindowViewModel.IspDeviceFlag = false;
                        ComClass.Isp_CloseDev();
                        DisConnectDfuDevice();
                        productModels.StatusValue = 100;
                        return false;
                    }
                case 2:
                case 3:
                case 4:
                    {
                        MainWindowViewModel.Logger.Error(this.FindResource("Error31"));
                        ComClass.Isp_CloseDev();
                        DisConnectDfuDevice();
                        return false;
                    }
                default:
                    {
                        MainWindowViewModel.Logger.Error(this.FindResource("Error31"));
                        ComClass.Isp_CloseDev();
                        DisConnectDfuDevice();
                        return false;
                    }
            }

            // Reply layout used below: bytes 0 and 1 are the product ID high byte first, byte 2
            // the firmware version, byte 3 a protection marker, bytes 4 and 5 the flash size in
            // bytes high byte first, and bytes 6 to 21 the 16-byte UID.
            byte[] Ver = new byte[256];
            
            //Get Version
            if (ComClass.IspGet_M(Ver, 256))
            {
                // Example: Ver[0] = 0x00 and Ver[1] = 0x06 give ComPid 6 and ComClass.PID "6"; the
                // hex string has no leading zeros and no "0x" prefix.
                MainWindowViewModel.ComPid = ((Ver[0] << 8) + Ver[1]);
                ComClass.PID = Convert.ToString((Ver[0] << 8) + Ver[1], 16);
                string tmp = Convert.ToString(Ver[2], 16).PadLeft(2, '0');
                // The version byte is written as two hex digits with a dot between them: 0x12
                // becomes "1.2", and 0x05 pads to "05" and becomes "0.5".
                ComClass.firmwareVer = tmp.Substring(0, 1) + "." + tmp.Substring(1, 1);
                ComClass.comReadProtect = false;
                // Read protection is assumed for any marker byte other than 0xAA and 0xA5.
                if ((Ver[3] != 0xAA) && (Ver[3] != 0xA5))
                {
                    ComClass.comReadProtect = true;
                }
                int flashkCap = (Ver[4] << 8) + Ver[5];
                // Integer division turns bytes into KiB and drops any remainder: 0x8000 (32768)
                // gives 32, and 0x7FFF gives 31.
                ComClass.flashCap = (flashkCap / 1024);
                MainWindowViewModel.DeviceUID = new byte[16];
                // The UID is taken straight from this reply, so this flow makes no separate UID
                // read.
                System.Array.Copy(Ver, 6, MainWindowViewModel.DeviceUID, 0, 16);
            }
            else
            {
                // 0xFFF marks that no product ID was read.
                MainWindowViewModel.ComPid = 0xFFF;
                MainWindowViewModel.Logger.Error(this.FindResource("Error1"));
                DisConnectDfuDevice();
                return false;
            }

            // These six IDs set IsM3101; 0x0004 and unknown IDs clear it and so go through the
            // option byte read and protection check below, as in the Isp_O_ flow.
            switch (MainWindowViewModel.ComPid)
            {
                case 0x0001:
                case 0x0002:
                case 0x0003:
                case 0x0005:
                case 0x0006:
                case 0x00F1:
                    MainWindowViewModel.IsM3101 = true;
                    break;
                default:
                    MainWindowViewModel.IsM3101 = false;
                    break;
            }


            //Load chip information
            string pid;
            // ID 0x0001 loads product data under "0FFE" instead of "1"; every other ID uses its
            // own hex string.
            if (MainWindowViewModel.ComPid == 0x0001)
            {
                pid = "0x0FFE";
            }
            else
            {
                pid = ComClass.PID;
            }

            if (!ReadProductInfo(pid.Replace("0x", "").Replace("0X", "")))
            {
                MainWindowViewModel.Logger.Error(this.FindResource("XmlError"));
                DisConnectDfuDevice();
                return false;

            }
            // With IsM3101 set, option bytes are built locally instead of read from the chip.
            if (!MainWindowViewModel.IsM3101)
            {
                if (!ReadComOption())
                {
                    return false;
                }
            }
            else
            {
                // OptionsSize from the product data is parsed as hex, so "10" gives 16 bytes, all
                // set to 0xFF; SetOptionBytes runs only when the size is above zero.
                MainWindowViewModel.OptionBytes = new byte[Convert.ToInt32(productModels.OptionsSize, 16)];
                for (int i = 0; i < MainWindowViewModel.OptionBytes.Length; i++)
                {
                    MainWindowViewModel.OptionBytes[i] = 0xFF;
                }
                if (Convert.ToInt32(productModels.OptionsSize, 16) > 0)
                {
                    SetOptionBytes();
                }
            }
            // Protection is acted on only when IsM3101 is clear, so for the six IsM3101 IDs
            // comReadProtect is recorded but does not stop the connect. The prompt and false
            // return match Isp_O_Connect, with RemoveIsp_M_ReadProtection as the removal call.
            if (ComClass.comReadProtect && !MainWindowViewModel.IsM3101)
            {

                ProtectEventHandle();
                if (MessageBoxResult.Yes == MessageBox.Show(this.FindResource("Warn0").ToString(), this.FindResource("Warn1").ToString(), MessageBoxButton.YesNo))
                {
                    RemoveIsp_M_ReadProtection();
                }
                else
                {
                    MainWindowViewModel.Logger.Warn(FindResource(("Warn2")));
                }
                productModels.StatusValue = 100;
                return false;
            }

            productModels.StatusValue = 100;

            //获取支持型号
            string[] typeArray;
            // Each known ID maps to exactly one chip name; an ID with no entry here fails even
            // when product data loaded for it.
            switch (MainWindowViewModel.ComPid)
            {
                case 0x0001:
                    {
                        typeArray = new string[] { "G32M3101" };
                        break;
                    }
                case 0x0002:
                    {
                        typeArray = new string[] { "G32F031" };
                        break;
                    }
                case 0x0003:
                    {
                        typeArray = new string[] { "G32F037" };
                        break;
                    }
                case 0x0004:
                    {
                        typeArray = new string[] { "G32F401" };
                        break;
                    }
                case 0x0005:
                    {
                        typeArray = new string[] { "G32F002" };
                        break;
                    }
                case 0x0006:
                    {
                        typeArray = new string[] { "G32F020" };
                        break;
                    }
                case 0x00F1:
                    {
                        typeArray = new string[] { "APM32F62x9" };
                        break;
                    }
                default:
                    {
                        MainWindowViewModel.Logger.Error(this.FindResource("Error34"));
                        DisConnectDfuDevice();
                        return false;
                    }
            }
            // M3101Flag is set on this path, so AddIspDeviceChipsToCmb selects the single name in
            // the list without the flashCap match.
            this.SetIspContent(typeArray);
            return true;

        }

        /// <summary>
        /// Unattended counterpart of Isp_M_Connect: no prompt, fewer log lines, and it refuses a
        /// chip whose UID equals the stored one unless isStopAuto is set.
        /// </summary>
        private bool Isp_M_Connect_Auto(string portName)
        {
            int isp_M_flag = MainWindowViewModel.deviceCom.IspM_Open(portName, ((ComboBoxItem)BaudrateSelect.SelectedItem).Content.ToString(), TimeOutCom.Text);
            switch (isp_M_flag)
            {
                case 0:
                    MainWindowViewModel.IspDevice = true;
                    break;
                case 1:
                    {
                        MainWindowViewModel.IspDeviceFlag = false;
                        ComClass.Isp_CloseDev();
                        DisConnectDfuDevice();
                        return false;
                    }
                case 2:
                case 3:
                case 4:
                    {
                        ComClass.Isp_CloseDev();
                        DisConnectDfuDevice();
                        return false;
                    }
                default:
                    {
                        ComClass.Isp_CloseDev();
                        DisConnectDfuDevice();
                        return false;
                    }
            }
            byte[] Ver = new byte[256];

            //Get Version
            if (ComClass.IspGet_M(Ver, 256))
            {
                MainWindowViewModel.ComPid = ((Ver[0] << 8) + Ver[1]);
                ComClass.PID = Convert.ToString((Ver[0] << 8) + Ver[1], 16);
                string tmp = Convert.ToString(Ver[2], 16).PadLeft(2, '0'); //固件版本
                ComClass.firmwareVer = tmp.Substring(0, 1) + "." + tmp.Substring(1, 1);
                ComClass.comReadProtect = false;
                if ((Ver[3] != 0xAA) && (Ver[3] != 0xA5))
                {
                    ComClass.comReadProtect = true;
                }
                int flashkCap = (Ver[4] << 8) + Ver[5];
                ComClass.flashCap = (flashkCap / 1024);
                // The UID goes into a temporary array first so it can be compared with the stored
                // UID before replacing it.
                byte[] tmpUid = new byte[16];
                System.Array.Copy(Ver, 6, tmpUid, 0, 16);

                if (MainWindowViewModel.DeviceUID != null && MainWindowViewModel.DeviceUID.Length != 0)
                {
                    int i = 0;
                    for (; i < tmpUid.Length; i++)
                    {
                        if (MainWindowViewModel.DeviceUID[i] != tmpUid[i])
                        {
                            break;
                        }
                    }
                    // i reaches 16 only when all bytes matched.
                    if (i == tmpUid.Length)
                    {
                        if (!MainWindowViewModel.isStopAuto)
                        {
                            DisConnectDfuDevice();
                            return false;
                        }
                    }
                }
                MainWindowViewModel.DeviceUID = tmpUid;
            }
            else
            {
                MainWindowViewModel.ComPid = 0xFFF;
                DisConnectDfuDevice();
                return false;
            }

            switch (MainWindowViewModel.ComPid)
            {
                case 0x0001:
                case 0x0002:
                case 0x0003:
                case 0x0005:
                case 0x0006:
                case 0x00F1:
                    MainWindowViewModel.IsM3101 = true;
                    break;
                default:
                    MainWindowViewModel.IsM3101 = false;
                    break;
            }
            //Load chip information
            string pid;
            if (MainWindowViewModel.ComPid == 0x0001)
            {
                pid = "0x0FFE";
            }
            else
            {
                pid = ComClass.PID;
            }

            if (!ReadProductInfo(pid.Replace("0x", "").Replace("0X", "")))
            {
                // As in Isp_O_Connect_Auto, a missing product entry is the one failure that sets
                // isStopAuto.
                MainWindowViewModel.isStopAuto = true;
                MainWindowViewModel.Logger.Error(this.FindResource("XmlError"));
                DisConnectDfuDevice();
                return false;

            }

            if (!MainWindowViewModel.IsM3101)
            {
                if (!ReadComOption())
                {
                    return false;
                }
            }
            else
            {
                MainWindowViewModel.OptionBytes = new byte[Convert.ToInt32(productModels.OptionsSize, 16)];
                for (int i = 0; i < MainWindowViewModel.OptionBytes.Length; i++)
                {
                    MainWindowViewModel.OptionBytes[i] = 0xFF;
                }
                if (Convert.ToInt32(productModels.OptionsSize, 16) > 0)
                {
                    SetOptionBytes();
                }
            }

            // No prompt here: protection on a chip with IsM3101 clear only logs a warning and
            // fails.
            if (ComClass.comReadProtect && !MainWindowViewModel.IsM3101)
            {
                MainWindowViewModel.Logger.Warn(FindResource(("Warn2")));
                return false;
            }


            //Get FlashSize

            MainWindowViewModel.deviceFlashSize = ComClass.flashCap * 1024;
            // This method computes flash size and end address itself instead of calling
            // SetIspContent; flashCap 32 gives deviceFlashSize 32768 and FlashSize "0x8000".
            productModels.FlashSize = "0x" + Convert.ToString(ComClass.flashCap * 1024, 16).ToUpper();


            //保存型号属性
            productModels.DeviceID = "0x" + ComClass.PID.Replace("0x", "").Replace("0X", "");
            productModels.FlashEndAddress = "0x" + Convert.ToString(MainWindowViewModel.deviceFlashSize + Convert.ToInt32(productModels.FlashStartAddress, 16), 16);// 芯片结束地址
            productModels.FWVersion = ComClass.firmwareVer;
            MainWindowViewModel.Logger.Info(this.FindResource("Info2"));
            return true;

        }

        /// <summary>
        /// If IspDeviceFlag is set the device is disconnected, otherwise a connect is tried. After
        /// the attempt the tabs and check boxes are switched by M3101Flag, whatever the attempt's
        /// result.
        /// </summary>
        private void IspConnect()
        {
            if (MainWindowViewModel.IspDeviceFlag)
            {
                DisConnectDfuDevice();
            }
            else
            {
                IspReConnect();

                // With M3101Flag set the read tab is hidden and disabled, the check options are
                // disabled, the download and CRC controls are shown and the update tab is
                // selected.
                if (MainWindowViewModel.M3101Flag)
                {
                    ReadText_Tab.IsEnabled = false;
                    ReadText_Tab.Visibility = Visibility.Collapsed;
                    ChkDownload.Visibility = Visibility.Visible;

                    ChkCheck.IsEnabled = false;
                    AutoChkCheck.IsEnabled = false;
                    AutoChkDownload.Visibility = Visibility.Visible;

                    BtnCRCcheck.Visibility = Visibility.Visible;
                    TabControl_Operation.SelectedItem = UpdateText_Tab;

                }
                else
                {
                    ReadText_Tab.Visibility = Visibility.Visible;
                    ReadText_Tab.IsEnabled = true;
                    ChkDownload.Visibility = Visibility.Collapsed;

                    ChkCheck.IsEnabled = true;
                    AutoChkCheck.IsEnabled = true;
                    AutoChkDownload.Visibility = Visibility.Collapsed;

                    BtnCRCcheck.Visibility = Visibility.Collapsed;
                    Radio32ReadText.IsChecked = true;
                    // The radio handler is called directly, with null event args, so its effects
                    // run as if the user had clicked it.
                    Radio32ReadText_Click(this, null);
                }
            }
        }

        /// <summary>
        /// Checks the selections, sets the shared flags, runs the chosen connect flow and, on
        /// success, locks the port, refresh and baud controls and relabels the button to
        /// disconnect.
        /// </summary>
        private void IspReConnect()
        {
            ComboBoxItem Port = (ComboBoxItem)ComSelect.SelectedItem;
            // With no port selected it returns without a log line.
            if (Port == null)
            {
                return;
            }
            else if (BaudrateSelect.SelectedItem == null)
            {
                MainWindowViewModel.Logger.Warn(FindResource(("Warn8")));
                return;
            }
            try
            {
                // The parsed value is discarded; the call only checks that TimeOutCom holds hex
                // text, so "3E8" passes and "1s" stops here before the port is opened.
                int result = Convert.ToInt32(TimeOutCom.Text, 16);
            }
            catch
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error30"));
                return;
            }
            productModels.StatusValue = 0;
            // IspDeviceFlag is set before the attempt so IspConnect's next call disconnects; the
            // code 1 branches of the connect flows clear it again. comReadProtect is reset for
            // each attempt, and the Isp_M_ flows set it again from the reply.
            MainWindowViewModel.IspDeviceFlag = true;
            ComClass.comReadProtect = false;
            bool isGoComplete;
            // 根据选择，走不同的流程，M3101的走自有的流程
            if (MainWindowViewModel.M3101Flag)
            {
                MainWindowViewModel.Logger.Warn(FindResource(("Warn25")) + "Dedicated");
                isGoComplete = Isp_M_Connect(Port.Content.ToString());
            }
            else
            {
                isGoComplete = Isp_O_Connect(Port.Content.ToString());
            }
            // On failure the controls stay enabled and the button keeps its connect label.
            if (!isGoComplete)
            {
                return;
            }

            ComSelect.IsEnabled = false;
            ComRefreshBtn.IsEnabled = false;
            BaudrateSelect.IsEnabled = false;

            ConnectBtn.SetResourceReference(System.Windows.Controls.Button.ContentProperty, "BtnDisConnectText");
            MainWindowViewModel.Logger.Info(this.FindResource("Info2"));
        }

        /// <summary>
        /// 重新连接设备
        /// </summary>
        private bool IspReConnect_Auto()
        {
            // Any failed input check sets isStopAuto before returning false; a failed connect flow
            // instead disconnects here and leaves isStopAuto as the flow set it.
            ComboBoxItem Port = (ComboBoxItem)ComSelect.SelectedItem;
            if (Port == null)
            {
                MainWindowViewModel.isStopAuto = true;
                return false;
            }
            else if (BaudrateSelect.SelectedItem == null)
            {
                MainWindowViewModel.Logger.Warn(FindResource(("Warn8")));
                MainWindowViewModel.isStopAuto = true;
                return false;
            }

            try
            {
                int result = Convert.ToInt32(TimeOutCom.Text, 16);
            }
            catch
            {
                MainWindowViewModel.Logger.Error(this.FindResource("Error30"));
                MainWindowViewModel.isStopAuto = true;
                return false;
            }

            MainWindowViewModel.IspDeviceFlag = true;
            ComClass.comReadProtect = false;

            bool isGode;
            // 根据选择，走不同的流程，M3101的走自有的流程
            if (!MainWindowViewModel.M3101Flag)
            {
                isGode = Isp_O_Connect_Auto(Port.Content.ToString());
            }
            else
            {
                isGode = Isp_M_Connect_Auto(Port.Content.ToString());
            }
            if (!isGode)
            {
                DisConnectDfuDevice();
            }
            return isGode;
        }

        /// <summary>
        /// Rebuilds ChipTypeSelect from the list and selects one entry; null or empty input leaves
        /// the box cleared with nothing selected.
        /// </summary>
        private void AddIspDeviceChipsToCmb(string[] chips)
        {
            ChipTypeSelect.Items.Clear();
            if (chips == null || chips.Length == 0)
            {
                return;
            }

            foreach (var item in chips)
            {
                ComboBoxItem typeItem = new ComboBoxItem() { Content = item };
                ChipTypeSelect.Items.Add(typeItem);
            }
            //添加匹配的item
            for (int i = 0; i < chips.Length; i++)
            {
                // With M3101Flag set the first entry is selected at once; the Isp_M_ flow passes a
                // one-name list.
                if (MainWindowViewModel.M3101Flag)
                {
                    ChipTypeSelect.SelectedIndex = i;
                    MainWindowViewModel.DeviceIspChipname = chips[i];
                    return;
                }
                // Otherwise the first name containing flashCap as decimal text wins. The match is
                // by substring, so flashCap 6 also matches a name containing "16" or "64". If none
                // matches, nothing is selected and DeviceIspChipname keeps its earlier value.
                if (chips[i].Contains(Convert.ToString(ComClass.flashCap)))
                {
                    ChipTypeSelect.SelectedIndex = i;
                    MainWindowViewModel.DeviceIspChipname = chips[i];
                    // L072Mark is true only when the chosen name contains "APM32L072".
                    MainWindowViewModel.L072Mark = MainWindowViewModel.DeviceIspChipname.Contains("APM32L072");
                    return;
                }
            }

        }

        /// <summary>
        /// Writes chip attributes into productModels and then fills the chip list; the flash size
        /// is computed here only when M3101Flag is clear.
        /// </summary>
        private void SetIspContent(string[] chips)
        {
            if (!MainWindowViewModel.M3101Flag)
            {
                //保存型号属性
                MainWindowViewModel.deviceFlashSize = ComClass.flashCap * 1024;
                productModels.FlashSize = "0x" + Convert.ToString(ComClass.flashCap * 1024, 16).ToUpper();
            }
            productModels.DeviceID = "0x" + ComClass.PID.Replace("0x", "").Replace("0X", "");
            // Device ID 0x0431 is shown as 0x0433; no other ID is changed.
            if (productModels.DeviceID.Equals("0x0431"))
            {
                productModels.DeviceID = "0x0433";
            }
            // Example: deviceFlashSize 65536 with FlashStartAddress "0x8000000" gives "0x8010000"
            // in lowercase hex.
            productModels.FlashEndAddress = "0x" + Convert.ToString(MainWindowViewModel.deviceFlashSize + Convert.ToInt32(productModels.FlashStartAddress, 16), 16);// 芯片结束地址
            productModels.FWVersion = ComClass.firmwareVer;

            //添加可选型号
            AddIspDeviceChipsToCmb(chips);
        }
        #endregion



        #region Log
        /// <summary>
        /// 保存日志事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Any exception from the dialog or the file write is caught and dropped, so a failed
            // save shows no message.
            try
            {
                Microsoft.Win32.SaveFileDialog sfDialog = new Microsoft.Win32.SaveFileDialog();

                //文件筛选器  
                sfDialog.Filter = "File (*.txt) | *.txt"; // 文件过滤器
                // ShowDialog returns a nullable bool, and only an explicit true, a chosen file,
                // leads to a write.
                if (sfDialog.ShowDialog() == true)
                {
                    //创建写入日志文件得StreamWriter  
                    StreamWriter streamWriter = System.IO.File.CreateText(sfDialog.FileName);
                    // The range spans the whole log document, so all entries are written as plain
                    // text without formatting; CreateText replaces any existing file.
                    TextRange textRange = new TextRange(RtbLogger.Document.ContentStart, RtbLogger.Document.ContentEnd);
                    streamWriter.Write(textRange.Text);
                    streamWriter.Flush();
                    streamWriter.Close();
                    MainWindowViewModel.Logger.Info(this.FindResource("Info5"));
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// 清空日志事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            // After clearing, one paragraph holding a line break is added back, so the log
            // document is not left with no blocks.
            RtbLogger.Document.Blocks.Clear();
            Run run1 = new Run("\r\n");
            Paragraph picpara = new Paragraph();
            picpara.Inlines.Add(run1);
            RtbLogger.Document.Blocks.Add(picpara);
        }
        #endregion
    }
}
