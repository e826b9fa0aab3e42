/*
 * Builds and parses the programming-configuration packets exchanged with the device, and validates
 * the address and serial-number fields behind them. SetProgCfgCmd and SetProgrammerCfgCmd read the
 * window's controls and static values from MainWindowViewModel and ProgClass into a fixed-length
 * byte array, returning an empty array when a checked field fails. SetProgConfig and
 * SetProgrammerConfig apply a ReadProgConfig reply to the same controls; each reply field sits
 * four bytes lower than in the command. ReadConfig_Click picks the parser by deviceType.
 * ProgSelectUpdateText_Click loads an image file on the thread pool, ProgOperationData checks and
 * aligns that data before sending, and ProgButtonEnable toggles controls through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using BrivoBex.ViewModels.RemoteDefine;

namespace BrivoBex {
    public partial class MainWindow : Panuon.UI.Silver.WindowX, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {

        /// <summary>
        /// Builds the 44-byte configuration command for the socket device from the Prog* controls,
        /// with multi-byte fields big-endian; positions 42 and 43 are never assigned and go out as
        /// zero. An empty array means a field could not be read, so callers must check the length
        /// before sending.
        /// </summary>
        private byte[] SetProgCfgCmd(bool onLine, int dataLength)
        {
            byte[] buf = new byte[44];
            try
            {
                buf[0] = 0x55; //包头
                buf[1] = 0x03;
                buf[2] = 0x01; 

                // Byte 3 is the only header byte that varies between calls.
                if (onLine)
                {
                    buf[3] = 0x01;
                }
                else
                {
                    buf[3] = 0x00;
                }           

                for(int i=4; i < 38;i++)
                {
                    buf[i] = 0x00;
                }

                // Maps the chip family shown in ProgChipSelect to its Sequence code by matching
                // Type against the selected text; with no match, 0 is sent. SetProgConfig maps
                // Sequence back to the combo index Number.
                int chipSelect = 0;
                foreach (BrivoBex.ViewModels.ProductPROGModel coord in BrivoBex.ViewModels.MainWindowViewModel.productPROGModels)
                {
                    if (coord.Type.Equals(ProgChipSelect.SelectedItem.ToString()))
                    {
                        chipSelect = Convert.ToInt32(coord.Sequence);
                        break;
                    }
                }
                buf[4] = (byte)chipSelect;    //芯片类型
                // Product number goes high byte first: 0x0123 gives buf[5]=0x01 and buf[6]=0x23,
                // and bits above 16 are dropped by the byte casts.
                buf[5] = (byte)(BrivoBex.ViewModels.ProgClass.productnumberProg >> 8);
                buf[6] = (byte)BrivoBex.ViewModels.ProgClass.productnumberProg;
                // Power (7) and reset pin (37) are sent as raw combo indices, so item order is
                // part of the packet; SetProgConfig restores them by the same indices.
                buf[7] = (byte)ProgExternalPowerSelect.SelectedIndex;
                buf[37] = (byte)ProgCommResetSelect.SelectedIndex;        //复位管脚

                buf[8] = 0x01;   //一个烧录协议头
                ComboBoxItem chipCommProtocol = (ComboBoxItem)ProgCommProtocolSelect.SelectedItem;
                // The protocol code comes from the selected item's Tag, not its index; a Tag that
                // is not a decimal integer throws into the outer catch and the result is empty.
                buf[9] = (byte)Convert.ToInt32(chipCommProtocol.Tag.ToString());  //烧录协议
                buf[10] = (byte)ProgCommSpeedSelect.SelectedIndex;   //通讯速率

                //功能操作码
                ComboBoxItem chipCommand = (ComboBoxItem)CmbOperstion.SelectedItem;
                // The opcode is taken from the Tag of CmbOperstion, a control shared with the
                // programmer variant.
                buf[15] = (byte)Convert.ToInt32(chipCommand.Tag.ToString());

                // Bytes 16 to 27 are filled only when SN is enabled; otherwise byte 16 is 0 and
                // the rest keep their zero default.
                if (SNenable.IsChecked == true)
                {
                    buf[16] = 1;         //SN start
                    buf[17] = 0x04;         //长度

                    try
                    {
                        SNIncText.Foreground = Brushes.Black;
                        // Base-16 conversion accepts an optional 0x prefix, so "0x1" and "1" both
                        // give 1; values above 0xFF or non-hex text throw, the box turns red and
                        // the whole command is abandoned. It is set black first so an earlier
                        // error colour clears.
                        buf[18] = Convert.ToByte(SNIncText.Text, 16);
                    }
                    catch
                    {
                        SNIncText.Foreground = Brushes.Red;
                        BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error3"));
                        return new byte[0];
                    }

                    // The address is validated before it is split, so the loop below only sees
                    // text SNaddressIsRight accepted.
                    if (!SNaddressIsRight())
                    {
                        SNaddressText.Foreground = Brushes.Red;
                        BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error54"));
                        return new byte[0];
                    }
                    SNaddressText.Foreground = Brushes.Black;
                    string addrStr = SNaddressText.Text;
                    // Spaces and the 0x prefix are stripped and the text is left-padded to eight
                    // hex digits: "0x8000 F0" becomes "008000F0" and yields 00 80 00 F0 in bytes
                    // 20 to 23.
                    addrStr = addrStr.Replace(" ", "").Replace("0x", "").Replace("0X", "").Trim().PadLeft(8, '0');

                    for (int i = 0; i < 4; i++)
                    {
                        buf[20 + i] = Convert.ToByte(addrStr.Substring(i * 2, 2), 16);
                    }

                    try
                    {
                        SNOriginText.Foreground = Brushes.Black;
                        // The origin is parsed as 64-bit but only its low 32 bits are sent,
                        // big-endian in 24 to 27; "0x1000" gives 00 00 10 00.
                        long Origin = Convert.ToInt64(SNOriginText.Text, 16);
                        buf[24] = (byte)(Origin >> 24);
                        buf[25] = (byte)(Origin >> 16);
                        buf[26] = (byte)(Origin >> 8);
                        buf[27] = (byte)Origin;

                    }
                    catch
                    {
                        SNOriginText.Foreground = Brushes.Red;
                        BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error3"));
                        return new byte[0];
                    }

                }
                else
                {
                    buf[16] = 0;
                }

                // The device ID is written big-endian into 28 to 31, so 0x12345678 gives 12 34 56
                // 78.
                buf[28] = (byte)(BrivoBex.ViewModels.MainWindowViewModel.deviceIDProg >> 24);
                buf[29] = (byte)(BrivoBex.ViewModels.MainWindowViewModel.deviceIDProg >> 16);
                buf[30] = (byte)(BrivoBex.ViewModels.MainWindowViewModel.deviceIDProg >> 8);
                buf[31] = (byte)BrivoBex.ViewModels.MainWindowViewModel.deviceIDProg;

                // Flash size keeps only its low 16 bits, high byte first.
                buf[32] = (byte)(BrivoBex.ViewModels.ProgClass.flashSizeProg >> 8);
                buf[33] = (byte)BrivoBex.ViewModels.ProgClass.flashSizeProg;

                string filePathUpdate0 = ProgFilePathUpdateText0.Text;
                // The start address is normalized like the SN address and written to 11 to 14;
                // text that is still not hex throws here and reaches the outer catch.
                filePathUpdate0 = filePathUpdate0.Replace(" ", "").Replace("0x", "").Replace("0X", "").Trim().PadLeft(8,'0');

                for (int i = 0; i < 4; i++)
                {
                    buf[11 + i] = Convert.ToByte(filePathUpdate0.Substring(i * 2, 2), 16);
                }
                // Byte 19 is the value IsG32A1085DFlash returns for the chip text and the
                // normalized eight-digit address, so it has to follow the normalizing step.
                buf[19] = IsG32A1085DFlash(ProgChipSelect.SelectedItem.ToString(), filePathUpdate0);

                // Erase mode goes in byte 34, which SetProgConfig reads back from reply index 30.
                if (ErasePageProg.IsChecked == true)
                {
                    buf[34] = 01;    //分页擦除
                }
                else
                {
                    buf[34] = 00;    //整片擦除
                }
                // A checked box sends the parsed count in 35 and 36, so "0x1F4" gives 01 F4 and
                // bits above 16 are dropped; unchecked sends 0xFFFF, which SetProgConfig reads as
                // the count being off.
                if (OffLineNumber.IsChecked == true)
                {
                    try
                    {
                        OffLineNumberText.Foreground = Brushes.Black;
                        int temp = Convert.ToInt32(OffLineNumberText.Text.Trim(), 16); 
                        buf[35] = (byte)(temp >> 8);
                        buf[36] = (byte)temp;
                    }
                    catch
                    {
                        OffLineNumberText.Foreground = Brushes.Red;
                        BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error3"));
                        return new byte[0];
                    }                
                }
                else
                {
                    buf[35] = 0xFF;
                    buf[36] = 0xFF;
                }

                // dataLength is written big-endian into 38 to 41: 0x00012000 gives 00 01 20 00.
                buf[38] = (byte)(dataLength>>24);
                buf[39] = (byte)(dataLength>>16);
                buf[40] = (byte)(dataLength >> 8);
                buf[41] = (byte)dataLength;
            }
            catch(Exception ex)
            {
                // Any other failure, such as a null selection or a non-numeric Tag, logs the
                // exception text and yields the same empty array as the checked errors.
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(ex.Message);
                return new byte[0];
            }          
            return buf;
        }

        /// <summary>
        /// Same layout as SetProgCfgCmd but 45 bytes, driven by the Programmer* controls and
        /// productProgrammerModels; it adds the buzzer at byte 42 and maps power from its text. SN,
        /// erase, offline, operation and start-address fields come from the same shared controls as
        /// the socket variant.
        /// </summary>
        private byte[] SetProgrammerCfgCmd(bool onLine, int dataLength)
        {
            byte[] buf = new byte[45];      
            try
            {
                buf[0] = 0x55; //包头
                buf[1] = 0x03;
                buf[2] = 0x01;

                if (onLine)
                {
                    buf[3] = 0x01;
                }
                else
                {
                    buf[3] = 0x00;
                }
               
                for (int i = 4; i < 39; i++)
                {
                    buf[i] = 0x00;
                }

                int chipSelect = 0;
                foreach (BrivoBex.ViewModels.ProductPROGModel coord in BrivoBex.ViewModels.MainWindowViewModel.productProgrammerModels)
                {
                    if (coord.Type.Equals(ProgrammerChipSelect.SelectedItem.ToString()))
                    {
                        chipSelect = Convert.ToInt32(coord.Sequence);
                        break;
                    }
                }
                buf[4] = (byte)chipSelect;    //芯片类型
                buf[5] = (byte)(BrivoBex.ViewModels.ProgClass.productnumberProgrammer >> 8);
                buf[6] = (byte)BrivoBex.ViewModels.ProgClass.productnumberProgrammer;

                // Power is mapped from the displayed text: 1.8V to 0, 3.3V to 1, 5.0V to 2, and
                // any other text, empty included, to 3. SetProgrammerConfig restores it by
                // SelectedIndex, so a read-back shows the same setting only if the item order
                // matches these codes.
                switch (ProgrammerExternalPowerSelect.Text)
                {
                    case "1.8V":
                        buf[7] = 0;
                        break;
                    case "3.3V":
                        buf[7] = 1;
                        break;
                    case "5.0V":
                        buf[7] = 2;
                        break;
                    default:
                        buf[7] = 3;
                        break;
                }
                buf[37] = (byte)ProgrammerCommResetSelect.SelectedIndex;        //复位管脚

                buf[8] = 0x01;   //一个烧录协议头
                ComboBoxItem chipCommProtocol = (ComboBoxItem)ProgrammerCommProtocolSelect.SelectedItem;
                buf[9] = (byte)Convert.ToInt32(chipCommProtocol.Tag.ToString());  //烧录协议
                buf[10] = (byte)ProgrammerCommSpeedSelect.SelectedIndex;   //通讯速率

                //功能操作码
                ComboBoxItem chipCommand = (ComboBoxItem)CmbOperstion.SelectedItem;
                buf[15] = (byte)Convert.ToInt32(chipCommand.Tag.ToString());

                // The SN block follows the same rules and error handling as in SetProgCfgCmd.
                if (SNenable.IsChecked == true)
                {
                    buf[16] = 1;         //SN start
                    buf[17] = 0x04;         //长度

                    try
                    {
                        SNIncText.Foreground = Brushes.Black;
                        buf[18] = Convert.ToByte(SNIncText.Text, 16);
                    }
                    catch
                    {
                        SNIncText.Foreground = Brushes.Red;
                        BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error3"));
                        return new byte[0];
                    }

                    if (!SNaddressIsRight())
                    {
                        SNaddressText.Foreground = Brushes.Red;
                        BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error54"));
                        return new byte[0];
                    }
                    SNaddressText.Foreground = Brushes.Black;
                    string addrStr = SNaddressText.Text;
                    addrStr = addrStr.Replace(" ", "").Replace("0x", "").Replace("0X", "").Trim().PadLeft(8, '0');

                    for (int i = 0; i < 4; i++)
                    {
                        buf[20 + i] = Convert.ToByte(addrStr.Substring(i * 2, 2), 16);
                    }

                    try
                    {
                        SNOriginText.Foreground = Brushes.Black;
                        long Origin = Convert.ToInt64(SNOriginText.Text, 16);
                        buf[24] = (byte)(Origin >> 24);
                        buf[25] = (byte)(Origin >> 16);
                        buf[26] = (byte)(Origin >> 8);
                        buf[27] = (byte)Origin;

                    }
                    catch
                    {
                        SNOriginText.Foreground = Brushes.Red;
                        BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error3"));
                        return new byte[0];
                    }

                }
                else
                {
                    buf[16] = 0;
                }

                buf[28] = (byte)(BrivoBex.ViewModels.MainWindowViewModel.deviceIDProg >> 24);
                buf[29] = (byte)(BrivoBex.ViewModels.MainWindowViewModel.deviceIDProg >> 16);
                buf[30] = (byte)(BrivoBex.ViewModels.MainWindowViewModel.deviceIDProg >> 8);
                buf[31] = (byte)BrivoBex.ViewModels.MainWindowViewModel.deviceIDProg;

                buf[32] = (byte)(BrivoBex.ViewModels.ProgClass.flashSizeProg >> 8);
                buf[33] = (byte)BrivoBex.ViewModels.ProgClass.flashSizeProg;

                string filePathUpdate0 = ProgFilePathUpdateText0.Text;
                filePathUpdate0 = filePathUpdate0.Replace(" ", "").Replace("0x", "").Replace("0X", "").Trim().PadLeft(8, '0');

                for (int i = 0; i < 4; i++)
                {
                    buf[11 + i] = Convert.ToByte(filePathUpdate0.Substring(i * 2, 2), 16);
                }
                buf[19] = IsG32A1085DFlash(ProgrammerChipSelect.SelectedItem.ToString(), filePathUpdate0);

                if (ErasePageProg.IsChecked == true)
                {
                    buf[34] = 01;    //分页擦除
                }
                else
                {
                    buf[34] = 00;    //整片擦除
                }
                if (OffLineNumber.IsChecked == true)
                {
                    try
                    {
                        OffLineNumberText.Foreground = Brushes.Black;
                        int temp = Convert.ToInt32(OffLineNumberText.Text.Trim(), 16);
                        buf[35] = (byte)(temp >> 8);
                        buf[36] = (byte)temp;
                    }
                    catch
                    {
                        OffLineNumberText.Foreground = Brushes.Red;
                        BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error3"));
                        return new byte[0];
                    }
                }
                else
                {
                    buf[35] = 0xFF;
                    buf[36] = 0xFF;
                }

                buf[38] = (byte)(dataLength >> 24);
                buf[39] = (byte)(dataLength >> 16);
                buf[40] = (byte)(dataLength >> 8);
                buf[41] = (byte)dataLength;

                // The buzzer index is the only field past byte 41 and is read back from reply
                // index 38; bytes 43 and 44 stay zero.
                buf[42] = (byte)ProgrammerBuzzerSelect.SelectedIndex;
            }
            catch (Exception ex)
            {
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(ex.Message);
                return new byte[0];
            }
            return buf;
        }

        /// <summary>
        /// Paints the SN address red first and black only when SnAddressTextHandle returns 0; flag
        /// 1 logs Error4, flag 2 logs Error3, and any other value leaves it red with nothing
        /// logged.
        /// </summary>
        private void SNaddressText_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            int flag = BrivoBex.ViewModels.ControlUtils.SnAddressTextHandle(SNaddressText.Text);
            SNaddressText.Foreground = Brushes.Red;
            switch (flag)
            {
                case 0:
                    SNaddressText.Foreground = Brushes.Black;
                    break;
                case 1:
                    BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error4"));
                    break;
                case 2:
                    BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error3"));
                    break;
            }
        }

        /// <summary>
        /// Shared LostFocus handler for start-address boxes; sender must be a TextBox. The text
        /// stays red unless every check passes and AddressTextProgHandle returns 0.
        /// </summary>
        private void ProgFileAddressLostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            textBox.Foreground = Brushes.Red;
            int flag;
            try
            {
                // Non-hex text, or option bounds that are not hex, fall to the catch and log
                // Error3; an optional 0x prefix is accepted.
                int startAddress = Convert.ToInt32(textBox.Text, 16);

                // Rejects addresses in the half-open range from OptionsStartAddress up to
                // OptionsStartAddress plus OptionsSize: with start 0x100 and size 0x10, 0x108 is
                // rejected and 0x110 passes.
                if (startAddress >= Convert.ToInt32(productModels.OptionsStartAddress, 16) && startAddress < Convert.ToInt32(productModels.OptionsStartAddress, 16) + Convert.ToInt32(productModels.OptionsSize, 16))
                {
                    //不能烧录option区域
                    BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error51"));
                    return;
                }

                // Word alignment: 0x1002 fails, 0x1004 passes.
                if (startAddress % 4 != 0)
                {
                    BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error33"));
                    return;
                }

                // IsDflashCheck runs only on aligned addresses outside the option range, and its
                // message includes the entered text.
                if (!IsDflashCheck(startAddress))
                {
                    BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(textBox.Text + " : " + FindResource("Error8"));
                    return;
                }

            }
            catch
            {
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error3"));
                return;
            }

            // The helper runs only after the numeric checks pass; flags other than 0, 1 or 2 leave
            // the box red without a log.
            flag = BrivoBex.ViewModels.ControlUtils.AddressTextProgHandle(textBox.Text);
            switch (flag)
            {
                case 0:
                    textBox.Foreground = Brushes.Black;
                    break;
                case 1:
                    BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error4"));
                    break;
                case 2:
                    BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error3"));
                    break;
            }
        }

        /// <summary>
        /// Reads the stored configuration from the device and loads it into the UI; StatusValue
        /// goes to 0 before the read and to 100 on both paths after it.
        /// </summary>
        private void ReadConfig_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Without a programming device only Warn10 is logged and the progress value is not
            // touched.
            if (!BrivoBex.ViewModels.MainWindowViewModel.ProgDevice)
            {
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Warn10"));
                return;
            }
            productModels.StatusValue = 0f;

            byte[] conInfo = BrivoBex.ViewModels.MainWindowViewModel.deviceProg.ReadProgConfig();

            // A null or empty reply logs Error40 with GetErrorCode appended and leaves the
            // controls unchanged.
            if (conInfo == null || conInfo.Length < 1)
            {
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error40") + GetErrorCode());
                productModels.StatusValue = 100f;
                return;
            }

            // For a deviceType other than Socket or Programmer no configuration is applied, but
            // the option bytes are still read.
            if (BrivoBex.ViewModels.MainWindowViewModel.deviceType == (int)EDeviceType.Socket)
            {
                SetProgConfig(conInfo);
            }
            if (BrivoBex.ViewModels.MainWindowViewModel.deviceType == (int)EDeviceType.Programmer)
            {
                SetProgrammerConfig(conInfo);
            }
            ReadProgOptionBytes();
            productModels.StatusValue = 100f;
        }

        /// <summary>
        /// Applies a socket reply to the Prog* controls; each field sits four bytes lower than in
        /// SetProgCfgCmd (chip code at 0 against buf[4], erase at 30 against buf[34]), so the two
        /// layouts must change together. A reply shorter than 34 bytes throws partway, leaving
        /// earlier fields applied and logging the exception instead of Info20.
        /// </summary>
        private void SetProgConfig(byte[] Con_Info)
        {
            try
            {
                // If no model's Sequence equals byte 0, index 0 is selected.
                int chipNumber = 0;

               
                foreach (BrivoBex.ViewModels.ProductPROGModel coord in BrivoBex.ViewModels.MainWindowViewModel.productPROGModels)
                {
                    if (Con_Info[0] == Convert.ToInt32(coord.Sequence))
                    {
                        chipNumber = Convert.ToInt32(coord.Number);
                        break;
                    }
                }
                // The family is selected first because ProgChipSelectIndex searches the chips of
                // the family currently shown in ProgChipSelect.
                ProgChipSelect.SelectedIndex = chipNumber;
                // The chip index is big-endian: bytes 01 02 give 258.
                int chipSelect = (Con_Info[1] << 8) + Con_Info[2];
                ProgChipSelectIndex(chipSelect);
                ProgExternalPowerSelect.SelectedIndex = Con_Info[3];
                ProgCommResetSelect.SelectedIndex = Con_Info[33];



                // Protocol and operation are restored by matching each item's Tag to the byte;
                // with no match the previous selection stays.
                foreach (ComboBoxItem coord in ProgCommProtocolSelect.Items)
                {
                    string tagText3 = coord.Tag.ToString();
                    if (Convert.ToInt32(tagText3) == Con_Info[5])
                    {
                        ProgCommProtocolSelect.SelectedItem = coord;
                        break;
                    }
                }

                ProgCommSpeedSelect.SelectedIndex = Con_Info[6];

                // Bytes 7 to 10 form the start address, so 08 00 00 00 gives "0x08000000"; with a
                // top byte of 0x80 or more the int is negative, and base-16 output is its 32-bit
                // two's-complement form, still eight digits.
                int clockInInt = (int)((Con_Info[7] << 24) + (Con_Info[8] << 16) + (Con_Info[9] << 8) + Con_Info[10]);
                string clockString = Convert.ToString(clockInInt, 16).PadLeft(8, '0');
                productModels.BeginAddressProg = "0x" + clockString;


                foreach (ComboBoxItem coord in CmbOperstion.Items)
                {
                    string tagText3 = coord.Tag.ToString();
                    if (Convert.ToInt32(tagText3) == Con_Info[11])
                    {
                        CmbOperstion.SelectedItem = coord;
                        break;
                    }
                }

                // SN fields load only when the enable byte is 1; otherwise the SN boxes keep their
                // old text.
                if (Con_Info[12] == 0x01)
                {
                    SNenable.IsChecked = true;

                    // The address is padded to eight upper-case digits, so 00 80 00 F0 shows
                    // "0x008000F0"; the origin below is not padded, so 00 00 10 00 shows "0x1000".
                    int SNInt = (int)((Con_Info[16] << 24) + (Con_Info[17] << 16) + (Con_Info[18] << 8) + Con_Info[19]);
                    string SNString = Convert.ToString(SNInt, 16).PadLeft(8, '0');
                 
                    SNaddressText.Text = "0x" + SNString.ToUpper();                               
                    // The increment prints unpadded, so 0x05 shows "0x5", which SetProgCfgCmd
                    // parses back with its prefix.
                    SNIncText.Text = "0x" + Convert.ToString(Con_Info[14], 16).ToUpper();

                    SNInt = (int)((Con_Info[20] << 24) + (Con_Info[21] << 16) + (Con_Info[22] << 8) + Con_Info[23]);
                    SNString = Convert.ToString(SNInt, 16);
                    SNOriginText.Text = "0x"+ SNString.ToUpper();
                }
                else
                {
                    SNenable.IsChecked = false;
                }

                // Any erase byte other than 1 selects whole-chip erase.
                if (Con_Info[30] == 1)
                {
                    ErasePageProg.IsChecked = true;
                }
                else
                {
                    EraseAllProg.IsChecked = true;
                }
                // 0xFFFF marks the count as off, matching what the command builders send when
                // unchecked; otherwise it shows in lower-case hex, 500 as "0x1f4".
                int offlineNumber = (Con_Info[31] << 8) + Con_Info[32];
                if(offlineNumber == 0xFFFF)
                {
                    OffLineNumber.IsChecked = false;
                }
                else
                {
                    OffLineNumberText.Text ="0x"+ Convert.ToString(offlineNumber, 16);
                    OffLineNumber.IsChecked = true;
                }
                
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Info(FindResource("Info20"));
            }
            catch (Exception ex)
            {
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Programmer counterpart of SetProgConfig with the same four-byte offset to
        /// SetProgrammerCfgCmd; it also restores the buzzer from byte 38, so a reply shorter than
        /// 39 bytes throws there after chip, power and reset are applied.
        /// </summary>
        private void SetProgrammerConfig(byte[] Con_Info)
        {
            try
            {
                int chipNumber = 0;
                foreach (BrivoBex.ViewModels.ProductPROGModel coord in BrivoBex.ViewModels.MainWindowViewModel.productProgrammerModels)
                {
                    if (Con_Info[0] == Convert.ToInt32(coord.Sequence))
                    {
                        chipNumber = Convert.ToInt32(coord.Number);
                        break;
                    }
                }

                // As in SetProgConfig, the family is set before the variant lookup that reads it.
                ProgrammerChipSelect.SelectedIndex = chipNumber;
                int chipSelect = (Con_Info[1] << 8) + Con_Info[2];
                ProgrammerChipSelectIndex(chipSelect);
                ProgrammerExternalPowerSelect.SelectedIndex = Con_Info[3];
                ProgrammerCommResetSelect.SelectedIndex = Con_Info[33];
                ProgrammerBuzzerSelect.SelectedIndex = Con_Info[38];


                foreach (ComboBoxItem coord in ProgrammerCommProtocolSelect.Items)
                {
                    string tagText3 = coord.Tag.ToString();
                    if (Convert.ToInt32(tagText3) == Con_Info[5])
                    {
                        ProgrammerCommProtocolSelect.SelectedItem = coord;
                        break;
                    }
                }

                ProgrammerCommSpeedSelect.SelectedIndex = Con_Info[6];

                int clockInInt = (int)((Con_Info[7] << 24) + (Con_Info[8] << 16) + (Con_Info[9] << 8) + Con_Info[10]);
                string clockString = Convert.ToString(clockInInt, 16).PadLeft(8, '0');
                productModels.BeginAddressProg = "0x" + clockString;

                foreach (ComboBoxItem coord in CmbOperstion.Items)
                {
                    string tagText3 = coord.Tag.ToString();
                    if (Convert.ToInt32(tagText3) == Con_Info[11])
                    {
                        CmbOperstion.SelectedItem = coord;
                        break;
                    }
                }

                if (Con_Info[12] == 0x01)
                {
                    SNenable.IsChecked = true;
                  
                    int SNInt = (int)((Con_Info[16] << 24) + (Con_Info[17] << 16) + (Con_Info[18] << 8) + Con_Info[19]);
                    string SNString = Convert.ToString(SNInt, 16).PadLeft(8, '0');

                    SNaddressText.Text = "0x" + SNString.ToUpper();
                    SNIncText.Text = "0x" + Convert.ToString(Con_Info[14], 16).ToUpper();

                    SNInt = (int)((Con_Info[20] << 24) + (Con_Info[21] << 16) + (Con_Info[22] << 8) + Con_Info[23]);
                    SNString = Convert.ToString(SNInt, 16);
                    SNOriginText.Text = "0x" + SNString.ToUpper();
                }
                else
                {
                    SNenable.IsChecked = false;
                }

                if (Con_Info[30] == 1)
                {
                    ErasePageProg.IsChecked = true;
                }
                else
                {
                    EraseAllProg.IsChecked = true;
                }
                int offlineNumber = (Con_Info[31] << 8) + Con_Info[32];
                if (offlineNumber == 0xFFFF)
                {
                    OffLineNumber.IsChecked = false;
                }
                else
                {
                    OffLineNumberText.Text = "0x" + Convert.ToString(offlineNumber, 16);
                    OffLineNumber.IsChecked = true;
                }

                BrivoBex.ViewModels.MainWindowViewModel.Logger.Info(FindResource("Info20"));
            }
            catch (Exception ex)
            {
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Selects in ProgChipTypeSelect the chip whose Index equals the given number, searching
        /// only models whose Type matches the family selected in ProgChipSelect. Logs Error41 when
        /// the model list is empty or no chip matches, leaving the variant selection unchanged.
        /// </summary>
        private void ProgChipSelectIndex(int index)
        {
            bool flag = false;
            if (BrivoBex.ViewModels.MainWindowViewModel.productPROGModels.Count <= 0)
            {
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error41"));
                return;
            }
            foreach (BrivoBex.ViewModels.ProductPROGModel productModel in BrivoBex.ViewModels.MainWindowViewModel.productPROGModels)
            {
                if (productModel.Type.Equals(ProgChipSelect.SelectedItem.ToString()))
                {
                    foreach (BrivoBex.ViewModels.CoordsChip coords in productModel.Chips)
                    {
                        if (Convert.ToInt32(coords.Index) == index)
                        {
                            ProgChipTypeSelect.SelectedItem = coords.Name;
                            flag = true;
                            break;
                        }
                    }
                    // Stops the outer loop once a chip is found; otherwise the search goes on
                    // through any further models with the same Type.
                    if (flag)
                    {
                        break;
                    }
                }
            }
            if (!flag)
            {
                
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error41"));
            }
        }

        /// <summary>
        /// Same search as ProgChipSelectIndex over productProgrammerModels, reading
        /// ProgrammerChipSelect and setting ProgrammerChipTypeSelect.
        /// </summary>
        private void ProgrammerChipSelectIndex(int index)
        {
            bool flag = false;
            if (BrivoBex.ViewModels.MainWindowViewModel.productProgrammerModels.Count <= 0)
            {
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error41"));
                return;
            }
            foreach (BrivoBex.ViewModels.ProductPROGModel productModel in BrivoBex.ViewModels.MainWindowViewModel.productProgrammerModels)
            {
                if (productModel.Type.Equals(ProgrammerChipSelect.SelectedItem.ToString()))
                {
                    foreach (BrivoBex.ViewModels.CoordsChip coords in productModel.Chips)
                    {
                        if (Convert.ToInt32(coords.Index) == index)
                        {
                            ProgrammerChipTypeSelect.SelectedItem = coords.Name;
                            flag = true;
                            break;
                        }
                    }
                    if (flag)
                    {
                        break;
                    }
                }
            }
            if (!flag)
            {
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error41"));
            }
        }

        /// <summary>
        /// Shows the device's remaining offline burn count in hex, 300 as "0x12C", or ∞ when
        /// ReadRemainBurnTimes returns -1; errors are logged and leave the text unchanged.
        /// </summary>
        private void OffLineRemainNumber_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!BrivoBex.ViewModels.MainWindowViewModel.ProgDevice)
            {
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Warn10"));
                return;
            }

            try
            {
                int value = BrivoBex.ViewModels.MainWindowViewModel.deviceProg.ReadRemainBurnTimes();
                OffLineRemainNumberText.Text = (value == -1) ? "∞" : "0x"+value.ToString("X").ToUpper();
            }
            catch (Exception ex)
            {
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(ex.Message);
            }

        }

        /// <summary>
        /// Clears the previous image, asks for a file and parses it in the background; results
        /// arrive through ControlUtils.FileEvent, handled by FileEventHandle.
        /// </summary>
        private void ProgSelectUpdateText_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string textStr0 = "Files (*.bin, *.hex, *.s19) | *.bin; *.hex; *.s19";
            productModels.FilePathDownLoad = "";
            ProgFilePathText.Foreground = Brushes.Black;

            // Only the first entry with Index 0 is removed; the break leaves the loop right after
            // Remove so the enumerator is not advanced over the changed collection.
            if (productModels.MultiDataList != null && productModels.MultiDataList.Count > 0)
            {
                foreach (BrivoBex.ViewModels.MultiDataModel multiData in productModels.MultiDataList)
                {
                    if (multiData.Index == 0)
                    {
                        productModels.MultiDataList.Remove(multiData);
                        break;
                    }
                }
            }

            // Data, the DFU file map and the error result are reset before the dialog opens, so
            // cancelling leaves no file loaded.
            productModels.DataReal = new byte[] { };
            BrivoBex.ViewModels.MainWindowViewModel.dfuFileList = new Dictionary<string, byte[]>();
            BrivoBex.ViewModels.MainWindowViewModel.FileErrorResult = 0;

            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = textStr0,
                RestoreDirectory = true,
                FilterIndex = 1
            };

            if (openFileDialog.ShowDialog() == true)
            {
                // FileEventFlag keeps FileEventHandle from being subscribed again on later clicks;
                // each extra subscription would run the handler once more per event.
                if (!BrivoBex.ViewModels.ControlUtils.FileEventFlag)
                {
                    BrivoBex.ViewModels.ControlUtils.FileEvent += new BrivoBex.ViewModels.ControlUtils.Handle(this.FileEventHandle);
                    BrivoBex.ViewModels.ControlUtils.FileEventFlag = true;
                }
                productModels.FilePathDownLoad = openFileDialog.FileName;
                BrivoBex.ViewModels.MainWindowViewModel.FilePath = productModels.FilePathDownLoad;
                // ThreatInputFile gets the path as its state object and runs on a pool thread,
                // keeping the UI responsive while the file is parsed.
                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(BrivoBex.ViewModels.ControlUtils.ThreatInputFile), productModels.FilePathDownLoad);
            }
        }

        /// <summary>
        /// Returns the data to send, or logs and returns an empty array when there is no file, no
        /// device, a start address that is not hex, not a multiple of 4 or that IsDflashCheck
        /// rejects, or an aligned length that DataLengthRight changes or zeroes.
        /// </summary>
        private byte[] ProgOperationData()
        {
            // The file check comes before the device check, so with neither only Error16 is
            // logged.
            if (productModels.DataReal == null || productModels.DataReal.Length == 0)
            {
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error16"));
                return new byte[0];
            }

            if (!BrivoBex.ViewModels.MainWindowViewModel.ProgDevice)
            {
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Warn10"));
                return new byte[0];
            }

            int StartAddressNumer;
            try
            {
                // Parsed as hex; the 0x prefix that SetProgConfig writes is accepted.
                StartAddressNumer = Convert.ToInt32(productModels.BeginAddressProg, 16);
            }
            catch (Exception ex)
            {
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(ex.Message);
                return new byte[0];
            }
            // Both address failures mark ProgFilePathUpdateText0 red; 0x08000002 fails here with
            // Error33.
            if (StartAddressNumer % 4 != 0)
            {
                ProgFilePathUpdateText0.Foreground = Brushes.Red;
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error33"));
                return new byte[0];
            }

            if (!IsDflashCheck(StartAddressNumer))
            {
                ProgFilePathUpdateText0.Foreground = Brushes.Red;
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(productModels.BeginAddressProg + " : " + FindResource("Error8"));
                return new byte[0];
            }

            // DataAlignment gets the start address with the data; DataLengthRight then checks the
            // aligned length for that address, and any change it makes is treated as an error, not
            // applied.
            byte[] getData = BrivoBex.ViewModels.ControlUtils.DataAlignment(productModels.DataReal, StartAddressNumer);
            int length = getData.Length;
            length = BrivoBex.ViewModels.ControlUtils.DataLengthRight(length, StartAddressNumer);
            if (length == 0)
            {
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error20"));
                return new byte[0];
            }

            if (length != getData.Length)
            {
                BrivoBex.ViewModels.MainWindowViewModel.Logger.Error(FindResource("Error49"));
                ProgFilePathText.Foreground = Brushes.Red;
                return new byte[0];
            }
            ProgFilePathText.Foreground = Brushes.Black;

            // Here length equals getData.Length, so realData is a full copy of the aligned data.
            byte[] realData = new byte[length];
            for (int i = 0; i < length; i++)
            {
                realData[i] = getData[i];
            }

            return realData;
        }


        /// <summary>
        /// Enables or disables the communication, merge and operation controls together;
        /// Dispatcher.Invoke runs the change on the UI thread and waits for it, so callers on other
        /// threads can use it.
        /// </summary>
        private void ProgButtonEnable(bool flag)
        {
            base.Dispatcher.Invoke(delegate
            {
                this.CommunicationSelect.IsEnabled = flag;
                this.MergeFileBtn.IsEnabled = flag;
                this.TabControl_Operation.IsEnabled = flag;
                this.CommunicationMode.IsEnabled = flag;
            });
        }

    }
}
