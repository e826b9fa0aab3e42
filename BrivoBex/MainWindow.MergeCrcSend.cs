/*
 * Runs the window's merge-file mode, the serial debug send and receive panel, the CRC check
 * request, the communication-mode switch and programmer selection and refresh. MergeFileBtn_Click
 * switches between merge mode and the normal tabs. The format radio buttons set isHex and isBin,
 * which choose the dialog filters. The two file-select handlers fill txtFile1, txtFile2 and the
 * shared productModels.MultiDataList, and generate_Click reads addresses, lengths and data from
 * them. SendDataText_LostFocus turns the typed hex into sendCom, which BtnSendText_Click sends on
 * a worker thread. Programmer refresh registers native callbacks once, then rebuilds the device
 * list that ProgrammerSelect_SelectionChanged connects through via myDictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using BrivoBex.ViewModels;
using Microsoft.Win32;  //open save file using this libaray
using Panuon.UI.Silver;
using Panuon.UI.Silver.Core;
using static BrivoBex.ViewModels.DownLoad;
using static BrivoBex.ViewModels.MainWindowViewModel;

namespace BrivoBex
{
    public partial class MainWindow : WindowX
    {
        /// <summary>
        /// MergeFileFlag is read here and flipped only at the end, so true means the window is
        /// entering merge mode: the merge tab is shown and the button is relabelled to its exit
        /// text. False restores the normal tabs for the current device type.
        /// </summary>
        private void MergeFileBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!AutoOperationFlag)
            {
                // Automatic operation is switched on first by calling its click handler directly
                // with null arguments, so both branches below start from that mode.
                AutoOperationBtn_Click(this, null);
            }
            // The serial debugging tab is hidden in both branches and shown again only when
            // leaving merge mode with a Prog device.
            SerialDebugging_Tab.Visibility = Visibility.Collapsed;
            if (MergeFileFlag)     // Merge File Exit
            {
                ReadText_Tab.Visibility = Visibility.Collapsed;
                UpdateText_Tab.Visibility = Visibility.Collapsed;
                OBText_Tab.Visibility = Visibility.Collapsed;
                EraseText_Tab.Visibility = Visibility.Collapsed;
                ProgText_Tab.Visibility = Visibility.Collapsed;
                AutoUpdateText_Tab.Visibility = Visibility.Collapsed;
                MergeFileText_Tab.Visibility = Visibility.Visible;
                MergeFileBtn.SetResourceReference(ContentControl.ContentProperty, "BtnMergeFileExitText");
                CommunicationSelect.IsEnabled = false;
                CommunicationMode.IsEnabled = false;
                ConnectBtn.IsEnabled = false;
                TabControl_Operation.SelectedItem = MergeFileText_Tab;
                // Setting IsChecked from code does not raise Click, so the handler is called by
                // hand to set the hex flags and clear the path boxes.
                radioButtonHex.IsChecked = true;
                radioButtonHex_Click(this, null);
            }
            else
            {
                MergeFileText_Tab.Visibility = Visibility.Collapsed;
                // With M3101Flag set on a Prog device the Read tab stays hidden, and the next
                // selection picks the Update tab instead.
                ReadText_Tab.Visibility = MainWindowViewModel.M3101Flag && MainWindowViewModel.deviceType == DeviceType.Prog ? Visibility.Collapsed : Visibility.Visible;
                MergeFileBtn.SetResourceReference(ContentControl.ContentProperty, "BtnMergeFileText");
                CommunicationSelect.IsEnabled = true;
                CommunicationMode.IsEnabled = true;
                ConnectBtn.IsEnabled = true;
                TabControl_Operation.SelectedItem = MainWindowViewModel.M3101Flag && MainWindowViewModel.deviceType == DeviceType.Prog ? UpdateText_Tab : ReadText_Tab;
                // Programmer and Sptc devices get the programming tab, and the option tab only
                // when ProgClass.W_Option is set.
                if (MainWindowViewModel.deviceType ==DeviceType.Programmer || MainWindowViewModel.deviceType == DeviceType.Sptc)
                {
                    UpdateText_Tab.Visibility = Visibility.Collapsed;
                    OBText_Tab.Visibility = ProgClass.W_Option ? Visibility.Visible : Visibility.Collapsed;
                    EraseText_Tab.Visibility = Visibility.Collapsed;
                    ProgText_Tab.Visibility = Visibility.Visible;
                    // This overrides the ConnectBtn enable a few lines above, so Connect stays
                    // disabled for these device types.
                    ConnectBtn.IsEnabled = false; 
                    //There may be multiple files when entering the programmer, and you need to turn off the multi-file
                    if (MainWindowViewModel.MultiDataNumber > 0)
                    {
                        // The count is captured before the loop, so RemoveFile_Click is called
                        // exactly as many times as there were files on entry, whatever those calls
                        // do to MultiDataNumber.
                        int n = MainWindowViewModel.MultiDataNumber;
                        for (int i = n; i > 0;i--)
                        {
                            RemoveFile_Click(this, null);
                        }
                    }
                    // Resets the download path, the data address and the Dflash check so the
                    // programmer view starts with no file chosen.
                    productModels.DataAddressIsEnabled = true;
                    productModels.FilePathDownLoad = "";
                    productModels.DflashCheck = false;
                    ProgFilePathUpdateText0.Foreground = Brushes.Black;
                }
                else
                {
                    UpdateText_Tab.Visibility = Visibility.Visible;
                    OBText_Tab.Visibility = Visibility.Visible;
                    EraseText_Tab.Visibility = Visibility.Visible;
                    ProgText_Tab.Visibility = Visibility.Collapsed;
                    //Activate communication serial port window
                    if (MainWindowViewModel.deviceType == DeviceType.Prog)
                    {
                        SerialDebugging_Tab.Visibility = Visibility.Visible;
                    }
                }
            }
            // The flip comes last, so the next click takes the other branch.
            MergeFileFlag = !MergeFileFlag;
        }

        /// <summary>
        /// Hex and S19 modes disable the two address boxes because generate_Click reads them only
        /// for .bin output. Clearing all three paths forces files to be chosen again in the new
        /// format.
        /// </summary>
        private void radioButtonHex_Click(object sender, RoutedEventArgs e)
        {
            isHex = true;
            isBin = false;
            MergeFilePathUpdateText0.IsEnabled = false;
            MergeFilePathUpdateText1.IsEnabled = false;
            txtFile1.Text = "";
            txtFile2.Text = "";
            saveText2.Text = "";
        }
        /// <summary>
        /// Bin mode enables the address boxes, since a raw binary carries no address and
        /// generate_Click takes both addresses from these boxes.
        /// </summary>
        private void radioButtonBin_Click(object sender, RoutedEventArgs e)
        {
            isBin = true;
            isHex = false;
            MergeFilePathUpdateText0.IsEnabled = true;
            MergeFilePathUpdateText1.IsEnabled = true;
            txtFile1.Text = "";
            txtFile2.Text = "";
            saveText2.Text = "";
        }
        /// <summary>
        /// S19 is the state with both flags false, and every filter choice in this file falls
        /// through to *.s19 in that case.
        /// </summary>
        private void radioButtonS19_Click(object sender, RoutedEventArgs e)
        {
            isBin = false;
            isHex = false;
            MergeFilePathUpdateText0.IsEnabled = false;
            MergeFilePathUpdateText1.IsEnabled = false;
            txtFile1.Text = "";
            txtFile2.Text = "";
            saveText2.Text = "";
        }

        /// <summary>
        /// The output filter follows the radio flags, but generate_Click chooses its merge method
        /// from the extension of the saved name.
        /// </summary>
        private void savebtn_Click(object sender, RoutedEventArgs e)
        {
            saveText2.Text = "";
            string filter ;
            if (isBin)
            {
                filter = "Files (*.bin) | *.bin";
            }
            else if( isHex)
            {
                filter = "Files (*.hex) | *.hex";
            }
            else
            {
                filter = "Files (*.s19) | *.s19";
            }
            SaveFileDialog saveFileDialog1 = new SaveFileDialog
            {
                Filter = filter
            };
            if (saveFileDialog1.ShowDialog() == true)
            {
                // The FileEvent subscription is guarded by a static flag shared with both open
                // handlers, so FileEventHandle is attached at most once whichever dialog succeeds
                // first.
                if (!ControlUtils.FileEventFlag)
                {
                    ControlUtils.FileEvent += FileEventHandle;
                    ControlUtils.FileEventFlag = true;
                }
                saveText2.Text = saveFileDialog1.FileName;
                // The .bin branch of generate_Click writes to MergeFileName while the other
                // branches write to saveText2.Text; this line keeps the two equal.
                MergeFileName = saveText2.Text;
            }
        }

        /// <summary>
        /// Needs both input paths and an output path, otherwise only the Error2 message is logged.
        /// </summary>
        private void generate_Click(object sender, RoutedEventArgs e)
        {
            if (txtFile1.Text != "" && txtFile2.Text != "" && saveText2.Text != "")
            {
                // The merge works on exactly two parsed entries; the entry at index 0 and the
                // entry at index 1 are treated as first and second file.
                if (productModels.MultiDataList == null || productModels.MultiDataList.Count != 2)
                {
                    MainWindowViewModel.Logger.Error(((MainWindow)Application.Current.MainWindow).FindResource("Error65"));
                    return;
                }
                // The extension of the output name, not the radio flags, decides how the addresses
                // are read and how the files are joined.
                string fileExtension = System.IO.Path.GetExtension(saveText2.Text); // get File extension
                int addr1, addr2;
                if (fileExtension.Equals(".bin", StringComparison.OrdinalIgnoreCase))
                {
                    // The box text is read as hex, with or without a "0x" prefix. Non-hex text
                    // throws here.
                    addr1 = Convert.ToInt32(MergeFilePathUpdateText0.Text, 16);
                    addr2 = Convert.ToInt32(MergeFilePathUpdateText1.Text, 16);
                }
                else
                {
                    // For hex and S19 output the addresses come from the parsed entries, stored as
                    // hex strings.
                    addr1 = Convert.ToInt32(productModels.MultiDataList[0].Address, 16);
                    addr2 = Convert.ToInt32(productModels.MultiDataList[1].Address, 16);
                }

                int len1 = productModels.MultiDataList[0].Length;
                int len2 = productModels.MultiDataList[1].Length;
                // The image with the lower start address is always written first; the two branches
                // mirror each other.
                if (addr1 < addr2)
                {
                    // Overlap check. Example: addr1 0x1000 with len1 0x600 ends at 0x1600, past
                    // addr2 0x1400, so Error52 is logged and nothing is written.
                    if (addr1 + len1 > addr2)
                    {
                        MainWindowViewModel.Logger.Error(((MainWindow)Application.Current.MainWindow).FindResource("Error52"));
                        return;
                    }
                    // Size of the gap between the first image's end and the second's start.
                    // Example: addr1 0x1000, len1 0x200, addr2 0x1400 gives 0x200, so 512 filler
                    // bytes. Adjacent images give zero.
                    int len4 = addr2 - (addr1 + len1);
                    byte[] bytes = new byte[len4];
                    for (int i = 0; i < len4; i++)
                    {
                        // The gap is filled with 0xFF; only the .bin branch writes this buffer.
                        bytes[i] = 0xFF;
                    }
                    if (fileExtension.Equals(".bin", StringComparison.OrdinalIgnoreCase))
                    {
                        // FileMode.Create replaces any existing file, so the output holds first
                        // data, filler, then second data.
                        using (FileStream fs3 = new FileStream(MergeFileName, FileMode.Create))
                        {
                            fs3.Write(productModels.MultiDataList[0].Data, 0, productModels.MultiDataList[0].Data.Length);
                            fs3.Write(bytes, 0, bytes.Length);
                            fs3.Write(productModels.MultiDataList[1].Data, 0, productModels.MultiDataList[1].Data.Length);
                        }
                    }
                    else if (fileExtension.Equals(".hex", StringComparison.OrdinalIgnoreCase))
                    {
                        // Hex records carry their own addresses, so no filler is written; the
                        // lines from ControlUtils.ReadHexFile are joined with the lower-address
                        // file first.
                        List<string> lines1 = ControlUtils.ReadHexFile(txtFile1.Text);
                        List<string> lines2 = ControlUtils.ReadHexFile(txtFile2.Text);

                        // mergedata
                        List<string> mergedLines = new List<string>(lines1);
                        mergedLines.AddRange(lines2);

                        // A single Intel HEX end-of-file record is appended after both files'
                        // lines.
                        string END = ":00000001FF";
                        mergedLines.Add(END);
                        // WriteToFile
                        File.WriteAllLines(saveText2.Text, mergedLines);
                    }
                    else
                    {
                        // S19 output is a plain text join of the two files, with nothing added or
                        // removed between them.
                        string text1 = File.ReadAllText(txtFile1.Text);
                        string text2 = File.ReadAllText(txtFile2.Text);

                        string mergedText = text1 + text2;
                        // WriteToFile
                        File.WriteAllText(saveText2.Text, mergedText);
                    }
                }
                else if (addr1 > addr2)
                {
                    if (addr2 + len2 > addr1)
                    {
                        MainWindowViewModel.Logger.Error(((MainWindow)Application.Current.MainWindow).FindResource("Error52"));
                        return;
                    }
                    // Mirror of the branch above: the second file is lower, so the gap runs from
                    // its end to addr1 and it is written first.
                    int len4 = addr1 - (addr2 + len2);
                    byte[] bytes = new byte[len4];
                    for (int i = 0; i < len4; i++)
                    {
                        bytes[i] = 0xFF;
                    }

                    if (fileExtension.Equals(".bin", StringComparison.OrdinalIgnoreCase))
                    {
                        using (FileStream fs3 = new FileStream(MergeFileName, FileMode.Create))
                        {
                            fs3.Write(productModels.MultiDataList[1].Data, 0, productModels.MultiDataList[1].Data.Length);
                            fs3.Write(bytes, 0, bytes.Length);
                            fs3.Write(productModels.MultiDataList[0].Data, 0, productModels.MultiDataList[0].Data.Length);
                        }
                    }
                    else if (fileExtension.Equals(".hex", StringComparison.OrdinalIgnoreCase))
                    {
                        List<string> lines1 = ControlUtils.ReadHexFile(txtFile1.Text);
                        List<string> lines2 = ControlUtils.ReadHexFile(txtFile2.Text);

                        // mergedata
                        List<string> mergedLines = new List<string>(lines2);
                        mergedLines.AddRange(lines1);

                        string END = ":00000001FF";
                        mergedLines.Add(END);
                        // WriteToFile
                        File.WriteAllLines(saveText2.Text, mergedLines);
                    }
                    else
                    {
                        string text1 = File.ReadAllText(txtFile1.Text);
                        string text2 = File.ReadAllText(txtFile2.Text);

                        // The second file's text comes first because its address is lower.
                        string mergedText = text2 + text1;
                        // WriteToFile
                        File.WriteAllText(saveText2.Text, mergedText);
                    }
                }
                else
                {
                    MainWindowViewModel.Logger.Error(((MainWindow)Application.Current.MainWindow).FindResource("Error52"));
                    return;
                }

                // Reached only after one of the write branches finished without an exception.
                MainWindowViewModel.Logger.Info(saveText2.Text + ((MainWindow)Application.Current.MainWindow).FindResource("Info29")?.ToString());
            }
            else
            {
                MainWindowViewModel.Logger.Error(((MainWindow)Application.Current.MainWindow).FindResource("Error2"));
            }  
        }
        /// <summary>
        /// Validation only: the parsed value is discarded. The text is reset to black first so a
        /// corrected entry clears an earlier red mark.
        /// </summary>
        private void MergeFileAddressLostFocus(object sender, RoutedEventArgs e)
        {
            TextBox address = (TextBox)sender;
            address.Foreground = Brushes.Black;
            try
            {
                int addr1 = Convert.ToInt32(address.Text, 16);  //out of range will report an error
            }
            catch
            {
                MainWindowViewModel.Logger.Error(((MainWindow)Application.Current.MainWindow).FindResource("Error3"));
                address.Foreground = Brushes.Red;
            }
        }
        /// <summary>
        /// Selects the first merge input, the slot stored with Index 0 in MultiDataList.
        /// </summary>
        private void MergeSelectUpdateText_Click(object sender, RoutedEventArgs e)
        {
            string filter ;
            if (isBin)
            {
                filter = "Files (*.bin) | *.bin";
            }
            else if (isHex)
            {
                filter = "Files (*.hex) | *.hex";
            }
            else
            {
                filter = "Files (*.s19) | *.s19";
            }
            txtFile1.Text = "";
            ProgFilePathText.Foreground = Brushes.Black;
            // Previously selected multi-file clear
            if (productModels.MultiDataList != null && productModels.MultiDataList.Count > 0)
            {
                foreach (var item in productModels.MultiDataList)
                {
                    if (item.Index == 0)
                    {
                        productModels.MultiDataList.Remove(item);
                        break; // Found and remove the item, so exit the loop
                    }
                }
            }
            // Clears the shared parse results and error state before the new file is read.
            productModels.DataReal = new byte[0];
            MainWindowViewModel.dfuFileList = new Dictionary<string, byte[]>();
            MainWindowViewModel.FileErrorResult = 0;
            

            OpenFileDialog openfile1 = new OpenFileDialog
            {
                Filter = filter,
                RestoreDirectory = true,
                FilterIndex = 1
            };

            if (openfile1.ShowDialog() == true)
            {
                if (!ControlUtils.FileEventFlag)
                {
                    ControlUtils.FileEvent += FileEventHandle;
                    ControlUtils.FileEventFlag = true;
                }
                txtFile1.Text = openfile1.FileName;
                MainWindowViewModel.FilePath = txtFile1.Text;
                // After a successful dialog txtFile1 is never empty, so this rejects choosing the
                // same file for both slots.
                if (txtFile1.Text == txtFile2.Text && (txtFile1.Text != "" || txtFile2.Text != ""))
                {
                    MainWindowViewModel.Logger.Error(((MainWindow)Application.Current.MainWindow).FindResource("Error61"));
                    return;
                }
                // The first file is parsed on a thread-pool thread with its path as the state
                // argument, so this handler returns at once.
                System.Threading.ThreadPool.QueueUserWorkItem(ControlUtils.MergeThreatInputFile, txtFile1.Text);
            }
        }
        /// <summary>
        /// Same check as MergeFileAddressLostFocus: any text Convert.ToInt32 can't read as base 16
        /// turns the box red.
        /// </summary>
        private void MergeFilePathUpdateTextLostFocus(object sender, RoutedEventArgs e)
        {
            TextBox address = (TextBox)sender;
            address.Foreground = Brushes.Black;
            try
            {
                int addr1 = Convert.ToInt32(address.Text, 16);  //out of range will report an error
            }
            catch
            {
                MainWindowViewModel.Logger.Error(((MainWindow)Application.Current.MainWindow).FindResource("Error3"));
                address.Foreground = Brushes.Red;
            }
        }
        /// <summary>
        /// Selects the second merge input. The slot number is the suffix of the button's name; for
        /// example, a button named MergeSelectUpdateText1 gives "1", and that number is the Index
        /// matched in MultiDataList.
        /// </summary>
        private void MergeSelectUpdateTextClick(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            string controlIndex = button.Name.Replace("MergeSelectUpdateText", "").Trim(); // Extract the index from the button's name
            // Previously selected multi-file clear
            if (productModels.MultiDataList != null && productModels.MultiDataList.Count > 0)
            {
                foreach (var item in productModels.MultiDataList)
                {
                    if (item.Index == Convert.ToInt32(controlIndex))
                    {
                        productModels.MultiDataList.Remove(item);
                        break; // Found and remove the item, so exit the loop
                    }
                }
            }
            // Only the second slot's buffer is reset here; the first file's data is left as it
            // was.
            productModels.DataRealMutil = new byte[0];
            MainWindowViewModel.FileErrorResult = 0;
            txtFile2.Text = "";

            string filter;
            if (isBin)
            {
                filter = "Files (*.bin) | *.bin";
            }
            else if (isHex)
            {
                filter = "Files (*.hex) | *.hex";
            }
            else
            {
                filter = "Files (*.s19) | *.s19";
            }

            OpenFileDialog openfile1 = new OpenFileDialog
            {
                Filter = filter,
                RestoreDirectory = true,
                FilterIndex = 1
            };

            if (openfile1.ShowDialog() == true)
            {
                if (!ControlUtils.FileEventFlag)
                {
                    ControlUtils.FileEvent += FileEventHandle;
                    ControlUtils.FileEventFlag = true;
                }
                txtFile2.Text = openfile1.FileName;
                MainWindowViewModel.FilePath = txtFile2.Text;
                if (txtFile1.Text == txtFile2.Text && (txtFile1.Text != "" || txtFile2.Text != ""))
                {
                    MainWindowViewModel.Logger.Error(((MainWindow)Application.Current.MainWindow).FindResource("Error61"));
                    return;
                }
                // Unlike the first slot, this file is parsed synchronously on the UI thread.
                ControlUtils.ThreatInputFileMutil(controlIndex);
                // For hex and S19 the second address box shows MainWindowViewModel.MultiAddress as
                // it stands after the parse call returns; in bin mode the typed address is kept.
                if(!isBin)
                {
                    MergeFilePathUpdateText1.Text = MainWindowViewModel.MultiAddress;
                }
            }
        }
        /// <summary>
        /// The start address must parse as hex and be a multiple of 4, otherwise both start-address
        /// boxes turn red and no request is sent.
        /// </summary>
        private void BtnCRCText_Click(object sender, RoutedEventArgs e)
        {
            int startAddress;
            try
            {
                startAddress = Convert.ToInt32(productModels.BeginAddress, 16);
                if (startAddress % 4 != 0)
                {
                    TxtStartAddressUpdateText.Foreground = Brushes.Red;
                    AutoTxtStartAddressUpdateText.Foreground = Brushes.Red;
                    MainWindowViewModel.Logger.Error(((MainWindow)Application.Current.MainWindow).FindResource("Error33"));
                    return;
                }
            }
            catch
            {
                TxtStartAddressUpdateText.Foreground = Brushes.Red;
                AutoTxtStartAddressUpdateText.Foreground = Brushes.Red;
                MainWindowViewModel.Logger.Error(((MainWindow)Application.Current.MainWindow).FindResource("Error3"));
                return;
            }
            // The address is split big-endian. Example: 0x08001000 becomes 08 00 10 00.
            byte[] addrBuf = new byte[4];
            addrBuf[0] = (byte)((startAddress >> 24) & 0xFF);
            addrBuf[1] = (byte)((startAddress >> 16) & 0xFF);
            addrBuf[2] = (byte)((startAddress >> 8) & 0xFF);
            addrBuf[3] = (byte)(startAddress & 0xFF);
            // The native result is mapped to one message per known code; any other value falls to
            // the generic Error46 message.
            int res = ComClass.IspCRCCheck_M(addrBuf);
            switch (res)
            {
                case (int)ERROR_FLAG_ENUM.ERROR_FLAG_SUCCESS:
                      MainWindowViewModel.Logger.Info(((MainWindow)Application.Current.MainWindow).FindResource("Info38"));
                    break;
                case (int)ERROR_FLAG_ENUM.ERROR_FLAG_FAIL:
                      MainWindowViewModel.Logger.Error(((MainWindow)Application.Current.MainWindow).FindResource("Error70"));
                    break;
                case (int)ERROR_FLAG_ENUM.ERROR_CRC_FAIL:
                      MainWindowViewModel.Logger.Error(((MainWindow)Application.Current.MainWindow).FindResource("Error66"));
                    break;
                case (int)ERROR_FLAG_ENUM.ERROR_LENGTH_FAIL:
                      MainWindowViewModel.Logger.Error(((MainWindow)Application.Current.MainWindow).FindResource("Error71"));
                    break;
                default:
                      MainWindowViewModel.Logger.Error(((MainWindow)Application.Current.MainWindow).FindResource("Error46"));
                    break;
            }
        }

        /// <summary>
        /// Returns true when the string parses as a base-16 int, logging Error3 otherwise.
        /// </summary>
        private bool KeyDataHandle(string str)
        {
            try
            {
                int data = Convert.ToInt32(str, 16); //out of range will report an error
                return true;
            }
            catch
            {
                MainWindowViewModel.Logger.Error(((MainWindow)Application.Current.MainWindow).FindResource("Error3"));
                return false;
            }
        }
        /// <summary>
        /// The box is matched to its model entry by comparing its ToolTip with F003Name. The bound
        /// model value, not the box text, is checked, and every matching entry sets the colour.
        /// </summary>
        private void KeyData_LostFocus(object sender, RoutedEventArgs e)
        {
            foreach (F003ValueModel fm in productModels.UserKeyConfigList)
            {
                if(fm.F003Name == ((TextBox)sender).ToolTip.ToString())
                {
                    if (!KeyDataHandle(fm.F003Value))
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
        /// Clears the received data view and resets the received byte count to zero.
        /// </summary>
        private void BtnClearText_Click(object sender, RoutedEventArgs e)
        {
            ReceiveDataBox.Document = new FlowDocument();
            ReceiveDataBox.Document.Blocks.Clear();
            RxLength.Text = "0";
        }
        /// <summary>
        /// Accepts only hex digits: null, empty, spaces or a 0x prefix all return false.
        /// </summary>
        private bool IsHexString(string input)
        {
            if (string.IsNullOrEmpty(input)) return false;
            return Regex.IsMatch(input, @"^[0-9a-fA-F]+$");
        }
        /// <summary>
        /// Normalises the typed hex into space-separated byte pairs and builds sendCom from them;
        /// any failure leaves sendCom null so BtnSendText_Click refuses to send.
        /// </summary>
        private void SendDataText_LostFocus(object sender, RoutedEventArgs e)
        {
            TextRange textRange = new TextRange(SendDataText.Document.ContentStart, SendDataText.Document.ContentEnd);
            textRange.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Black);
            try
            {
                string text = textRange.Text;
                // Outer whitespace is trimmed and inner spaces removed, for example "0a 1B c"
                // becomes "0a1Bc".
                string str = text.Trim().Replace(" ", "");
                if (str == string.Empty || str == "")
                {
                    return;
                }
                // Clearing sendCom here stops an earlier valid command from being sent after the
                // text became invalid.
                if (!IsHexString(str))
                {
                    sendCom = null;
                    MainWindowViewModel.Logger.Error(((MainWindow)Application.Current.MainWindow).FindResource("Error72"));
                    textRange.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Red);
                    return;
                }
                    List<string> tmpArray = new List<string>();
                text = string.Empty;
                int serLength = 0;
                // Splits into two-character pairs. With an odd length the last character becomes a
                // byte of its own: "0a1Bc" gives "0a", "1B", "c", serLength 3, the display text
                // "0A 1B C" and the bytes 0x0A 0x1B 0x0C.
                int strLength = str.Length; // handle(/2): maybe'str' is odd number
                for (int i = 0; i < strLength; i += 2)
                {
                    string characters = i + 2 <= strLength ? str.Substring(i, 2) : str.Substring(i);
                    tmpArray.Add(characters);
                    text += characters + " ";
                    serLength++;
                }
                TxLength.Text = serLength.ToString();
                text = text.Trim().ToUpper();

                // The document is replaced so the box shows the upper-case, spaced form of what
                // will be sent.
                SendDataText.Document = new FlowDocument();
                SendDataText.Document.Blocks.Clear();
                SendDataText.Document.Blocks.Add(new Paragraph(new Run(text)));

                sendCom = new byte[serLength];
                for (int i = 0; i < serLength; i++)
                {
                    sendCom[i] = Convert.ToByte(tmpArray[i], 16);
                }
            }
            catch (System.Exception ex)
            {
                sendCom = null;
                MainWindowViewModel.Logger.Error(ex.Message);
                textRange.ApplyPropertyValue(TextElement.ForegroundProperty, Brushes.Red);
            }
        }
        /// <summary>
        /// Nothing is sent until SendDataText_LostFocus has produced a non-empty sendCom.
        /// </summary>
        private void BtnSendText_Click(object sender, RoutedEventArgs e)
        {
            if (sendCom == null || (sendCom != null && sendCom.Length == 0))
            {
                MainWindowViewModel.Logger.Error(((MainWindow)Application.Current.MainWindow).FindResource("Error73"));
                return;
            }
            else
            {
                // The exchange runs on a separate thread so the window stays responsive while the
                // device answers.
                Thread comThread = new Thread(delegate ()
                {
                    try
                    {
                        if (MainWindowViewModel.IspDevice)
                        {
                            // The receive buffer is the same size as the command, so at most that
                            // many bytes can come back.
                            byte[] bytes = new byte[sendCom.Length];
                            int readlen = ComClass.Isp_Debug(sendCom, sendCom.Length, bytes, sendCom.Length);
                            if (readlen <= 0)
                            {
                                MainWindowViewModel.Logger.Warn("TxLength: " + sendCom.Length + "; RxLength: 0");
                                return;
                            }
                            string text = string.Empty;
                            for (int i = 0; i < readlen; i++)
                            {
                                // Bytes are written without zero padding, so 0x0A shows as "A"
                                // after the upper-casing below.
                                text = text + Convert.ToString(bytes[i], 16) + " ";
                            }
                            text = text.Trim().ToUpper();
                            // The received text and count are written to the controls through the
                            // Dispatcher because this code runs off the UI thread.
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                ReceiveDataBox.Document = new FlowDocument();
                                ReceiveDataBox.Document.Blocks.Clear();
                                ReceiveDataBox.Document.Blocks.Add(new Paragraph(new Run(text)));
                                RxLength.Text = readlen.ToString();
                            }));
                            MainWindowViewModel.Logger.Info("TxLength: " + sendCom.Length + "; RxLength: " + readlen);
                        }
                        else
                        {
                            MainWindowViewModel.Logger.Error(((MainWindow)Application.Current.MainWindow).FindResource("Error17"));
                        }
                    }
                    catch (System.Exception ex)
                    {
                        sendCom = null;
                        MainWindowViewModel.Logger.Error(ex.Message);
                    }
                });
                comThread.Start();
            }
        }

        /// <summary>
        /// "Common" clears M3101Flag and hides both baud rate selectors; any other item sets the
        /// flag and shows them. MergeFileBtn_Click reads this flag when choosing tabs.
        /// </summary>
        private void ComModeSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox comboX = (sender as ComboBox);
                ComboBoxItem selectComboBoxItem = comboX.SelectedItem as ComboBoxItem;
                if (selectComboBoxItem.Content.ToString().Equals("Common"))
                {
                    MainWindowViewModel.M3101Flag = false;
                    BaudrateSelect_1.Visibility = Visibility.Collapsed;
                    BaudrateSelect_2.Visibility = Visibility.Collapsed;
                }
                else
                {
                    MainWindowViewModel.M3101Flag = true;
                    MainWindowViewModel.Logger.Warn(((MainWindow)Application.Current.MainWindow).FindResource("Warn26") + "Dedicated");
                    BaudrateSelect_1.Visibility = Visibility.Visible;
                    BaudrateSelect_2.Visibility = Visibility.Visible;
                }
            }
            catch (System.Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
            }
        }

        private void ProgrammerSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Returns at once when nothing is selected, for example when refresh sets
                // SelectedItem to null before filling the list.
                if(ProgrammerSelect.Items == null || ProgrammerSelect.SelectedItem == null)
                {
                    return;
                }
                // While BootLoderUpgrate is set, each device in myDictionary is connected in turn.
                // A connected device whose GetProgFWversion returns false while CurrentFWVersion
                // is "00.99" stops the handler and leaves the flag set.
                if(BootLoderUpgrate)
                {
                    //Program upgrade
                    foreach (KeyValuePair<string, ProgClass.HID_DEVICE_INFO> item in myDictionary)
                    {
                        MainWindowViewModel.ProgDevice = ProgClass.Prog_DeviceConnect(item.Value);
                        if (MainWindowViewModel.ProgDevice) //Connection programmer
                        {
                            if (!GetProgFWversion(item.Key) && productModels.CurrentFWVersion.Equals("00.99")) //cycle upgrade
                            {
                                return;
                            }
                        }
                    }
                    // Cleared only when the loop finishes without that early return.
                    BootLoderUpgrate = false;
                }
                //Select Programmer
                string text = ((ComboBoxItem)ProgrammerSelect.SelectedItem).Content.ToString(); //SN number
                // The item's text is the key into myDictionary; a missing key or a failed connect
                // falls through to the warning below.
                if (myDictionary.ContainsKey(text))
                {
                    MainWindowViewModel.ProgDevice = ProgClass.Prog_DeviceConnect(myDictionary[text]);
                    if (MainWindowViewModel.ProgDevice) //connect programmer
                    {
                        // The firmware version check runs only when GetProgFWversion returns true
                        // for this device.
                        if (GetProgFWversion(text)) //boot firmware
                        {
                            ProgUpdateFWVersion(false); //check firmware version
                        }
                        return;
                    }
                }
                MainWindowViewModel.ProgDevice = false;
                MainWindowViewModel.Logger.Warn(((MainWindow)Application.Current.MainWindow).FindResource("Warn10"));
            }
            catch (System.Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
            }
        }
        /// <summary>
        /// Any connected programmer is disconnected first, so the list is rebuilt from a
        /// disconnected state.
        /// </summary>
        private void ProgrammerRefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindowViewModel.ProgDevice)
            {
                ProgClass.Prog_DeviceDisConnect();
                MainWindowViewModel.ProgDevice = false;
            }
            // Native callbacks and error events are registered once, guarded by
            // ProgClass.ProgClassFlag. The delegates are kept in fields so they stay referenced
            // while native code holds their function pointers.
            if (!ProgClass.ProgClassFlag)
            {
                ProgAddHandler = new CppCallBack(ProgAddUSBEventHandler);
                ProgClass.SetConnectCallBack(Marshal.GetFunctionPointerForDelegate(ProgAddHandler));

                ProgRemoveHandler = new CppCallBack(ProgRemoveUSBEventHandler);
                ProgClass.SetDisConnectCallBack(Marshal.GetFunctionPointerForDelegate(ProgRemoveHandler));

                ProgProgressValueHandler = new CppCallBack(ProgProgressValueChanged);
                ProgClass.GetProgressValueCallBack(Marshal.GetFunctionPointerForDelegate(ProgProgressValueHandler));

                ProgClass.ErrorHandleEvent += ProgErrorHandle;
                ProgClass.ErrorOfflineHandleEvent += ProgOfflineErrorHandle;
                ProgClass.ErrorOnlineHandleEvent += ProgOnlineErrorHandle;
                ProgClass.ProgClassFlag = true;
            }

            // The old device list is dropped and a new ProgClass is created before the latest
            // firmware version is copied to the model.
            ProgClass.progDevices = null;
            MainWindowViewModel.deviceProg = new ProgClass();
            productModels.LatestFWVersion = ProgClass.Programmer_FWLatestVersion;

            //Add Programmer device
            Dispatcher.Invoke(new Action(() =>
            {
                // Clearing the selection before AddProgrammerDeviceToCmb means the selection
                // handler sees null and returns instead of connecting to a stale entry.
                ProgrammerSelect.SelectedItem = null;
                AddProgrammerDeviceToCmb(); //Programmer recognition
            }));
            // The configuration is loaded once, guarded by ProgClass.ReadFlag: the defaults are
            // read when none are saved yet.
            if (!ProgClass.ReadFlag)
            {
                if (programmerConfigDatas == null)
                {
                    ReadProgDefaultConfig();
                }
                else if (programmerConfigDatas != null && programmerConfigDatas.Length == (34+1))
                {
                    byte[] data = new byte[(34+1) * 2];
                    Array.Copy(programmerConfigDatas, 0, data, (34+1), (34+1));
                    ShowConfig(data);
                    Dispatcher.Invoke(new Action(() =>
                    {
                        // The chip handling is refreshed for the currently selected chip type on
                        // the UI thread.
                        HandleProgChips(ProgrammerChipTypeSelect.SelectedItem.ToString());
                    }));
                }
                ProgClass.ReadFlag = true;
            }
        }
    }
}
