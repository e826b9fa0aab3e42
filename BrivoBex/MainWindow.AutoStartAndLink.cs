/*
 * Runs the window's automatic programming mode and its pyOCD-based debug-link panel. The auto
 * button handler checks the chosen options, the file, the start address and that no more than one
 * device of the connected kind is attached, then starts the auto and reconnect worker threads.
 * RunUpdateText_Auto copies the auto flags into the shared working flags and sends the job to the
 * offline programmer path or the USB/COM update routines, then turns the resulting code into
 * success or failure. The link half runs pyocd as a child process and routes its standard output
 * to PyOCDProcess_OutputDataReceived, which gathers memory-dump lines into a shared list that
 * LinkData polls and parses into bytes. The last handlers reset and format the eight DCS address
 * fields and write them as a key through ProgClass.
 */
using BrivoBex.ViewModels;
using BrivoBex.ViewModels.RemoteDefine;
using Microsoft.Win32;
using Panuon.UI.Silver;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static BrivoBex.ViewModels.MainWindowViewModel;

namespace BrivoBex
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : WindowX
    {
        /// <summary>
        /// 烧录方式烧录，自动操作
        /// </summary>
        /// <returns></returns>
        private bool OfflineDownOne_Auto()
        {
            string selectitem;
            // An empty or null payload sets isStopAuto before failing, so the auto run is asked to
            // stop as well as this single attempt failing.
            byte[] tB = ProgOperationData_Auto();
            if (tB == null || tB.Length < 1)
            {
                isStopAuto = true;
                return false;
            }

            // onlineFlag false selects an offline configuration, and the same flag is passed into
            // the config command builders below.
            ProgClass.onlineFlag = false;
            WriteConfigOnly = false;
            byte[] cmd = null;
            selectitem = string.Empty;
            // The combo boxes belong to the UI thread, so their selection and the config command
            // are read inside Dispatcher.Invoke and handed back through the captured locals. When
            // deviceType is neither Socket nor Programmer, cmd stays null and the error branch
            // below is taken.
            Dispatcher.Invoke(new Action(() =>
            {
                if (deviceType == (int)EDeviceType.Socket)
                {
                    selectitem = ProgChipSelect.SelectedItem.ToString();
                    cmd = SetProgCfgCmd(ProgClass.onlineFlag, tB.Length);
                }
                else if (deviceType == (int)EDeviceType.Programmer)
                {
                    selectitem = ProgrammerChipSelect.SelectedItem.ToString();
                    cmd = SetProgrammerCfgCmd(ProgClass.onlineFlag, tB.Length);
                }
            }));
            if (cmd == null || cmd.Length < 1)
            {
                Logger.Error(FindResource("Error38"));
                isStopAuto = true;
                return false;
            }

            // The begin address loses its spaces and any 0x prefix and is padded to eight hex
            // digits, then written big-endian into cmd[11..14]. For example, "0x8000" becomes
            // "00008000", which gives bytes 00 00 80 00. cmd must therefore hold at least 15
            // bytes.
            string hexstr = productModels.BeginAddress;
            hexstr = hexstr.Replace(" ", "").Replace("0x", "").Replace("0X", "").Trim().PadLeft(8, '0');
            for (int i = 0; i < 4; i++)
            {
                cmd[11 + i] = Convert.ToByte(hexstr.Substring(i * 2, 2), 16);
            }
            MutilCountNumber = 0;
            PathDownCurrent = productModels.FilePathDownLoad;
            // The order matters here: write the config first, then send the payload. offlineResult
            // 0 means the transfer was accepted, and only then is the offline command issued.
            // Progress goes to 50 after the transfer and to 100 after the command.
            if (deviceProg.WriteProgConfig(cmd))
            {
                deviceProg.OfflineDown(tB);
                if (ProgClass.offlineResult == 0)
                {
                    Logger.Info(FindResource("Info28"));
                    productModels.StatusValue = 50;
                    // A fixed three-second pause separates the accepted transfer from
                    // Prog_OfflineCommand.
                    Thread.Sleep(3000);
                    if (ProgClass.Prog_OfflineCommand())
                    {
                        Logger.Info(FindResource("Info8"));
                        productModels.StatusValue = 100;
                        return true;
                    }
                }
                // Reached when offlineResult is non-zero or the offline command fails. The log
                // carries the device error code and the file path that was used.
                Logger.Error(FindResource("Error24")?.ToString() + GetErrorCode() + "; " + PathDownCurrent);
            }
            else
            {
                Logger.Error($"{selectitem} : " + FindResource("Error39")?.ToString() + GetErrorCode());
            }
            // The failure paths also set progress to 100, so the bar ends full whatever the
            // outcome.
            productModels.StatusValue = 100;
            return false;
        }

        /// <summary>
        /// 通用固件升级，自动升级操作
        /// </summary>
        /// <returns></returns>
        private bool RunUpdateText_Auto()
        {
            // The update routines read the shared working flags, so the values captured from the
            // auto checkboxes are copied into them here before any routine runs.
            isCheck = isCheckAuto;
            isRuning = isRuningAuto;
            isContinueUpdate = false;
            isCrcDownload = isCrcDownloadAuto;
            if (MainWindowViewModel.DfuDevice == null && !IspDevice && !ProgDevice)
            {
                Logger.Error(FindResource("Error17"));
                return false;
            }
            productModels.StatusValue = 0;
            UpdateErrorResult = 0;
            Logger.Info(FindResource("Info23"));

            // Without loaded image data no update runs and UpdateErrorResult stays 0, which makes
            // the method return false. When several device kinds are present, the programmer wins
            // over DFU and DFU wins over ISP.
            if (productModels.DataReal != null && productModels.DataReal.Length != 0)
            {
                if (ProgDevice)
                {
                    // The programmer path returns its own result directly and skips the code
                    // mapping below.
                    return OfflineDownOne_Auto();
                }
                else if (MainWindowViewModel.DfuDevice != null)
                {
                    deviceUsb.UpdateFirmWareAuto(AutoOperationFlag);
                }
                else if (IspDevice)
                {
                    deviceCom.UpdateFirmWareAuto(AutoOperationFlag);
                }
            }
            // The USB and COM routines leave their outcome in UpdateErrorResult. Only 3, 9, 10 and
            // 13 count as success, and every other value, 0 included, is failure. The code is
            // reset to 0 either way so the next run starts clean.
            if (UpdateErrorResult == 3 ||
                UpdateErrorResult == 9 ||
                UpdateErrorResult == 10 ||
                UpdateErrorResult == 13)
            {
                productModels.StatusValue = 100;
                UpdateErrorResult = 0;
                return true;
            }
            else
            {
                productModels.StatusValue = 100;
                UpdateErrorResult = 0;
                return false;
            }
        }

        /// <summary>
        /// The same button is a toggle. While a run is active (isStopAuto false), a click only asks
        /// it to stop. While stopped, a click checks everything and starts a run.
        /// </summary>
        private void AutoBtnRunUpdateText_Click(object sender, RoutedEventArgs e)
        {
            if (!isStopAuto)
            {
                isStopAuto = true;
            }
            else
            {
                // The checkbox states are taken as a snapshot for the whole run. Option bytes
                // count only while their checkbox is enabled.
                isCheckAuto = AutoChkCheck.IsChecked.Value;
                isRuningAuto = AutoChkRun.IsChecked.Value;
                isEraseAllAuto = AutoEraseAll.IsChecked.Value;
                isEraseUsedAuto = AutoChkEraseUsed.IsChecked.Value;
                isDownloadAuto = AutoDownload.IsChecked.Value;
                isCrcDownloadAuto = AutoChkDownload.IsChecked.Value;
                isOptionBytesAuto = AutoOptionBytes.IsEnabled ? AutoOptionBytes.IsChecked.Value : false;

                // A download needs three things in this order: a file path, a valid start address,
                // and loaded image data. Each failure logs a message and aborts.
                if (isDownloadAuto)
                {
                    if (string.IsNullOrEmpty(productModels.FilePathDownLoad))
                    {
                        Logger.Warn(FindResource("Warn5"));
                        return;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(AutoTxtStartAddressUpdateText.Text))
                        {
                            Logger.Error(FindResource("Error15"));
                            return;
                        }
                        else
                        {
                            // The LostFocus validator is called directly so that
                            // StartAddressResult reflects the current text. A non-zero result
                            // aborts quietly because the validator has already logged why.
                            AutoTxtStartAddressUpdateText_LostFocus(this, null);
                            if (StartAddressResult != 0)
                            {
                                return;
                            }
                            else
                            {
                                if (productModels.DataReal == null || productModels.DataReal.Length == 0)
                                {
                                    Logger.Error(FindResource("Error16"));
                                    return;
                                }
                            }
                        }
                    }
                    // A full erase overrides erase-used, so only one erase mode reaches the auto
                    // run.
                    if (isEraseAllAuto)
                    {
                        isEraseUsedAuto = false;
                    }
                }
                if (isOptionBytesAuto)
                {
                    // When GetOBUpdataBytes yields nothing, the start is aborted without another
                    // message here.
                    OptionBytes_Auto = GetOBUpdataBytes();
                    if (OptionBytes_Auto == null || OptionBytes_Auto.Length == 0)
                    {
                        return;
                    }
                }
                if (MainWindowViewModel.DfuDevice == null && !IspDevice && !ProgDevice)
                {
                    Logger.Error(FindResource("Error17"));
                    return;
                }
                else
                {
                    //单个设备连接
                    if (MainWindowViewModel.DfuDevice != null)
                    {
                        // More than one DFU device is refused: the method logs, disconnects, runs
                        // AutoOperationBtn_Click and does not start the threads.
                        if (deviceUsb.DfuDevices != null && deviceUsb.DfuDevices.Count > 1)
                        {
                            Logger.Error("USB: " + FindResource("Error55")?.ToString());
                            DisConnectDfuDevice();
                            AutoOperationBtn_Click(this, null);
                            return;
                        }
                    }
                    else if (IspDevice)
                    {
                        // For the serial path the test is whether the port combo holds more than
                        // two entries, and the port list is refreshed after disconnecting.
                        if (ComSelect.Items.Count > 2)
                        {
                            Logger.Error("COM: " + FindResource("Error55")?.ToString());
                            DisConnectDfuDevice();
                            AutoOperationBtn_Click(this, null);
                            ComRefreshBtn_Click(this, null);
                            return;
                        }
                    }
                    else if (ProgDevice)
                    {
                        // The programmer connection is re-established first so that progDevices is
                        // current before it is counted.
                        ProgReConnect_Auto();
                        if (ProgClass.progDevices != null && ProgClass.progDevices.Count > 1)
                        {
                            Logger.Error("PROG: " + FindResource("Error55")?.ToString());
                            DisConnectDfuDevice();
                            AutoOperationBtn_Click(this, null);
                            return;
                        }
                    }

                    // Auto mode controls are switched off and AutoRunFlag is set before the
                    // threads start. AutoOperation and ReconnectDevice then run in parallel on
                    // separate threads.
                    SetAutoMode(false);
                    AutoRunFlag = true;
                    new Thread(() => AutoOperation()).Start();
                    new Thread(() => ReconnectDevice()).Start();
                }
            }
        }

        /// <summary>
        /// Checking option bytes reads the programmer's current option bytes when a programmer is
        /// connected, shows the option-byte tab and unchecks AutoChkRun. AutoChkRun_Checked does
        /// the reverse, so the two options never stay checked together.
        /// </summary>
        private void AutoOptionBytes_Checked(object sender, RoutedEventArgs e)
        {
            if (ProgDevice)
            {
                ReadProgOptionBytes();
            }
            TabControl_Operation.SelectedItem = OBText_Tab;
            if (AutoChkRun.IsChecked.GetValueOrDefault())
            {
                AutoChkRun.IsChecked = false;
            }

        }

        /// <summary>
        /// A download selection clears a previously chosen .DFU file and empties DataReal. The
        /// extension test is case-insensitive because of ToUpper.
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
        /// StartAddressResult ends as 0 for a usable address or non-zero otherwise.
        /// AddressTextHandle decides 1 or 2 first, then the text must parse as hex and be a
        /// multiple of 4: 0x08000004 passes, while 0x08000002 sets 2. The text stays red until
        /// every check passes and only then turns black.
        /// </summary>
        private void AutoTxtStartAddressUpdateText_LostFocus(object sender, RoutedEventArgs e)
        {
            StartAddressResult = ControlUtils.AddressTextHandle(AutoTxtStartAddressUpdateText.Text);
            AutoTxtStartAddressUpdateText.Foreground = Brushes.Red;
            switch (StartAddressResult)
            {
                case 0:
                    break;
                case 1:
                    Logger.Error(FindResource("Error4"));
                    return;

                case 2:
                    Logger.Error(FindResource("Error3"));

                    return;
            }
            try
            {
                // Values with the top bit set parse as negative ints, and the remainder test still
                // catches misalignment: -3 % 4 is -3.
                int StartAddressUpdateTextNum = Convert.ToInt32(AutoTxtStartAddressUpdateText.Text, 16);
                if (StartAddressUpdateTextNum % 4 != 0)
                {
                    StartAddressResult = 2;
                    Logger.Error(FindResource("Error33"));
                    return;
                }
            }
            catch
            {
                StartAddressResult = 2;
                Logger.Error(FindResource("Error3"));
                return;
            }
            AutoTxtStartAddressUpdateText.Foreground = Brushes.Black;
        }

        /// <summary>
        /// Checking run-after-update clears option bytes and warns, which mirrors
        /// AutoOptionBytes_Checked.
        /// </summary>
        private void AutoChkRun_Checked(object sender, RoutedEventArgs e)
        {
            if (AutoOptionBytes.IsChecked.GetValueOrDefault())
            {
                AutoOptionBytes.IsChecked = false;
                Logger.Warn(FindResource("Warn22"));

            }
        }

        /// <summary>
        /// Runs "pyocd list" synchronously and reads all of its output before waiting for exit, so
        /// the UI blocks until pyocd finishes. The probe combo is cleared first and then refilled.
        /// </summary>
        private void LinkRefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            if (LINKSelect.Items.Count > 0)
            {
                LINKSelect.Items.Clear();
            }

            process = new Process();
            process.StartInfo.FileName = "pyocd"; // pyocd 可执行文件
            process.StartInfo.Arguments = "list";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            string temp = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (temp != null || temp != "")
            {
                // Only indented lines that carry the probe description string are probe rows.
                // Splitting on single spaces keeps empty entries for repeated spaces, so index 10
                // depends on pyocd's column padding. The first probe found is selected.
                string[] sArray = temp.Split(new char[] { '\n' });
                foreach (string Linksn in sArray)
                {
                    if (Linksn.StartsWith("  ") && Linksn.Contains("Mirofen CMSIS-DAP WinUSB"))
                    {
                        string[] Linksnarray = Linksn.Split(new char[] { ' ' });
                        string device = Linksnarray[10];
                        Dispatcher.Invoke(() =>
                        {
                            LINKSelect.Items.Add(device);
                        });
                    }
                }
                Dispatcher.Invoke(() =>
                {
                    LINKSelect.SelectedIndex = 0;
                });
            }
        }

        /// <summary>
        /// Finds the chip list of the product whose Type equals the selected family. If there is
        /// none, the type combo is emptied.
        /// </summary>
        private void LinkChipTypeSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (productLINKModels.Count <= 0 || LINKChipTypeSelect.Items.Count == 0)
            {
                return;
            }

            List<CoordsChip> cordsChips = null;
            foreach (ProductPROGModel product in productLINKModels)
            {
                if (product.Type.Equals(LINKChipSelect.SelectedItem.ToString()))
                {
                    cordsChips = product.Chips;
                    break;
                }
            }

            if (cordsChips == null)
            {
                LINKChipTypeSelect.Items.Clear();
                return;
            }

            foreach (CoordsChip cord in cordsChips)
            {
                if (cord.Name.Equals(LINKChipTypeSelect.SelectedItem.ToString()))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Rebuilds the type combo from the product whose Type matches the selected family. The
        /// chip with Index "0" becomes the default. If no chip has that index, the default stays
        /// "", which selects nothing.
        /// </summary>
        private void LinkChipSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (productLINKModels.Count <= 0)
            {
                return;
            }
            LINKChipTypeSelect.Items.Clear();
            #region 芯片系列型号下拉框处理
            string defaultchiptype = "";
            foreach (ProductPROGModel productModel in productLINKModels)
            {
                if (productModel.Type.Equals(LINKChipSelect.SelectedItem.ToString()))
                {
                    foreach (CoordsChip cord in productModel.Chips)
                    {
                        LINKChipTypeSelect.Items.Add(cord.Name);
                        if (cord.Index.Equals("0"))
                        {
                            defaultchiptype = cord.Name;
                        }
                    }
                }
            }
            LINKChipTypeSelect.SelectedItem = defaultchiptype;

            #endregion
        }

        /// <summary>
        /// Works as a toggle on LinkDevice. Connecting needs at least one listed probe and a pack
        /// file named with the fixed prefix plus the selected family. LinkDevice is not set here:
        /// it becomes true only when the output handler sees "Connected to". The controls are still
        /// locked as soon as the sessions start.
        /// </summary>
        private void LINKConnect()
        {
            if (LinkDevice == false)
            {
                if (LINKSelect.Items.Count < 1)
                {
                    Logger.Info(FindResource("Info3"));
                    return;
                }
                if (!string.IsNullOrEmpty(LINKSelect.Text))
                {
                    string deviceInfoPath = "BrivoBex.Pack.";
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    Stream deviceInfoStream = assembly.GetManifestResourceStream(deviceInfoPath);
                    // Pack files are looked up in a Pack folder three directory levels above the
                    // executable. For an executable in X\Y\Z, that folder is X\Pack.
                    projectFolder = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location))), "Pack");
                    string DeviceName = "Mirofen." +LINKChipSelect.Text;
                    string[] files = Directory.GetFiles(projectFolder, DeviceName + "*.pack");
                    if (files.Length != 0)
                    {
                        foreach (string file in files)
                        {
                            // listflag true makes the output handler skip probe-list parsing for
                            // this session's output.
                            listflag = true;
                            process = new Process();
                            process.StartInfo.FileName = "pyocd"; // pyocd 可执行文件
                            // Each matching pack starts its own pyocd commander session, using
                            // that pack and the lowercased chip type as target. Double quotes are
                            // removed so the values stay inside the argument quoting.
                            string arguments = $"commander --pack \"{file.Replace("\"", "")}\" -t \"{LINKChipTypeSelect.Text.ToLower().Replace("\"", "")}\"";
                            process.StartInfo.Arguments = arguments;
                            process.StartInfo.UseShellExecute = false;
                            process.StartInfo.RedirectStandardOutput = true;
                            process.StartInfo.RedirectStandardInput = true;
                            process.StartInfo.CreateNoWindow = true;
                            process.OutputDataReceived += PyOCDProcess_OutputDataReceived;
                            process.Start();
                            process.BeginOutputReadLine();
                            // With several probes attached pyocd asks which one to use, and the
                            // selected combo index is written to its input as the answer.
                            if (LINKSelect.Items.Count>1)
                            {
                                string index = LINKSelect.SelectedIndex.ToString();
                                process.StandardInput.WriteLine(index);
                            }
                        }
                    }
                    else
                    {
                        Logger.Info(FindResource("Info32"));
                        return;
                    }
                }

                ConnectBtn.SetResourceReference(ContentProperty, "BtnDisConnectText");
                LINKSelect.IsEnabled = false;
                LINKRefreshBtn.IsEnabled = false;
                LINKChipSelect.IsEnabled = false;
                LINKChipTypeSelect.IsEnabled = false;
            }
            else
            {
                // Disconnecting sends "q" to the running commander session, clears the collected
                // bytes and unlocks the selection controls.
                var command = "q";
                process.StandardInput.WriteLine(command);
                listflag = false;
                LinkDevice = false;
                ConnectBtn.SetResourceReference(ContentProperty, "BtnConnectText");
                LINKSelect.IsEnabled = true;
                LINKRefreshBtn.IsEnabled = true;
                LINKChipSelect.IsEnabled = true;
                LINKChipTypeSelect.IsEnabled = true;
                MainWindowViewModel.linkdata = new List<byte>();
                Logger.Info(FindResource("Info3"));
            }
        }


        /// <summary>
        /// Only acts while connected. A fresh linkstringdata list is set up before the "rw address
        /// length" command is sent, so that LinkData counts only the dump rows of this read.
        /// </summary>
        public void Readlinkdata()
        {
            if (LinkDevice)
            {
                linkstringdata = new List<string>();
                if (linkdata.Count > 0)
                {
                    linkdata = new List<byte>();
                }
                var command = $"rw {AddressReadText.Text} {DataLengthReadText.Text}";
                process.StandardInput.WriteLine(command);
            }
        }
        
        /// <summary>
        /// Output arrives asynchronously on a background thread, so any UI work goes through
        /// Dispatcher.Invoke. A line is a dump row when it contains ':' and '|' but neither the
        /// Running nor the Halted status marker. Every other non-empty line is checked against
        /// known pyocd messages.
        /// </summary>
        private void PyOCDProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {

            if (!string.IsNullOrEmpty(e.Data))
            {
                // Probe rows are parsed here in the same way as in LinkRefreshBtn_Click, but only
                // when listflag is false.
                if (!listflag)
                {
                    if (e.Data.Contains("Mirofen CMSIS-DAP WinUSB   "))
                    {
                        string[]  sArray = e.Data.Split(new char[] { '\n' });
                        foreach (string Linksn in sArray)
                        {
                            if (Linksn.StartsWith("  ") && Linksn.Contains("Mirofen CMSIS-DAP WinUSB"))
                            {
                                string[] Linksnarray = Linksn.Split(new char[] { ' ' });
                                string device = Linksnarray[10];
                                Dispatcher.Invoke(() => 
                                {  
                                    LINKSelect.Items.Add(device); 
                                });
                            
                            }
                        }
                        Dispatcher.Invoke(() =>
                        {
                            LINKSelect.SelectedIndex = 0;
                        });
                    }
                }
                if (!e.Data.Contains(" [Running]: ") && !e.Data.Contains(" [Halted]: ") && e.Data.Contains(":") && e.Data.Contains("|"))
                {
                    linkstringdata.Add(e.Data);
                }
                else
                {
                    Dispatcher.Invoke(() =>
                    {
                        // When the flash routine fails to halt, LINKConnect is called while
                        // LinkDevice is still true, which sends "q" and resets the panel.
                        // LinkDevice is then cleared.
                        if (e.Data.Contains("Error: target was not halted as expected after calling flash algorithm routine (IPSR=3)"))
                        {
                            LINKConnect();
                            LinkDevice = false;
                            Logger.Error(FindResource("Error60"));
                        }
                        if (e.Data.Contains("No available debug probes are connected"))
                        {
                            Logger.Warn(FindResource("Warn24"));
                        }
                        // A confirmed connection sets LinkDevice, issues an initial read, and
                        // switches the view to 32-bit display.
                        if (e.Data.Contains("Connected to"))
                        {
                            LinkDevice= true;
                            Logger.Info(FindResource("Info2"));
                            Readlinkdata();
                            Radio32ReadText.IsChecked= true;
                            Radio32ReadText_Click(this, null);
                        }
                        if (e.Data.Contains("[========================================]"))
                        {
                            Logger.Info(FindResource("Info8"));
                        }
                        if (e.Data.Contains("Saved ") && e.Data.Contains("bytes to "))
                        {
                            Logger.Info(FindResource("Info5"));
                        }
                        // A memory fault sets linkstringdata to null, which makes a waiting
                        // LinkData return null.
                        if (e.Data.Contains("Transfer failed: Memory transfer fault @"))
                        {
                            Logger.Error(e.Data);
                            linkstringdata = null;
                        }
                    });
                }
            }
    
        }

        public static byte[] LinkData(List<string> linkstringdata)
        {
            try
            {
                // Both the length and the begin address are read from the model as hex text.
                int length = Convert.ToInt32(productModels.DataLengthRead, 16);
                uint BeginAddress = Convert.ToUInt32(productModels.ReadBeginAddress, 16);
                // Each dump line carries up to 16 bytes, so a length of 0x100 waits for 16 lines.
                // The loop ends once enough lines have arrived, or returns null once the handler
                // has set the list to null.
                int count = (length + 15) / 16;
                // While waiting, progress rises by percent for each row received; while parsing,
                // it rises by percent again for each row.
                float percent = ControlUtils.PercentCount(count, 50);
                while (true)
                {
                    List<string> current = MainWindowViewModel.linkstringdata;
                    if (current == null) { return null; }
                    if (current.Count >= count)
                    { break; }
                    else
                    {
                        productModels.StatusValue = percent * current.Count;
                    }
                }

                MainWindowViewModel.linkdata = new List<byte>();
                foreach (string linktemp in MainWindowViewModel.linkstringdata)
                {
                    int index = linktemp.IndexOf(':');
                    if (index != -1)
                    {
                        // Takes the 37 characters after the colon, removes the spaces and reads
                        // hex pairs. Four 32-bit words, each with a leading space, fill 1 + 4*9 =
                        // 37 characters, which gives 32 digits or 16 bytes. A row shorter than
                        // that throws, and the method then returns null.
                        string chunk = linktemp.Substring(index + 1, 37).Replace(" ", "");
                        for (int i = 0; i < chunk.Length; i += 2)
                        {
                            string subString = chunk.Substring(i, 2);
                            byte b = Convert.ToByte(subString, 16);
                            MainWindowViewModel.linkdata.Add(b);
                        }
                    }

                    productModels.StatusValue += percent;

                }
                // The bytes are also stored in linkBytes for other readers; any exception during
                // the wait or the parse returns null.
                linkBytes = MainWindowViewModel.linkdata.ToArray();
                return linkBytes;
            }
            catch
            {
                return null;
            }

        }


        /// <summary>
        /// Restores the default key: slots 0, 2, 3, 4, 6 and 7 get ALLFAdress, slot 1 gets DCAdress
        /// and slot 5 gets DFAdress.
        /// </summary>
        private void BtnRestoreDefault_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                productModels.DCSAddress0 = ALLFAdress;
                productModels.DCSAddress1 = DCAdress;
                productModels.DCSAddress2 = ALLFAdress;
                productModels.DCSAddress3 = ALLFAdress;
                productModels.DCSAddress4 = ALLFAdress;
                productModels.DCSAddress5 = DFAdress;
                productModels.DCSAddress6 = ALLFAdress;
                productModels.DCSAddress7 = ALLFAdress;
            }
            catch
            {

            }

        }


        private void BtnConfirmConfiguration_Click(object sender, RoutedEventArgs e)
        {
            TabControl_Operation.SelectedItem = ProgText_Tab;
        }

        /// <summary>
        /// Normalizes the box to "0x" plus eight uppercase hex digits, so "1a" becomes
        /// "0x0000001A". Text that does not parse is left as it is, turned red and reported.
        /// </summary>
        private void DCSAddressText_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox text = (TextBox)sender;
            try
            {
                text.Foreground = Brushes.Black;
                int cont = Convert.ToInt32(text.Text, 16);
                text.Text = "0x" + Convert.ToString(cont, 16).PadLeft(8, '0').ToUpper();
            }
            catch
            {
                Logger.Error(FindResource("Error62"));
                text.Foreground = Brushes.Red;
            }
        }

        /// <summary>
        /// Writes the key only when DCSKEYflag is set and the device type is Socket or Programmer;
        /// otherwise it returns true without writing. The eight address fields become the key bytes
        /// through Dcskeytobytes, and null there means invalid input. A connected programmer is
        /// required. flag is passed through to Prog_DcskeyWriteOptionByte. Any exception returns
        /// false.
        /// </summary>
        public bool prog_writeDcskey(bool flag)
        {
            try
            {
                if (DCSKEYflag)
                {
                    if (deviceType == (int)EDeviceType.Socket || deviceType == (int)EDeviceType.Programmer)
                    {
                        string[] texts = new string[] {
                            productModels.DCSAddress0,
                            productModels.DCSAddress1,
                            productModels.DCSAddress2,
                            productModels.DCSAddress3,
                            productModels.DCSAddress4,
                            productModels.DCSAddress5,
                            productModels.DCSAddress6,
                            productModels.DCSAddress7};
                        byte[] DCSKeyArray = Dcskeytobytes(texts);
                        if (DCSKeyArray == null)
                        {
                            Logger.Error(FindResource("Error62"));
                            return false;
                        }
                        if (!ProgDevice)
                        {
                            Logger.Error(FindResource("Warn10"));
                            return false;
                        }
                        string strarr_1 = string.Join(" ", DCSKeyArray.Select(bb => bb.ToString("x2"))).ToUpper();
                        if (!ProgClass.Prog_DcskeyWriteOptionByte(DCSKeyArray, flag))
                        {
                            Logger.Error(FindResource("Error63"));
                            return false;
                        }
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }

        }
        /// <summary>
        /// Does the same steps as prog_writeDcskey but with flag fixed to true, and reports a
        /// status code that is also stored in ErrorResult: 0 for written or skipped, 6 for bad key
        /// text, 7 for no programmer, and 8 for a failed write.
        /// </summary>
        public static int prog_writeDcskeytoread()
        {
            if (DCSKEYflag)
            {
                if (deviceType == (int)EDeviceType.Socket || deviceType == (int)EDeviceType.Programmer)
                {
                    string[] texts = new string[] {
                            productModels.DCSAddress0,
                            productModels.DCSAddress1,
                            productModels.DCSAddress2,
                            productModels.DCSAddress3,
                            productModels.DCSAddress4,
                            productModels.DCSAddress5,
                            productModels.DCSAddress6,
                            productModels.DCSAddress7};
                    byte[] DCSKeyArray = Dcskeytobytes(texts);
                    if (DCSKeyArray == null)
                    {
                        ErrorResult = 6;
                        return 6;
                    }
                    if (!ProgDevice)
                    {
                        ErrorResult = 7;
                        return 7;
                    }
                    string strarr_1 = string.Join(" ", DCSKeyArray.Select(bb => bb.ToString("x2"))).ToUpper();
                    if (!ProgClass.Prog_DcskeyWriteOptionByte(DCSKeyArray, true))
                    {
                        ErrorResult = 8;
                        return 8;
                    }
                }
            }
            return 0;
        }
    }



}
