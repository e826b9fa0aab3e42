/*
 * Handles the read-data, save, cell-edit, file-load and firmware-update controls of the main
 * window, where device work runs off the UI thread and reports back through static result codes.
 * The read and save buttons create Read8BitVM or Read16BitVM after hooking ErrorHandle once to
 * their static ErrorEvent. ErrorHandle then reads MainWindowViewModel.ErrorResult on the UI
 * thread, copies finished lists into productModels, completes a pending save and re-enables the
 * read controls. File selection queues ControlUtils.ThreatInputFile on the thread pool with
 * FileEventHandle hooked to FileEvent. The update button runs the USB or serial update on a new
 * thread, and UpdateEventHandle turns UpdateErrorResult codes into messages, prompts and
 * reconnects. The saveFile, saveFileName and dc fields carry a pending save from the save button
 * into ErrorHandle and SaveFile, and beginText carries a cell's old text from BeginningEdit to
 * CellEditEnding.
 */
using BrivoBex.Language;
using BrivoBex.ViewModels;
using Microsoft.Win32;
using Panuon.UI.Silver;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrivoBex
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>

    public partial class MainWindow : WindowX
    {
        /// <summary>
        /// Handler for the read view models' ErrorEvent. Dispatcher.Invoke runs the body on the UI
        /// thread and blocks a background raiser until it is done. Cases that break fall through to
        /// the common tail, which sets progress to 100 and re-enables the five read controls. Cases
        /// 99, 100 and 30 return early and leave the controls as they are. A code that matches no
        /// case also reaches the tail.
        /// </summary>
        void ErrorHandle()
        {
            Dispatcher.Invoke(new Action(() =>
            {             
                switch (MainWindowViewModel.ErrorResult)
                {
                    // Codes 0, 10 and 20 each copy one finished list from the view model into the
                    // bound model: 0 copies DataList, 10 the 16-bit list and 20 the 8-bit list.
                    case 0://某些命令成功回调
                        {
                            productModels.DataList = MainWindowViewModel.DataList;
                            MainWindowViewModel.Logger.Info(FindResource("Info13"));
                        }
                        break;
                    case 10:
                        {
                            productModels.DataListRead16Model = MainWindowViewModel.DataListRead16Model;
                            MainWindowViewModel.Logger.Info(FindResource("Info13"));
                        }
                        break;
                    case 20:
                        {
                            productModels.DataListRead8Model = MainWindowViewModel.DataListRead8Model;
                            // A save started by SaveBtnReadText_Click sets saveFile before its
                            // 8-bit read, so that finished read goes to SaveFile, whose own log
                            // line takes the place of Info13.
                            if (saveFile)
                            {
                                SaveFile();
                            }
                            else
                            {
                                MainWindowViewModel.Logger.Info(FindResource("Info13"));
                            }
                        }
                        break;
                    case 1://发送失败
                        MainWindowViewModel.Logger.Error(FindResource("Error6"));
                        break;
                    case 2://设置读写顺序参数失败回调
                        MainWindowViewModel.Logger.Error(FindResource("Error2"));
                        break;
                    case 3://接收失败
                        // On the ProgDevice path the stale list is cleared and GetErrorCode's text
                        // is appended to the message; other devices get the plain message.
                        if (MainWindowViewModel.ProgDevice)
                        {
                            productModels.DataList = null;
                            MainWindowViewModel.Logger.Error(FindResource("Error1")?.ToString() + GetErrorCode());
                        }
                        else
                        {
                            MainWindowViewModel.Logger.Error(FindResource("Error1"));
                        }
                        break;
                    case 4://无数据
                        MainWindowViewModel.Logger.Error(FindResource("Error7"));
                        break;
                    // Code 5 logs the same no-device warning that the click handlers use.
                    case 5:
                        MainWindowViewModel.Logger.Warn(FindResource("Warn3"));
                        break;
                    // Codes 99 and 100 mark a read in progress. The read controls are disabled and
                    // the method returns before the tail, so they stay disabled until a later code
                    // reaches it.
                    case 99:
                        SubmitBtnReadText.IsEnabled = false;
                        SaveBtnReadText.IsEnabled = false;
                        Radio8ReadText.IsEnabled = false;
                        Radio16ReadText.IsEnabled = false;
                        Radio32ReadText.IsEnabled = false;
                        return;//进度条
                    case 100:
                        // Only code 100 also resets the progress bar to 0.
                        productModels.StatusValue = 0;
                        SubmitBtnReadText.IsEnabled = false;
                        SaveBtnReadText.IsEnabled = false;
                        Radio8ReadText.IsEnabled = false;
                        Radio16ReadText.IsEnabled = false;
                        Radio32ReadText.IsEnabled = false;
                        return;//进度条
                    // Code 30 writes the programmer configuration with the online flag set, using
                    // DataLengthRead parsed as hex; for example "400" gives 1024.
                    case 30:
                        {
                            ProgClass.onlineFlag = true;
                            WriteConfigOnly = true;
                            // On success progress goes back to 0. On failure only ErrorResult is
                            // set to 31. In both cases the early return means the controls are not
                            // re-enabled in this call.
                            if (WriteProgCfg(ProgClass.onlineFlag, Convert.ToInt32(productModels.DataLengthRead, 16)))
                            {
                                productModels.StatusValue = 0;
                            }
                            else
                            {
                                MainWindowViewModel.ErrorResult = 31;
                            }
                        }
                        return;
                    // Code 31 does nothing itself and falls through to the tail that re-enables
                    // the controls.
                    case 31:
                        break;
                }
                productModels.StatusValue = 100;
                SubmitBtnReadText.IsEnabled = true;
                SaveBtnReadText.IsEnabled = true;
                Radio8ReadText.IsEnabled = true;
                Radio16ReadText.IsEnabled = true;
                Radio32ReadText.IsEnabled = true;
            }));
        }
        /// <summary>
        /// Switches the display to the 8-bit grid and creates a new Read8BitVM, but only when a
        /// DFU, ISP or programmer device is present. The previous 8-bit list and the progress are
        /// cleared first, so stale rows do not show while the new result is pending.
        /// </summary>
        private void Radio8ReadText_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindowViewModel.DfuDevice == null && !MainWindowViewModel.IspDevice && !MainWindowViewModel.ProgDevice)
            {
                MainWindowViewModel.Logger.Warn(FindResource("Warn3"));
                return;
            }
            if (DgReadDataRead8Text.Visibility == Visibility.Collapsed)
            {
                DgReadDataRead8Text.Visibility = Visibility.Visible;
            }
            DgReadDataRead16Text.Visibility = Visibility.Hidden;
            DgReadDataRead32Text.Visibility = Visibility.Hidden;
            productModels.DataListRead8Model = null;
            productModels.StatusValue = 0;
            // ErrorEvent is static, so this flag keeps ErrorHandle from being added again on later
            // clicks. Without it, each click would add one more handler, and each read result
            // would be handled that many times.
            if (!Read8BitVM.ErrorEventFlag)
            {
                Read8BitVM.ErrorEvent += new Read8BitVM.Handle(ErrorHandle);
                Read8BitVM.ErrorEventFlag = true;
            }
            Read8VM = new Read8BitVM();
        }
        /// <summary>
        /// Same flow as the 8-bit handler, for the 16-bit grid and Read16BitVM, with that type's
        /// own static event and flag.
        /// </summary>
        private void Radio16ReadText_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindowViewModel.DfuDevice == null && !MainWindowViewModel.IspDevice && !MainWindowViewModel.ProgDevice)
            {
                MainWindowViewModel.Logger.Warn(FindResource("Warn3"));
                return;
            }
            if (DgReadDataRead16Text.Visibility == Visibility.Collapsed)
            {
                DgReadDataRead16Text.Visibility = Visibility.Visible;
            }
            DgReadDataRead32Text.Visibility = Visibility.Hidden;
            DgReadDataRead8Text.Visibility = Visibility.Hidden;
            productModels.DataListRead16Model = null;
            productModels.StatusValue = 0;
            if (!Read16BitVM.ErrorEventFlag)
            {
                Read16BitVM.ErrorEvent += new Read16BitVM.Handle(ErrorHandle);
                Read16BitVM.ErrorEventFlag = true;
            }
            Read16VM = new Read16BitVM();
        }

        /// <summary>
        /// 保存文件
        /// </summary>
        void SaveFile()
        {
            // A failure is logged, and the submit command and save state are put back as on
            // success, so the next 8-bit read does not try to save again.
            try
            {
                // If Datas is null, reading Length throws and the catch below logs the message.
                byte[] bytearray = productModels.Datas;//读出来的数据
                // FileMode.Create makes a new file or truncates an existing one, so the path
                // chosen in the dialog is overwritten.
                FileStream stream = new FileStream(saveFileName, FileMode.Create);//创建文件流            
                stream.Write(bytearray, 0, bytearray.Length);//写入stream流
                stream.Close();//关闭stream流写入操作
                MainWindowViewModel.Logger.Info(FindResource("Info5")?.ToString() + " " + saveFileName);
                // The submit command kept in dc by the save button is put back, and the save state
                // is reset, so later 8-bit reads only log Info13.
                productModels.SubmitCommand = dc;
                saveFileName = string.Empty;
                dc = null;
                saveFile = false;
            }
            catch (Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
                productModels.SubmitCommand = dc;
                saveFileName = string.Empty;
                dc = null;
                saveFile = false;
            }
        }

        /// <summary>
        /// Saves read data to a .bin file. After the device and length checks, the chosen path and
        /// the current submit command are kept in fields, and an 8-bit read view model is created;
        /// ErrorHandle's case 20 passes its result to SaveFile.
        /// </summary>
        private void SaveBtnReadText_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindowViewModel.DfuDevice == null && !MainWindowViewModel.IspDevice && !MainWindowViewModel.ProgDevice)
            {
                MainWindowViewModel.Logger.Warn(FindResource("Warn3"));
                return;
            }
            try
            {               
                // A non-zero result from ControlUtils.DataLengthRead means the length text was not
                // accepted, and the save stops before any dialog is shown.
                if (ControlUtils.DataLengthRead(DataLengthReadText.Text) != 0)
                {
                    MainWindowViewModel.Logger.Error(FindResource("Error6"));
                    return;
                }
                SaveFileDialog sfd = new SaveFileDialog()//创建保存文件对象
                {
                    Filter = "Files (*.bin) | *.bin"
                };
                if (sfd.ShowDialog() == true)//打开文件流成功
                {
                    // These fields are set before the Read8BitVM is created, so they are in place
                    // when ErrorHandle's case 20 checks saveFile.
                    dc = productModels.SubmitCommand;
                    saveFile = true;
                    saveFileName = sfd.FileName;
                    productModels.StatusValue = 0;
                    if (!Read8BitVM.ErrorEventFlag)
                    {
                        Read8BitVM.ErrorEvent += new Read8BitVM.Handle(ErrorHandle);
                        Read8BitVM.ErrorEventFlag = true;
                    }
                    // The new instance is not stored, unlike in Radio8ReadText_Click.
                    new Read8BitVM();
                }
            }
            catch (Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Writes one edited 32-bit cell to the device. The new text must parse as hex, the read
        /// length must be accepted, and the row's address must lie outside the options region. The
        /// value is then normalised and sent on a worker thread. A rejection for a bad value or a
        /// bad length puts beginText back into the editor.
        /// </summary>
        private void DgReadData_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction == DataGridEditAction.Cancel)
            {
                return;
            }
            string Hex = (e.EditingElement as TextBox).Text.Trim();//取出值
            int address;
            try
            {
                // This parse only validates. Convert.ToInt32 with base 16 accepts an optional 0x
                // prefix and up to eight digits, so empty text, non-hex characters or nine or more
                // digits all land in the catch.
                address = Convert.ToInt32(Hex, 16);//判断是否为字符串
            }
            catch
            {
                (e.EditingElement as TextBox).Text = beginText;
                MainWindowViewModel.Logger.Error(FindResource("Error3"));
                return;
            }
            if (ControlUtils.DataLengthRead(DataLengthReadText.Text) != 0)
            {
                (e.EditingElement as TextBox).Text = beginText;
                MainWindowViewModel.Logger.Error(FindResource("Error6"));
                return;
            }
            // After the prefix is removed, the value is left-padded to eight digits, so "0x1A"
            // becomes "1A" and then "0000001A".
            Hex = Hex.Replace("0x", "").Replace("0X", "").Trim();
            if (Hex.Length < 8)
            {
                int insertCount = 8 - Hex.Length;
                for (int i = 0; i < insertCount; i++)
                {
                    Hex = "0" + Hex;
                }
            }
            // Rows must be Read32Model, or this cast throws. From here, address holds the row's
            // address, and that is what UpdateDataReadTab receives.
            string ad = ((Read32Model)e.Row.Item).Address;
            try
            {
                address = Convert.ToInt32(ad, 16);//判断是否为字符串
                // The options region runs from OptionsStartAddress up to, but not including, start
                // plus OptionsSize. With start 1FFFF800 and size 10, rows 1FFFF800 to 1FFFF80F are
                // refused with Warn15, and nothing is written.
                if (address >= Convert.ToInt32(productModels.OptionsStartAddress, 16) && address < Convert.ToInt32(productModels.OptionsStartAddress, 16) + Convert.ToInt32(productModels.OptionsSize, 16))
                {
                    MainWindowViewModel.Logger.Warn(FindResource("Warn15"));
                    return;
                }
            }
            catch
            {
                (e.EditingElement as TextBox).Text = beginText;
                // This catch also takes parse failures of OptionsStartAddress or OptionsSize,
                // although the message names the row address.
                MainWindowViewModel.Logger.Error(ad + " : " + FindResource("Error8")?.ToString());
                return;
            }
            // The header is read here on the UI thread, because the column is a WPF object that
            // the worker thread below may not access.
            string header = e.Column.Header.ToString();
            productModels.StatusValue = 0;
            new Thread(new ThreadStart(() =>
            {
                bool flag;
                // Only DFU and ISP devices take a cell write. A programmer-only connection gets
                // Warn13, and progress is set back to 100.
                if (MainWindowViewModel.DfuDevice != null)
                {
                    flag = MainWindowViewModel.deviceUsb.UpdateDataReadTab(header, Hex, address );             
                }
                else if (MainWindowViewModel.IspDevice)
                {
                    flag = MainWindowViewModel.deviceCom.UpdateDataReadTab(header, Hex, address );
                }
                else
                {
                    MainWindowViewModel.Logger.Warn(FindResource("Warn13"));
                    productModels.StatusValue = 100;//进度条
                    return;
                }
                if (!flag)
                {
                    MainWindowViewModel.Logger.Error(FindResource("Error2"));
                }
                else
                {
                    MainWindowViewModel.Logger.Info(FindResource("Info12"));
                }
                productModels.StatusValue = 100;//进度条
            })).Start();
        }

        /// <summary>
        /// Keeps the cell's text from before the edit, so CellEditEnding can restore it when it
        /// rejects the edit. The cell content is expected to be a TextBlock.
        /// </summary>
        private void DgReadData_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            TextBlock r = e.Column.GetCellContent(e.Row) as TextBlock;
            beginText = r.Text;
        }

        /// <summary>
        /// Reports the outcome of a file load on the UI thread by reading FileErrorResult. Every
        /// message is followed by FilePath.
        /// </summary>
        void FileEventHandle()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                switch (MainWindowViewModel.FileErrorResult)
                {
                    case 0:
                        MainWindowViewModel.Logger.Info(FindResource("Info6")?.ToString()+ MainWindowViewModel.FilePath);
                        break;
                    case 1:
                        MainWindowViewModel.Logger.Error(FindResource("Error10")?.ToString() + MainWindowViewModel.FilePath);
                        break;
                    case 2:
                        MainWindowViewModel.Logger.Error(FindResource("Error11")?.ToString() + MainWindowViewModel.FilePath);
                        break;
                    case 3:
                        MainWindowViewModel.Logger.Error(FindResource("Error12")?.ToString() + MainWindowViewModel.FilePath);
                        break;
                    case 4:
                        MainWindowViewModel.Logger.Error(FindResource("Error2")?.ToString() + MainWindowViewModel.FilePath);
                        break;
                    case 5:
                        MainWindowViewModel.Logger.Error(FindResource("Error13")?.ToString() + MainWindowViewModel.FilePath);
                        break;
                    case 6:
                        MainWindowViewModel.Logger.Error(FindResource("Error14")?.ToString() + MainWindowViewModel.FilePath);
                        break;
                    case 7:
                        MainWindowViewModel.Logger.Warn(FindResource("Warn4")?.ToString() + MainWindowViewModel.FilePath);
                        break;
                    case 8:
                        // Code 8 is a load that produced an address list; the list is bound to the
                        // address panel and the panel is shown.
                        if(productModels.DfuAddressList.Count>0)
                        {
                            DfuAddrControls.ItemsSource = productModels.DfuAddressList;
                            DfuFileAddress.Visibility = Visibility.Visible;//显示地址选择
                            try
                            {
                                // UpdateLayout forces the item containers to be generated, so the
                                // check boxes can be found at once. Only the first one found is
                                // ticked, and failures such as an empty result are swallowed.
                                DfuAddrControls.UpdateLayout();
                                var itemsControlChildren = DfuAddrControls.GetChildObjects<CheckBox>("");
                                itemsControlChildren[0].IsChecked = true;//地址默认全选中
                            }
                            catch{}

                        }
                        MainWindowViewModel.Logger.Info(FindResource("Info6")?.ToString() + MainWindowViewModel.FilePath);
                        break;
                    case 9:
                        MainWindowViewModel.Logger.Error(FindResource("Error13")?.ToString() + MainWindowViewModel.FilePath);
                        break;
                }
            }));
        }
        /// <summary>
        /// Picks a firmware file and loads it in the background. Earlier file state is cleared
        /// before the dialog opens, so cancelling the dialog leaves no file selected.
        /// </summary>
        private void BtnSelectUpdateText_Click(object sender, RoutedEventArgs e)
        {
            DfuFileAddress.Visibility = Visibility.Hidden;//隐藏地址
            productModels.DfuAddressList = null;
            DfuAddrControls.ItemsSource = productModels.DfuAddressList;
            productModels.FilePathDownLoad = "";
            string type;
            // Only the first entry with Index 0 is removed. The loop stops right after Remove, so
            // the enumerator is never advanced over the changed collection.
            if (productModels.MultiDataList != null&& productModels.MultiDataList.Count>0)
            {
                //删除已加载的文件
                foreach (MultiDataModel item in productModels.MultiDataList)
                {
                    if (item.Index == 0)
                    {
                        productModels.MultiDataList.Remove(item);
                        break;
                    }
                }
            }

            productModels.DataReal = new byte[0] { };
            MainWindowViewModel.dfuFileList = new Dictionary<string, byte[]> { };
            MainWindowViewModel.FileErrorResult = 0;
            // The .dfu type is offered only when a DFU device is connected and AutoOperationFlag
            // is set.
            if (MainWindowViewModel.DfuDevice != null && AutoOperationFlag)
            {
                type = "Files (*.bin, *.hex, *.s19, *.dfu) | *.bin; *.hex; *.s19; *.dfu";
            }
            else
            {
                type = "Files (*.bin, *.hex, *.s19) | *.bin; *.hex; *.s19";
            }
            OpenFileDialog openFileDialog = new OpenFileDialog()
            {
                Filter = type,
                RestoreDirectory = true,
                FilterIndex = 1,
            };
            if (openFileDialog.ShowDialog() == true)
            {
                // FileEvent is hooked once, through its static flag, before the load is queued, so
                // FileEventHandle is already attached when the event is raised.
                if (!ControlUtils.FileEventFlag)
                {
                    ControlUtils.FileEvent += new ControlUtils.Handle(FileEventHandle);
                    ControlUtils.FileEventFlag = true;
                }
                productModels.FilePathDownLoad = openFileDialog.FileName;
                MainWindowViewModel.FilePath = productModels.FilePathDownLoad;
                // The path is passed to ControlUtils.ThreatInputFile as the thread-pool state
                // argument, so this handler returns at once while the file is read.
                System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(ControlUtils.ThreatInputFile), productModels.FilePathDownLoad);

            }
        }
        /// <summary>
        /// Turns UpdateErrorResult codes into log lines, prompts and reconnects on the UI thread.
        /// </summary>
        void UpdateEventHandle()//升级回调函数
        {
            Dispatcher.Invoke(new Action(() =>
            {            
                switch (MainWindowViewModel.UpdateErrorResult)//升级操作回调结果
                {
                    case 0:
                        break;
                    case 1:
                        MainWindowViewModel.Logger.Error(FindResource("Error20"));
                        break;
                    case 2:
                        MainWindowViewModel.Logger.Error(FindResource("Error21"));
                        break;
                    case 3:
                        MainWindowViewModel.Logger.Info(FindResource("Info7"));
                        break;
                    case 4:
                        // Dispatcher.Invoke is synchronous, so a background caller waits here
                        // until the user answers and can then read isContinueUpdate.
                        if (MessageBox.Show(FindResource("Warn6").ToString(), FindResource("Warn1").ToString(), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            MainWindowViewModel.isContinueUpdate = true;
                        }
                        else
                        {
                            MainWindowViewModel.isContinueUpdate = false;
                        }
                        break;
                    case 5:
                        MainWindowViewModel.Logger.Warn(FindResource("Warn7"));
                        break;
                    case 6:
                        MainWindowViewModel.Logger.Error(FindResource("Error22"));
                        break;
                    case 7://文件无数据            
                        MainWindowViewModel.Logger.Error(FindResource("Error23"));
                        break;
                    case 8:
                        MainWindowViewModel.Logger.Error(FindResource("Error24"));
                        // Code 8 logs Error24 and then drops the DFU device.
                        DisConnectDfuDevice();
                        break;
                    case 9:
                        MainWindowViewModel.Logger.Info(FindResource("Info8"));
                        break;
                    case 10:
                        MainWindowViewModel.Logger.Warn(FindResource("Info9"));
                        DisConnectDfuDevice();
                        //开关自动操作    
                        if (MainWindowViewModel.isStopAuto)
                        {
                            if (MainWindowViewModel.DfuDevice != null)
                            {
                                UsbRefreshBtn_Click(this, null);                        
                            }
                            else if (MainWindowViewModel.IspDevice)
                            {
                                ComRefreshBtn_Click(this, null);                           
                            }
                        }
                        break;
                    case 11:
                        MainWindowViewModel.Logger.Error(FindResource("Error25"));
                        break;
                    case 12:
                        TxtStartAddressUpdateText.Foreground = Brushes.Red;
                        AutoTxtStartAddressUpdateText.Foreground = Brushes.Red;
                        MainWindowViewModel.Logger.Error(FindResource("Error33"));
                        break;
                    case 13://重连部分

                        // Reconnect path. A DFU device is dropped and the USB list refreshed. An
                        // ISP link is closed, the UI thread sleeps for one second, and then
                        // IspReConnect runs.
                        if (MainWindowViewModel.DfuDevice != null)
                        {
                            MainWindowViewModel.Logger.Warn(FindResource("Info0"));
                            DisConnectDfuDevice();
                            UsbRefreshBtn_Click(this, null);
                        }
                        else if (MainWindowViewModel.IspDevice)
                        {
                            MainWindowViewModel.Logger.Info(FindResource("Info14"));
                            ComClass.Isp_CloseDev();
                            Thread.Sleep(1000);
                            IspReConnect();
                        }
                        break;
                }
                
            }));
        }
        /// <summary>
        /// 单一升级
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnRunUpdateText_Click(object sender, RoutedEventArgs e)
        {
            // Update options are copied from the three check boxes; .Value throws if any of them
            // is in the indeterminate state.
            MainWindowViewModel.isCheck = ChkCheck.IsChecked.Value;//是否check
            MainWindowViewModel.isRuning = ChkRun.IsChecked.Value;//是否运行
            MainWindowViewModel.isEraseAll = ChkEraseAll.IsChecked.Value;
            MainWindowViewModel.isContinueUpdate = false;
            if (string.IsNullOrEmpty(productModels.FilePathDownLoad))
            {
                MainWindowViewModel.Logger.Warn(FindResource("Warn5"));
                return;
            }
            if (string.IsNullOrEmpty(TxtStartAddressUpdateText.Text))
            {
                MainWindowViewModel.Logger.Error(FindResource("Error15"));
                return;
            }
            // The start address is checked by calling its LostFocus handler directly, which leaves
            // the result in StartAddressResult; any non-zero value stops the update here.
            TxtStartAddressUpdateText_LostFocus(this, null);
            if (StartAddressResult != 0)
            {
                return;
            }
            // Either plain image data or a DFU address list must already be loaded.
            if ((productModels.DataReal == null || productModels.DataReal.Length == 0) && (productModels.DfuAddressList == null || productModels.DfuAddressList.Count < 1))
            {
                MainWindowViewModel.Logger.Error(FindResource("Error16"));
                return;
            }
            // Unlike the read handlers, a programmer-only connection is not enough here; a DFU or
            // ISP device is required.
            if (MainWindowViewModel.DfuDevice == null && !MainWindowViewModel.IspDevice)
            {
                MainWindowViewModel.Logger.Error(FindResource("Error17"));
                return;
            }
            // A WriteProtect value of 1 or more blocks the update.
            if(MainWindowViewModel.WriteProtect >= 1)
            {
                MainWindowViewModel.Logger.Error(FindResource("Error18"));
                return;
            }
            // The run and select buttons stay disabled until the worker's final Invoke, so a
            // second update or a file change cannot start in the meantime.
            BtnRunUpdateText.IsEnabled = false;
            BtnSelectUpdateText.IsEnabled = false;
            productModels.StatusValue = 0;//进度条
            MainWindowViewModel.UpdateErrorResult = 0;
            MainWindowViewModel.Logger.Info(FindResource("Info23"));
            new Thread(new ThreadStart(() =>
            {
                // Plain data with no DFU list goes to UpdateFirmWare, and a DFU list with no plain
                // data goes through the checked addresses. If both or neither are present, nothing
                // is written and the buttons are simply re-enabled.
                if (productModels.DataReal != null && productModels.DataReal.Length != 0 && (MainWindowViewModel.dfuFileList == null || MainWindowViewModel.dfuFileList.Count < 1))
                {
                    if (MainWindowViewModel.DfuDevice != null)
                    {
                        MainWindowViewModel.deviceUsb.UpdateFirmWare();
                    }
                    else if (MainWindowViewModel.IspDevice)
                    {
                        MainWindowViewModel.deviceCom.UpdateFirmWare();
                    }
                }
                else if ((productModels.DataReal == null || productModels.DataReal.Length == 0) && MainWindowViewModel.dfuFileList != null && MainWindowViewModel.dfuFileList.Count >= 1)
                {
                    IDictionary<string, byte[]> dfuFileListTemp = new Dictionary<string, byte[]> { };
                    // The check boxes belong to the UI thread, so they are read inside
                    // Dispatcher.Invoke, which returns only after dfuFileListTemp is filled. A
                    // checked label that is not a key in dfuFileList is skipped.
                    Dispatcher.Invoke(new Action(() =>//工作线程调用界面的组件时使用 
                    {
                        var itemsControlChildren =DfuAddrControls.GetChildObjects<CheckBox>("");
                        for (int i = 0; i < itemsControlChildren.Count(); i++)
                        {
                            if (itemsControlChildren[i].IsChecked == true)
                            {
                                string str = itemsControlChildren[i].Content.ToString();
                                if (MainWindowViewModel.dfuFileList.ContainsKey(str))
                                {
                                    dfuFileListTemp.Add(str, MainWindowViewModel.dfuFileList[str]);
                                } 
                            }
                        }
                    }));                  

                    if (dfuFileListTemp.Count > 0)
                    {
                        if (MainWindowViewModel.DfuDevice != null)
                        {
                            MainWindowViewModel.deviceUsb.UpdateFirmWareDFU(dfuFileListTemp);
                        }
                        else if (MainWindowViewModel.IspDevice)
                        {
                            MainWindowViewModel.deviceCom.UpdateFirmWareDFU(dfuFileListTemp);
                        }
                        dfuFileListTemp.Clear();
                    }
                    else
                    {
                        //未选择任何地址
                        MainWindowViewModel.Logger.Error(FindResource("Error19"));
                    }       
                }
                // Runs whatever the outcome: progress goes to 100, the buttons are re-enabled, and
                // UpdateErrorResult is reset for the next run.
                Dispatcher.Invoke(new Action(() =>
                {
                    productModels.StatusValue = 100;//进度条
                    BtnRunUpdateText.IsEnabled = true;
                    BtnSelectUpdateText.IsEnabled = true;
                    MainWindowViewModel.UpdateErrorResult = 0;//回复
                }));
            })).Start();
        }
        /// <summary>
        /// 复选框反选
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EraseSelect_Click(object sender, RoutedEventArgs e)
        {
            // Inverts every erase check box and restores black text. An indeterminate (null)
            // IsChecked stays null, because ! on bool? keeps null. Any exception is swallowed.
            try
            {
                var itemsControlChildren = EraseItemsControl.GetChildObjects<CheckBox>("");

                foreach (CheckBox item in itemsControlChildren)
                {
                    item.IsChecked = !item.IsChecked;//如果是checked转换为false
                    item.Foreground = new SolidColorBrush(Colors.Black);//字体恢复原色
                }
            }
            catch { }
        }
        /// <summary>
        /// 获取选中checkbox的address统一异步擦除
        /// </summary>        
        private void GetAddress(List<string> address)
        {
           
            // Appends, without clearing, the text before the first '-' of each checked box's label
            // to the caller's list. For example, "08000000-08000FFF" adds "08000000", and a label
            // with no '-' is added whole.
            var itemsControlChildren = EraseItemsControl.GetChildObjects<CheckBox>("");

            for (int i = 0; i < itemsControlChildren.Count(); i++)
            {
                if (itemsControlChildren[i].IsChecked == true)
                {
                    string str = itemsControlChildren[i].Content.ToString();
                    string[] strtto = str.Split('-');
                    address.Add(strtto[0]);
                }
            }
        }
    }
}
