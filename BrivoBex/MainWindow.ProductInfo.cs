/*
 * Loads a device description from an XML file embedded in the assembly and fills the shared
 * productModels object and static MainWindowViewModel lists from it. The loaded data covers flash,
 * SRAM, UID, configuration entries and option-byte bit fields. ReadProductInfo is the entry point:
 * it parses the option bytes through GetOptionValue, which then calls SetOptionSource to build the
 * lists and tooltips the window binds to and to show or hide controls. For flash it also starts a
 * background thread running GetErasePage, which builds the erase-page checkboxes and then runs
 * GetM3101FlashSector and GetPFlashDFlash over the same FlashSector list. ClearPM resets the same
 * shared state when no device is selected, and the DFU handlers re-create the USB wrapper and
 * react to its protect and unprotect events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using BrivoBex.ViewModels;
using Panuon.UI.Silver;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;

namespace BrivoBex;

/// <summary>
///     MainWindow.xaml 的交互逻辑
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Static, so every MainWindow instance and every method here reads and writes the same product
    /// description; ReadProductInfo fills it and ClearPM resets it.
    /// </summary>
    public static ProductModel productModels;

    /// <summary>
    /// Collects write-protection entries whose bit config is "1"; it is rebuilt on each
    /// SetOptionSource call and set to null by ClearPM.
    /// </summary>
    private List<ValueModel> WriteProtectListSPRMode;


    #region 读取产品配置文件(必须先读流,再读文档)

    /// <summary>
    /// Returns true only when a matching resource is found and every required section parses; any
    /// exception is logged and turns into false, but fields assigned before the failure keep their
    /// new values.
    /// </summary>
    private bool ReadProductInfo(string deviceID)
    {
        // Cleared first so that a false return leaves no configuration list from a previously read
        // device.
        MainWindowViewModel.productConfigurationsBytes = null;
        if ((deviceID == string.Empty) || (deviceID == "") || deviceID == null)
        {
            return false;
        }

        try
        {
            // The resource name pads the ID to four hex digits first and then, if no such resource
            // exists, to eight; for example "440" tries "...0x0440.xml" and then
            // "...0x00000440.xml".
            var str = "BrivoBex.Products.Mirofen_Products_0x" + deviceID.PadLeft(4, '0').ToUpper() + ".xml";
            var assembly = Assembly.GetExecutingAssembly();
            var st0 = assembly.GetManifestResourceStream(str);
            if (st0 == null)
            {
                str = "BrivoBex.Products.Mirofen_Products_0x" + deviceID.PadLeft(8, '0').ToUpper() + ".xml";
                assembly = Assembly.GetExecutingAssembly();
                st0 = assembly.GetManifestResourceStream(str);
                if (st0 == null)
                {
                    return false;
                }
            }

            var doc = new XmlDocument();
            // The document is fully parsed from the stream before the stream is closed.
            doc.Load(st0);
            st0.Close();
            var node = doc.DocumentElement;

            // DeviceID and Name are required; if either element is missing, the null access throws
            // and the catch makes the read fail.
            var nodetemp = node["DeviceID"];
            productModels.DeviceID = nodetemp.InnerText.Trim();

            nodetemp = node["Name"];
            productModels.DeviceType = nodetemp.InnerText.Trim();

            //Configurations
            nodetemp = node["Configurations"];
            if (nodetemp != null)
            {
                MainWindowViewModel.productConfigurationsBytes = new List<ConfigurationsValueModel>();
                // The number attribute is taken from the element's own markup, while reference and
                // value are searched only in its child markup.
                foreach (XmlNode xn in nodetemp.SelectNodes("Interface/Configuration"))
                {
                    var configuration = new ConfigurationsValueModel
                    {
                        Number = GetSpecialValue("number", xn.OuterXml.Trim()),
                        SPRModeValue = GetSpecialValue("reference", xn.InnerXml.Trim()),
                        CheckValue = GetSpecialValue("value", xn.InnerXml.Trim())
                    };
                    MainWindowViewModel.productConfigurationsBytes.Add(configuration);
                }
            }

            //Flash
            node = doc.DocumentElement;
            // The Embedded Flash peripheral is required; if it is absent the indexer on the null
            // result throws and the whole read returns false.
            var peripheralcodelist = node.SelectSingleNode("Peripherals/Peripheral[Name ='Embedded Flash']");
            var nodetemp2 = peripheralcodelist["FlashSize"];
            productModels.FlashAddress = GetSpecialValue("address", nodetemp2.OuterXml.Trim());
            nodetemp2 = peripheralcodelist["Configuration"]["Parameters"];
            var temp = GetSpecialValue("name", nodetemp2.OuterXml.Trim());
            if (temp == "Flash")
            {
                productModels.FlashSize = GetSpecialValue("size", nodetemp2.OuterXml.Trim());
                productModels.FlashStartAddress = GetSpecialValue("address", nodetemp2.OuterXml.Trim());
                productModels.BeginAddress = productModels.FlashStartAddress;
                // A nonzero flash size reported by the connected device wins over the XML size
                // unless M3101Flag is set; otherwise the XML size is stored back into
                // deviceFlashSize, so both agree afterwards.
                if ((MainWindowViewModel.deviceFlashSize != Convert.ToInt32(productModels.FlashSize, 16)) &&
                    (MainWindowViewModel.deviceFlashSize != 0) && (MainWindowViewModel.M3101Flag == false))
                {
                    productModels.FlashSize = "0x" + Convert.ToString(MainWindowViewModel.deviceFlashSize, 16);
                }
                else
                {
                    MainWindowViewModel.deviceFlashSize = Convert.ToInt32(productModels.FlashSize, 16);
                }

                // End address is start plus size, giving the first byte after flash; start
                // 0x08000000 with size 0x10000 gives "0x8010000".
                productModels.FlashEndAddress = "0x" +
                                                Convert.ToString(MainWindowViewModel.deviceFlashSize +
                                                                 Convert.ToInt32(productModels.FlashStartAddress, 16),
                                                    16);
                // Each Field becomes a four-item list in the fixed order address, occurrence
                // count, page size, type; GetErasePage and GetPFlashDFlash read these items by
                // index 0 to 3.
                var xnl0 = peripheralcodelist.SelectNodes("Configuration/Bank");
                MainWindowViewModel.FlashSector = new List<List<string>>();
                foreach (XmlNode xn0 in xnl0)
                {
                    var xnl1 = xn0.SelectNodes("Field");
                    foreach (XmlNode xn1 in xnl1)
                    {
                        var template = new List<string>();
                        nodetemp2 = xn1["Parameters"];
                        template.Add(GetSpecialValue("address", nodetemp2.OuterXml.Trim()));
                        template.Add(GetSpecialValue("occurence", nodetemp2.OuterXml.Trim()));
                        template.Add(GetSpecialValue("size", nodetemp2.OuterXml.Trim()));
                        template.Add(GetSpecialValue("type", nodetemp2.OuterXml.Trim()));
                        MainWindowViewModel.FlashSector.Add(template);
                    }
                }

                // FlashSector is fully built before the thread starts, and the erase pages are
                // computed in parallel with the rest of this parsing.
                var get1 = new Thread(GetErasePage);
                get1.Start();
            }

            //SRAM
            peripheralcodelist = node.SelectSingleNode("Peripherals/Peripheral[Name ='Embedded SRAM']");
            // SRAM sectors are three-item lists with no type entry, unlike flash sectors.
            nodetemp2 = peripheralcodelist["Configuration"]["Parameters"];
            temp = GetSpecialValue("name", nodetemp2.OuterXml.Trim());
            if (temp == "SRAM")
            {
                productModels.SRAMSize = GetSpecialValue("size", nodetemp2.OuterXml.Trim());
                productModels.SRAMStartAddress = GetSpecialValue("address", nodetemp2.OuterXml.Trim());
                var xnl0 = peripheralcodelist.SelectNodes("Configuration/Bank");
                MainWindowViewModel.SRAMSector = new List<List<string>>();
                foreach (XmlNode xn0 in xnl0)
                {
                    var xnl1 = xn0.SelectNodes("Field");
                    foreach (XmlNode xn1 in xnl1)
                    {
                        var template = new List<string>();
                        nodetemp2 = xn1["Parameters"];
                        template.Add(GetSpecialValue("address", nodetemp2.OuterXml.Trim()));
                        template.Add(GetSpecialValue("occurence", nodetemp2.OuterXml.Trim()));
                        template.Add(GetSpecialValue("size", nodetemp2.OuterXml.Trim()));
                        MainWindowViewModel.SRAMSector.Add(template);
                    }
                }
            }

            //uid
            peripheralcodelist = node.SelectSingleNode("Peripherals/Peripheral[Name ='UID']");
            // UID is optional; without it UidLegth and UidAddress keep their previous values.
            if (peripheralcodelist != null)
            {
                nodetemp2 = peripheralcodelist["Configuration"]["Parameters"];
                temp = GetSpecialValue("name", nodetemp2.OuterXml.Trim());
                if (temp == "UID")
                {
                    productModels.UidLegth = GetSpecialValue("size", nodetemp2.OuterXml.Trim());
                    productModels.UidAddress = GetSpecialValue("address", nodetemp2.OuterXml.Trim());
                }
            }

            //Option Bytes相关
            MainWindowViewModel.productOptionBytes = new List<CheckBoxOptionModel>();
            // Option-byte lists are reset before the lookup so a device without an Option Bytes
            // peripheral shows none from an earlier device.
            MainWindowViewModel.OptionBytes = new byte[0];
            node = doc.DocumentElement;
            peripheralcodelist = node.SelectSingleNode("Peripherals/Peripheral[Name ='Option Bytes']");
            if (peripheralcodelist != null)
            {
                // Only the first Bank supplies the size and start address, but every Bank/Category
                // node is passed on for bit parsing.
                nodetemp2 = peripheralcodelist["Bank"]["Parameters"];
                productModels.OptionsSize = GetSpecialValue("size", nodetemp2.OuterXml.Trim());
                productModels.OptionsStartAddress = GetSpecialValue("address", nodetemp2.OuterXml.Trim());
                GetOptionValue(peripheralcodelist.SelectNodes("Bank/Category"));
            }
            else
            {
                // Without option bytes the sizes become "0x0" and the option-byte tab is
                // collapsed.
                productModels.OptionsSize = "0x0";
                productModels.OptionsStartAddress = "0x0";
                OBText_Tab.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged, so the caller sees just the false return.
            MainWindowViewModel.Logger.Error(ex.Message);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds one ValueModel per Val node: value and realvalue from its attributes, and its display
    /// text from the node's inner text.
    /// </summary>
    private List<ValueModel> GetValuedetail(XmlNodeList xn)
    {
        var vm = new List<ValueModel>();
        foreach (XmlNode xn2 in xn)
        {
            var template2 = new ValueModel
            {
                Value = GetSpecialValue("value", xn2.OuterXml.Trim()),
                RealValue = GetSpecialValue("realvalue", xn2.OuterXml.Trim()),
                ContentText = xn2.InnerText.Trim()
            };
            vm.Add(template2);
        }

        return vm;
    }

    /// <summary>
    /// Walks Category, then Field, then AssignedBits/Bit and adds one CheckBoxOptionModel per bit;
    /// SetOptionSource runs once after all bits are collected.
    /// </summary>
    private void GetOptionValue(object nodeList)
    {
        foreach (XmlNode xn in (XmlNodeList)nodeList)
        {
            var xnl1 = xn.SelectNodes("Field");
            foreach (XmlNode xn1 in xnl1)
            {
                // Every bit in a Field shares the Field's address, which GetWRPCheckContent
                // compares to decide whether bit numbering continues.
                var address = GetSpecialValue("address", xn1["Parameters"].OuterXml.Trim());

                var xnl2 = xn1.SelectNodes("AssignedBits/Bit");
                foreach (XmlNode xn2 in xnl2)
                {
                    // BitOffset and BitWidth are parsed as hexadecimal, so "10" becomes 16; a
                    // value over 0xFF makes Convert.ToByte throw.
                    var template = new CheckBoxOptionModel
                    {
                        CategoryName = xn["Name"].InnerText.Trim(),
                        ConfigurationsReference =
                            GetSpecialValue("reference", xn2.OuterXml.Trim()),
                        Name = xn2["Name"].InnerText.Trim(),
                        Address = address,
                        ParametersName = GetSpecialValue("name", xn1["Parameters"].OuterXml.Trim()),
                        BitOffset = Convert.ToByte(xn2["BitOffset"].InnerText.Trim(), 16),
                        BitWidth = Convert.ToByte(xn2["BitWidth"].InnerText.Trim(), 16),
                        BitConfig = GetSpecialValue("config", xn2.OuterXml.Trim())
                    };

                    var vm = GetValuedetail(xn2.SelectNodes("Values/Val"));
                    template.Value = vm;
                    MainWindowViewModel.productOptionBytes.Add(template);
                }
            }
        }

        SetOptionSource();
    }

    #region  根据不同芯片对流进行修改

    /// <summary>
    /// All option-related outputs are reset first, so categories missing from this device leave
    /// their controls hidden and their lists null.
    /// </summary>
    private void SetOptionSource()
    {
        productModels.RDPList = null;
        productModels.RDPListToolTip = "";
        productModels.BORLEVList = null;
        productModels.BORLEVListToolTip = "";
        productModels.RDPFlag = "Hidden";
        productModels.BORLEVFlag = "Hidden";
        productModels.UserDataFlag = "Hidden";
        productModels.UserConfigList = null;
        productModels.UserF003ConfigList = null;
        productModels.UserKeyConfigList = null;
        productModels.WriteProtectList = null;
        UserConfig_Special.Visibility = Visibility.Collapsed;
        if ((MainWindowViewModel.productOptionBytes != null) && (MainWindowViewModel.productOptionBytes.Count > 0))
        {
            var list = new List<ValueModel>();
            var list2 = new List<F003ValueModel>();
            var list3 = new List<F003ValueModel>();
            var list1 = new List<ValueModel>();
            // Holds the previous Write Protection model only, so GetWRPCheckContent can continue
            // bit numbering while consecutive write-protection bits share an address.
            CheckBoxOptionModel chekTemp = null;
            WriteProtectListSPRMode = new List<ValueModel>();
            foreach (var model in MainWindowViewModel.productOptionBytes)
            {
                switch (model.CategoryName)
                {
                    // Within a category the last bit seen decides the result; a bit named other
                    // than RPROT after RPROT hides the list again.
                    case "Read Out Protection":
                    {
                        if (model.Name == "RPROT")
                        {
                            var template = new List<string>();
                            string sNew = "";
                            foreach (var t in model.Value)
                            {
                                // Each option becomes a line such as "0xAA: text;" in the tooltip,
                                // while the list holds just the raw values.
                                sNew += t.Value + ": " + t.ContentText + ";\r\n";
                                template.Add(t.Value);
                            }

                            productModels.RDPList = template;
                            productModels.RDPListToolTip = sNew.Trim();
                            productModels.RDPFlag = "Visible";
                        }
                        else
                        {
                            productModels.RDPList = null;
                            productModels.RDPListToolTip = "";
                            productModels.RDPFlag = "Hidden";
                        }
                    }
                        break;
                    case "PCROP Protection":
                    {
                        if (model.Name == "WPROTSEL")
                        {
                            list.Add(GetCheckBoxContent(model));
                        }
                    }
                        break;
                    case "BOR Level":
                    {
                        if (model.Name == "BOR_LEV")
                        {
                            var template = new List<string>();
                            string sNew = "";
                            foreach (var t in model.Value)
                            {
                                sNew += t.Value + ": " + t.ContentText + ";\r\n";
                                template.Add(t.Value);
                            }

                            productModels.BORLEVList = template;
                            productModels.BORLEVListToolTip = sNew.Trim();
                            productModels.BORLEVFlag = "Visible";
                        }
                        else
                        {
                            productModels.BORLEVList = null;
                            productModels.BORLEVListToolTip = "";
                            productModels.BORLEVFlag = "Hidden";
                        }
                    }
                        break;
                    // The bit's Parameters name, not its category, chooses between a text box
                    // entry, the SWD drop-down, a key text box or a plain checkbox.
                    case "User Configuration":
                    {
                        if (model.ParametersName == "USR_Config")
                        {
                            list2.Add(GetTextBoxContent(model));
                        }
                        else if (model.ParametersName == "USR_SWD")
                        {
                            var template = new List<string>();
                            string sNew = "";
                            foreach (var t in model.Value)
                            {
                                sNew += t.Value + ": " + t.ContentText + ";\r\n";
                                template.Add(t.Value);
                            }

                            productModels.SWDName = model.Name;
                            productModels.SWDList = template;
                            productModels.SWDListToolTip = sNew.Trim();
                            // The SWD panel is shown only when a USR_SWD bit exists; otherwise it
                            // stays collapsed from the reset above.
                            UserConfig_Special.Visibility = Visibility.Visible;
                        }
                        else if (model.ParametersName == "USER_KEY")
                        {
                            list3.Add(GetTextBoxContent(model));
                        }
                        else
                        {
                            list.Add(GetCheckBoxContent(model));
                        }
                    }
                        break;
                    case "Write Protection":
                    {
                        // GetWRPCheckContent returns null for SPR-mode bits, which are stored in
                        // WriteProtectListSPRMode instead of list1.
                        var tempList = GetWRPCheckContent(model, chekTemp);
                        if (tempList != null)
                        {
                            list1.AddRange(tempList);
                        }

                        chekTemp = model;
                    }
                        break;
                    case "User Data":
                    {
                        if ((model.Name == "Data0") || (model.Name == "Data1"))
                        {
                            productModels.UserDataFlag = "Visible";
                        }
                        else
                        {
                            productModels.UserDataFlag = "Hidden";
                        }
                    }
                        break;
                }
            }

            productModels.UserConfigList = list;
            productModels.UserF003ConfigList = list2;
            productModels.UserKeyConfigList = list3;
            // For this flash size and device ID combination, the eight entries at indexes 8 to 15
            // are dropped from the write-protection list before it is published.
            if (productModels.FlashSize.Equals("0x8000") && productModels.DeviceID.Contains("440") &&
                MainWindowViewModel.M3101Flag == false)
            {
                list1.RemoveRange(8, 8);
            }

            productModels.WriteProtectList = list1;

            //独立产品使用
            //独立产品具有校验功能 所以要取消掉自动校验
            if (MainWindowViewModel.M3101Flag && (MainWindowViewModel.deviceType == 0))
            {
                WriteProtectBorder.Visibility = Visibility.Hidden;
                BtnReadOption.Visibility = Visibility.Hidden;
                ChkDownload.Visibility = Visibility.Visible;
                AutoChkDownload.Visibility = Visibility.Visible;
                BtnCRCcheck.Visibility = Visibility.Visible;
                ChkCheck.IsEnabled = false;
                AutoChkCheck.IsEnabled = false;
                // When IsM3101 is false, write protection and option reading come back, but
                // cancelling protection stays disabled.
                if (!MainWindowViewModel.IsM3101)
                {
                    WriteProtectBorder.Visibility = Visibility.Visible;
                    BtnReadOption.Visibility = Visibility.Visible;
                    BtnCancelProtect.IsEnabled = false;
                }
            }
            else
            {
                WriteProtectBorder.Visibility = Visibility.Visible;
                BtnReadOption.Visibility = Visibility.Visible;

                ChkDownload.Visibility = Visibility.Collapsed;
                AutoChkDownload.Visibility = Visibility.Collapsed;
                BtnCRCcheck.Visibility = Visibility.Collapsed;
                ChkCheck.IsEnabled = true;
                AutoChkCheck.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Running bit number shared across successive GetWRPCheckContent calls; it carries over
    /// between calls until an address change or a non-empty bit config resets it.
    /// </summary>
    private int GetWRPCheckIndex;

    /// <summary>
    /// Expands one write-protection bit field into BitWidth checkbox entries named
    /// ParametersName_index; for example two fields at one address with width 8 and empty config
    /// give WRP0_0..WRP0_7 and then WRP0_8..WRP0_15.
    /// </summary>
    private List<ValueModel> GetWRPCheckContent(CheckBoxOptionModel com, CheckBoxOptionModel comTemp)
    {
        var list = new List<ValueModel>();
        var tempCheck = GetCheckBoxContent(com);
        if ((comTemp == null) || ((comTemp != null) && (comTemp.Address != com.Address)))
        {
            GetWRPCheckIndex = 0;
        }
        else
        {
            // A bit with any config value restarts numbering at zero, even when it shares the
            // previous bit's address.
            if (com.BitConfig != "")
            {
                GetWRPCheckIndex = 0;
            }
        }

        for (var i = GetWRPCheckIndex; i < com.BitWidth + GetWRPCheckIndex; i++)
        {
            var tempModel = new ValueModel
            {
                ContentText = tempCheck.ContentText,
                Value = com.ParametersName + "_" + i
            };
            list.Add(tempModel);
        }

        GetWRPCheckIndex += com.BitWidth;
        // Config "1" entries go only to the SPR-mode list and the caller receives null.
        return (com.BitConfig == "1") ? TransWrpCheckBoxSPRMode(list) : list;
    }

    /// <summary>
    /// 转换为SPR模式写保护页面
    /// </summary>
    /// <param name="list"></param>
    /// <returns></returns>
    private List<ValueModel> TransWrpCheckBoxSPRMode(List<ValueModel> list)
    {
        WriteProtectListSPRMode.AddRange(list);
        return null;
    }

    /// <summary>
    /// Builds one checkbox entry named after the bit; values 0x0 and 0x1 appear in the tooltip as
    /// Unchecked and Checked, while other values are shown as they are.
    /// </summary>
    private ValueModel GetCheckBoxContent(CheckBoxOptionModel com)
    {
        var tempCheck = new ValueModel();
        string sNew = "";
        string temp = "";
        foreach (var t in com.Value)
        {
            if (t.Value == "0x0")
            {
                sNew += "Unchecked: " + t.ContentText + ";\r\n";
            }
            else if (t.Value == "0x1")
            {
                sNew += "Checked: " + t.ContentText + ";\r\n";
            }
            else
            {
                sNew += t.Value + ": " + t.ContentText + ";\r\n";
            }

            // Non-empty real values are joined with trailing semicolons, such as "0x55;0xAA;", and
            // an empty string means none were given.
            if ((t.RealValue != null) && (t.RealValue != ""))
            {
                temp += t.RealValue + ";";
            }
        }

        tempCheck.Value = com.Name;
        tempCheck.RealValue = temp;
        tempCheck.ContentText = sNew.Trim();
        return tempCheck;
    }

    /// <summary>
    /// Text boxes start at all ones: one byte "0xFF", or four bytes "0xFFFFFFFF" for USER_KEY
    /// fields.
    /// </summary>
    private F003ValueModel GetTextBoxContent(CheckBoxOptionModel com)
    {
        string temp = "0xFF";
        if (com.ParametersName == "USER_KEY")
        {
            temp = "0xFFFFFFFF";
        }

        var tempCheck = new F003ValueModel
        {
            F003Name = com.Name,
            F003ContentText = com.Name,
            F003Value = temp
        };
        return tempCheck;
    }

    /// <summary>
    /// Only when M3101Flag, IsM3101 and deviceType 0 all hold, each sector start address is shifted
    /// by an offset that depends on whether the device ID is 0xF1.
    /// </summary>
    private void GetM3101FlashSector()
    {
        try
        {
            // A device ID that is not valid hex throws here, and the empty catch leaves
            // FlashSector unchanged.
            int deviceID = Convert.ToInt32(productModels.DeviceID, 16);
            if ((MainWindowViewModel.M3101Flag) && (MainWindowViewModel.IsM3101) && (MainWindowViewModel.deviceType == 0)
               )
            {
                foreach (List<string> l in MainWindowViewModel.FlashSector)
                {
                    if (l.Count > 0)
                    {
                        int i = Convert.ToInt32(l[0], 16);
                        if (deviceID == 0xF1)
                        {
                            // The result is written as uppercase hex with no "0x" prefix;
                            // "0x08000000" plus 0x100000 becomes "8100000", which Convert.ToInt32
                            // with base 16 still reads.
                            l[0] = (i + 0x800000).ToString("X");
                        }
                        else
                        {
                            l[0] = (i + 0x100000).ToString("X");
                        }
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sums size times count for PFlash and DFlash sectors and records the first start address of
    /// each type; it relies on the four-item sector lists built in ReadProductInfo.
    /// </summary>
    private void GetPFlashDFlash()
    {
        bool p = false;
        bool d = false;
        MainWindowViewModel.PFlashSize = 0;
        MainWindowViewModel.DFlashSize = 0;
        for (int i = 0; i < MainWindowViewModel.FlashSector.Count; i++)
        {
            int size = Convert.ToInt32(MainWindowViewModel.FlashSector[i][2], 16);
            int counts = Convert.ToInt32(MainWindowViewModel.FlashSector[i][1], 16);
            string names = MainWindowViewModel.FlashSector[i][3];
            // A sector of any other type zeroes both start addresses and returns at once, leaving
            // the size totals at whatever had been added so far and skipping the display text.
            if ((names != "PFlash") && (names != "DFlash"))
            {
                MainWindowViewModel.PflashStartAddress = "0x00000000";
                MainWindowViewModel.DflashStartAddress = "0x00000000";
                return;
            }

            if ((!p) && (names == "PFlash"))
            {
                MainWindowViewModel.PflashStartAddress = MainWindowViewModel.FlashSector[i][0];
                p = true;
            }

            if ((!d) && (names == "DFlash"))
            {
                MainWindowViewModel.DflashStartAddress = MainWindowViewModel.FlashSector[i][0];
                d = true;
            }

            if (names == "PFlash")
            {
                // Size and count are both hex; size 0x400 with count 0x40 adds 0x10000.
                MainWindowViewModel.PFlashSize += size * counts;
            }

            if (names == "DFlash")
            {
                MainWindowViewModel.DFlashSize += size * counts;
            }
        }

        // The displayed text reports the PFlash total, such as "PFlash Size : 0x10000".
        productModels.DflashSize = "PFlash Size : 0x" + MainWindowViewModel.PFlashSize.ToString("X");
    }

    #endregion

    #region 擦除棋盘格

    /// <summary>
    /// Runs on the thread started by ReadProductInfo and turns each sector into consecutive page
    /// ranges for the erase checkbox list.
    /// </summary>
    private void GetErasePage()
    {
        if ((MainWindowViewModel.FlashSector == null) || (MainWindowViewModel.FlashSector.Count < 1))
        {
            // Without sectors the method also skips the address shift and the PFlash and DFlash
            // totals.
            return;
        }

        var erase = new List<CheckBoxModel>();
        for (int i = 0; i < MainWindowViewModel.FlashSector.Count; i++)
        {
            int size = Convert.ToInt32(MainWindowViewModel.FlashSector[i][2], 16);
            int adder = Convert.ToInt32(MainWindowViewModel.FlashSector[i][0], 16);
            for (int j = 0; j < Convert.ToInt32(MainWindowViewModel.FlashSector[i][1], 16); j++)
            {
                // End is inclusive; page 0x08000000 of size 0x400 is labelled
                // "0x08000000-0x080003FF", and the next page starts at 0x08000400.
                int end = adder + size - 1;
                var temp = new CheckBoxModel
                {
                    ChexkBoxStartAddress = adder,
                    CheckBoxText = "0x" + adder.ToString("X").PadLeft(8, '0') + "-0x" + end.ToString("X").PadLeft(8, '0')
                };
                erase.Add(temp);
                adder = end + 1;
            }
        }

        productModels.EraseData = erase;
        // The erase list is built from the unshifted addresses, and only afterwards are the sector
        // addresses shifted and the flash totals computed.
        GetM3101FlashSector();
        GetPFlashDFlash();
    }

    #endregion

    /// <summary>
    ///     获取特定内容的过程
    /// </summary>
    /// <param name="str1"></param>
    /// <param name="str2"></param>
    /// <returns></returns>
    private string GetSpecialValue(string str1, string str2)
    {
        // Finds the first occurrence of str1 anywhere in str2, skips it and one more character,
        // and returns the trimmed text between the next pair of double quotes; an empty string
        // means str1 was not found.
        var tempStr = "";
        if (str2.Contains(str1))
        {
            var index = str2.IndexOf(str1);
            // For str1 "size" in `<Parameters address="0x0800" size="0x400" />`, the text after
            // `size=` is `"0x400" />`, and the quote search below yields "0x400".
            tempStr = str2.Substring(index + str1.Length + 1);
            index = tempStr.IndexOf("\"");
            tempStr = tempStr.Substring(index + 1);
            index = tempStr.IndexOf("\"");
            tempStr = tempStr.Substring(0, index);
            tempStr = tempStr.Trim();
        }

        return tempStr;
    }

    #endregion

    #region DFU方式状态操作

    //刷新Usb设备（DFU的USB接线方式）
    private void UsbRefreshBtn_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The old device is closed before a new UsbClass replaces it, so only one wrapper
            // remains in use.
            MainWindowViewModel.DfuDevice = null;
            if (MainWindowViewModel.deviceUsb != null)
            {
                MainWindowViewModel.deviceUsb.Dfu_Close();
            }

            MainWindowViewModel.deviceUsb = new UsbClass();

            AddDfuDeviceToCmb();
            // UsbClassFlag is static and set once, so the native progress callback and the three
            // event subscriptions are registered only once however often the button is clicked.
            if (UsbClass.UsbClassFlag == false)
            {
                // The delegate is kept in a member so it stays reachable while native code holds
                // the pointer made from it; a pointer from GetFunctionPointerForDelegate does not
                // keep the delegate alive by itself.
                DfuProgressValueHandler = DfuProgressValueChanged;
                UsbClass.GetProgressValueCallBack(
                    Marshal.GetFunctionPointerForDelegate(DfuProgressValueHandler));
                UsbClass.ProtectEvent += ProtectEventHandle;
                UsbClass.UnProtectEvent += UnProtectEventHandle;
                UsbClass.UpdateEvent += UpdateEventHandle;
                UsbClass.UsbClassFlag = true;
            }
        }
        catch (Exception ee)
        {
            MainWindowViewModel.Logger.Error(ee.Message.ToString());
        }
    }

    private void ProtectEventHandle()
    {
        // Invoke runs the tab changes on the window's dispatcher thread and blocks the raising
        // thread until they finish.
        Dispatcher.Invoke(() =>
        {
            ReadText_Tab.IsEnabled = false;
            UpdateText_Tab.IsEnabled = false;
            EraseText_Tab.IsEnabled = false;
            // With protection active, only the option-bytes tab stays usable, so it is selected.
            TabControl_Operation.SelectedItem = OBText_Tab;
        });
    }

    private void UnProtectEventHandle()
    {
        Dispatcher.Invoke(() =>
        {
            // The tabs are enabled again, but the selected tab is left as it was.
            ReadText_Tab.IsEnabled = true;
            UpdateText_Tab.IsEnabled = true;
            EraseText_Tab.IsEnabled = true;
        });
    }

    #endregion

    /// <summary>
    /// Converts a size with an uppercase K or M suffix to bytes, such as "512K" to 524288 and "1M"
    /// to 1048576; any other suffix or a number that fails to parse gives 0.
    /// </summary>
    private int FlashSizeConvert(string size)
    {
        int temp = 0;
        try
        {
            if (size.EndsWith("M"))
            {
                temp = Convert.ToInt32(size.Substring(0, size.Length - 1).Trim()) * 1024 * 1024;
            }
            else if (size.EndsWith("K"))
            {
                temp = Convert.ToInt32(size.Substring(0, size.Length - 1).Trim()) * 1024;
            }
        }
        catch
        {
            temp = 0;
        }

        return temp;
    }

    /// <summary>
    /// 清理product变量
    /// </summary>
    private void ClearPM()
    {
        productModels.PID = "";
        productModels.VID = "";
        productModels.DeviceDFUName = "";
        productModels.DeviceID = "";
        // Also clears the view model's ISP chip name and the flash sector lists, and resets every
        // start address to the view model's default start address.
        MainWindowViewModel.deviceIDProg = 4095;
        //设置的比较小，只是为了方便看布局
        productModels.FlashSize = "0x0400";
        productModels.USBVersion = "";
        productModels.Factory = "";
        productModels.SerialNumberUsb = "";
        productModels.DeviceStringUsb = "";
        productModels.DeviceDFUChipName = "";
        productModels.PacketLength = "";
        MainWindowViewModel.DeviceIspChipname = string.Empty;
        productModels.DataLengthRead = "0x0400";
        productModels.DeviceType = "";
        productModels.FlashStartAddress = MainWindowViewModel.APM32StartAdress;
        productModels.BeginAddress = MainWindowViewModel.APM32StartAdress;
        productModels.ReadBeginAddress = MainWindowViewModel.APM32StartAdress;
        productModels.BeginAddressProg = MainWindowViewModel.APM32StartAdress;
        productModels.EraseData = null;
        productModels.FWVersion = "";
        productModels.RDPList = null;
        productModels.RDPListToolTip = "";
        productModels.BORLEVList = null;
        productModels.BORLEVListToolTip = "";
        productModels.RDPFlag = "Hidden";
        productModels.BORLEVFlag = "Hidden";
        productModels.UserDataFlag = "Hidden";
        productModels.UserConfigList = null;
        productModels.UserF003ConfigList = null;
        productModels.UserKeyConfigList = null;
        productModels.WriteProtectList = null;
        // Nulled together with the other lists; SetOptionSource creates it again before adding to
        // it.
        WriteProtectListSPRMode = null;
        productModels.DfuAddressList = null;
        productModels.CurrentFWVersion = "";
        productModels.LatestFWVersion = "";
        MainWindowViewModel.FlashSector = null;
        MainWindowViewModel.SRAMSector = null;
    }
}
