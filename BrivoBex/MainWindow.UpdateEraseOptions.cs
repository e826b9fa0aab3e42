/*
 * Handles the main window's firmware download, flash erase and option-byte buttons, picking a
 * transport from whichever of MainWindowViewModel.DfuDevice, IspDevice, LinkDevice or ProgDevice
 * is set. Long operations run on a new background thread, report progress through
 * productModels.StatusValue from 0 to 100, and post UI changes back through Dispatcher.Invoke.
 * Selected erase first gathers start addresses from the ticked "start-end" check boxes with
 * GetAddress, screens them with IsWriteProtect, then erases over USB DFU or serial ISP. Option
 * bytes are read or filled with per-device patterns, then printed as 32-bit words through the
 * logger, and the last helpers validate hex text and clear bits in a byte.
 */
using BrivoBex.ViewModels;
using NLog;
using Panuon.UI.Silver;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrivoBex
{
    public partial class MainWindow : WindowX
    {
        /// <summary>
        /// Starts a firmware write after validating inputs on the UI thread; the device call itself
        /// runs on a worker thread so the window stays responsive.
        /// </summary>
        private void BtnRunUpdateText_Click(object sender, RoutedEventArgs e)
        {
            // The check box choices are copied into static view-model flags before any validation,
            // so they are updated even when a check below returns early.
            MainWindowViewModel.isCheck = ChkCheck.IsChecked.Value;
            MainWindowViewModel.isRuning = ChkRun.IsChecked.Value;
            MainWindowViewModel.isEraseAll = ChkEraseAll.IsChecked.Value;
            MainWindowViewModel.isContinueUpdate = false;
            
            // The download check box only counts when M3101Flag is set and deviceType is 0;
            // otherwise isCrcDownload keeps whatever value it had before.
            if (MainWindowViewModel.M3101Flag && MainWindowViewModel.deviceType == 0)
            {
                MainWindowViewModel.isCrcDownload = ChkDownload.IsChecked.Value;
            }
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
            // The address text is kept for the link path's .bin load command, then the lost-focus
            // handler is called directly to validate it, and a nonzero StartAddressResult from it
            // stops the run.
            binloadaddress= TxtStartAddressUpdateText.Text;
            TxtStartAddressUpdateText_LostFocus(this,null);
            if (StartAddressResult != 0)
            {
                return;
            }
            // Either raw binary data or a DFU address list must be present; with neither there is
            // nothing to write.
            if ((productModels.DataReal == null || productModels.DataReal.Length == 0) && (productModels.DfuAddressList == null || productModels.DfuAddressList.Count < 1))
            {
                MainWindowViewModel.Logger.Error(FindResource("Error16"));
                return;
            }
            // At least one connection kind must be present, or the worker would have no branch to
            // take.
            if (MainWindowViewModel.DfuDevice == null && !MainWindowViewModel.IspDevice && !MainWindowViewModel.LinkDevice)
            {
                MainWindowViewModel.Logger.Error(FindResource("Error17"));
                return;
            }

            // Both buttons stay disabled until the worker re-enables them through the dispatcher,
            // so a second run cannot be started while this one is going.
            BtnRunUpdateText.IsEnabled = false;
            BtnSelectUpdateText.IsEnabled = false;
            productModels.StatusValue = 0;
            MainWindowViewModel.UpdateErrorResult = 0;
            MainWindowViewModel.Logger.Info(FindResource("Info23"));
            new Thread(delegate ()
            {
                // Link path: a load command line is written to the standard input of process; only
                // .bin files get the start address appended. For file app.bin and address text
                // 8000 the line is "load app.bin 8000". StatusValue is set to 10 right after
                // writing, without waiting for any reply.
                if(MainWindowViewModel.LinkDevice)
                {
                    string thisfilename = Path.GetExtension(productModels.FilePathDownLoad);
                    if (thisfilename.ToLower().Equals(".bin"))
                    {
                        string cmd = "load " + productModels.FilePathDownLoad + " " + binloadaddress;
                        process.StandardInput.WriteLine(cmd);
                    }
                    else
                    {
                        string cmd = "load " + productModels.FilePathDownLoad;
                        process.StandardInput.WriteLine(cmd);
                    }
                    productModels.StatusValue = 10;
                }
                else
                {
                    
                    //bin文件
                    if (productModels.DataReal != null && productModels.DataReal.Length != 0 && (MainWindowViewModel.dfuFileList == null || MainWindowViewModel.dfuFileList.Count < 1))
                    {
                        // Raw data is only written when no DFU file list exists, and USB DFU is
                        // chosen over serial ISP when both are present.
                        if (MainWindowViewModel.DfuDevice != null)
                        {
                            //Updating via USB routine, other routine can be added here
                            MainWindowViewModel.deviceUsb.UpdateFirmWare(productModels.BeginAddress, productModels.DataReal, AutoOperationFlag);
                        }
                        else if (MainWindowViewModel.IspDevice)
                        {
                            //Updating via COM routine, other routine can be added here
                            MainWindowViewModel.deviceCom.UpdateFirmWare(productModels.BeginAddress, productModels.DataReal, AutoOperationFlag);
                        }
                    }
                    //dfu文件
                    else if ((productModels.DataReal == null || productModels.DataReal.Length == 0) && MainWindowViewModel.dfuFileList != null && MainWindowViewModel.dfuFileList.Count >= 1)
                    {

                        // Receives only the DFU files whose check box is ticked, keyed by the
                        // check box text, which must match a key in dfuFileList to be copied.
                        IDictionary<string, byte[]> dfuFileListTemp = new Dictionary<string, byte[]>();

                        // The check boxes belong to the UI thread, so they are read through
                        // Dispatcher.Invoke, which blocks this worker until the copy is finished.
                        Dispatcher.Invoke(() =>
                        {
                            List<CheckBox> AllItems = ControlUtils.GetChildObjects<CheckBox>(DfuAddrControls, "");
                            for (int i = 0; i < AllItems.Count(); i++)
                            {
                                if (AllItems[i].IsChecked == true)
                                {
                                    string key = AllItems[i].Content.ToString();
                                    if (MainWindowViewModel.dfuFileList.ContainsKey(key))
                                    {
                                        dfuFileListTemp.Add(key, MainWindowViewModel.dfuFileList[key]);
                                    }
                                }
                            }

                        });

                        // With nothing ticked or no matching key, no device call is made and
                        // Error19 is logged.
                        if (dfuFileListTemp.Count > 0)
                        {
                            if (MainWindowViewModel.DfuDevice != null)
                            {
                                //Updating via USB routine, other routine can be added here
                                MainWindowViewModel.deviceUsb.UpdateFirmWareDFU(dfuFileListTemp, AutoOperationFlag);
                            }
                            else if (MainWindowViewModel.IspDevice)
                            {
                                //Updating via COM routine, other routine can be added here
                                MainWindowViewModel.deviceCom.UpdateFirmWareDFU(dfuFileListTemp, AutoOperationFlag);
                            }
                            dfuFileListTemp.Clear();
                        }
                        else
                        {
                            MainWindowViewModel.Logger.Error(FindResource("Error19"));
                        }
                    }
                }
                // Runs after every branch above, including the link path and the no-selection
                // case, restoring both buttons, setting progress to 100 and resetting
                // UpdateErrorResult to 0 whatever the outcome.
                Dispatcher.Invoke(() =>
                {
                    productModels.StatusValue = 100;
                    BtnRunUpdateText.IsEnabled = true;
                    BtnSelectUpdateText.IsEnabled = true;
                    MainWindowViewModel.UpdateErrorResult = 0;
                });
            }).Start();
        }
        /// <summary>
        /// Inverts each erase check box rather than ticking all of them, and sets each foreground
        /// back to black, clearing red marks left by EraseSearch_Click; a box in the null state
        /// stays null, and any exception is swallowed.
        /// </summary>
        private void EraseSelect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<CheckBox> AllItems = ControlUtils.GetChildObjects<CheckBox>(EraseItemsControl, "");
                foreach (CheckBox item in AllItems)
                {
                    item.IsChecked = !item.IsChecked;
                    item.Foreground = new SolidColorBrush(Colors.Black);
                }
            }
            catch
            { }
        }

        //deveic erase with select

        private void GetAddress(List<string> address)
        {
            // Fills the caller's list with the text before the first '-' of each ticked erase
            // item, so an item reading "8000-87FF" adds "8000".
            List<CheckBox> AllItems = ControlUtils.GetChildObjects<CheckBox>(EraseItemsControl, "");
            for (int i = 0; i < AllItems.Count(); i++)
            {
                if (AllItems[i].IsChecked == true)
                {
                    string str = AllItems[i].Content.ToString();
                    var strs = str.Split('-');
                    address.Add(strs[0]);
                }
            }
        }
        /// <summary>
        /// Returns true when the erase must be refused: an address that cannot be mapped to a page,
        /// a page listed in WriteProtectSector, or any exception while parsing. When WriteProtect
        /// is below 1 no address is looked at and the result is false.
        /// </summary>
        private bool IsWriteProtect(List<string> address)
        {
            try
            {
                if(MainWindowViewModel.WriteProtect < 1) 
                {
                    return false;
                }
                foreach (string item in address) 
                {
                    // Parsing as hex and printing back with "X" gives uppercase hex with no prefix
                    // or padding, so "0800" becomes "800".
                    int flashStart = Convert.ToInt32(item, 16);
                    var sectorStr = flashStart.ToString("X");
                    // On M3101 parts an offset is added before the lookup: 0x800000 when DeviceID
                    // parses to 0xF1, otherwise 0x100000. Item "2000" on DeviceID F1 is looked up
                    // as "802000".
                    if (MainWindowViewModel.M3101Flag && MainWindowViewModel.IsM3101) 
                    {
                        if (Convert.ToInt32(productModels.DeviceID, 16) == 0xF1)
                        {
                            sectorStr = (flashStart +0x800000).ToString("X");
                        }
                        else 
                        {
                            sectorStr = (flashStart + 0x100000).ToString("X");
                        }
                    }
                    // GetPageNumber reports whether the string maps to a page; after a true result
                    // the page is read from MainWindowViewModel.pageNumber.
                    if (ControlUtils.GetPageNumber(sectorStr) == true)
                    {
                        // Stops at the first protected page and logs Error75 followed by the
                        // address as it appears in the list.
                        foreach (int key in MainWindowViewModel.WriteProtectSector) 
                        {
                            if (MainWindowViewModel.pageNumber == key)
                            {
                                MainWindowViewModel.Logger.Error( FindResource("Error75")?.ToString() + item);
                                return true;
                            }
                        }
                    }
                    else 
                    {
                        MainWindowViewModel.Logger.Error(FindResource("Error74")?.ToString() + item);
                        return true;
                    }
                }
                return false;
            }
            catch(Exception er) 
            {
                // A parse failure, such as an item or DeviceID that is not hex, is logged and
                // treated as protected so no erase starts.
                MainWindowViewModel.Logger.Error(er.Message.ToString());
                return true;
            }


        }

        /// <summary>
        /// Erases the ticked sectors: the selection and protection checks run on the calling
        /// thread, and the device work runs on a new thread that ends by logging the outcome and
        /// setting StatusValue to 100.
        /// </summary>
        private void EraseSelected_Click(object sender, RoutedEventArgs e)
        {
            productModels.StatusValue = 0;

            List<string> address = new List<string>();
            GetAddress(address);
            // With no ticked item, progress is set to 100 and a warning is logged without starting
            // a thread.
            if (address == null || address.Count < 1)
            {
                productModels.StatusValue = 100;
                MainWindowViewModel.Logger.Warn(FindResource("Warn9"));
                return;
            }
            if(IsWriteProtect(address) == true) 
            {
                productModels.StatusValue = 100;
                return;
            }
            // The value from PercentCount is what StatusValue rises by per erased address on the
            // DFU and plain ISP paths; the M3101 path makes no such steps, so its progress goes
            // from 0 straight to 100.
            float percent = ControlUtils.PercentCount(address.Count, 100);
            new Thread(delegate ()
            {
                bool result = true;
                //DfuUsbClass
                if (MainWindowViewModel.DfuDevice != null)
                {
                    // DFU erases one address per call and stops at the first failure, leaving
                    // result false for the log below.
                    foreach (string item in address)
                    {
                        result = MainWindowViewModel.deviceUsb.Dfu_Erase(item);
                        productModels.StatusValue += percent;
                        if(result == false) 
                        {
                            break;
                        }
                    }
                }
                //IspClass
                else if (MainWindowViewModel.IspDevice)
                {
                    // The address-to-page mapping repeats the offset rule from IsWriteProtect, and
                    // the first address that fails to map or parse ends the loop early.
                    if (MainWindowViewModel.M3101Flag) 
                    {
                        //擦空间要先拿到页号
                        List<int> pageNumberSetorList = new List<int>();
                        foreach (string item in address)
                        {
                            try 
                            {
                                int flashStart = Convert.ToInt32(item, 16);
                                var sectorStr = flashStart.ToString("X");
                                if (MainWindowViewModel.IsM3101)
                                {
                                    if (Convert.ToInt32(productModels.DeviceID, 16) == 0xF1)
                                    {
                                        sectorStr = (flashStart + 0x800000).ToString("X");
                                    }
                                    else
                                    {
                                        sectorStr = (flashStart + 0x100000).ToString("X");
                                    }
                                }
                                if (ControlUtils.GetPageNumber(sectorStr) == true)
                                {
                                    pageNumberSetorList.Add(MainWindowViewModel.pageNumber);
                                }
                                else 
                                {
                                    break;
                                }
                            }
                            catch 
                            {
                                break;
                            }                            
                        }
                        // A shorter page list means some address did not map, and then nothing at
                        // all is erased.
                        if (pageNumberSetorList.Count != address.Count) 
                        {
                            result = false;
                        }
                        else 
                        {
                            // For DeviceID 0x03 each page goes out as two bytes, high byte first,
                            // in batches of up to 127 pages, so the length byte count*2 is at most
                            // 254. With 300 pages the batches hold 127, 127 and 46 pages, and the
                            // loop stops after a failed batch.
                            if (Convert.ToInt32(productModels.DeviceID, 16) == 0x03)//此处擦空间最多支持256个扇区，因此采用多组擦除
                            {
                                int loopCount = 127;
                                result = true;
                                for (int i = 0; i< pageNumberSetorList.Count && result;i+= loopCount)
                                {
                                    int count = Math.Min(loopCount, pageNumberSetorList.Count - i);
                                    byte[] pageRanges = new byte[count * 2];
                                    for (int j = 0; j < count; j++)
                                    {
                                        int tempNunber = pageNumberSetorList[i+j];
                                        pageRanges[j * 2] = (byte)(tempNunber >> 8);
                                        pageRanges[j * 2 + 1] = (byte)tempNunber;
                                    }
                                    result = ComClass.IspErase_M_Ex(pageRanges, (byte)(count * 2));
                                }                               
                            }
                            else 
                            {
                                // Other M3101 parts take one byte per page, so only the low 8 bits
                                // of each page number are sent, with the page count cast to a byte
                                // as the length.
                                byte[] pageRanges = new byte[pageNumberSetorList.Count];
                                for (int j = 0; j < pageNumberSetorList.Count; j++)
                                {
                                    int tempNunber = pageNumberSetorList[j];
                                    pageRanges[j] = (byte)tempNunber;
                                }
                                result = ComClass.IspErase_M(pageRanges, (byte)pageNumberSetorList.Count);
                            }
                                                       
                        }
                    }
                    else 
                    {
                        // Non-M3101 ISP erases each page as a one-page range, start and end both
                        // the page number; an address that does not map counts as a failure and
                        // stops the loop.
                        foreach (string item in address)
                        {
                            if (ControlUtils.GetPageNumber(item) == true)
                            {
                                result = ComClass.Isp_EraseDefinedMemory((ushort)MainWindowViewModel.pageNumber, (ushort)MainWindowViewModel.pageNumber);
                            }
                            else 
                            {
                                result = false;
                            }
                            productModels.StatusValue += percent;
                            if (result == false) 
                            {
                                break;
                            }
                        }
                    }                                       
                }

                if (result == true)
                {
                    MainWindowViewModel.Logger.Info(FindResource("Info11"));
                }
                else
                {
                    MainWindowViewModel.Logger.Error(FindResource("Error23"));
                }
                productModels.StatusValue = 100;
            }).Start();
        }

        //device erase all
        private void EraseAll_Click(object sender, RoutedEventArgs e)
        {
            
            // Any nonzero WriteProtect blocks a full erase outright, whereas the selected erase
            // checks each page against the protected list.
            if(MainWindowViewModel.WriteProtect > 0) 
            {
                MainWindowViewModel.Logger.Error(FindResource("Error18"));
                return;
            }

            productModels.StatusValue = 0;
            // Set inside the thread delegate; it stays false when no connection kind is set, so
            // that case logs Error22.
            bool tempFlag = false;
            new Thread(delegate ()
            {
                //DfuUsbClass
                if (MainWindowViewModel.DfuDevice != null)
                {
                    tempFlag = MainWindowViewModel.deviceUsb.Dfu_EraseAll();
                }
                else if (MainWindowViewModel.IspDevice)
                {
                    //IspClass
                    if (MainWindowViewModel.M3101Flag)
                    {
                        // Here the extended erase-all call is chosen by ComPid 0x03, while the
                        // selected erase splits on DeviceID instead.
                        if (MainWindowViewModel.ComPid == 0x03)
                        {
                            tempFlag = ComClass.IspEraseAll_M_Ex();
                        }
                        else 
                        {
                            tempFlag = ComClass.IspEraseAll_M();
                        }
                        
                    }
                    else 
                    {
                        tempFlag = ComClass.Isp_EraseAllMemory();
                    }
                }
                else if (MainWindowViewModel.LinkDevice)
                {
                    // The link path writes the erase command to the process input and counts that
                    // as success without reading any reply.
                    string cmd = "erase";
                    process.StandardInput.WriteLine(cmd);
                    tempFlag = true;
                }

                if (tempFlag == true)
                {
                    MainWindowViewModel.Logger.Info(FindResource("Info10"));
                }
                else
                {
                    MainWindowViewModel.Logger.Error(FindResource("Error22"));
                }
                productModels.StatusValue = 100;
            }).Start();
        }

        /// <summary>
        /// Ticks and colours red each erase item whose range holds the typed hex address; other
        /// items turn black but keep their checked state, so earlier selections survive a search.
        /// Searching "8100" ticks an item "8000-87FF".
        /// </summary>
        private void EraseSearch_Click(object sender, RoutedEventArgs e)
        {
            List<CheckBox> AllItems = ControlUtils.GetChildObjects<CheckBox>(EraseItemsControl, "");
            SearchText.Foreground = Brushes.Black;
            int searchAddress;
            try
            {
                // Text that is not hex turns the search box red and logs Error3 before any item is
                // touched.
                searchAddress = Convert.ToInt32(SearchText.Text, 16);
            }
            catch
            {
                MainWindowViewModel.Logger.Error(FindResource("Error3"));
                SearchText.Foreground = Brushes.Red;
                return;
            }
            bool tempFlag = false;
            //找到搜到的全部选中
            foreach (CheckBox item in AllItems)
            {
                string temp = item.Content.ToString();
                var strs = temp.Split('-');
                if (strs.Count() < 1)
                {
                    MainWindowViewModel.Logger.Error(FindResource("Error2"));
                    return;
                }
                // Both range ends are parsed as hex and the test is inclusive at each end.
                int begin = Convert.ToInt32(strs[0], 16);
                int end = Convert.ToInt32(strs[1], 16);
                if (searchAddress >= begin && searchAddress <= end)
                {
                    item.IsChecked = true;
                    item.Foreground = new SolidColorBrush(Colors.Red);
                    tempFlag = true;
                }
                else
                {
                    item.Foreground = new SolidColorBrush(Colors.Black);
                }
            }
            // Error26 is logged with the typed text only when no item matched.
            if (tempFlag == false)
            {
                MainWindowViewModel.Logger.Error(FindResource("Error26") + SearchText.Text);
            }
        }

        /// <summary>
        /// Enter in the search box runs the same search as the button; the null event args are
        /// never read by EraseSearch_Click.
        /// </summary>
        private void SearchText_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                EraseSearch_Click(this, null);
            }
        }

        /// <summary>
        /// Reads option bytes through the first connection found in the order DFU, ISP, programmer.
        /// Only the ISP branch prints the bytes here, and only after ReadComOption returns true. It
        /// runs on the UI thread, so StatusValue moves from 0 to 100 within this call.
        /// </summary>
        private void BtnReadOption_Click(object sender, RoutedEventArgs e)
        {
            productModels.StatusValue = 0;
            if(MainWindowViewModel.DfuDevice != null) 
            {
                OptionBytesReadHandle();
            }
            else if (MainWindowViewModel.IspDevice)
            {
                if (ReadComOption() == true)
                {
                    MainWindowViewModel.Logger.Info(FindResource("Info4"));
                    SetOptionbytesString();
                }
            }
            else if(MainWindowViewModel.ProgDevice == true) 
            {
                ReadProgOptionBytes();
            }
            productModels.StatusValue = 100;
        }

        /// <summary>
        /// Prints MainWindowViewModel.OptionBytes to the log as a warning, one 32-bit word per row.
        /// OptionsSize and OptionsStartAddress are hex text; the size divided by 4 gives the row
        /// count, so bytes beyond the last full multiple of 4 are not shown.
        /// </summary>
        private void SetOptionbytesString()
        {
            try 
            {
                int quantity =Convert.ToInt32(productModels.OptionsSize, 16);
                int startAddress = Convert.ToInt32(productModels.OptionsStartAddress, 16);
                int blocks = quantity / 4;
                // Slot 0 holds the column header, so the array is one longer than the row count.
                string[] str = new string[blocks+1];
                str[0] = "  Address".PadRight(20, ' ') + "[31:0]\r\n";
                string str1 = "";
                string str2 = "";
                for (int i = 0; i < blocks; i++)
                {
                    // Each row address is start + 4*i, printed as 8 uppercase hex digits after
                    // "0x".
                    str2 = "0x" + Convert.ToString((Convert.ToInt32(productModels.OptionsStartAddress, 16) + i * 4), 16).PadLeft(8, '0').ToUpper() + ": ";
                    //connect 4 bytes
                    str1 = "";
                    // Bytes are joined from the highest offset down, so bytes 01 02 03 04 at
                    // offsets 0 to 3 print as 0x04030201.
                    for (int j = 3; j >= 0; j--)
                    {
                        str1 += Convert.ToString(MainWindowViewModel.OptionBytes[( i * 4 + j)], 16).PadLeft(2, '0').ToUpper();
                    }
                    str1 = "0x" + str1;
                    str[i+1] = str2 + str1 + "\r\n";
                }
                str2 = "\r\n";
                for (int i = 0; i < blocks + 1; i++)
                {
                    str2 += str[i];
                }
                // Drops the trailing "\r\n" of the last row; the leading "\r\n" starts the table
                // on its own log line. A parse or index error in any step leaves the log
                // untouched.
                str2 = str2.Substring(0, str2.Length - 2);
                MainWindowViewModel.Logger.Warn(str2);
            }
            catch { }
        }

        /// <summary>
        /// Does nothing unless ProgClass.W_Option is true; otherwise it issues no device read
        /// itself but fills OptionBytes with a pattern chosen by deviceIDProg and then calls
        /// SetOptionBytes.
        /// </summary>
        private void ReadProgOptionBytes()
        {
            if(ProgClass.W_Option == true)
            {
                byte[] option = new byte[] { };
                int quantity = Convert.ToInt32(productModels.OptionsSize, 16);
                // A fresh zeroed array of OptionsSize bytes replaces the old option bytes before
                // the pattern is copied in.
                MainWindowViewModel.OptionBytes = new byte[quantity];
                switch (MainWindowViewModel.deviceIDProg) 
                {
                    case 0:
                        option = new byte[24] { 0XA5, 0X5A, 0XFF, 0X00, 0XFF, 0X00, 0XFF, 0X00, 0XFF, 0X00, 0XFF, 0X00, 0XFF, 0X00, 0XFF, 0X00, 0XFF, 0X00, 0XFF, 0X00, 0XFF, 0X00, 0XFF, 0X00 };
                        break;
                    case 1:                        
                    case 2:
                    case 3:
                    case 4:
                    case 6:
                    case 0xf1:
                        // For these IDs every option byte is 0xFF, sized to match OptionsSize.
                        option = new byte[quantity];
                        for (int i = 0; i < quantity; i++)
                        {
                            option[i] = 0xff;
                        }
                        break;
                    case 21:
                        option = new byte[24] { 0XAA, 0X55, 0XFF, 0X00, 0XFF, 0X00, 0XFF, 0X00, 0XFF, 0X00, 0XFF, 0X00, 0XFF, 0X00, 0XFF, 0X00, 0XFF, 0X00, 0XFF, 0X00, 0XFF, 0X00, 0XFF, 0X00 };
                        break;
                    // ID 5 and any ID not listed keep the empty array, so nothing is copied and
                    // OptionBytes stays zero at its new size.
                    case 5:

                        break;
                }
                // The copy length is clamped to the pattern length, so a 24-byte pattern with
                // OptionsSize 0x30 fills the first 24 bytes and leaves the rest zero.
                if (option.Length < quantity) 
                {
                    quantity = option.Length;
                }
                Array.Copy(option, 0, MainWindowViewModel.OptionBytes, 0, quantity);
                SetOptionBytes();
                return;
            }
           
        }

        /// <summary>
        /// Accepts text that Convert.ToByte parses as base 16, so "FF" passes while "100" or "G1"
        /// fail and log Error3; the parsed value itself is discarded.
        /// </summary>
        private bool TxtDataHandle(string str)
        {
            try
            {
                byte result = Convert.ToByte(str, 16);
                return true;
            }
            catch
            {
                //日志打印输入地址不支持
                MainWindowViewModel.Logger.Error(FindResource("Error3"));
                return false;
            }
        }

        /// <summary>
        /// Revalidates on each focus loss, turning the text red when it is not a hex byte and back
        /// to black once it is.
        /// </summary>
        private void TxtData0_LostFocus(object sender, RoutedEventArgs e)
        {
            if (TxtDataHandle(TxtData0.Text) == false)
            {
                TxtData0.Foreground = Brushes.Red;
                return;
            }
            TxtData0.Foreground = Brushes.Black;
        }

        /// <summary>
        /// Same check and colouring as TxtData0, for the second data field.
        /// </summary>
        private void TxtData1_LostFocus(object sender, RoutedEventArgs e)
        {
            if (TxtDataHandle(TxtData1.Text) == false)
            {
                TxtData1.Foreground = Brushes.Red;
                return;
            }
            TxtData1.Foreground = Brushes.Black;
        }

        //input 0~7
        private byte ByteHandle(int offset, byte b)
        {
            // Clears bit offset, where 0 is the least significant bit, by editing the 8-character
            // binary string; offset 2 on 0xFF gives 0xFB. An offset outside 0 to 7 indexes past
            // the array, and the exception is logged and 0 returned.
            try
            {
                string str = Convert.ToString(b, 2).PadLeft(8, '0');
                char[] str1 = str.ToCharArray();
                str1[7 - offset] = '0';
                str = new string(str1);
                return Convert.ToByte(str, 2);
            }
            catch (Exception er)
            {
                MainWindowViewModel.Logger.Error(er.Message);
                return 0;
            }
        }
        /// <param name="offset">偏移量</param>
        /// <param name="width">长度</param>
        /// <param name="b">原始字节</param>
        private byte ByteHandleWidth(int offset, int width, byte b)
        {
            // Clears width consecutive bits from offset upward; offset 4 with width 3 on 0xFF
            // clears bits 4 to 6, giving 0x8F. Width 0 returns the byte unchanged, and offset plus
            // width above 8 goes out of range, so the method logs and returns 0.
            try
            {
                string str = Convert.ToString(b, 2).PadLeft(8, '0');
                char[] str1 = str.ToCharArray();
                for (int i = 0; i < width; i++)
                {
                    str1[7 - (offset + i)] = '0';
                }

                str = new string(str1);
                return Convert.ToByte(str, 2);
            }
            catch (Exception er)
            {
                MainWindowViewModel.Logger.Error(er.Message);
                return 0;
            }
        }
    }
}
