/*
 * Runs the memory-read tab and the download-file picker of the main window. The 8-, 16- and 32-bit
 * radio handlers and the save button each subscribe ErrorHandle once to a static ErrorEvent, clear
 * a list, set StatusValue to 0 and create a read view model. ErrorHandle then reads the shared
 * MainWindowViewModel.ErrorResult code on the UI thread, publishes the finished list and
 * re-enables the tab's controls. Cell edits are validated here and written on a worker thread.
 * File loading and update progress come back as FileErrorResult and UpdateErrorResult codes, which
 * FileEventHandle and UpdateEventHandle turn into log lines and UI changes.
 */
using Panuon.UI.Silver;
using System.Windows;
using BrivoBex.ViewModels;
using System;
using Microsoft.Win32;
using System.IO;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq.Expressions;
using System.Security.Policy;
using System.Windows.Documents;

namespace BrivoBex
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : WindowX
    {
        /// <summary>
        /// With a Link device connected the text is not validated here and Readlinkdata runs
        /// instead. Otherwise ControlUtils.DataLengthRead returns a status code. The text is
        /// painted red first, so every non-zero code, including codes the switch does not list,
        /// leaves it red; only 0 turns it back to black.
        /// </summary>
        private void DataLengthReadText_LostFocus(object sender, RoutedEventArgs e)
        {

            if (MainWindowViewModel.LinkDevice)
            {
                Readlinkdata();
            }
            else
            {
                int result = ControlUtils.DataLengthRead(DataLengthReadText.Text);
                DataLengthReadText.Foreground = System.Windows.Media.Brushes.Red;
                switch (result)
                {
                    case 0:
                        DataLengthReadText.Foreground = System.Windows.Media.Brushes.Black;
                        break;
                    // Codes 1 and 3 share one message; any other unlisted non-zero code keeps the
                    // red text but logs nothing.
                    case 1:
                    case 3:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error4"));
                        break;
                    case 2:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error5"));
                        break;
                    case 4:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error3"));
                        break;
                }
            }
        }


        /// <summary>
        /// Switches the read tab to the 32-bit grid and starts a new 32-bit read. Unless a DFU,
        /// ISP, programmer or Link device is connected, it only logs a warning.
        /// </summary>
        private void Radio32ReadText_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindowViewModel.DfuDevice == null && !MainWindowViewModel.IspDevice && !MainWindowViewModel.ProgDevice && !MainWindowViewModel.LinkDevice)
            {
                MainWindowViewModel.Logger.Warn(this.FindResource("Warn3"));
                return;
            }

            if (DgReadDataRead32Text.Visibility == Visibility.Collapsed)
            {
                DgReadDataRead32Text.Visibility = Visibility.Visible;
            }
            DgReadDataRead16Text.Visibility = Visibility.Collapsed;
            DgReadDataRead8Text.Visibility = Visibility.Collapsed;

            // Clearing the list means the grid stays empty until ErrorHandle sees code 0 and
            // copies MainWindowViewModel.DataList in. StatusValue 0 marks the read as running
            // until ErrorHandle sets it to 100.
            productModels.DataList = null;
            productModels.StatusValue = 0;
            // ErrorEvent is accessed through the type, and the flag records that ErrorHandle is
            // already attached; subscribing on every click would make each raise run ErrorHandle
            // once per earlier click.
            if (!Read32BitVM.ErrorEventFlag)
            {
                Read32BitVM.ErrorEvent += ErrorHandle;
                Read32BitVM.ErrorEventFlag = true;
            }
            Read32VM = new Read32BitVM();
        }
        /// <summary>
        /// Central completion handler for the read view models. Codes 0, 10 and 20 publish the 32-,
        /// 16- and 8-bit result lists, and most other codes log a resource message. Codes 100 and
        /// 99 disable the controls and return, and code 30 returns without touching them. Every
        /// other value ends by setting StatusValue to 100 and re-enabling the submit, save and
        /// width buttons.
        /// </summary>
        private void ErrorHandle()
        {

            //当另一个线程需要操作UI线程时
            this.Dispatcher.Invoke(() =>
            {
                
                switch (MainWindowViewModel.ErrorResult)
                {

                    case 0:
                        productModels.DataList = MainWindowViewModel.DataList;
                        MainWindowViewModel.Logger.Info(this.FindResource("Info13"));
                        break;
                    case 10:
                        productModels.DataListRead16Model = MainWindowViewModel.DataListRead16Model;
                        MainWindowViewModel.Logger.Info(this.FindResource("Info13"));
                        break;
                    case 20:
                        productModels.DataListRead8Model = MainWindowViewModel.DataListRead8Model;
                        // Code 20 also ends a save started by SaveBtnReadText_Click: with saveFile
                        // set, the bytes are written to disk instead of logging the read message.
                        if (saveFile)
                        {
                            SaveFile();
                        }
                        else
                        {
                            MainWindowViewModel.Logger.Info(this.FindResource("Info13"));
                        }
                        break;
                    case 1:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error6"));
                        break;
                    case 2:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error2"));
                        break;
                    case 3:
                        // With a programmer device, GetErrorCode is appended to the logged text.
                        // With a programmer or Link device the 32-bit list is also cleared; other
                        // devices keep the current list.
                        if (MainWindowViewModel.ProgDevice)
                        { 
                            productModels.DataList = null;
                            MainWindowViewModel.Logger.Error(this.FindResource("Error1")?.ToString() + GetErrorCode());

                        }
                        else if (MainWindowViewModel.LinkDevice)
                        {
                            productModels.DataList = null;
                            MainWindowViewModel.Logger.Error(this.FindResource("Error1"));
                        }
                        else
                        {
                            MainWindowViewModel.Logger.Error(this.FindResource("Error1"));
                        }
                        break;
                    case 4:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error7"));
                        break;
                    case 5:
                        MainWindowViewModel.Logger.Warn(this.FindResource("Warn3"));
                        break;
                    case 6:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error62"));
                        break;
                    case 7:
                        MainWindowViewModel.Logger.Error(this.FindResource("Warn10"));
                        break;
                    case 8:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error63"));
                        break;
                    // Code 100 resets progress and disables all five read-tab buttons until a
                    // later code re-enables them.
                    case 100:
                        productModels.StatusValue = 0;
                        SubmitBtnReadText.IsEnabled = false;
                        SaveBtnReadText.IsEnabled = false;
                        Radio8ReadText.IsEnabled = false;
                        Radio16ReadText.IsEnabled = false;
                        Radio32ReadText.IsEnabled = false;
                        return;
                    // Code 30 writes the programmer configuration using the read length parsed as
                    // hex; for example, DataLengthRead "400" passes 1024. On success StatusValue
                    // drops to 0. On failure 31 is stored in the shared ErrorResult, but because
                    // this branch returns, this call does not act on that 31.
                    case 30:
                        ProgClass.onlineFlag = true;
                        WriteConfigOnly = true;
                        if (WriteProgCfg(ProgClass.onlineFlag,Convert.ToInt32(productModels.DataLengthRead,16)))
                        {
                            productModels.StatusValue = 0;
                        }
                        else
                        {
                            MainWindowViewModel.ErrorResult=31;
                        }
                        return;
                    // Code 31 does the re-enable step here because the check below skips 31.
                    case 31:
                        productModels.StatusValue = 100;
                        SubmitBtnReadText.IsEnabled = true;
                        SaveBtnReadText.IsEnabled = true;
                        Radio8ReadText.IsEnabled = true;
                        Radio16ReadText.IsEnabled = true;
                        Radio32ReadText.IsEnabled = true;
                        break;
                    // Same lock-out as code 100, but StatusValue is left unchanged.
                    case 99:                        
                        SubmitBtnReadText.IsEnabled = false;
                        SaveBtnReadText.IsEnabled = false;
                        Radio8ReadText.IsEnabled = false;
                        Radio16ReadText.IsEnabled = false;
                        Radio32ReadText.IsEnabled = false;
                        return;

                }

                // Every code that did not return above reaches this re-enable step, including
                // values the switch does not list.
                if (MainWindowViewModel.ErrorResult != 31)
                {
                    productModels.StatusValue = 100;
                    SubmitBtnReadText.IsEnabled = true;
                    SaveBtnReadText.IsEnabled = true;
                    Radio8ReadText.IsEnabled = true;
                    Radio16ReadText.IsEnabled = true;
                    Radio32ReadText.IsEnabled = true;

                }
            });
        }

        /// <summary>
        /// Same flow as the 32-bit handler, but for the 8-bit grid; ErrorHandle copies
        /// DataListRead8Model back when it sees code 20.
        /// </summary>
        private void Radio8ReadText_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindowViewModel.DfuDevice == null && !MainWindowViewModel.IspDevice && !MainWindowViewModel.ProgDevice && !MainWindowViewModel.LinkDevice)
            {
                MainWindowViewModel.Logger.Warn(this.FindResource("Warn3"));
                return;
            }

            if (DgReadDataRead8Text.Visibility == Visibility.Collapsed)
            {
                DgReadDataRead8Text.Visibility = Visibility.Visible;
            }
            DgReadDataRead16Text.Visibility = Visibility.Collapsed;
            DgReadDataRead32Text.Visibility = Visibility.Collapsed;
            productModels.DataListRead8Model = null;
            productModels.StatusValue = 0;
            // SaveBtnReadText_Click uses the same one-time subscription, because it also creates
            // Read8BitVM instances and relies on this handler.
            if (!Read8BitVM.ErrorEventFlag)
            {
                Read8BitVM.ErrorEvent += ErrorHandle;
                Read8BitVM.ErrorEventFlag = true;
            }
            Read8VM = new Read8BitVM();

        }

        /// <summary>
        /// Same flow for the 16-bit grid; ErrorHandle copies DataListRead16Model back when it sees
        /// code 10.
        /// </summary>
        private void Radio16ReadText_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindowViewModel.DfuDevice == null && !MainWindowViewModel.IspDevice && !MainWindowViewModel.ProgDevice && !MainWindowViewModel.LinkDevice)
            {
                MainWindowViewModel.Logger.Warn(this.FindResource("Warn3"));
                return;
            }

            if (DgReadDataRead16Text.Visibility == Visibility.Collapsed)
            {
                DgReadDataRead16Text.Visibility = Visibility.Visible;
            }
            DgReadDataRead32Text.Visibility = Visibility.Collapsed;
            DgReadDataRead8Text.Visibility = Visibility.Collapsed;
            productModels.DataListRead16Model = null;
            productModels.StatusValue = 0;
            if (!Read16BitVM.ErrorEventFlag)
            {
                Read16BitVM.ErrorEvent += ErrorHandle;
                Read16BitVM.ErrorEventFlag = true;
            }
            Read16VM = new Read16BitVM();
        }
        /// <summary>
        /// Writes the whole productModels.Datas buffer to saveFileName; reached from ErrorHandle
        /// when the 8-bit read for a pending save completes. Any exception is logged and the save
        /// state is cleared.
        /// </summary>
        void SaveFile()
        {
            try
            {
                // The whole Datas array is written, so the file length is Datas.Length.
                byte[] b = productModels.Datas;
                // FileMode.Create replaces an existing file of the same name.
                FileStream fs = new FileStream(saveFileName, FileMode.Create);
                fs.Write(b, 0, b.Length);
                fs.Close();
                MainWindowViewModel.Logger.Info(this.FindResource("Info5")?.ToString() + " " + saveFileName);
                // This restores the submit command that SaveBtnReadText_Click parked in dc and
                // clears the save state, so the next code-20 result only logs Info13 instead of
                // writing again.
                productModels.SubmitCommand = dc;
                saveFileName = string.Empty;
                dc = null;
                saveFile = false;
                
            }
            catch (Exception ex)
            {
                // The failure path resets the same state as the success path, so a failed write
                // does not leave saveFile set.
                MainWindowViewModel.Logger.Error(ex.Message);
                productModels.SubmitCommand = dc;
                saveFileName = string.Empty;
                dc = null;
                saveFile = false;
            }
        }

        /// <summary>
        /// Saves device memory to a .bin file, but only after the typed length passes
        /// DataLengthRead with code 0. Link devices save through a command line sent to the running
        /// process. Other devices start an 8-bit read whose code 20 in ErrorHandle triggers
        /// SaveFile.
        /// </summary>
        private void SaveBtnReadText_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindowViewModel.DfuDevice == null && !MainWindowViewModel.IspDevice && !MainWindowViewModel.ProgDevice && !MainWindowViewModel.LinkDevice)
            {
                MainWindowViewModel.Logger.Warn(this.FindResource("Warn3"));
                return;
            }
            try
            {
                int result = ControlUtils.DataLengthRead(DataLengthReadText.Text);
                if (result != 0)
                {
                    MainWindowViewModel.Logger.Error(this.FindResource("Error6"));
                    return;
                }
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.Filter = "Files (*.bin) | *.bin";
                if (dlg.ShowDialog() == true)
                {
                    if (MainWindowViewModel.LinkDevice)
                    {
                        saveFileName = dlg.FileName;
                        // The pattern matches any character from U+4E00 to U+9FA5 (the CJK unified
                        // ideograph block), so a path containing such a character is refused
                        // before any command is sent.
                        bool rel = Regex.IsMatch(saveFileName, @"[\u4e00-\u9fa5]");
                        if (rel)
                        {
                            MainWindowViewModel.Logger.Error(this.FindResource("Error59"));
                            return;
                        }
                        // The command is "savemem", the address text, the length text and the
                        // path, separated by single spaces; for example, address 0, length 100 and
                        // C:\a.bin give "savemem 0 100 C:\a.bin".
                        string str = "savemem " + AddressReadText.Text + " " + DataLengthReadText.Text + " " + saveFileName;
                        this.process.StandardInput.WriteLine(str);
                        return;
                    }
                    // The current submit command is parked in dc for SaveFile to restore. The
                    // saveFile flag tells ErrorHandle to write the file when the 8-bit read
                    // reports code 20.
                    dc = productModels.SubmitCommand;
                    saveFile = true;
                    saveFileName = dlg.FileName;

                    productModels.StatusValue = 0;
                    if (!Read8BitVM.ErrorEventFlag)
                    {
                        Read8BitVM.ErrorEvent += ErrorHandle;
                        Read8BitVM.ErrorEventFlag = true;
                    }

                    // The instance is not kept in Read8VM; its outcome is handled through the
                    // ErrorHandle subscription above.
                    new Read8BitVM();
                }
            }
            catch (Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Validates and writes one edited 32-bit cell. The text must parse as hex, the read length
        /// must be valid and the row address must lie outside the options area. The write then runs
        /// on a new thread through the DFU or ISP device.
        /// </summary>
        private void DgReadData_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction == DataGridEditAction.Cancel)
            {
                return;
            }
            var editingElement = e.EditingElement as TextBox;
            string inputText = editingElement.Text.Trim();
            int ints;
            try
            {

                // Convert.ToInt32 with base 16 accepts an optional 0x prefix, so "0x1A" and "1A"
                // both pass. This parse only validates the input, because ints is overwritten with
                // the row address below.
                ints = Convert.ToInt32(inputText, 16);
            }
            catch
            {
                editingElement.Text = this.beginText;
                MainWindowViewModel.Logger.Error(this.FindResource("Error3"));
                return;
            }
            int r = ControlUtils.DataLengthRead(DataLengthReadText.Text);
            if (r != 0)
            {
                editingElement.Text = this.beginText;
                MainWindowViewModel.Logger.Error(this.FindResource("Error6"));
                return;
            }

            // Strips any prefix and left-pads to eight hex digits; for example, "0x1A" becomes
            // "1A" and then "0000001A".
            inputText = inputText.Replace("0x", "").Replace("0X", "").Trim();

            if (inputText.Length < 8)
            {
                for (int i = 0, k = 8 - inputText.Length; i < k; i++)
                {
                    inputText = "0" + inputText;
                }
            }

            string address = ((Read32Model)e.Row.Item).Address;

            try
            {
                ints = Convert.ToInt32(address, 16);

                // Rejects addresses in the half-open range from OptionsStartAddress to start plus
                // OptionsSize, both read as hex; with start "100" and size "10", addresses 0x100
                // to 0x10F are refused. Unlike the other checks, this one only warns and leaves
                // the edited text in the cell.
                if (ints >= Convert.ToInt32(productModels.OptionsStartAddress, 16) && ints < Convert.ToInt32(productModels.OptionsStartAddress, 16) + Convert.ToInt32(productModels.OptionsSize, 16))
                {
                    MainWindowViewModel.Logger.Warn(this.FindResource("Warn15"));
                    return;
                }

            }
            catch
            {
                // Reached when the row address or either options value is not valid hex; the cell
                // gets back its pre-edit text.
                editingElement.Text = this.beginText;
                MainWindowViewModel.Logger.Error(address + " : " + this.FindResource("Error8")?.ToString());
                
                return;
            }

            // The column header is captured on the UI thread before the worker starts. It is
            // passed to UpdateDataReadTab along with the padded value and ints, which now holds
            // the row address.
            string header = e.Column.Header.ToString();
            productModels.StatusValue = 0;
            new Thread(new ThreadStart(()=> {
                bool result;
                // Only DFU and ISP devices take cell writes; for any other device the thread warns
                // and sets StatusValue back to 100 without writing.
                if (MainWindowViewModel.DfuDevice != null)
                {
                    result=MainWindowViewModel.deviceUsb.UpdateDataReadTab(header, inputText,ints); 
                }else if(MainWindowViewModel.IspDevice)
                {
                    result = MainWindowViewModel.deviceCom.UpdateDataReadTab(header, inputText, ints);
                }
                else
                {
                    MainWindowViewModel.Logger.Warn(this.FindResource("Warn13"));
                    productModels.StatusValue = 100;

                    return;
                }
                if (!result)
                {
                    MainWindowViewModel.Logger.Error(this.FindResource("Error2"));
                }
                else
                {
                    MainWindowViewModel.Logger.Info(this.FindResource("Info12"));
                }
                productModels.StatusValue = 100;
            })).Start();

        }

        /// <summary>
        /// Keeps the displayed cell text so CellEditEnding can put it back when validation fails.
        /// </summary>
        private void DgReadData_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {

            beginText = (e.Column.GetCellContent(e.Row) as TextBlock).Text;

        }

        /// <summary>
        /// Turns the file-load result code into a log line with the file path appended, on the UI
        /// thread; unlisted codes log nothing.
        /// </summary>
        private void FileEventHandle()
        {

            //当另一个线程需要操作UI线程时
            this.Dispatcher.Invoke(() =>
            {

                switch (MainWindowViewModel.FileErrorResult)
                {
                    case 0:
                        MainWindowViewModel.Logger.Info(this.FindResource("Info6")?.ToString() + MainWindowViewModel.FilePath);
                        break;
                    case 1:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error10")?.ToString() + MainWindowViewModel.FilePath);
                        break;
                    case 2:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error11")?.ToString() + MainWindowViewModel.FilePath);
                        break;
                    case 3:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error12")?.ToString() + MainWindowViewModel.FilePath);
                        break;
                    case 4:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error2")?.ToString() + MainWindowViewModel.FilePath);
                        break;
                    case 5:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error13")?.ToString() + MainWindowViewModel.FilePath);
                        break;
                    case 6:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error14")?.ToString() + MainWindowViewModel.FilePath);
                        break;
                    case 7:
                        MainWindowViewModel.Logger.Warn(this.FindResource("Warn4")?.ToString() + MainWindowViewModel.FilePath);
                        break;
                    // Code 8 also shows the DFU file's addresses as check boxes and ticks the
                    // first one. UpdateLayout makes WPF generate the item containers so the check
                    // boxes can be found at once. If none is found, indexing [0] throws, the empty
                    // catch swallows it, and nothing is checked.
                    case 8:
                        if (productModels.DfuAddressList.Count > 0)
                        {
                            DfuAddrControls.ItemsSource= productModels.DfuAddressList;
                            DfuFileAddress.Visibility = Visibility.Visible;
                            try
                            {
                                DfuAddrControls.UpdateLayout();
                                List<CheckBox> checkBoxes = ControlUtils.GetChildObjects<CheckBox>(DfuAddrControls, "");
                                checkBoxes[0].IsChecked = true;
                            }
                            catch
                            {

                            }

                        }
                        MainWindowViewModel.Logger.Info(this.FindResource("Info6")?.ToString() + MainWindowViewModel.FilePath);

                        break;
                    case 9:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error13")?.ToString() + MainWindowViewModel.FilePath);
                        break;


                }

            });
        }


        /// <summary>
        /// Picks a firmware file and loads it in the background. All earlier selection state is
        /// cleared before the dialog opens, so cancelling leaves no file chosen.
        /// </summary>
        private void BtnSelectUpdateText_Click(object sender, RoutedEventArgs e)
        {
            DfuFileAddress.Visibility = Visibility.Collapsed;
            productModels.DfuAddressList = null;
            DfuAddrControls.ItemsSource = productModels.DfuAddressList;
            productModels.FilePathDownLoad = "";
            // Only the first entry with Index 0 is removed. The break ends the loop right after
            // Remove, because standard .NET collections throw if enumeration continues after a
            // change.
            if (productModels.MultiDataList != null && productModels.MultiDataList.Count > 0)
            {
                foreach (var item in productModels.MultiDataList)
                {
                    if (item.Index == 0)
                    {
                        productModels.MultiDataList.Remove(item);
                        break;
                    }
                }
            }
            productModels.DataReal = new byte[] { };
            MainWindowViewModel.dfuFileList = new Dictionary<string, byte[]>();
            MainWindowViewModel.FileErrorResult = 0;
            string filter;
            // The .dfu extension is offered only for a DFU device while AutoOperationFlag is set.
            // Link devices get bin and hex; all other cases get bin, hex and s19.
            if (MainWindowViewModel.DfuDevice != null&&AutoOperationFlag)
            {
                filter = "Files (*.bin, *.hex, *.s19, *.dfu) | *.bin; *.hex; *.s19; *.dfu";
            }
            else
            {
                if (MainWindowViewModel.LinkDevice)
                {
                    filter = "Files (*.bin, *.hex) | *.bin; *.hex";
                }
                else
                {
                    filter = "Files (*.bin, *.hex, *.s19) | *.bin; *.hex; *.s19";
                }

            }

            OpenFileDialog dlg = new OpenFileDialog()
            {
                Filter = filter,
                RestoreDirectory = true,
                FilterIndex = 1
            };
            

            if (dlg.ShowDialog() == true)
            {
                // Subscribed only once, like the read events, so each FileEvent raise runs
                // FileEventHandle a single time.
                if (!ControlUtils.FileEventFlag)
                {
                    ControlUtils.FileEvent += FileEventHandle;
                    ControlUtils.FileEventFlag = true;
                }
                productModels.FilePathDownLoad = dlg.FileName;
                MainWindowViewModel.FilePath = productModels.FilePathDownLoad;
                if (MainWindowViewModel.LinkDevice)
                {
                    // Same CJK-ideograph check as the save path; a matching path is rejected
                    // before loading starts.
                    bool rel = Regex.IsMatch(MainWindowViewModel.FilePath, @"[\u4e00-\u9fa5]");
                    if (rel)
                    {
                        MainWindowViewModel.Logger.Error(this.FindResource("Error59"));
                        return;
                    }
                    // The data-address input is enabled only for .bin files; the extension is
                    // lower-cased first, so ".BIN" also counts.
                    productModels.DataAddressIsEnabled = false;
                    string extension = Path.GetExtension(productModels.FilePathDownLoad);
                    if (extension.ToLower().Equals(".bin"))
                    {
                        productModels.DataAddressIsEnabled = true;
                    }
                }
                // ThreatInputFile gets the path as its state object on a pool thread;
                // FileEventHandle reads FileErrorResult when FileEvent is raised.
                ThreadPool.QueueUserWorkItem(new WaitCallback(ControlUtils.ThreatInputFile), productModels.FilePathDownLoad);
            }
        }
        /// <summary>
        /// Maps MainWindowViewModel.UpdateErrorResult to log messages and device actions on the UI
        /// thread; code 0 and unlisted codes do nothing.
        /// </summary>
        private void UpdateEventHandle()
        {

            //当另一个线程需要操作UI线程时
            this.Dispatcher.Invoke(() => {

                switch (MainWindowViewModel.UpdateErrorResult)
                {
                    case 0:
                        break;
                    case 1:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error20"));
                        break;
                    case 2:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error21"));
                        break;
                    case 3:
                        MainWindowViewModel.Logger.Info(this.FindResource("Info7"));
                        break;

                    case 4:

                        // Dispatcher.Invoke waits for the delegate to finish, so isContinueUpdate
                        // is already set from the user's Yes/No answer when the raising thread
                        // resumes.
                        if (MessageBox.Show(this.FindResource("Warn6").ToString(), this.FindResource("Warn1").ToString(), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            MainWindowViewModel.isContinueUpdate = true;
                        }
                        else
                        {
                            MainWindowViewModel.isContinueUpdate = false;
                        }
                        break;

                    case 5:
                        MainWindowViewModel.Logger.Warn(this.FindResource("Warn7"));
                        break;
                    case 6:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error22"));
                        break;

                    case 7:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error23"));
                        break;
                    case 8:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error24"));
                        DisConnectDfuDevice();
                        break;

                    case 9:
                        MainWindowViewModel.Logger.Info(this.FindResource("Info8"));
                        break;
                    case 10:
                        // Code 10 disconnects the DFU device. When isStopAuto is set, it then
                        // refreshes the USB or COM device list, depending on which kind is still
                        // recorded as connected.
                        MainWindowViewModel.Logger.Warn(this.FindResource("Info9"));
                        DisConnectDfuDevice();
                        if (MainWindowViewModel.isStopAuto)
                        {
                            if (MainWindowViewModel.DfuDevice != null)
                            {
                                this.UsbRefreshBtn_Click(this, null);
                            }
                            else if (MainWindowViewModel.IspDevice)
                            {
                                this.ComRefreshBtn_Click(this, null);
                            }

                        }
                        break;

                    case 11:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error25"));
                        break;

                    case 12:
                        // Code 12 marks both the manual and the automatic start-address fields
                        // red.
                        TxtStartAddressUpdateText.Foreground = Brushes.Red;
                        AutoTxtStartAddressUpdateText.Foreground = Brushes.Red;
                        MainWindowViewModel.Logger.Error(this.FindResource("Error33"));
                        break;

                    case 13:

                        // Code 13 reconnects. A DFU device is disconnected and the USB list
                        // refreshed; an ISP device is closed, and IspReConnect runs after a
                        // one-second pause. The pause runs inside Invoke on the UI thread, so the
                        // window does not respond during it.
                        if (MainWindowViewModel.DfuDevice != null) 
                        {
                            MainWindowViewModel.Logger.Warn(this.FindResource("Info0"));
                            this.DisConnectDfuDevice();
                            this.UsbRefreshBtn_Click(this, null);
                        }
                        else if(MainWindowViewModel.IspDevice)
                        {
                            MainWindowViewModel.Logger.Info(this.FindResource("Info14"));
                            ComClass.Isp_CloseDev();
                            System.Threading.Thread.Sleep(1000);
                            IspReConnect();
                        }
                        break;
                    case 14:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error67"));
                        break;
                    case 15:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error68"));
                        break;
                    case 16:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error69"));
                        break;
                    case 17:
                        MainWindowViewModel.Logger.Error(this.FindResource("Error18"));
                        break;
                }

            });
        }
    }
}
