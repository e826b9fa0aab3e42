/*
 * Handles the window's erase, option-byte and device-selection actions. The erase and option-write
 * buttons first check protection state and reset productModels.StatusValue to 0. They then do the
 * device work on a background thread that raises StatusValue step by step and puts it at 100 when
 * the work ends. Each action branches on the connected transport: a non-null DfuDevice goes
 * through deviceUsb, IspDevice through ComClass and deviceCom, and ProgDevice through ProgClass.
 * Option bytes pass through the shared MainWindowViewModel.OptionBytes buffer: reads fill it and
 * call SetOptionBytes, GetOBUpdataBytes builds a write image from it plus the current control
 * values, and BtnUpdateOption_Click writes that image back.
 */
using Panuon.UI.Silver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BrivoBex.ViewModels;
using static BrivoBex.ViewModels.DeviceUsb;
using static BrivoBex.ViewModels.MainWindowViewModel;

namespace BrivoBex
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
	public partial class MainWindow : WindowX
    {
        #region Erase_Function
        /// <summary>
        /// Erases the sectors listed by GetAddress, one device call per sector, and stops at the
        /// first failure. With WriteProtect at 1 or above nothing is erased. With no addresses the
        /// bar is put at 100 and a warning is logged, without starting a thread.
        /// </summary>
        private void EraseSelected_Click(object sender, RoutedEventArgs e)
        {
            // Any WriteProtect value of 1 or more blocks the erase before the progress bar is
            // reset.
            if (ViewModels.MainWindowViewModel.WriteProtect >= 1)
            {
                ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error18"));
                return;
            }

            productModels.StatusValue = 0;


            List<string> address = new List<string>();
            // GetAddress fills the list in place, and an empty result means no sector was chosen.
            GetAddress(address);

            if (address == null || address.Count < 1)
            {
                productModels.StatusValue = 100;
                ViewModels.MainWindowViewModel.Logger.Warn(FindResource("Warn9"));
                return;
            }


            // The per-sector progress step is derived from the sector count and the 100 span. It
            // is added once for each sector tried, including the one that fails.
            float percent = ViewModels.ControlUtils.PercentCount(address.Count, 100);
            // The erase runs off the UI thread so the window stays responsive. The lambda captures
            // address and percent, and it updates productModels.StatusValue from the worker
            // thread.
            Thread threadErase = new Thread(() =>
            {
                // ret starts true, so when neither a DFU nor an ISP device is connected, both
                // loops are skipped and the success message is logged.
                bool ret = true;
                if (MainWindowViewModel.DfuDevice != null)
                {
                    foreach (string s in address)
                    {
                        // Dfu_Erase receives each address string exactly as GetAddress produced
                        // it.
                        ret = MainWindowViewModel.deviceUsb.Dfu_Erase(s);
                        productModels.StatusValue += percent;

                        if (!ret)
                        {
                            break;
                        }
                    }
                }
                else if (MainWindowViewModel.IspDevice)
                {

                    foreach (string s in address)
                    {
                        // When GetPageNumber succeeds, the static ComClass.pageNumber is passed as
                        // both the first and the last page, so each call erases a range of one
                        // page.
                        if (MainWindowViewModel.deviceCom.GetPageNumber(s))
                        {
                            ret = ViewModels.ComClass.Isp_EraseDefinedMemory(ViewModels.ComClass.pageNumber, ViewModels.ComClass.pageNumber);
                        }
                        else
                        {
                            // An address that yields no page number counts as a failure and ends
                            // the loop after the progress step.
                            ret = false;
                        }
                        productModels.StatusValue += percent;
                        if (!ret)
                        {
                            break;
                        }
                    }
                }

                // The outcome is logged once for the whole batch. The bar is then forced to 100,
                // whatever the sum of the steps reached.
                if (ret)
                {
                    ViewModels.MainWindowViewModel.Logger.Info(FindResource("Info11"));
                }
                else
                {
                    ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error23"));
                }
                productModels.StatusValue = 100;
            });

            threadErase.Start();
        }
        /// <summary>
        /// Erases the whole device on a worker thread, under the same WriteProtect gate as
        /// EraseSelected_Click. Progress jumps from 0 straight to 100 because the erase is a single
        /// call.
        /// </summary>
        private void EraseAll_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModels.MainWindowViewModel.WriteProtect >= 1)
            {
                ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error18"));
                return;
            }

            productModels.StatusValue = 0;
            // eraseAllRet stays false when no DFU or ISP device is connected, so that case logs
            // the Error22 failure message.
            bool eraseAllRet = false;
            Thread threadErase = new Thread(() =>
            {
                if (MainWindowViewModel.DfuDevice != null)
                {
                    eraseAllRet = MainWindowViewModel.deviceUsb.Dfu_EraseAll();
                }
                else if (MainWindowViewModel.IspDevice)
                {
                    eraseAllRet = ViewModels.ComClass.Isp_EraseAllMemory();
                }

                if (eraseAllRet)
                {
                    ViewModels.MainWindowViewModel.Logger.Info(FindResource("Info10"));
                }
                else
                {
                    ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error22"));
                }

                productModels.StatusValue = 100;
            });

            threadErase.Start();
        }
        #endregion

        #region EraseSearch_Handle
        /// <summary>
        /// Parses SearchText as hex and ticks every erase checkbox whose content, a hex range
        /// written as start-end, contains that address. Matching boxes turn red and the rest turn
        /// black. Ticks are only added, never cleared, so boxes ticked earlier stay selected.
        /// </summary>
        private void EraseSearch_Click(object sender, RoutedEventArgs e)
        {
            // Collects the CheckBox children of EraseItemsControl, whose Content strings hold the
            // sector ranges.
            List<CheckBox> list = ViewModels.ControlUtils.GetChildObjects<CheckBox>(EraseItemsControl, "");

            // The colour is reset first so that red text left by an earlier parse failure is
            // cleared before the new parse.
            SearchText.Foreground = System.Windows.Media.Brushes.Black;
            int searchtextAddress;
            try
            {
                // A base-16 parse accepts an optional 0x prefix, so 0x8001000 and 8001000 give the
                // same address. Text that does not parse logs Error3, turns red and ends the
                // search.
                searchtextAddress = Convert.ToInt32(SearchText.Text, 16);
            }
            catch
            {
                ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error3"));
                SearchText.Foreground = Brushes.Red;
                return;
            }

            bool flag = false;
            foreach (var t in list)
            {
                var content = t.Content.ToString();
                var strRange = content.Split(new char[] { '-' });
                if (strRange.Count() < 1)
                {
                    ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error2"));
                    return;
                }

                // Each bound is parsed as hex, and the test is inclusive at both ends. For
                // example, content 08000000-080007FF gives start 0x08000000 and end 0x080007FF,
                // and it matches 0x080007FF itself.
                var start = Convert.ToInt32(strRange[0], 16);
                var end = Convert.ToInt32(strRange[1], 16);
                if (searchtextAddress >= start && searchtextAddress <= end)
                {
                    t.IsChecked = true;
                    t.Foreground = new SolidColorBrush(Colors.Red);
                    flag = true;
                }
                else
                {
                    t.Foreground = new SolidColorBrush(Colors.Black);
                }
            }

            // Only when no range contained the address is Error26 logged together with the
            // searched text.
            if (!flag)
            {
                ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error26")?.ToString() + SearchText.Text);
            }
        }
        /// <summary>
        /// Pressing Return in the search box runs the same search. It passes this as the sender and
        /// null as the event args, and EraseSearch_Click reads neither.
        /// </summary>
        private void SearchText_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                EraseSearch_Click(this, null);
            }
        }
        #endregion

        #region OptionBytesRead_Function
        /// <summary>
        /// Reads the option bytes from whichever device type is connected, checked in the order
        /// DFU, ISP, Prog. Unlike erase and write, the read runs on the UI thread, so the bar goes
        /// from 0 to 100 around a blocking call.
        /// </summary>
        private void BtnReadOption_Click(object sender, RoutedEventArgs e)
        {
            productModels.StatusValue = 0;
            if (MainWindowViewModel.DfuDevice != null)
                OptionBytesReadHandle();
            else if (MainWindowViewModel.IspDevice)
            {
                // ReadComOption copies the ISP reply into OptionBytes and refreshes the controls.
                // The log dump is printed only when it succeeds.
                if (ReadComOption())
                {
                    ViewModels.MainWindowViewModel.Logger.Info(FindResource("Info4"));
                    SetOptionbytesString();
                }
            }
            else if (MainWindowViewModel.ProgDevice)
            {
                ReadProgOptionBytes();
            }

            productModels.StatusValue = 100;
        }
        /// <summary>
        /// Builds a text table of the option area, one 32-bit word per row, and writes it to the
        /// log as a single warning-level entry. Each row shows the word address and its value
        /// assembled from OptionBytes.
        /// </summary>
        private void SetOptionbytesString()
        {
            // Any parse or indexing exception here is caught and ignored, so nothing is logged,
            // for example when OptionBytes is shorter than OptionsSize.
            try
            {
                var ss = Convert.ToInt32(productModels.OptionsSize, 16);
                var kk = Convert.ToInt32(productModels.OptionsStartAddress, 16);
                // ww counts whole words, so a size not divisible by 4 drops its trailing bytes.
                // For example, size 0x12 (18 bytes) gives 4 rows.
                var ww = ss / 4;

                // Slot 0 holds the header row, so the array has one more entry than there are
                // words.
                string[] optionStr = new string[ww + 1];
                optionStr[0] = "  Address".PadRight(20, ' ') + "[31:0]\r\n";

                string str = "";
                string dtr = "";
                for (int kk1 = 0; kk1 < ww; kk1++)
                {
                    // The row address is the start address plus kk1 times 4, in upper-case hex
                    // padded to 8 digits. For example, start 0x00001000 with kk1 = 2 gives
                    // 0x00001008.
                    dtr = "0x" + Convert.ToString(Convert.ToInt32(productModels.OptionsStartAddress, 16) + kk1 * 4, 16).PadLeft(8, '0').ToUpper() + ": ";
                    str = "";
                    // Bytes are appended from offset 3 down to 0, so the word reads little-endian.
                    // For example, stored bytes 78 56 34 12 print as 0x12345678.
                    for (int ji = 3; ji >= 0; ji--)
                    {
                        str += Convert.ToString(ViewModels.MainWindowViewModel.OptionBytes[kk1 * 4 + ji], 16).PadLeft(2, '0').ToUpper();
                    }
                    str = "0x" + str;

                    optionStr[kk1 + 1] = dtr + str + "\r\n";
                }

                // The dump begins with a line break, and the Substring call below cuts the CRLF
                // that ends the last row.
                dtr = "\r\n";
                for (int kk1 = 0; kk1 < ww + 1; kk1++)
                {
                    dtr += optionStr[kk1];
                }

                dtr = dtr.Substring(0, dtr.Length - 2);
                ViewModels.MainWindowViewModel.Logger.Warn(dtr);
            }
            catch { }

        }

        /// <summary>
        /// Reads the option area through ProgClass into a buffer sized from the hex OptionsSize. It
        /// returns an empty array when no Prog device is connected or the read fails. A return code
        /// of 2 also sets ConfigInfoinvalid and logs Warn16, and ReadProgOptionBytes uses that flag
        /// to load a default image.
        /// </summary>
        private byte[] ReadOptionBytes()
        {
            if (!MainWindowViewModel.ProgDevice)
                return new byte[0];
            int ob_size = Convert.ToInt32(productModels.OptionsSize, 16);

            byte[] optionBytes = new byte[ob_size];
            // ConfigInfoinvalid is cleared before each read, so a value left from an earlier call
            // cannot trigger the fallback.
            ConfigInfoinvalid = false;
            int ret = ViewModels.ProgClass.Prog_ReadOptionByte(optionBytes, ob_size);
            if (ret == 0)
            {
                return optionBytes;
            }
            else
            {
                if (ret == 2)
                {
                    ConfigInfoinvalid = true;
                    ViewModels.MainWindowViewModel.Logger.Warn(FindResource("Warn16"));
                }
                return new byte[0];
            }


        }
        /// <summary>
        /// Runs only when ProgClass.W_Option is set. It copies the bytes read into OptionBytes,
        /// refreshes the controls through SetOptionBytes and dumps the words to the log.
        /// </summary>
        private void ReadProgOptionBytes()
        {
            if (ViewModels.ProgClass.W_Option)
            {
                var optionBytes = ReadOptionBytes();
                if (optionBytes == null || optionBytes.Length < 1)
                {
                    // When the device returned code 2, a fixed default image is loaded instead of
                    // reporting failure. Any other failure logs Error28 with GetErrorCode's text
                    // and ends the read.
                    if (ConfigInfoinvalid)
                    {
                        optionBytes = new byte[] { 0xa5, 0x5a, 0xff, 0x00, 0xff, 0x00, 0xff, 0x00, 0xff, 0x00, 0xff, 0x00, 0xff, 0x00, 0xff, 0x00, 0xff, 0x00, 0xff, 0x00, 0xff, 0x00, 0xff, 0x00 };
                        // The buffer takes the device's OptionsSize, and at most the 24 default
                        // bytes are copied into it. A larger size keeps zeros after them, and a
                        // smaller one truncates them; for example, size 0x10 copies 16 of the 24.
                        MainWindowViewModel.OptionBytes = new byte[Convert.ToInt32(productModels.OptionsSize, 16)];
                        int sizeTemp = Convert.ToInt32(productModels.OptionsSize, 16);
                        if (optionBytes.Length < sizeTemp)
                            sizeTemp = optionBytes.Length;
                        Array.Copy(optionBytes, 0, MainWindowViewModel.OptionBytes, 0, sizeTemp);
                        SetOptionBytes();
                    }
                    else
                    {
                        ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error28")?.ToString() + GetErrorCode());
                        productModels.StatusValue = 100;
                    }
                    return;
                }
                // ReadOptionBytes allocates exactly OptionsSize bytes, so this copy takes its
                // whole buffer.
                ViewModels.MainWindowViewModel.OptionBytes = new byte[Convert.ToInt32(productModels.OptionsSize, 16)];
                Array.Copy(optionBytes, 0, MainWindowViewModel.OptionBytes, 0, Convert.ToInt32(productModels.OptionsSize, 16));
                SetOptionBytes();
                ViewModels.MainWindowViewModel.Logger.Info(FindResource("Info4"));
                SetOptionbytesString();
            }
        }
        #endregion

        #region TxtData_Lostfocus
        /// <summary>
        /// Accepts text that parses as a single hex byte from 0 to FF, with an optional 0x prefix.
        /// Anything else, such as 100 (256) or non-hex characters, logs Error3 and returns false.
        /// </summary>
        private bool TxtDataHandle(string str)
        {
            try
            {
                byte T = Convert.ToByte(str, 16);
                return true;
            }
            catch
            {
                ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error3"));
                return false;
            }
        }
        /// <summary>
        /// Validation only changes the colour of the box. The text itself is parsed again by
        /// GetOBUpdataBytes when the options are written.
        /// </summary>
        private void TxtData0_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!TxtDataHandle(TxtData0.Text))
            {
                TxtData0.Foreground = System.Windows.Media.Brushes.Red;
            }
            else
            {
                TxtData0.Foreground = System.Windows.Media.Brushes.Black;
            }
        }
        private void TxtData1_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!TxtDataHandle(TxtData1.Text))
            {
                TxtData1.Foreground = System.Windows.Media.Brushes.Red;
            }
            else
            {
                TxtData1.Foreground = System.Windows.Media.Brushes.Black;
            }
        }
        #endregion

        #region Bit_Handle
        /// <summary>
        /// Clears one bit of b, with offset 0 as the least significant bit, by editing its
        /// 8-character binary string. For example, offset 3 on 0xFF gives 0xF7. An offset outside 0
        /// to 7 indexes past the string, and the exception is logged and 0 is returned.
        /// </summary>
        private byte ByteHandle(int offset, byte b)
        {
            try
            {
                string bstr = Convert.ToString(b, 2).PadLeft(8, '0');

                var charStrs = bstr.ToCharArray();
                // Position 7 - offset maps the bit number onto the string, because the string's
                // first character is bit 7.
                charStrs[7 - offset] = '0';
                bstr = new string(charStrs);

                return Convert.ToByte(bstr, 2);
            }
            catch (Exception ae)
            {
                ViewModels.MainWindowViewModel.Logger.Error(ae.Message);
                return 0;
            }
        }

        /// <summary>
        /// Clears width consecutive bits starting at offset. For example, offset 2 and width 3 on
        /// 0xFF clear bits 2 to 4 and give 0xE3. If offset + width exceeds 8, the indexing throws,
        /// the message is logged and 0 is returned.
        /// </summary>
        private byte ByteHandleWidth(int offset, int width, byte b)
        {
            try
            {
                string bstr = Convert.ToString(b, 2).PadLeft(8, '0');

                var charStrs = bstr.ToCharArray();

                for (int kk = 0; kk < width; kk++)
                {
                    charStrs[7 - (offset + kk)] = '0';
                }

                bstr = new string(charStrs);

                return Convert.ToByte(bstr, 2);
            }
            catch (Exception ae)
            {
                ViewModels.MainWindowViewModel.Logger.Error(ae.Message);
                return 0;
            }
        }
        #endregion

        /// <summary>
        /// Builds the option image to write. It starts from a copy of OptionsSize bytes of
        /// OptionBytes, or zeros, overwrites each field listed in productOptionBytes with the
        /// current control values, and marks every touched byte in ischar. A final pass then fills
        /// complement bytes. It returns null when an item has no index or any step inside the try
        /// throws.
        /// </summary>
        private byte[] GetOBUpdataBytes()
        {
            string str;
            byte temp;
            int k = 0;
            ViewModels.CheckBoxOptionModel liveCkOptionModel = null;
            // liveOption is the image, and ischar holds '1' for each byte set from a control. The
            // complement pass at the end reads those marks.
            byte[] liveOption = new byte[Convert.ToInt32(productModels.OptionsSize, 16)];
            char[] ischar = new char[Convert.ToInt32(productModels.OptionsSize, 16)];

            // Copying OptionBytes keeps the bits no control touches as they were read from the
            // device. With nothing read yet, the image starts at zero.
            if (ViewModels.MainWindowViewModel.OptionBytes != null && ViewModels.MainWindowViewModel.OptionBytes.Length != 0)
            {
                for (int i = 0; i < Convert.ToInt32(productModels.OptionsSize, 16); i++)
                {
                    liveOption[i] = ViewModels.MainWindowViewModel.OptionBytes[i];
                    ischar[i] = '0';
                }
            }
            else
            {
                for (int i = 0; i < Convert.ToInt32(productModels.OptionsSize, 16); i++)
                {
                    liveOption[i] = 0;
                    ischar[i] = '0';
                }
            }

            try
            {
                if (ViewModels.MainWindowViewModel.productOptionBytes != null && ViewModels.MainWindowViewModel.productOptionBytes.Count > 0)
                {
                    foreach (var item in ViewModels.MainWindowViewModel.productOptionBytes)
                    {
                        // As used below, index[0] is the byte offset in the image, index[1] the
                        // field width in bits, and index[2] the first bit.
                        int[] index = ViewModels.OptionBytesHandle.GetOptionByteIndex(item.CategoryName, item.Name, productModels.OptionsStartAddress);

                        if (index == null || index.Length < 1)
                        {
                            ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error28"));
                            return null;
                        }

                        switch (item.CategoryName)
                        {
                            case "Read Out Protection":
                                // RPROT takes the whole byte from the combo box text, parsed as
                                // hex.
                                if (item.Name == "RPROT")
                                {
                                    str = CmbRDP.SelectedItem.ToString();
                                    liveOption[index[0]] = Convert.ToByte(str, 16);
                                    ischar[index[0]] = '1';
                                }
                                break;
                            case "PCROP Protection":
                                if (item.Name == "WPROTSEL")
                                {
                                    // The first checkbox whose Value equals the field name
                                    // supplies one bit. That bit is cleared at index[2] and the
                                    // checked state is OR-ed in.
                                    foreach (var value in productModels.UserConfigList)
                                    {
                                        if (value.Value == item.Name)
                                        {
                                            temp = (byte)(value.CheckedStatus ? 1 : 0);
                                            temp <<= index[2];

                                            liveOption[index[0]] = ByteHandle(index[2], liveOption[index[0]]);
                                            liveOption[index[0]] = (byte)(liveOption[index[0]] | temp);
                                            ischar[index[0]] = '1';
                                            break;
                                        }
                                    }
                                }
                                break;
                            case "BOR Level":
                                if (item.Name == "BOR_LEV")
                                {
                                    // BOR_LEV is a multi-bit field: the combo value is shifted to
                                    // index[2], and the index[1] bits there are cleared first. For
                                    // example, value 2 at first bit 2 with width 2 turns 0xFF into
                                    // 0xF3, then 0xF3 OR 0x08 gives 0xFB.
                                    str = BORLEV.SelectedItem.ToString();
                                    temp = Convert.ToByte(str, 16);
                                    temp <<= index[2];

                                    liveOption[index[0]] = ByteHandleWidth(index[2], index[1], liveOption[index[0]]);
                                    liveOption[index[0]] = (byte)(liveOption[index[0]] | temp);
                                    ischar[index[0]] = '1';
                                }
                                break;

                            case "User Configuration":
                                // USR_Config items write a whole byte from the matching
                                // UserF003ConfigList entry, and that loop has no break, so the
                                // last match wins. Other user items write a single bit, as in the
                                // PCROP case.
                                if (item.ParametersName == "USR_Config")
                                {
                                    //F003UserConfigList
                                    foreach (var value in productModels.UserF003ConfigList)
                                    {
                                        if (value.F003Name == item.Name)
                                        {
                                            liveOption[index[0]] = Convert.ToByte(value.F003Value, 16);
                                            ischar[index[0]] = '1';
                                        }
                                    }
                                }
                                else
                                {
                                    foreach (var value in productModels.UserConfigList)
                                    {
                                        if (value.Value == item.Name)
                                        {
                                            temp = (byte)(value.CheckedStatus ? 1 : 0);
                                            temp <<= index[2];

                                            liveOption[index[0]] = ByteHandle(index[2], liveOption[index[0]]);
                                            liveOption[index[0]] = (byte)(liveOption[index[0]] | temp);
                                            ischar[index[0]] = '1';
                                            break;
                                        }
                                    }
                                }
                                break;
                            // Each write-protection item owns a run of index[1] checkboxes named
                            // ParametersName_k. The run may cross byte boundaries: after bit 7,
                            // writing moves to the next byte (ss) at bit 0.
                            case "Write Protection":
                                int bit = 0;
                                int widthflag = 0;
                                int ss = 0;
                                int temparea = index[2];

                                int tempbit = 0;
                                // tempbit is 1 only when the previous write-protection item has
                                // the same Address as this one.
                                if (liveCkOptionModel == null)
                                {
                                    tempbit = 0;
                                }
                                else
                                {
                                    if (liveCkOptionModel == null)
                                    {
                                        tempbit = 0;
                                    }
                                    else
                                    {
                                        tempbit = liveCkOptionModel.Address != item.Address ? 0 : 1;
                                    }

                                }


                                // k restarts at 0 for a new address or for an item with a
                                // non-empty BitConfig. Otherwise the numbering continues, so two
                                // items at one address without BitConfig take consecutive checkbox
                                // numbers.
                                if (tempbit == 0)
                                {
                                    k = 0;
                                }
                                else if (item.BitConfig != "")
                                {
                                    k = 0;
                                }

                                // Checkboxes are matched in list order, and a name that never
                                // appears leaves its bit as copied from OptionBytes.
                                foreach (var value in productModels.WriteProtectList)
                                {

                                    if (value.Value == item.ParametersName + "_" + k.ToString())
                                    {
                                        temp = (byte)(value.CheckedStatus ? 1 : 0);
                                        temp <<= temparea + bit;


                                        liveOption[index[0] + ss] = ByteHandle(temparea + bit, liveOption[index[0] + ss]);
                                        liveOption[index[0] + ss] = (byte)(liveOption[index[0] + ss] | temp);
                                        ischar[index[0] + ss] = '1';
                                        bit++;
                                        widthflag++;
                                        k++;
                                        // For example, with first bit 6 and width 4, bits 6 and 7
                                        // go into byte index[0], then bits 0 and 1 go into byte
                                        // index[0] + 1.
                                        if ((temparea + bit) % 8 == 0)
                                        {
                                            ss += 1;
                                            bit = 0;
                                            temparea = 0;
                                        }
                                        // The run ends once index[1] bits have been written.
                                        if (widthflag >= index[1])
                                        {
                                            break;
                                        }
                                    }
                                }
                                // The item is remembered so the next write-protection item can
                                // tell whether it shares this address.
                                liveCkOptionModel = item;
                                break;
                            case "User Data":
                                if (item.Name == "Data0")
                                {
                                    // Data0 and Data1 are parsed straight from the text boxes.
                                    // Invalid hex throws here, and the whole build then returns
                                    // null.
                                    liveOption[index[0]] = Convert.ToByte(TxtData0.Text, 16);
                                    ischar[index[0]] = '1';
                                }
                                else
                                {
                                    if (item.Name == "Data1")
                                    {
                                        liveOption[index[0]] = Convert.ToByte(TxtData1.Text, 16);
                                        ischar[index[0]] = '1';
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }

                // extumber is the number of 4-byte groups that get complement bytes: 5 for
                // DeviceID 0x0006, otherwise OptionsSize divided by 4.
                int extumber = 0;
                if (productModels.DeviceID == "0x0006")
                {
                    extumber = 5;
                }
                else
                {
                    extumber = Convert.ToInt32(productModels.OptionsSize, 16) / 4;
                }

                for (int i = 0; i < extumber; i++)
                {
                    bool regionFlag = false;
                    // Within each group, if bytes j and j+1 were both set, bytes j+2 and j+3
                    // become their complements (0xFF minus the value) and the group is done. If
                    // only byte j was set, byte j+1 becomes its complement; for example, 0x3C
                    // gives 0xC3.
                    for (int j = 0; j < 4;)
                    {
                        if ((ischar[j + (i * 4)] == '1') && (ischar[j + 1 + (i * 4)] == '1'))
                        {
                            liveOption[j + 2 + (i * 4)] = (byte)(0xFF - liveOption[j + (i * 4)]);

                            liveOption[j + 3 + (i * 4)] = (byte)(0xFF - liveOption[j + 1 + (i * 4)]);

                            j = 4;
                            regionFlag = true;
                        }
                        else if (ischar[j + (i * 4)] == '1' && ischar[j + 1 + (i * 4)] == '0')
                        {
                            liveOption[j + 1 + (i * 4)] = (byte)(0xff - liveOption[j + (i * 4)]);
                            j += 2;
                            regionFlag = true;
                        }
                        else
                        {
                            j++;
                        }
                    }

                    // A group with no byte set from a control takes a copy of the previous group's
                    // four bytes.
                    if (!regionFlag)
                    {
                        for (int r = 0; r < 4; r++)
                        {
                            liveOption[r + i * 4] = liveOption[r + i * 4 - 4];
                        }
                    }
                }
            }
            catch
            {
                // Any exception in the build, such as an unselected combo box or bad hex, logs
                // Error28 and makes the method return null.
                ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error28"));
                liveOption = null;
            }


            return liveOption;
        }

        /// <summary>
        /// Writes the image from OptionsStartAddress in chunks of at most IspDataLength bytes, and
        /// closes and reconnects the ISP link after every chunk. It returns false for null or empty
        /// data, a failed write or a failed reconnect. Progress starts at 5, and the chunks share
        /// the remaining 95.
        /// </summary>
        private bool Isp_WriteF002_Options(byte[] bytesData)
        {
            
            int L = MainWindowViewModel.IspDataLength;
            int num = bytesData == null ? 0 : bytesData.Length;
            int address = Convert.ToInt32(productModels.OptionsStartAddress, 16);
            productModels.StatusValue = 5;
            if (bytesData != null && bytesData.Length != 0)
            {
                // Data shorter than one chunk is sent as a single chunk of its own length.
                if (num < L)
                {
                    L = num;
                }
                // count rounds up. For example, 20 bytes with L = 8 give 3 chunks of 8, 8 and 4
                // bytes.
                int count = num / L;
                if (num % L != 0)
                {
                    count++;
                }
                float percent = ViewModels.ControlUtils.PercentCount(count, 95);
                for (int i = 0; i < count; i++)
                {
                    byte[] btmp;
                    if (i == (count - 1) && (num % L) != 0)
                    {
                        btmp = new byte[num % L];
                        for (int j = 0; j < btmp.Length; j++)
                        {
                            btmp[j] = bytesData[i * L + j];
                        }
                    }
                    else
                    {
                        btmp = new byte[L];
                        for (int j = 0; j < L; j++)
                        {
                            btmp[j] = bytesData[i * L + j];
                        }
                    }
                    // The address is sent as upper-case hex with at least two digits.
                    if (!MainWindowViewModel.deviceCom.Isp_Write(address.ToString("X2"), btmp, btmp.Length, 0))
                    {
                        return false;
                    }
                    bool res = false;
                    // The close, the one-second pause and the reconnect run on the UI thread
                    // through Dispatcher.Invoke, which blocks this worker until they finish. res
                    // carries the reconnect result back to the worker.
                    Dispatcher.Invoke(() =>
                    {
                        ViewModels.ComClass.Isp_CloseDev();
                        System.Threading.Thread.Sleep(1000);
                        res= IspReConnect_F002();
                    });
                    if(!res)
                        return false;
                  

                    // The next chunk starts L bytes further on, matching the data offset i * L.
                    address += L;
                    productModels.StatusValue += percent;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Refuses to write when a DFU or ISP device reports read protection. Otherwise, on a
        /// worker thread, it builds the image on the UI thread and writes it through the connected
        /// transport. Prog devices skip the image entirely and run WriteConfig_Click when W_Option
        /// is set.
        /// </summary>
        private void BtnUpdateOption_Click(object sender, RoutedEventArgs e)
        {
            productModels.StatusValue = 0;
            byte[] liveOption = new byte[0];
            if (MainWindowViewModel.DfuDevice != null)
            {
                if (MainWindowViewModel.ReadProtect)
                {
                    ViewModels.MainWindowViewModel.Logger.Error(FindResource("Warn2"));
                    productModels.StatusValue = 100;
                    return;
                }
            }
            else if (MainWindowViewModel.IspDevice)
            {
                if (ViewModels.ComClass.Isp_GetProtcetStatus())
                {
                    ViewModels.MainWindowViewModel.Logger.Error(FindResource("Warn2"));
                    productModels.StatusValue = 100;
                    return;
                }
            }

            Thread WriteOptionBytesThread = new Thread(() =>
            {
                if (MainWindowViewModel.ProgDevice)
                {
                    if (ViewModels.ProgClass.W_Option)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            WriteConfig_Click(this, null);
                        });
                    }
                    productModels.StatusValue = 100;
                    return;


                }
                // GetOBUpdataBytes reads WPF controls, so it must run on the UI thread. The bar is
                // put at 100 when it returns nothing.
                Dispatcher.Invoke(() =>
                {
                    liveOption = GetOBUpdataBytes();
                    if (liveOption == null || liveOption.Length == 0)
                    {
                        productModels.StatusValue = 100;
                    }
                });

                // The RPROT location is looked up so the selected protection level can be compared
                // with the level read earlier.
                int[] protectIndex = ViewModels.OptionBytesHandle.GetOptionByteIndex("Read Out Protection", "RPROT", productModels.OptionsStartAddress);
                if (protectIndex == null || protectIndex.Length < 1)
                {
                    ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error28"));
                    productModels.StatusValue = 100;
                    return;
                }

                bool isDfu = false;
                bool ret = false;
                if (MainWindowViewModel.DfuDevice != null)
                {
                    isDfu = true;
                    int protectTemp = 0;
                    Dispatcher.Invoke(() =>
                    {
                        protectTemp = Convert.ToInt32(CmbRDP.SelectedItem.ToString(), 16);
                    });
                    // A changed RPROT value passes true as the second argument to
                    // Dfu_WriteOptions, and an unchanged one passes false.
                    if (protectTemp != MainWindowViewModel.OptionBytes[protectIndex[0]])
                    {
                        ret = MainWindowViewModel.deviceUsb.Dfu_WriteOptions(liveOption, true, isDfu);
                    }
                    else
                    {
                        ret = MainWindowViewModel.deviceUsb.Dfu_WriteOptions(liveOption, false, isDfu);
                    }
                }
                else if (MainWindowViewModel.IspDevice)
                {
                    // DeviceID 0x0006 goes through the chunked writer with reconnects. Other
                    // devices write OptionsSize bytes in a single Isp_Write call.
                    if (productModels.DeviceID == "0x0006")
                    {
                        ret = Isp_WriteF002_Options(liveOption);
                    }
                    else
                    {
                        ret = MainWindowViewModel.deviceCom.Isp_Write(productModels.OptionsStartAddress, liveOption, Convert.ToInt32(productModels.OptionsSize, 16), 0);
                    }
                }

                if (ret)
                {
                    // After a DFU write the device is disconnected and the thread ends without the
                    // ISP reconnect.
                    if (isDfu)
                    {
                        ViewModels.MainWindowViewModel.Logger.Warn(FindResource("Info0"));
                        DisConnectDfuDevice();
                        productModels.StatusValue = 100;
                        return;
                    }
                    ViewModels.MainWindowViewModel.Logger.Info(FindResource("Info14"));

                    if (MainWindowViewModel.IspDevice)
                    {
                        // After the write, the ISP link is closed, left for one second and
                        // reopened on the UI thread.
                        Dispatcher.Invoke(() =>
                        {
                            ViewModels.ComClass.Isp_CloseDev();
                            System.Threading.Thread.Sleep(1000);
                            IspReConnect();
                        });

                    }
                }
                else
                {
                    ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error29"));
                }
                productModels.StatusValue = 100;
            });

            WriteOptionBytesThread.Start();
        }

        /// <summary>
        /// Finds the DFU device whose Content text equals the selected combo item and passes it to
        /// SetUSBContentSelect. Only the first match is used, and an empty device list or no
        /// selection does nothing.
        /// </summary>
        private void UsbSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ViewModels.MainWindowViewModel.deviceUsb.DfuDevices == null || ViewModels.MainWindowViewModel.deviceUsb.DfuDevices.Count < 1)
            {
                return;
            }
            ComboBoxItem usbSelect = (ComboBoxItem)UsbSelect.SelectedItem;
            if (usbSelect == null)
                return;
            foreach (var device in ViewModels.MainWindowViewModel.deviceUsb.DfuDevices)
            {
                if (device.Content == usbSelect.Content.ToString())
                {
                    SetUSBContentSelect(device);
                    break;
                }
            }
        }

        /// <summary>
        /// Maps ReadProtectHandle's result code to a message: 1 logs Info0 and disconnects, 2 logs
        /// Info1, 3 logs Error0, and any other value does nothing.
        /// </summary>
        private void RemoveDfuReadProtect()
        {
            int ret = ViewModels.MainWindowViewModel.deviceUsb.ReadProtectHandle();
            switch (ret)
            {
                case 1:
                    ViewModels.MainWindowViewModel.Logger.Warn(FindResource("Info0"));
                    DisConnectDfuDevice();
                    break;
                case 2:
                    ViewModels.MainWindowViewModel.Logger.Info(FindResource("Info1"));
                    break;
                case 3:
                    ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error0"));
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Dispatches to DFU or ISP read-protection removal. With neither connected, Warn13 is
        /// logged.
        /// </summary>
        private void BtnCancelProtect_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindowViewModel.DfuDevice != null)
            {
                RemoveDfuReadProtect();
            }
            else if (MainWindowViewModel.IspDevice)
            {
                RemoveIspReadProtection();
            }
            else
            {
                ViewModels.MainWindowViewModel.Logger.Warn(FindResource("Warn13"));
            }
        }

        /// <summary>
        /// Closes any open ISP link, replaces deviceCom with a new ComClass and lists the serial
        /// ports again.
        /// </summary>
        private void ComRefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindowViewModel.IspDevice)
            {
                ViewModels.ComClass.Isp_CloseDev();
                MainWindowViewModel.IspDevice = false;
            }
            MainWindowViewModel.deviceCom = new ViewModels.ComClass();
            AddIspDeviceToCmb();
            // The native progress callback and the UpdateEvent handler are registered only while
            // the static ComClassFlag is false, so repeated refreshes do not add duplicate
            // handlers.
            if (!ViewModels.ComClass.ComClassFlag)
            {
                // Holding the delegate in the IspProgressValueHandler field keeps it reachable
                // while native code keeps its function pointer. A delegate held only by a local
                // could be collected by the garbage collector.
                IspProgressValueHandler = IspProgressValueChanged;
                ViewModels.ComClass.GetProgressValueCallBack(Marshal.GetFunctionPointerForDelegate(IspProgressValueHandler));
                ViewModels.ComClass.UpdateEvent += UpdateEventHandle;
                ViewModels.ComClass.ComClassFlag = true;
            }

        }
        /// <summary>
        /// Lists the serial port names as combo items and selects the first. With no ports the list
        /// is left empty and nothing is selected.
        /// </summary>
        private void AddIspDeviceToCmb()
        {
            ComSelect.Items.Clear();
            string[] portName = System.IO.Ports.SerialPort.GetPortNames();

            if (portName.Length == 0)
            {
                return;
            }
            else
            {
                foreach (string str in portName)
                {
                    ComboBoxItem item = new ComboBoxItem();
                    item.Content = str;
                    ComSelect.Items.Add(item);
                }
                ComSelect.SelectedIndex = 0;
            }
        }
        /// <summary>
        /// On success the link is closed, Info1 is logged and the thread sleeps for one second
        /// before UnProtectEventHandle runs and the ISP connection is reopened. This all runs on
        /// the calling UI thread.
        /// </summary>
        private void RemoveIspReadProtection()
        {
            if (ViewModels.ComClass.Isp_RemoveReadProtection())
            {
                ViewModels.ComClass.Isp_CloseDev();
                ViewModels.MainWindowViewModel.Logger.Info(FindResource("Info1"));
                System.Threading.Thread.Sleep(1000);
                UnProtectEventHandle();
                IspReConnect();
            }
            else
            {
                ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error0"));
            }
        }
        /// <summary>
        /// Reads OptionsSize bytes from OptionsStartAddress over ISP into OptionBytes and refreshes
        /// the controls. A null or empty reply logs Error28, calls DisConnectDfuDevice and returns
        /// false.
        /// </summary>
        private bool ReadComOption()
        {
            byte[] optionByte = MainWindowViewModel.deviceCom.Isp_ReadOptionWord(productModels.OptionsStartAddress, productModels.OptionsSize);
            if (optionByte == null || optionByte.Length == 0)
            {
                ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error28"));
                DisConnectDfuDevice();
                return false;
            }
            ViewModels.MainWindowViewModel.OptionBytes = new byte[Convert.ToInt32(productModels.OptionsSize, 16)];
            // The copy length is OptionsSize, so a reply shorter than that makes Array.Copy throw
            // ArgumentException.
            Array.Copy(optionByte, 0, MainWindowViewModel.OptionBytes, 0, Convert.ToInt32(productModels.OptionsSize, 16));
            SetOptionBytes();
            return true;
        }
    }


}
