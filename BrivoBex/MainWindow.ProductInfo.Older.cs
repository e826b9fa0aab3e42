/*
 * Fills the window's programming controls from a chip catalogue and from a packed configuration
 * record, using device descriptions stored as embedded XML resources. Choosing a chip family
 * rebuilds the chip type, operation and protocol lists; choosing a type runs HandleProgChips,
 * which calls ReadProductInfo. ReadProductInfo fills productModels and the shared
 * MainWindowViewModel lists (configurations, flash sectors, option bytes). From that data it
 * starts GetErasePage on a worker thread and runs GetOptionValue then SetOptionSource to build the
 * option byte views. ShowConfig writes a saved byte record back into the same controls, and the
 * Common region rebuilds the USB device connection and handles its protect and unprotect events.
 */
using BrivoBex.ViewModels;
using NLog;
using Panuon.UI.Silver;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml;

namespace BrivoBex
{
    public partial class MainWindow : WindowX
    {
        #region Program

        #region ProgTab
        /// <summary>
        /// Restores the programming settings from a packed byte record and returns false if any
        /// step throws. A record shorter than 34 bytes fails on an index after the earlier controls
        /// have already been set. The chip family is set first because changing ProgChipSelect
        /// raises its SelectionChanged handler, which rebuilds the operation and protocol lists
        /// that are searched by tag further down.
        /// </summary>
        private bool ShowConfig(byte[] Con_Info)
        {
            try
            {
                // If no model's Sequence equals byte 0, the family index stays 0 and the first
                // family is selected.
                int idx = 0;
                foreach (ProductPROGModel item in MainWindowViewModel.productPROGModels) 
                {
                    if (Con_Info[0] == Convert.ToInt32(item.Sequence))
                    {
                        idx = Convert.ToInt32(item.Number);
                        break;
                    }
                }
                ProgChipSelect.SelectedIndex = idx; 
                // Bytes 1 and 2 form a big-endian 16-bit value, for example 0x01, 0x02 gives 258.
                int Flashno = Con_Info[1] << 8;
                Flashno += Con_Info[2] ;
                ProgChipSelectIndex(Flashno);
                // Bytes 3, 33 and 6 are used directly as list indexes, so they must fall within
                // the current item counts of those combo boxes.
                ProgExternalPowerSelect.SelectedIndex = Con_Info[3];
                ProgCommResetSelect.SelectedIndex = Con_Info[33];
                // Byte 5 is matched against the protocol item tags set in CmbOperstionItemChanged.
                // If no tag matches, the protocol selection is left unchanged.
                int Prot = Con_Info[5];
                foreach (ComboBoxItem item in ProgCommProtocolSelect.Items)
                {
                    string protNO = item.Tag.ToString();
                    if (Convert.ToInt32(protNO) == Prot)
                    {
                        ProgCommProtocolSelect.SelectedItem = item;
                        break;
                    }
                }

                ProgCommSpeedSelect.SelectedIndex = Con_Info[6];
                // The begin address takes byte 9 as the highest byte, then 10, 7 and 8. For
                // example, [7]=0x00, [8]=0x00, [9]=0x08, [10]=0x00 gives 0x08000000, padded to
                // eight hex digits.
                int linfo = (Con_Info[9] << 24) + (Con_Info[10] << 16) + (Con_Info[7] << 8) + Con_Info[8];
                string hstr = Convert.ToString(linfo, 16).PadLeft(8, '0');
                productModels.BeginAddressProg = "0x" + hstr;
                // Operation
                foreach (ComboBoxItem com in CmbOperstion.Items)
                {
                    // Byte 11 holds the operation code, compared with the numeric Tag of each item
                    // that CmbOperstionItemChanged added.
                    string comNO = com.Tag.ToString();
                    if (Convert.ToInt32(comNO) == Con_Info[11])
                    {
                        CmbOperstion.SelectedItem = com;
                        break;
                    }
                }

                // SN
                if (Con_Info[12] == 1)
                {
                    SNenable.IsChecked = true;

                    // The serial number address is taken from bytes 19, 17, 16 and 18, from the
                    // highest byte to the lowest.
                    linfo = (Con_Info[19] << 24) + (Con_Info[17] << 16) + (Con_Info[16] << 8) + Con_Info[18];
                    hstr = Convert.ToString(linfo, 16).PadLeft(8, '0');
                    SNaddressText.Text = "0x" + hstr.ToUpper();

                    // Byte 14 is the serial increment, shown in hex without padding, so 0x05
                    // displays as "0x5".
                    SNIncText.Text = "0x" + Convert.ToString(Con_Info[14], 16).ToUpper();

                    // The serial origin comes from bytes 23, 20, 21 and 22. Unlike the address, it
                    // is not padded, so leading zeros are dropped.
                    linfo = (Con_Info[23] << 24) + (Con_Info[20] << 16) + (Con_Info[21] << 8) + Con_Info[22];
                    hstr = Convert.ToString(linfo, 16);
                    SNOriginText.Text = "0x" + hstr.ToUpper() ;

                }
                else 
                {
                    SNenable.IsChecked = false;
                }

                // Byte 30 equal to 1 selects page erase, and any other value selects full chip
                // erase.
                if (Con_Info[30] == 1)
                {
                    ErasePageProg.IsChecked = true;
                }
                else
                {
                    EraseAllProg.IsChecked = true;
                }
                // Bytes 31 and 32 hold a big-endian offline count. 0xFFFF turns the option off;
                // any other value is shown in hex, for example 0x00, 0x10 gives "0x10".
                int lCount = (Con_Info[31] << 8) + Con_Info[32];
                if (lCount == 0xFFFF)//OfflineLog
                {
                    OffLineNumber.IsChecked = false;
                }
                else 
                {
                    OffLineNumberText.Text = "0x" + Convert.ToString(lCount, 16).ToUpper();
                    OffLineNumber.IsChecked = true;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        #region Choce Chip

        /// <summary>
        /// Rebuilds the chip type list for the selected family and selects the type whose Index is
        /// "0". It returns early while the catalogue is still empty.
        /// </summary>
        private void ProgChipSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MainWindowViewModel.productPROGModels.Count <= 0)
            {
                return;
            }
            // Sets the shared flag that marks whether the selected family name contains the listed
            // part name.
            if (ProgChipSelect.SelectedItem.ToString().Contains("APM32L072") == true)
            {
                MainWindowViewModel.L072Mark = true;
            }
            else
            {
                MainWindowViewModel.L072Mark = false;
            }
            ProgChipTypeSelect.Items.Clear();
            // If no chip in the family has Index "0", firstItem stays empty. Nothing is then
            // selected in the type list, and the operation and protocol lists fall back to their
            // full variants.
            string firstItem = "";
            foreach (ProductPROGModel item in MainWindowViewModel.productPROGModels)
            {
                if (item.Type.Equals(ProgChipSelect.SelectedItem.ToString()))
                {
                    foreach (CoordsChip chip in item.Chips)
                    {
                        ProgChipTypeSelect.Items.Add(chip.Name);
                        if (chip.Index.Equals("0"))
                        {
                            firstItem = chip.Name;
                        }
                    }
                }
            }
            // Setting SelectedItem raises ProgChipTypeSelect_SelectionChanged, which loads the
            // device data for the chosen type.
            ProgChipTypeSelect.SelectedItem = firstItem;
            CmbOperstionItemChanged(firstItem);
        }

        /// <summary>
        /// Fills the operation and protocol lists to suit the chip name's prefix. The tags are the
        /// numeric codes that ShowConfig compares with bytes 11 and 5 of a saved record.
        /// </summary>
        private void CmbOperstionItemChanged(string item)
        {
            CmbOperstion.Items.Clear();
            // These two prefixes get a shorter operation list without codes 3, 4 and 6, the secure
            // and unsecure operations.
            if (item.StartsWith("G32A1445") || item.StartsWith("G32A1465"))
            {
                CmbOperstion.Items.Add(new ComboBoxItem { Content = "Program", IsSelected = true,Tag="0" });
                CmbOperstion.Items.Add(new ComboBoxItem { Content = "Verify",Tag="1" });
                CmbOperstion.Items.Add(new ComboBoxItem { Content = "Erase Chip", Tag = "2" });
                CmbOperstion.Items.Add(new ComboBoxItem { Content = "Program + Verify", Tag = "5" });
            }
            else
            {
                CmbOperstion.Items.Add(new ComboBoxItem { Content = "Program", IsSelected = true, Tag = "0" });
                CmbOperstion.Items.Add(new ComboBoxItem { Content = "Verify", Tag = "1" });
                CmbOperstion.Items.Add(new ComboBoxItem { Content = "Erase Chip", Tag = "2" });
                CmbOperstion.Items.Add(new ComboBoxItem { Content = "Secure Chip", Tag = "3" });
                CmbOperstion.Items.Add(new ComboBoxItem { Content = "Unsecure Chip", Tag = "4" });
                CmbOperstion.Items.Add(new ComboBoxItem { Content = "Program + Verify", Tag = "5" });
                CmbOperstion.Items.Add(new ComboBoxItem { Content = "Program + Verify + Secure", Tag = "6" });
            }
            //Protocol
            ProgCommProtocolSelect.Items.Clear();
            // Chips with the listed prefixes are offered SWD only (tag 1). All other chips get
            // JTAG (tag 0) and SWD, with SWD preselected.
            if (item.StartsWith("APM32F0") || item.StartsWith("APM32A0") || item.StartsWith("APM32S0")
                || item.StartsWith("APM32L0") || item.StartsWith("APM32H0") || item.StartsWith("APM32M35"))
            {
                ProgCommProtocolSelect.Items.Add(new ComboBoxItem { Content = "SWD", IsSelected = true,Tag="1" });
            }
            else
            {
                ProgCommProtocolSelect.Items.Add(new ComboBoxItem { Content = "JTAG",Tag="0" });
                ProgCommProtocolSelect.Items.Add(new ComboBoxItem { Content = "SWD",IsSelected=true,Tag="1" });
            }

        }
        /// <summary>
        /// Finds the chip entry for the selected type, stores its Index as
        /// ProgClass.productnumberProg, and loads its device data. The Items.Count guard skips the
        /// event that fires while the list is being cleared and refilled.
        /// </summary>
        private void ProgChipTypeSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MainWindowViewModel.productPROGModels.Count <= 0 || ProgChipTypeSelect.Items.Count == 0)
            {
                return;
            }
            List<CoordsChip> cds = null;
            foreach (ProductPROGModel item in MainWindowViewModel.productPROGModels)
            {
                if (item.Type.Equals(ProgChipSelect.SelectedItem.ToString()))
                {
                    cds = item.Chips;
                    break;
                }
            }
            // If the selected family is not in the catalogue, the stale type list is cleared so no
            // chip stays selected.
            if (cds == null)
            {
                ProgChipTypeSelect.Items.Clear();
                return;
            }
            foreach (CoordsChip chip in cds)
            {
                if (chip.Name.Equals(ProgChipTypeSelect.SelectedItem.ToString()))
                {
                    ProgClass.productnumberProg = Convert.ToInt32(chip.Index);
                    HandleProgChips(ProgChipTypeSelect.SelectedItem.ToString());
                    break;
                }
            }

        }
        /// <summary>
        /// Handle Prog Chips
        /// </summary>
        /// <param name="chipName"></param>
        private void HandleProgChips(string chipName)
        {
            // Resets the option byte controls and the write-option flag before loading, so they
            // stay hidden unless the chip matches the prefixes checked further down.
            ProgClass.W_Option = false;
            OBText_Tab.Visibility = Visibility.Collapsed;
            productModels.OBText_Tab_Enable = false;
            OptionByteSelect.Visibility = Visibility.Collapsed;
            OptionByteSelect.IsChecked = false;
            TabControl_Operation.SelectedItem = ProgText_Tab;
            ProgClass.CheckConfigAddress(chipName);

            // The device ID used to find the XML is the hex form of
            // MainWindowViewModel.deviceIDProg, which is read after ProgClass.CheckConfigAddress
            // has run.
            productModels.DeviceID = "0x" + Convert.ToString(MainWindowViewModel.deviceIDProg, 16);
            if (!ReadProductInfo(Convert.ToString(MainWindowViewModel.deviceIDProg, 16)))
            {
                MainWindowViewModel.Logger.Error(FindResource("XmlError"));
            }
            else
            {
                // flashSizeProg is multiplied by 1024 before formatting. For example, 64 gives
                // 65536 and "0x10000", and with a start of 0x08000000 the end address becomes
                // "0x8010000".
                productModels.FlashSize = "0x" + Convert.ToString(ProgClass.flashSizeProg * 1024, 16).ToUpper();
                productModels.FlashEndAddress = "0x" + Convert.ToString(ProgClass.flashSizeProg * 1024
                     + Convert.ToInt32(productModels.FlashStartAddress, 16), 16).ToUpper();
                productModels.BeginAddress = productModels.FlashStartAddress;
                productModels.ReadBeginAddress = productModels.FlashStartAddress;
                productModels.BeginAddressProg = productModels.FlashStartAddress;

                SNaddressText.Text = productModels.FlashStartAddress;
                SNaddressText.Foreground = Brushes.Black;
                // The UID buffer length comes from the hex UID size read from the XML, so "0xC"
                // allocates 12 bytes.
                MainWindowViewModel.DeviceUID = new byte[Convert.ToInt32(productModels.UidLegth, 16)];
                productModels.StatusValue = 100;

                // Only chips with these two prefixes show the option byte tab and checkbox, and
                // set ProgClass.W_Option so option bytes can be written.
                if (chipName.StartsWith("APM32F003") || chipName.StartsWith("APM32S003"))
                {
                    OptionByteSelect.IsChecked = false;
                    OptionByteSelect.Visibility = Visibility.Visible;
                    OBText_Tab.Visibility = Visibility.Visible;
                    ProgClass.W_Option = true;
                }
            }
        }
        /// <summary>
        /// read Info from product xml
        /// </summary>
        /// <param name="deviceID"></param>
        /// <returns></returns>
        private bool ReadProductInfo(string deviceID)
        {
            // The configurations list is cleared first, so a failed or configuration-free read
            // leaves it null rather than holding the previous chip's entries.
            MainWindowViewModel.productConfigurationsBytes = null;
            try
            {
                //Read data from xml
                string fileString = "BrivoBex.Products.Mirofen_Products_0x"
                 + deviceID.PadLeft(4, '0').ToUpper() + ".xml";
                Assembly assembly = Assembly.GetExecutingAssembly();
                Stream fileStream = assembly.GetManifestResourceStream(fileString);
                // The resource name is tried with the device ID padded to 4 hex digits, then to 8.
                // For example, "440" is looked up as 0x0440 and then as 0x00000440.
                if (fileStream == null)
                {
                    fileString = "BrivoBex.Products.Mirofen_Products_0x"
                    + deviceID.PadLeft(8, '0').ToUpper() + ".xml";
                    assembly = Assembly.GetExecutingAssembly();
                    fileStream = assembly.GetManifestResourceStream(fileString);
                    if (fileStream == null)
                        return false;
                }
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(fileStream);
                fileStream.Close();
                XmlNode root = xmlDoc.DocumentElement;
                XmlNode xn = root["DeviceID"];
                productModels.DeviceID = xn.InnerText.Trim();
                xn = root["Name"];
                productModels.DeviceType = xn.InnerText.Trim();
                xn = root["Configurations"];
                if (xn != null)
                {
                    MainWindowViewModel.productConfigurationsBytes = new List<ConfigurationsValueModel>();
                    // Each Interface/Configuration node becomes one entry holding its number,
                    // reference and value attributes.
                    XmlNodeList configurations = xn.SelectNodes("Interface/Configuration");
                    foreach (XmlNode xe in configurations)
                    {
                        ConfigurationsValueModel cValue = new ConfigurationsValueModel();
                        cValue.Number = GetSpecialValue("number", xe.OuterXml.Trim());
                        cValue.SPRModeValue = GetSpecialValue("reference", xe.InnerXml.Trim());
                        cValue.CheckValue = GetSpecialValue("value", xe.InnerXml.Trim());
                        MainWindowViewModel.productConfigurationsBytes.Add(cValue);
                    }
                }
                //Flash
                xn = root.SelectSingleNode("Peripherals/Peripheral[Name ='Embedded Flash']");
                XmlNode xns = xn["FlashSize"];
                productModels.FlashAddress = GetSpecialValue("address", xns.OuterXml.Trim());
                xns = xn["Configuration"]["Parameters"];
                if (GetSpecialValue("name", xns.OuterXml.Trim()) == "Flash")
                {
                    productModels.FlashSize = GetSpecialValue("size", xns.OuterXml.Trim());
                    productModels.FlashStartAddress = GetSpecialValue("address", xns.OuterXml.Trim());
                    // A nonzero device flash size that differs from the XML size replaces the XML
                    // value. Otherwise the XML size is adopted, for example "0x10000" sets
                    // deviceFlashSize to 65536.
                    if ((MainWindowViewModel.deviceFlashSize != Convert.ToInt32(productModels.FlashSize, 16))&&MainWindowViewModel.deviceFlashSize!=0)
                    {
                        productModels.FlashSize = "0x" + Convert.ToString(MainWindowViewModel.deviceFlashSize,16);

                    }
                    else
                    {
                        MainWindowViewModel.deviceFlashSize = Convert.ToInt32(productModels.FlashSize, 16);
                    }
                    productModels.FlashEndAddress = "0x" + Convert.ToString(MainWindowViewModel.deviceFlashSize
                        + Convert.ToInt32(productModels.FlashStartAddress, 16), 16);
                    XmlNodeList banks = xn.SelectNodes("Configuration/Bank");
                    // Each Bank/Field adds a triple of hex strings in the order address,
                    // occurrence count and sector size. GetErasePage reads the triple by those
                    // positions.
                    MainWindowViewModel.FlashSector = new List<List<string>>();
                    foreach (XmlNode xe in banks)
                    {
                        XmlNodeList fields = xe.SelectNodes("Field");
                        foreach (XmlNode field in fields)
                        {
                            List<string> sl = new List<string>();
                            xns = field["Parameters"];
                            sl.Add(GetSpecialValue("address", xns.OuterXml.Trim()));
                            sl.Add(GetSpecialValue("occurence", xns.OuterXml.Trim()));
                            sl.Add(GetSpecialValue("size", xns.OuterXml.Trim()));
                            MainWindowViewModel.FlashSector.Add(sl);
                        }
                    }
                    // Erase ranges are built on a separate thread, so this method can return
                    // before productModels.EraseData is set.
                    Thread thread = new Thread(GetErasePage);
                    thread.Start();
                }
                //SRAM
                xn = root.SelectSingleNode("Peripherals/Peripheral[Name ='Embedded SRAM']");
                xns = xn["Configuration"]["Parameters"];
                if (GetSpecialValue("name", xns.OuterXml.Trim()) == "SRAM")
                {
                    productModels.SRAMSize = GetSpecialValue("size", xns.OuterXml.Trim());
                    productModels.SRAMStartAddress = GetSpecialValue("address", xns.OuterXml.Trim());
                }
                
                // The UID peripheral is optional. When it is absent, the UID size and address are
                // left as they were.
                xn = root.SelectSingleNode("Peripherals/Peripheral[Name ='UID']");
                if (xn != null)
                {
                    xns = xn["Configuration"]["Parameters"];
                    if (GetSpecialValue("name", xns.OuterXml.Trim()) == "UID")
                    {
                        productModels.UidLegth = GetSpecialValue("size", xns.OuterXml.Trim());
                        productModels.UidAddress = GetSpecialValue("address", xns.OuterXml.Trim());
                    }
                }

                //Option Byte
                xn = root.SelectSingleNode("Peripherals/Peripheral[Name ='Option Bytes']");
                xns = xn["Bank"]["Parameters"];
                productModels.OptionsSize = GetSpecialValue("size", xns.OuterXml.Trim());
                productModels.OptionsStartAddress = GetSpecialValue("address", xns.OuterXml.Trim());
                // The option byte categories are turned into per-bit models and shown through
                // GetOptionValue.
                GetOptionValue(xn.SelectNodes("Bank/Category"));
            }
            catch (Exception exe)
            {
                MainWindowViewModel.Logger.Error(exe.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Get value details from nodes
        /// </summary>
        /// <param name="xn"></param>
        private List<ValueModel> GetValuedetail(XmlNodeList xn)
        {
            List<ValueModel> values = new List<ValueModel>();
            foreach (XmlNode node in xn)
            {
                ValueModel vm = new ValueModel();
                vm.Value = GetSpecialValue("value", node.OuterXml.Trim());
                vm.ContentText = node.InnerText.Trim();
                values.Add(vm);
            }
            return values;
        }
        #endregion
        /// <summary>
        /// Replaces MainWindowViewModel.productOptionBytes with one model per Bit node, walking
        /// each Category, its Fields and their AssignedBits in document order. That order matters
        /// because GetWRPCheckContent numbers write protection bits by comparing each entry with
        /// the one before it. The argument must be an XmlNodeList or the cast throws.
        /// </summary>
        private void GetOptionValue(object nodeList)
        {
            MainWindowViewModel.productOptionBytes = new List<CheckBoxOptionModel>();
            foreach (XmlNode node in (XmlNodeList)nodeList)
            {
                XmlNodeList childList = node.SelectNodes("Field");
                foreach (XmlNode child in childList)
                {
                    // All bits of a field share that field's Parameters address and name.
                    string address = GetSpecialValue("address", child["Parameters"].OuterXml.Trim());
                    XmlNodeList nodelist = child.SelectNodes("AssignedBits/Bit");
                    foreach (XmlNode bit in nodelist)
                    {
                        // BitOffset and BitWidth are parsed as hex bytes, so "10" means 16. Values
                        // above 0xFF throw an overflow exception, which ReadProductInfo catches.
                        CheckBoxOptionModel cbom = new CheckBoxOptionModel
                        {
                            CategoryName = node["Name"].InnerText.Trim(),
                            ConfigurationsReference = GetSpecialValue("reference", bit.OuterXml.Trim()),
                            Name = bit["Name"].InnerText.Trim(),
                            Address = address,
                            ParametersName = GetSpecialValue("name", child["Parameters"].OuterXml.Trim()),
                            BitOffset = Convert.ToByte(bit["BitOffset"].InnerText.Trim(), 16),
                            BitWidth = Convert.ToByte(bit["BitWidth"].InnerText.Trim(), 16),
                            BitConfig=GetSpecialValue("config",bit.OuterXml.Trim())
                        };
                        List<ValueModel> vm = GetValuedetail(bit.SelectNodes("Values/Val"));
                        cbom.Value = vm;
                        MainWindowViewModel.productOptionBytes.Add(cbom);
                    }
                }
            }
            SetOptionSource();
        }
        /// <summary>
        /// set source of option on view
        /// </summary>
        private void SetOptionSource()
        {
            productModels.RDPList = null;
            productModels.RDPListToolTip = "";
            productModels.BORLEVList = null;
            productModels.BORLEVListToolTip = "";
            productModels.BORLEVFlag = "Hidden";
            productModels.UserDataFlag = "Hidden";
            productModels.UserConfigList = null;
            productModels.UserF003ConfigList = null;
            productModels.WriteProtectList = null;
            if (MainWindowViewModel.productOptionBytes != null && MainWindowViewModel.productOptionBytes.Count > 0)
            {
                string richText;
                List<string> temp;
                List<ValueModel> vm = new List<ValueModel>();
                List<F003ValueModel> F3VM = new List<F003ValueModel>();
                List<ValueModel> wrpL = new List<ValueModel>();
                CheckBoxOptionModel wrpTemp = null;
                // The mode-specific write protection list is rebuilt from scratch here and filled
                // as a side effect of GetWRPCheckContent.
                WriteProtectListSPRMode = new List<ValueModel>();
                foreach (CheckBoxOptionModel m in MainWindowViewModel.productOptionBytes)
                {
                    switch (m.CategoryName)
                    {
                        case "Read Out Protection":
                            // Within this category, a later entry with another name clears the
                            // list again, so the last entry in the category decides the result.
                            if (m.Name == "RPROT")
                            {
                                temp = new List<string>();
                                richText = "";
                                foreach (ValueModel v in m.Value)
                                {
                                    // Each tooltip line has the form "value: text;", and the final
                                    // Trim removes the trailing line break.
                                    richText += v.Value + ": " + v.ContentText + ";\r\n";
                                    temp.Add(v.Value);
                                }
                                productModels.RDPList = temp;
                                productModels.RDPListToolTip = richText.Trim();
                            }
                            else
                            {
                                productModels.RDPList = null;
                                productModels.RDPListToolTip = "";
                            }

                            break;
                        case "PCROP Protection":
                            if (m.Name == "WPROTSEL")
                            {
                                vm.Add(GetCheckBoxContent(m));
                            }
                            break;
                        case "BOR Level":
                            // As with read protection, a later non-matching entry in this category
                            // hides the list and clears it.
                            if (m.Name == "BOR_LEV")
                            {
                                temp = new List<string>();
                                richText = "";
                                foreach (ValueModel v in m.Value)
                                {
                                    richText += v.Value + ": " + v.ContentText + ";\r\n";
                                    temp.Add(v.Value);
                                }
                                productModels.BORLEVList = temp;
                                productModels.BORLEVListToolTip = richText.Trim();
                                productModels.BORLEVFlag = "Visible";
                            }
                            else
                            {
                                productModels.BORLEVList = null;
                                productModels.BORLEVListToolTip = "";
                                productModels.BORLEVFlag = "Hidden";
                            }
                            break;
                        case "User Configuration":
                            // Bits from the field named USR_Config become text box entries. Other
                            // user configuration bits become checkbox entries alongside the
                            // protection selection bits.
                            if (m.ParametersName == "USR_Config")
                            {
                                F3VM.Add(GetTextBoxContent(m));
                            }
                            else
                            {
                                vm.Add(GetCheckBoxContent(m));
                            }
                            break;
                        case "Write Protection":
                            // wrpTemp holds the previous write protection entry, so
                            // GetWRPCheckContent can continue numbering bits that share an
                            // address.
                            List<ValueModel> wrpLTemp = GetWRPCheckContent(m, wrpTemp);
                            if (wrpLTemp != null)
                            {
                                wrpL.AddRange(wrpLTemp);
                            }
                            wrpTemp = m;
                            break;
                        case "User Data":
                            // The last entry in the User Data category decides the flag.
                            if ((m.Name == "Data0") ||(m.Name == "Data1"))
                            {
                                productModels.UserDataFlag = "Visible";
                            }
                            else
                            {
                                productModels.UserDataFlag = "Hidden";
                            }
                            break;
                        default:
                            break;
                    }
                }
                productModels.UserConfigList = vm;
                productModels.UserF003ConfigList = F3VM;
                productModels.WriteProtectList = wrpL;
            }
        }

        /// <summary>
        /// Builds one checkbox per bit of a write protection entry, named ParametersName_i, with
        /// every box sharing one tooltip. The running index GetWRPCheckIndex continues across
        /// consecutive entries with the same address and restarts at 0 otherwise. For example, two
        /// 8-bit entries at one address named P give P_0 to P_7, then P_8 to P_15.
        /// </summary>
        private List<ValueModel> GetWRPCheckContent(CheckBoxOptionModel com, CheckBoxOptionModel comTemp)
        {
            List<ValueModel> write = new List<ValueModel>();
            ValueModel value = GetCheckBoxContent(com);
            if (comTemp == null || (((comTemp != null) && (comTemp.Address != com.Address))))
            {
                GetWRPCheckIndex = 0;
            }
            else if (com.BitConfig != "")
            {
                GetWRPCheckIndex = 0;
            }
            for (int i = GetWRPCheckIndex; i < com.BitWidth + GetWRPCheckIndex; i++)
            {
                ValueModel wrp = new ValueModel
                {
                    ContentText = value.ContentText,
                    Value = com.ParametersName + "_" + i.ToString()
                };
                write.Add(wrp);
            }
            // The index advances even for entries that go to the mode-specific list, so numbering
            // stays continuous.
            GetWRPCheckIndex += com.BitWidth;
            // Entries with BitConfig "1" go only to WriteProtectListSPRMode. The null return keeps
            // them out of the main write protection list.
            if (com.BitConfig == "1")
            {
                WriteProtectListSPRMode.AddRange(write);
                return null;
            }
            else 
                return write;
        }

        /// <summary>
        /// Makes one checkbox entry named after the bit, with a tooltip listing its values. "0x0"
        /// and "0x1" are shown as Unchecked and Checked. For example, values 0x0 "Off" and 0x1 "On"
        /// give "Unchecked: Off;\r\nChecked: On;".
        /// </summary>
        private ValueModel GetCheckBoxContent(CheckBoxOptionModel com)
        {
            ValueModel vm = new ValueModel();
            string richText = "";
            foreach (ValueModel v in com.Value)
            {
                if (v.Value == "0x0")
                {
                    richText += "Unchecked: " + v.ContentText + ";\r\n";
                }
                else if (v.Value == "0x1")
                {
                    richText += "Checked: " + v.ContentText + ";\r\n";
                }
                else
                {
                    richText += v.Value + ": " + v.ContentText + ";\r\n";
                }
            }
            vm.Value = com.Name;
            vm.ContentText = richText.Trim();
            return vm;
        }

        /// <summary>
        /// Makes a text box entry that uses the bit name as both its label and text, with a
        /// starting value of 0xFF.
        /// </summary>
        private F003ValueModel GetTextBoxContent(CheckBoxOptionModel com)
        {
            F003ValueModel vm = new F003ValueModel();
            vm.F003Name = com.Name;
            vm.F003ContentText = com.Name;
            vm.F003Value = "0xFF";
            return vm;
        }

        /// <summary>
        /// Get EraseData on View
        /// </summary>
        private void GetErasePage()
        {
            if (MainWindowViewModel.FlashSector == null || MainWindowViewModel.FlashSector.Count<1)
            {
                return;
            }
            List<CheckBoxModel> models = new List<CheckBoxModel>();
            for (int i = 0; i < MainWindowViewModel.FlashSector.Count; i++)
            {
                // Convert.ToInt32 with base 16 accepts a "0x" prefix, so the XML strings are
                // parsed as stored.
                int sizeTemp = Convert.ToInt32(MainWindowViewModel.FlashSector[i][2], 16);
                int sTemp = Convert.ToInt32(MainWindowViewModel.FlashSector[i][0], 16);
                for (int j = 0; j < Convert.ToInt32(MainWindowViewModel.FlashSector[i][1], 16); j++)
                {
                    int temp = sTemp + sizeTemp - 1;
                    CheckBoxModel model = new CheckBoxModel
                    {
                        ChexkBoxStartAddress = sTemp,
                        CheckBoxText = "0x" + sTemp.ToString("X").PadLeft(8, '0') + "-0x"
                        + temp.ToString("X").PadLeft(8, '0')
                    };
                    models.Add(model);
                    // Each range starts one byte past the previous end, so sectors within a triple
                    // follow each other with no gaps.
                    sTemp = temp + 1;
                }
            }
            productModels.EraseData = models;
        }
        /// <summary>
        /// Returns the quoted value that follows the first occurrence of str1 in str2,
        /// or an empty string when str1 is not found.
        /// </summary>
        /// <param name="str1"></param>
        /// <param name="str2"></param>
        /// <returns></returns>
        private string GetSpecialValue(string str1, string str2)
        {
            string result = "";
            if (str2.Contains(str1))
            {
                int index = str2.IndexOf(str1);
                result = str2.Substring(index + str1.Length + 1);
                index = result.IndexOf("\"");
                result = result.Substring(index + 1);
                index = result.IndexOf("\"");
                result = result.Substring(0, index);
                result = result.Trim();
            }
            return result;
        }

        #endregion

        #region Common

        /// <summary>
        /// Closes any open device and creates a new one, then refills the device list. The native
        /// progress callback and the three event handlers are registered once per process; the
        /// static UsbClassFlag prevents further refreshes from adding duplicate subscriptions.
        /// </summary>
        private void UsbRefreshBtn_Click(object sender, RoutedEventArgs e)
        {
            MainWindowViewModel.DfuDevice = null;
            if (MainWindowViewModel.deviceUsb != null)
            {
                MainWindowViewModel.deviceUsb.Dfu_Close();
            }
            MainWindowViewModel.deviceUsb = new UsbClass();
            AddDfuDeviceToCmb();
            if (!UsbClass.UsbClassFlag)
            {
                // The delegate is kept in a field because native code holds only a function
                // pointer to it. If the delegate were garbage collected, later progress callbacks
                // would call freed memory.
                DfuProgressValueHandler = new DeviceAddRemoveHandler(DfuProgressValueChanged);
                UsbClass.GetProgressValueCallBack(Marshal.GetFunctionPointerForDelegate(DfuProgressValueHandler));
                UsbClass.ProtectEvent += new UsbClass.Handle(ProtectEventHandle);
                UsbClass.UnProtectEvent += new UsbClass.Handle(UnProtectEventHandle);
                UsbClass.UpdateEvent += new UsbClass.Handle(UpdateEventHandle);
                UsbClass.UsbClassFlag = true;
            }
        }
        /// <summary>
        /// Runs the UI changes through Dispatcher.Invoke because the event may arrive on a non-UI
        /// thread. It disables the read, update and erase tabs and moves to the option byte tab.
        /// </summary>
        private void ProtectEventHandle()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                ReadText_Tab.IsEnabled = false;
                UpdateText_Tab.IsEnabled = false;
                EraseText_Tab.IsEnabled = false;
                TabControl_Operation.SelectedItem = OBText_Tab;
            }));
        }
        /// <summary>
        /// Re-enables the tabs that ProtectEventHandle disabled. The selected tab is left as it is.
        /// </summary>
        private void UnProtectEventHandle()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                ReadText_Tab.IsEnabled = true;
                UpdateText_Tab.IsEnabled = true;
                EraseText_Tab.IsEnabled = true;
            }));
        }
        /// <summary>
        /// Converts a size string ending in "M" or "K" into bytes: "64K" gives 65536 and "2M" gives
        /// 2097152. Any other suffix, a number that fails to parse, or a null string yields 0.
        /// </summary>
        private int FlashSizeConvert(string size)
        {
            int result = 0;
            try
            {
                if (size.EndsWith("M"))
                {
                    result = Convert.ToInt32(size.Substring(0, size.Length - 1).Trim()) * 1024 * 1024;
                }
                else if (size.EndsWith("K"))
                {
                    result = Convert.ToInt32(size.Substring(0, size.Length - 1).Trim()) * 1024;
                }
            }
            catch
            {
                result = 0;
            }
            return result;
        }
        #endregion

        #endregion
    }
}
