/*
 * Switching the communication mode (COM, USB, PROG, LINK, Programmer) resets the window's tabs and
 * checkboxes to a baseline and then reshapes them for the chosen mode. It stores a numeric device
 * type in MainWindowViewModel, and the connect button and the deferred device-list refresh both
 * branch on that value. Embedded XML resources are parsed into view-model lists of product, chip
 * and error-code models that also fill the chip combo boxes, and GetErrorCode maps the
 * programmer's numeric error through that list to a localized string. Small key, check-code,
 * reachability and 32-bit arithmetic helpers share the fields pu32_*, tempint, tempu32 and incnum,
 * with MUL_64 resetting incnum before add_32 accumulates into it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using BrivoBex.ViewModels;
using BrivoBex.ViewModels.RemoteDefine;
using NLog;
using Panuon.UI.Silver;
using Panuon.UI.Silver.Core;

namespace BrivoBex
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : WindowX
    {
        /// <summary>
        /// 通讯方式变化回调事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CommunicationSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early while CommunicationMode is not yet assigned, so none of the control
            // updates below can hit a null element.
            if (CommunicationMode == null)
            {
                return;
            }
            // Any exception, including a sender that is not a ComboBox or has no selected item, is
            // logged and leaves the controls partly updated.
            try
            {
                //存储配置
                SaveProgConfig();
                // The current settings are saved before any state below changes, so the
                // configuration written is the one from the mode being left.
                productModels.DflashCheck = false;
                ProgFilePathUpdateText0.Foreground = Brushes.Black;
                //设置默认界面初始值
                AutoOperationBtn.Visibility = Visibility.Visible;
                OptionByteSelect.Visibility = Visibility.Hidden;
                OptionByteSelect.IsChecked = false;
                ReadText_Tab.Visibility = Visibility.Visible;
                UpdateText_Tab.Visibility = Visibility.Visible;
                OBText_Tab.Visibility = Visibility.Visible;
                EraseText_Tab.Visibility = Visibility.Visible;
                ProgText_Tab.Visibility = Visibility.Hidden;
                DCSKEY_Tab.Visibility = Visibility.Hidden;
                SerialDebugging_Tab.Visibility = Visibility.Hidden;
                ConnectBtn.IsEnabled = true;
                ChkEraseUsed.Visibility = Visibility.Visible;
                ChkEraseAll.Visibility = Visibility.Visible;
                ChkCheck.Visibility = Visibility.Visible;
                ChkRun.Visibility = Visibility.Visible;
                ChkDownload.Visibility = Visibility.Hidden;
                ChkCheck.IsEnabled = true;
                AutoChkCheck.IsEnabled = true;
                AutoChkDownload.Visibility = Visibility.Hidden;
                BtnCRCcheck.Visibility = Visibility.Hidden;
                SearchText.Visibility = Visibility.Visible;
                EraseSearch.Visibility = Visibility.Visible;
                EraseSelect.Visibility = Visibility.Visible;
                EraseSelected.Visibility = Visibility.Visible;
                ProgClass.W_Option = false;
                ProgClass.ReadFlag = false;
                BtnReadOption.Visibility = Visibility.Visible;
                BtnUpdateOption.Visibility = Visibility.Visible;
                BtnCancelProtect.IsEnabled = true;
                // The case is picked by the visible text of the selected item; text matching no
                // case keeps the baseline, leaves deviceType unchanged and still runs
                // CommucationType.
                var temp = (sender as System.Windows.Controls.ComboBox).SelectedItem as ComboBoxItem;
                switch (temp.Content.ToString())
                {
                    case "COM":
                        CommunicationMode.SelectedIndex = 0;
                        MainWindowViewModel.deviceType = 0;
                        COM_Tab.Visibility = Visibility.Visible;
                        USB_Tab.Visibility = Visibility.Hidden;
                        PROG_Tab.Visibility = Visibility.Hidden;
                        LINK_Tab.Visibility = Visibility.Hidden;
                        Programmer_Tab.Visibility = Visibility.Hidden;
                        SerialDebugging_Tab.Visibility = Visibility.Visible;
                        TabControl_Operation.SelectedItem = ReadText_Tab;
                        break;
                    case "USB":
                        CommunicationMode.SelectedIndex = 1;
                        MainWindowViewModel.deviceType = 1;
                        COM_Tab.Visibility = Visibility.Hidden;
                        USB_Tab.Visibility = Visibility.Visible;
                        PROG_Tab.Visibility = Visibility.Hidden;
                        LINK_Tab.Visibility = Visibility.Hidden;
                        Programmer_Tab.Visibility = Visibility.Hidden;
                        TabControl_Operation.SelectedItem = ReadText_Tab;
                        break;
                    case "PROG":
                        CommunicationMode.SelectedIndex = 2;
                        // PROG and Programmer store EDeviceType values, while COM, USB and LINK
                        // store the literals 0, 1 and 3 that ConnectBtn_Click and CommucationType
                        // test.
                        MainWindowViewModel.deviceType = (int)EDeviceType.Socket;
                        COM_Tab.Visibility = Visibility.Hidden;
                        USB_Tab.Visibility = Visibility.Hidden;
                        PROG_Tab.Visibility = Visibility.Visible;
                        LINK_Tab.Visibility = Visibility.Hidden;
                        Programmer_Tab.Visibility = Visibility.Hidden;
                        UpdateText_Tab.Visibility = Visibility.Hidden;
                        OBText_Tab.Visibility = Visibility.Hidden;
                        EraseText_Tab.Visibility = Visibility.Hidden;
                        ProgText_Tab.Visibility = Visibility.Visible;
                        AutoOperationBtn.Visibility = Visibility.Hidden;
                        // In this mode the connect button is disabled, and ConnectBtn_Click also
                        // returns without action for this device type.
                        ConnectBtn.IsEnabled = false;
                        // With DCSKEYflag set, the DCS KEY tab is shown and opened first;
                        // otherwise the programming tab is selected.
                        if (MainWindowViewModel.DCSKEYflag)
                        {
                            DCSKEY_Tab.Visibility = Visibility.Visible;
                            TabControl_Operation.SelectedItem = DCSKEY_Tab;
                        }
                        else
                        {
                            TabControl_Operation.SelectedItem = ProgText_Tab;
                        }
                        BtnCancelProtect.IsEnabled = false;
                        break;
                    // LINK keeps the read, update and erase tabs but hides the erase, check and
                    // run options and the erase search controls.
                    case "LINK":
                        CommunicationMode.SelectedIndex = 3;
                        MainWindowViewModel.deviceType = 3;
                        COM_Tab.Visibility = Visibility.Hidden;
                        USB_Tab.Visibility = Visibility.Hidden;
                        PROG_Tab.Visibility = Visibility.Hidden;
                        LINK_Tab.Visibility = Visibility.Visible;
                        Programmer_Tab.Visibility = Visibility.Hidden;
                        OBText_Tab.Visibility = Visibility.Hidden;
                        ChkEraseUsed.Visibility = Visibility.Hidden;
                        ChkEraseAll.Visibility = Visibility.Hidden;
                        ChkCheck.Visibility = Visibility.Hidden;
                        ChkRun.Visibility = Visibility.Hidden;
                        SearchText.Visibility = Visibility.Hidden;
                        EraseSearch.Visibility = Visibility.Hidden;
                        EraseSelect.Visibility = Visibility.Hidden;
                        EraseSelected.Visibility = Visibility.Hidden;
                        AutoOperationBtn.Visibility = Visibility.Hidden;
                        TabControl_Operation.SelectedItem = ReadText_Tab;
                        break;
                    case "Programmer":
                        CommunicationMode.SelectedIndex = 4;
                        MainWindowViewModel.deviceType = (int)EDeviceType.Programmer;
                        COM_Tab.Visibility = Visibility.Hidden;
                        USB_Tab.Visibility = Visibility.Hidden;
                        PROG_Tab.Visibility = Visibility.Hidden;
                        LINK_Tab.Visibility = Visibility.Hidden;
                        Programmer_Tab.Visibility = Visibility.Visible;
                        UpdateText_Tab.Visibility = Visibility.Hidden;
                        OBText_Tab.Visibility = Visibility.Hidden;
                        EraseText_Tab.Visibility = Visibility.Hidden;
                        ProgText_Tab.Visibility = Visibility.Visible;
                        AutoOperationBtn.Visibility = Visibility.Hidden;
                        ConnectBtn.IsEnabled = false;
                        if (MainWindowViewModel.DCSKEYflag)
                        {
                            DCSKEY_Tab.Visibility = Visibility.Visible;
                            TabControl_Operation.SelectedItem = DCSKEY_Tab;
                        }
                        else
                        {
                            TabControl_Operation.SelectedItem = ProgText_Tab;
                        }
                        BtnCancelProtect.IsEnabled = false;
                        break;
                }
                // Runs only after deviceType is updated, because CommucationType picks its refresh
                // routine from that value.
                CommucationType();
            }
            catch (Exception Gx)
            {
                // Only the exception message is logged, with no stack trace.
                MainWindowViewModel.Logger.Error(Gx.Message.ToString());
            }
        }

        /// <summary>
        /// 读取配置文件里面的默认配置
        /// </summary>
        private void ReadProgDefaultConfig()
        {
            // The new thread immediately marshals back with Dispatcher.Invoke, so the body runs on
            // the UI thread once the current UI work is done; the calling method returns at once.
            new Thread(() =>
            {
                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // A config file that HandleConfig rejects is deleted, so the next start
                        // does not fail on the same content.
                        if (File.Exists(SysDirectory + "\\myconfig.ini"))
                        {
                            StreamReader sr = new StreamReader(SysDirectory + "\\myconfig.ini");
                            var resultString = sr.ReadToEnd();
                            sr.Close();
                            if (!HandleConfig(resultString))
                            {
                                File.Delete(SysDirectory + "\\myconfig.ini");
                            }
                        }
                        // The chip list for the selected chip type is loaded only for the PROG and
                        // Programmer modes; a null SelectedItem throws and is silently ignored by
                        // the empty catch.
                        if (MainWindowViewModel.deviceType == (int)EDeviceType.Socket)
                        {
                            HandleProgChips(ProgChipTypeSelect.SelectedItem.ToString());
                        }
                        else if (MainWindowViewModel.deviceType == (int)EDeviceType.Programmer)
                        {
                            HandleProgChips(ProgrammerChipTypeSelect.SelectedItem.ToString());
                        }
                    }
                    catch
                    {

                    }
                });
            }).Start();
        }

        /// <summary>
        /// 获取DFU设备并添加消combox
        /// </summary>
        private void AddDfuDeviceToCmb()
        {
            // The combo box is cleared first, so with no DFU devices (a null or empty list) it
            // ends up empty with no selection.
            UsbSelect.Items.Clear();
            if (MainWindowViewModel.deviceUsb.DfuDevices == null || MainWindowViewModel.deviceUsb.DfuDevices.Count < 1)
            {
                return;
            }
            // Devices are added in reverse order, so the last entry in DfuDevices is listed first
            // and becomes the selection; for example [A, B, C] shows C, B, A with C selected.
            for (int i = MainWindowViewModel.deviceUsb.DfuDevices.Count - 1; i >= 0; i--)
            {
                ComboBoxItem Gx = new ComboBoxItem()
                {
                    Content = MainWindowViewModel.deviceUsb.DfuDevices[i].Content
                };
                UsbSelect.Items.Add(Gx);
            }
            UsbSelect.SelectedIndex = 0;
        }

        /// <summary>
        /// 通讯设置
        /// </summary>
        private void CommucationType()
        {
            //清空数据
            CommucationTypeFlag = false;
            // CommucationTypeFlag is cleared and the DFU device is disconnected before the new
            // mode's device list is refreshed.
            DisConnectDfuDevice();
            // A LINK session still open is ended as LINKConnect's disconnect branch does.
            if (MainWindowViewModel.LinkDevice) LINKConnect();
            // The thread only marshals back to the UI thread, so the refresh is deferred until the
            // current selection handler has finished.
            new Thread(() =>
            {
                Dispatcher.Invoke(() =>
                 {
                     // Case values follow deviceType as set by the selection handler; 0, 1 and 3
                     // are COM, USB and LINK, and a value with no case refreshes nothing.
                     switch (MainWindowViewModel.deviceType)
                     {
                         case 0:
                             ComRefreshBtn_Click(this, null);
                             break;
                         case 1:
                             UsbRefreshBtn_Click(this, null);
                             break;
                         case 2:
                             ProgRefreshBtn_Click(this, null);
                             break;
                         case 3:
                             LinkRefreshBtn_Click(this, null);
                             break;
                         case 4:
                             ProgrammerRefreshBtn_Click(this, null);
                             break;
                     }

                 });
            }).Start();
        }

        /// <summary>
        /// 连接设备
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConnectBtn_Click(object sender, RoutedEventArgs e)
        {
            // Routes to the connect routine of the current mode; PROG and Programmer fall into the
            // return branch and do nothing here.
            if (MainWindowViewModel.deviceType == 0)
            {
                IspConnect();
            }
            else if (MainWindowViewModel.deviceType == 1)
            {
                DfuConnect();
            }
            else if (MainWindowViewModel.deviceType == (int)EDeviceType.Socket || MainWindowViewModel.deviceType == (int)EDeviceType.Programmer)
            {
                return;
            }
            else if (MainWindowViewModel.deviceType == 3)
            {
                LINKConnect();
            }
        }

        /// <summary>
        /// 读取产品信息
        /// </summary>
        private void ReadProductDFUInfo()
        {
            try
            {
                //获取当前执行的assembly
                Assembly asm = Assembly.GetExecutingAssembly();
                // A missing resource yields a null stream, which makes XElement.Load throw; the
                // exception is logged and productDFUModels keeps its earlier value, because the
                // list is replaced only after a successful load.
                Stream stream = asm.GetManifestResourceStream("BrivoBex.Resources.ProductDFU.xml");
                XElement xEs = XElement.Load(stream);
                stream.Close();
                var xee = from ele in xEs.Elements() select ele;
                ProductDFUISPModel productIter;
                MainWindowViewModel.productDFUModels = new List<ProductDFUISPModel>();
                foreach (var item in xee)
                {
                    productIter = new ProductDFUISPModel();
                    // Each child of the root becomes one model, with the Name attribute as
                    // DeviceName and the element text as DeviceID; a child without Name throws and
                    // ends the parse with the items read so far.
                    productIter.DeviceName = item.Attribute("Name").Value;
                    productIter.DeviceID = item.Value;
                    MainWindowViewModel.productDFUModels.Add(productIter);
                }
            }
            catch (Exception Gx)
            {
                MainWindowViewModel.Logger.Error(Gx.Message);
            }
        }

        /// <summary>
        /// 读取错误号信息
        /// </summary>
        private void ReadErrocCodeInfo()
        {
            try
            {
                //获取当前执行的assembly
                Assembly asm = Assembly.GetExecutingAssembly();
                // Reuses ProductDFUISPModel as a code table: the Name attribute holds the numeric
                // error code and the element text holds a resource key for the message.
                Stream stream = asm.GetManifestResourceStream("BrivoBex.Resources.ErrorIndex.xml");
                XElement xEs = XElement.Load(stream);
                stream.Close();
                var xee = from ele in xEs.Elements() select ele;
                ProductDFUISPModel productIter;
                // The list is replaced only after the XML loads, so a failed load keeps the
                // previous table.
                MainWindowViewModel.productErorCode = new List<ProductDFUISPModel>();
                foreach (var item in xee)
                {
                    productIter = new ProductDFUISPModel();
                    productIter.DeviceName = item.Attribute("Name").Value;
                    productIter.DeviceID = item.Value;
                    MainWindowViewModel.productErorCode.Add(productIter);
                }
            }
            catch (Exception Gx)
            {
                MainWindowViewModel.Logger.Error(Gx.Message);
            }
        }

        /// <summary>
        /// 获取错误信息
        /// </summary>
        private string GetErrorCode()
        {
            string str = string.Empty;
            try
            {
                // GetErrorData supplies the last error number; 0 means success and yields an empty
                // string.
                int error = ProgClass.GetErrorData();
                //0 表示操作成功
                if (error == 0)
                {
                    return "";
                }

                // The loop does not stop at a match, so with duplicate codes the last matching
                // entry wins; no match at all returns an empty string.
                foreach (var item in MainWindowViewModel.productErorCode)
                {
                    // For example, error 12 with an entry Name="12" whose text is a resource key
                    // produces " Error : " followed by that resource's text.
                    if (Convert.ToInt32(item.DeviceName) == error)
                    {
                        str = " Error : " + FindResource(item.DeviceID).ToString();
                    }
                }

                //如果开启DCS KEY那么需要额外添加产品芯片ID不一致的错误信息
                if (MainWindowViewModel.DCSKEYflag && (MainWindowViewModel.deviceType == (int)EDeviceType.Socket || MainWindowViewModel.deviceType == (int)EDeviceType.Programmer))
                {
                    // In DCS KEY mode, with PROG or Programmer selected, a looked-up message
                    // containing the chip-ID mismatch text is replaced by a longer message about
                    // the DCS KEY and restarting the board.
                    if (str.Contains("芯片ID不一致"))
                    {
                        str = " Error : G32R50x 芯片 ID 校验失败。请确认芯片和 DCS KEY 是否正确。如果确认以上信息无误，请对目标板进行断电重启后重试！";
                    }
                }
            }
            catch
            {
                // A non-numeric Name or a resource key FindResource cannot find lands here and
                // returns the generic Error57 message.
                return FindResource("Error57").ToString();
            }
            return str;
        }

        /// <summary>
        /// 读取内置bootloader
        /// </summary>
        private bool ReadBootLoader(string file)
        {
            //读取后续需要写入从机的Bootloader文件
            try
            {
                // These locals are assigned inside the Dispatcher.Invoke lambda; Invoke is
                // synchronous, so they are set before the checks below.
                Int64 file_Length = 0;
                int totalReadByte = 0;
                Dispatcher.Invoke(() =>
                {
                    //获取当前执行的assembly
                    Assembly asm = Assembly.GetExecutingAssembly();
                    using (Stream stream = asm.GetManifestResourceStream(file))
                    {
                        // A resource name that is not embedded gives a null stream, leaving both
                        // counts at 0, so the method returns false.
                        if (stream != null)
                        {
                            using (BinaryReader reader = new BinaryReader(stream))
                            {
                                file_Length = stream.Length;
                                ProgBootloaderByte = new byte[file_Length];
                                // A single Read call fills ProgBootloaderByte; the cast to int
                                // assumes the resource is smaller than 2 GB.
                                totalReadByte = reader.Read(ProgBootloaderByte, 0, (int)file_Length);
                            }
                        }
                    }
                });

                // Returns true only when the bytes read equal the stream length; a short read
                // falls through to the final false.
                if (totalReadByte == 0 || file_Length == 0)
                {
                    return false;
                }
                else if (totalReadByte == file_Length)
                {
                    return true;
                }
            }
            catch (Exception Gx)
            {
                MainWindowViewModel.Logger.Error(Gx.Message);
            }
            // Exceptions are logged and also end in false, so callers see a single failure signal.
            return false;
        }

        /// <summary>
        /// 读取ProductPROG.xml产品信息
        /// </summary>
        private void ReadProductPROGInfo()
        {
            try
            {
                //获取当前执行的assembly
                Assembly asm = Assembly.GetExecutingAssembly();
                // Each root child is a product type with a Name attribute and Number, Sequence and
                // Chip children; each type name is added to ProgChipSelect as it is read.
                Stream stream = asm.GetManifestResourceStream("BrivoBex.Resources.ProductPROG.xml");
                XElement xEs = XElement.Load(stream);
                stream.Close();
                var xee = from ele in xEs.Elements() select ele;
                ProductPROGModel productIter;
                // The model list is replaced on every call, while the combo box items are only
                // appended to, so a second call would list each type twice.
                MainWindowViewModel.productPROGModels = new List<ProductPROGModel>();
                foreach (var item in xee)
                {
                    productIter = new ProductPROGModel();
                    productIter.Type = item.Attribute("Name").Value;
                    productIter.Chips = new List<CoordsChip>();
                    ProgChipSelect.Items.Add(productIter.Type);

                    var eles = from eletemp in item.Elements() select eletemp;
                    foreach (XElement ele in eles)
                    {
                        CoordsChip Chip = new CoordsChip();
                        // The product whose Number is "0" becomes the default type selection.
                        if (ele.Name == "Number")
                        {
                            productIter.Number = ele.Value;
                            if (ele.Value.Equals("0"))
                            {
                                ProgChipSelect.SelectedItem = productIter.Type;
                            }
                        }
                        if (ele.Name == "Sequence")
                        {
                            productIter.Sequence = ele.Value;
                        }
                        if (ele.Name == "Chip")
                        {
                            var chipNames = from elet in ele.Elements() select elet;
                            foreach (XElement chipName in chipNames)
                            {
                                Chip = new CoordsChip();
                                Chip.Name = chipName.Name.ToString();
                                Chip.Index = chipName.Value;
                                productIter.Chips.Add(Chip);
                                // Chips are added to the chip-type box only for the product
                                // numbered "0"; Number must come before Chip in the XML, or Number
                                // is still null, the Equals call throws and parsing stops with the
                                // error logged.
                                if (productIter.Number.Equals("0"))
                                {
                                    ProgChipTypeSelect.Items.Add(Chip.Name);
                                    // The chip whose Index is "0" is selected by default, and
                                    // productnumberProg is set to that index, which is always 0
                                    // here.
                                    if (Chip.Index.Equals("0"))
                                    {
                                        ProgChipTypeSelect.SelectedItem = Chip.Name;
                                        ProgClass.productnumberProg = Convert.ToInt32(Chip.Index);
                                    }
                                }
                            }
                        }
                    }
                    // The product is stored with all of its chips whatever its Number, so other
                    // types keep their chip lists for later selection.
                    MainWindowViewModel.productPROGModels.Add(productIter);
                }


            }
            catch (Exception Gx)
            {
                MainWindowViewModel.Logger.Error(Gx.Message);
            }
        }

        /// <summary>
        /// 读取ProductProgrammer.xml产品信息
        /// </summary>
        private void ReadProductProgrammerInfo()
        {
            try
            {
                //获取当前执行的assembly
                Assembly asm = Assembly.GetExecutingAssembly();
                // Same parse as the PROG file, filling ProgrammerChipSelect,
                // ProgrammerChipTypeSelect and productnumberProgrammer; the else-if between
                // Sequence and Chip gives the same result because an element has only one name.
                Stream stream = asm.GetManifestResourceStream("BrivoBex.Resources.ProductProgrammer.xml");
                XElement xEs = XElement.Load(stream);
                stream.Close();
                var xee = from ele in xEs.Elements() select ele;
                ProductPROGModel productIter;
                MainWindowViewModel.productProgrammerModels = new List<ProductPROGModel>();
                foreach (var item in xee)
                {
                    productIter = new ProductPROGModel();
                    productIter.Type = item.Attribute("Name").Value;
                    productIter.Chips = new List<CoordsChip>();
                    ProgrammerChipSelect.Items.Add(productIter.Type);

                    var eles = from eletemp in item.Elements() select eletemp;
                    foreach (XElement ele in eles)
                    {
                        CoordsChip Chip = new CoordsChip();
                        if (ele.Name == "Number")
                        {
                            productIter.Number = ele.Value;
                            if (ele.Value.Equals("0"))
                            {
                                ProgrammerChipSelect.SelectedItem = productIter.Type;
                            }
                        }
                        if (ele.Name == "Sequence")
                        {
                            productIter.Sequence = ele.Value;
                        }
                        else if (ele.Name == "Chip")
                        {
                            var chipNames = from elet in ele.Elements() select elet;
                            foreach (XElement chipName in chipNames)
                            {
                                Chip = new CoordsChip();
                                Chip.Name = chipName.Name.ToString();
                                Chip.Index = chipName.Value;
                                productIter.Chips.Add(Chip);
                                // As with PROG, only the product numbered "0" fills the chip-type
                                // box, and Number must appear before Chip.
                                if (productIter.Number.Equals("0"))
                                {
                                    ProgrammerChipTypeSelect.Items.Add(Chip.Name);
                                    if (Chip.Index.Equals("0"))
                                    {
                                        ProgrammerChipTypeSelect.SelectedItem = Chip.Name;
                                        ProgClass.productnumberProgrammer = Convert.ToInt32(Chip.Index);
                                    }
                                }
                            }
                        }
                    }
                    MainWindowViewModel.productProgrammerModels.Add(productIter);
                }
            }
            catch (Exception Gx)
            {
                MainWindowViewModel.Logger.Error(Gx.Message);
            }
        }

        /// <summary>
        /// 读取ProductLINK.xml产品信息
        /// </summary>
        private void ReadProductLINKInfo()
        {
            try
            {
                //获取当前执行的assembly
                Assembly asm = Assembly.GetExecutingAssembly();
                // Same layout as the PROG file for the LINK combo boxes; unlike the other two
                // parsers, no product number is stored in ProgClass here.
                Stream stream = asm.GetManifestResourceStream("BrivoBex.Resources.ProductLINK.xml");
                XElement xEs = XElement.Load(stream);
                stream.Close();
                var xee = from ele in xEs.Elements() select ele;
                ProductPROGModel productIter;
                MainWindowViewModel.productLINKModels = new List<ProductPROGModel>();
                foreach (var item in xee)
                {
                    productIter = new ProductPROGModel();
                    productIter.Type = item.Attribute("Name").Value;
                    productIter.Chips = new List<CoordsChip>();
                    LINKChipSelect.Items.Add(productIter.Type);

                    var eles = from eletemp in item.Elements() select eletemp;
                    foreach (XElement ele in eles)
                    {
                        CoordsChip Chip = new CoordsChip();
                        if (ele.Name == "Number")
                        {
                            productIter.Number = ele.Value;
                            if (ele.Value.Equals("0"))
                            {
                                LINKChipSelect.SelectedItem = productIter.Type;
                            }
                        }
                        if (ele.Name == "Sequence")
                        {
                            productIter.Sequence = ele.Value;
                        }
                        else if (ele.Name == "Chip")
                        {
                            var chipNames = from elet in ele.Elements() select elet;
                            foreach (XElement chipName in chipNames)
                            {
                                Chip = new CoordsChip();
                                Chip.Name = chipName.Name.ToString();
                                Chip.Index = chipName.Value;
                                productIter.Chips.Add(Chip);
                                // Chip entries are offered only for the product numbered "0", and
                                // the chip with Index "0" is selected.
                                if (productIter.Number.Equals("0"))
                                {
                                    LINKChipTypeSelect.Items.Add(Chip.Name);
                                    if (Chip.Index.Equals("0"))
                                    {
                                        LINKChipTypeSelect.SelectedItem = Chip.Name;
                                    }
                                }
                            }
                        }
                    }
                    MainWindowViewModel.productLINKModels.Add(productIter);
                }
            }
            catch (Exception Gx)
            {
                MainWindowViewModel.Logger.Error(Gx.Message);
            }
        }

        /// <summary>
        /// 设置加密密钥
        /// </summary>
        /// <param name="jiAry"></param>
        private void Tools_setkey(char[] jiAry)
        {
            // Reads jiAry[0..15] and the same indexes of k1 and k2, so all three need at least 16
            // elements, or IndexOutOfRangeException is thrown.
            int t;
            char[] str = jiAry;

            // Builds four entries in each of pu32_2k1 and pu32_2k2; each entry is zeroed first and
            // then ORed from four characters.
            for (int i = 0; i < 4; i++)
            {
                pu32_2k1[i] = 0;
                pu32_2k2[i] = 0;
                for (int i8 = 0; i8 < 4; i8++)
                {
                    // t runs 0 to 15: entry i takes characters 4i to 4i+3.
                    t = (i << 2) + i8;
                    // Each XORed character is widened to long and shifted by 0, 16, 32 or 48 bits,
                    // so one entry packs four 16-bit lanes with the lowest index in the low lane.
                    pu32_2k1[i] = ((((long)(str[t] ^ k1[t])) << (i8 * 16))) | pu32_2k1[i];
                    pu32_2k2[i] = ((((long)(str[t] ^ k2[t])) << (i8 * 16))) | pu32_2k2[i];
                }
            }
        }

        /// <summary>
        ///  生成 验证码
        /// </summary>
        /// <param name="codeCount">生成后验证码长度</param>
        /// <returns></returns>
        private string GenerateCheckCode(int codeCount)
        {

            // The output is built with string concatenation; codeCount 0 or less returns an empty
            // string.
            string str = string.Empty;
            // rep is added and then incremented, so two calls within the same clock tick still get
            // different seeds.
            long seed = DateTime.Now.Ticks + rep;
            rep++;
            // The seed mixes the low 32 bits of seed with seed shifted by rep; C# masks a long
            // shift count to its low 6 bits, so rep beyond 63 wraps.
            Random random = new Random(((int)(((ulong)seed) & 0xffffffffL)) | ((int)(seed >> rep)));
            for (int i = 0; i < codeCount; i++)
            {
                char ch;
                int randomValue = random.Next();
                // seed does not change inside the loop, so one parity choice applies to the whole
                // code: an even seed gives only digits and an odd seed only capital letters.
                if ((seed % 2) == 0)
                {
                    // random.Next() is never negative, so randomValue % 10 is 0 to 9 and maps to
                    // '0' to '9'.
                    ch = (char)(0x30 + ((ushort)(randomValue % 10)));
                }
                else
                {
                    // 0x1a is 26, so the offset maps to 'A' to 'Z'; for example, randomValue 27
                    // gives 27 % 26 = 1, which is 'B'.
                    ch = (char)(0x41 + ((ushort)(randomValue % 0x1a)));
                }
                str = str + ch.ToString();
            }
            return str;
        }

        /// <summary>
        /// 测试网络连接
        /// </summary>
        private int ServerConnect()
        {
            // Returns 1 when any HTTP response arrives from U_Address within the timeout, and 0
            // otherwise.
            System.Net.HttpWebRequest httpWebRequest = null;
            System.Net.HttpWebResponse webResponse = null;
            int result = 0;

            try
            {
                httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(U_Address);
                // 5000 ms bounds how long the calling thread blocks waiting for the response.
                httpWebRequest.Timeout = 5000;
                // HttpWebRequest.GetResponse throws WebException on error status codes and
                // timeouts, so those cases leave webResponse null and give 0.
                webResponse = (System.Net.HttpWebResponse)httpWebRequest.GetResponse();
            }
            catch
            {
                result = 0;
            }
            finally
            {
                // The result is decided in finally from whether a response object exists, so the
                // catch assignment adds nothing to the outcome.
                if (webResponse == null)
                {
                    result = 0;
                }
                else
                {
                    webResponse.Close();
                    result = 1;
                }
                if (httpWebRequest != null)
                {
                    // The request is aborted even after success, to release the connection.
                    httpWebRequest.Abort();
                }
            }

            return result;
        }

        /// <summary>
        /// 数据转换
        /// </summary>
        /// <param name="data"></param>
        private void ini(char[] data)
        {
            // Packs data[0..3] into pu32_1[0] and pu32_1[1], two 16-bit characters per entry, so
            // data needs at least four elements.
            short n;
            for (short i = 0; i < 2; i++)
            {
                pu32_1[i] = 0;
                for (short i8 = 0; i8 < 2; i8++)
                {
                    // n walks 0 and 1 for entry 0, then 2 and 3 for entry 1.
                    n = (short)((i << 1) + i8);
                    // The first character of each pair lands in the low 16 bits; for example, 'A'
                    // (0x41) then 'B' (0x42) gives 0x00420041.
                    pu32_1[i] = ((long)(data[n] & 0xffff)) << (i8 * 16) | pu32_1[i];
                }
            }
        }

        /// <summary>
        /// 加法
        /// </summary>
        /// <param name="tt"></param>
        /// <param name="d1"></param>
        /// <param name="d2"></param>
        private void add_32(int tt, long d1, long d2)
        {
            // Detects a carry out of bit 31 when d1 and d2 are added as 32-bit words, and counts
            // it in incnum; incnum is not reset here, so MUL_64 clears it before its two
            // additions.
            short flag = 0;
            long d3 = 0;
            // When both top bits are set, a carry always occurs; for example, 0x80000000 +
            // 0x80000000 = 0x100000000 counts one.
            if (((d1 & 0x80000000) != 0) & ((d2 & 0x80000000) != 0))
                incnum++;
            else if ((d1 & 0x80000000) != 0)
                flag = 1;
            else if ((d2 & 0x80000000) != 0)
                flag = 1;
            else
                flag = 0;

            // tt selects where the sum is stored: 1 writes tempint[4] and 2 writes tempu32[2]; any
            // other value stores nothing and leaves d3 at 0.
            if (tt == 1)
            {
                tempint[4] = (d1 + d2);
                d3 = tempint[4];
            }
            if (tt == 2)
            {
                tempu32[2] = (d1 + d2);
                d3 = tempu32[2];
            }
            // With exactly one top bit set, a carry happened if bit 31 of the sum is clear; for
            // example, 0xC0000000 + 0x40000000 = 0x100000000 counts one, while 0x80000000 +
            // 0x7FFFFFFF = 0xFFFFFFFF counts none.
            if (((d3 & 0x80000000) == 0) & (flag == 1))
                incnum++;
        }

        /// <summary>
        /// 乘法
        /// </summary>
        /// <param name="d1"></param>
        /// <param name="d2"></param>
        private void MUL_64(long d1, long d2)
        {
            // Multiplies two 32-bit values by 16-bit halves, leaving the low word in tempu32[2]
            // and the high word in tempu32[3], with incnum collecting carries between them.
            incnum = 0;
            // tempint[0..1] are the low and high halves of d1 and tempint[2..3] those of d2.
            tempint[0] = ((d1 >> 0) & 0xffff);
            tempint[1] = ((d1 >> 16) & 0xffff);
            tempint[2] = ((d2 >> 0) & 0xffff);
            tempint[3] = ((d2 >> 16) & 0xffff);
            // The four partial products are low*low, the two cross terms and high*high; the cross
            // terms straddle the word boundary and are split below.
            tempu32[2] = tempint[0] * tempint[2];
            tempint[5] = (tempint[0] * tempint[3]);
            tempint[6] = (tempint[1] * tempint[2]);
            tempu32[3] = (tempint[1] * tempint[3]);
            // The low 16 bits of each cross term are shifted into the upper half of the low word
            // and added, then added to low*low, with each carry counted by add_32.
            add_32(1, (tempint[5] & 0xffff) << 16, ((tempint[6] & 0xffff)) << 16);
            add_32(2, tempint[4], tempu32[2]);
            // The high word adds high*high, the carries and the upper 16 bits of both cross terms;
            // for example, 0x10000 * 0x10000 gives high*high = 1 and everything else 0, so
            // tempu32[3] = 1 and tempu32[2] = 0, which is 0x1_0000_0000.
            tempu32[3] = tempu32[3] + incnum + ((tempint[5] >> 16) & 0xffff) + ((tempint[6] >> 16) & 0xffff);
        }
    }
}
