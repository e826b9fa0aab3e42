/*
 * Drives the main window's link-type switching and startup setup. Choosing COM, USB or PROG
 * reshapes the visible tabs, stores the choice in MainWindowViewModel.deviceType and triggers the
 * matching refresh handler; ConnectBtn_Click branches on the same value. At load, NLog is pointed
 * at the RtbLogger rich text box, and three embedded XML resources are parsed into shared lists on
 * MainWindowViewModel and into the PROG combo boxes. GetErrorCode maps ProgClass.GetErrorData
 * through the error list to a resource string, and HandleConfig turns a saved myconfig.ini into 34
 * bytes for ShowConfig. Work started on background threads is handed back to the UI thread with
 * Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using System.Xml.Linq;
using BrivoBex.ViewModels;
using BrivoBex.LogHelper;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using Panuon.UI.Silver;
using Panuon.UI.Silver.Core;
using System.Globalization;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace BrivoBex
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : WindowX
    {
        /// <summary>
        /// Handler for the link-type combo box. It first restores the layout used by COM and USB,
        /// then adjusts it for the chosen item, so the tabs PROG hides come back on the next
        /// selection.
        /// </summary>
        private void CommunicationSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards against the event arriving before CommunicationMode is assigned; the switch
            // below writes to it.
            if (CommunicationMode == null)
            {
                return;
            }

            OptionByteSelect.Visibility = Visibility.Hidden;
            OptionByteSelect.IsChecked = false;

            ReadText_Tab.Visibility = Visibility.Visible;
            UpdateText_Tab.Visibility = Visibility.Visible;
            OBText_Tab.Visibility = Visibility.Visible;
            productModels.OBText_Tab_Enable = true;
            EraseText_Tab.Visibility = Visibility.Visible;
            ProgText_Tab.Visibility = Visibility.Hidden;

            ConnectBtn.IsEnabled = true;
            TabControl_Operation.SelectedItem = ReadText_Tab;


            ViewModels.ProgClass.W_Option = false;
            ViewModels.ProgClass.ReadFlag = false;
            var value = (sender as ComboBox).SelectedItem as ComboBoxItem;
            // The match is on the item's displayed text. An item whose content is not exactly COM,
            // USB or PROG leaves deviceType and the COM/USB/PROG tabs unchanged, but it still
            // triggers CommucationType with the previous type.
            switch (value.Content.ToString())
            {
                case "COM":
                    {
                        CommunicationMode.SelectedIndex = 0;
                        MainWindowViewModel.deviceType = ((int)MainWindowViewModel.DeviceType.SerialPort);
                        COM_Tab.Visibility = Visibility.Visible;
                        USB_Tab.Visibility = Visibility.Hidden;
                        PROG_Tab.Visibility = Visibility.Hidden;
                        break;
                    }
                case "USB":
                    {
                        CommunicationMode.SelectedIndex = 1;
                        MainWindowViewModel.deviceType = ((int)MainWindowViewModel.DeviceType.Usb);
                        COM_Tab.Visibility = Visibility.Hidden;
                        USB_Tab.Visibility = Visibility.Visible;
                        PROG_Tab.Visibility = Visibility.Hidden;
                        break;
                    }
                case "PROG":
                    {
                        CommunicationMode.SelectedIndex = 2;
                        MainWindowViewModel.deviceType = ((int)MainWindowViewModel.DeviceType.Prog);
                        COM_Tab.Visibility = Visibility.Hidden;
                        USB_Tab.Visibility = Visibility.Hidden;
                        PROG_Tab.Visibility = Visibility.Visible;

                        UpdateText_Tab.Visibility = Visibility.Hidden;
                        OBText_Tab.Visibility = Visibility.Hidden;
                        productModels.OBText_Tab_Enable = false;
                        EraseText_Tab.Visibility = Visibility.Hidden;
                        ProgText_Tab.Visibility = Visibility.Visible;
                        // ConnectBtn_Click has no branch for PROG, so the button is disabled for
                        // that type.
                        ConnectBtn.IsEnabled = false;
                        TabControl_Operation.SelectedItem = ProgText_Tab;
                        break;
                    }
            }
           
            // Called after deviceType is set, since CommucationType chooses its refresh handler
            // from deviceType.
            CommucationType();
        }
        /// <summary>
        /// Builds its path from SysDirectory, which MainWindow_Loaded sets, so this has to run
        /// after that handler. Any exception, including one from the delete, is swallowed.
        /// </summary>
        private void ReadProgDefaultConfig()
        {
            new Thread(() =>
            {

                // The new thread only hands the whole block to the UI dispatcher and waits. The
                // file read and HandleConfig therefore run on the UI thread, once whatever is
                // executing there returns.
                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // 本地有 myconfig.ini 则加载
                        if (File.Exists(SysDirectory + "\\myconfig.ini"))
                        {
                            StreamReader file = new StreamReader(SysDirectory + "\\myconfig.ini");
                            string str = file.ReadToEnd();
                            file.Close();
                            if (!HandleConfig(str))
                            {
                                // 本地的myconfig.ini解析不了，直接删除，防止下次再读
                                File.Delete(SysDirectory + "\\myconfig.ini");
                            }
                        }
                    }
                    catch
                    {

                    }
                });

            }).Start();

        }
        /// <summary>
        /// Rebuilds the USB combo box from deviceUsb.DfuDevices in reverse order, so the last
        /// device in that list is shown first and selected. For example, devices A, B, C become
        /// items C, B, A with C selected. A null or empty list leaves the box empty with no
        /// selection.
        /// </summary>
        private void AddDfuDeviceToCmb()
        {
            UsbSelect.Items.Clear();
            var dfudevs = MainWindowViewModel.deviceUsb.DfuDevices;
            if (dfudevs == null || dfudevs.Count < 1)
            { return; }

            for (int i = dfudevs.Count - 1; i >= 0; i--)
            {
                ComboBoxItem cbi = new ComboBoxItem()
                {
                    Content = dfudevs[i].Content
                };
                UsbSelect.Items.Add(cbi);
            }
            UsbSelect.SelectedIndex = 0;



        }


        /// <summary>
        /// Clears CommucationTypeFlag and drops any DFU connection before refreshing the device
        /// list for the current deviceType.
        /// </summary>
        private void CommucationType()
        {
            CommucationTypeFlag = false;
            DisConnectDfuDevice();

            // The refresh is queued onto the UI dispatcher from a separate thread, so it runs
            // after the calling selection handler has finished rather than inside it. Each refresh
            // handler receives a null EventArgs.
            new Thread(() =>
            {

                Dispatcher.Invoke((Action)delegate
                {

                    // Only the three known device types have a refresh; any other value does
                    // nothing.
                    switch (MainWindowViewModel.deviceType)
                    {
                        case ((int)MainWindowViewModel.DeviceType.SerialPort):
                            {
                                ComRefreshBtn_Click(this, null);
                                break;
                            }
                        case ((int)MainWindowViewModel.DeviceType.Usb):
                            {
                                UsbRefreshBtn_Click(this, null);
                                break;
                            }
                        case ((int)MainWindowViewModel.DeviceType.Prog):
                            {
                                ProgRefreshBtn_Click(this, null);
                                break;
                            }
                    }
                });

            }).Start();
        }

        /// <summary>
        /// Only serial and USB have a connect path; with PROG selected a click would do nothing.
        /// </summary>
        private void ConnectBtn_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindowViewModel.deviceType == ((int)MainWindowViewModel.DeviceType.SerialPort))
            {
                IspConnect();
            }
            else if (MainWindowViewModel.deviceType == ((int)MainWindowViewModel.DeviceType.Usb))
            {
                DfuConnect();
            }
        }

        //读取DFU支持芯片型号
        private void ReadProductDFUInfo()
        {
            // Each child element of the embedded ProductDFU.xml becomes one entry, with DeviceName
            // taken from its Name attribute and DeviceID from its text. The list is replaced
            // before the loop, so an exception midway (such as an element without Name) leaves
            // only the entries read so far, and the message is logged.
            try
            {
                Stream filePath = Assembly.GetExecutingAssembly().GetManifestResourceStream(@"BrivoBex.Resources.ProductDFU.xml");
                XElement root = XElement.Load(filePath);

                filePath.Close();
                var results = from ele in root.Elements() select ele;
                MainWindowViewModel.productDFUModels = new List<ProductDFUISPModel>();
                foreach (var item in results)
                {
                    ProductDFUISPModel product = new ProductDFUISPModel()
                    {
                        DeviceName = item.Attribute("Name").Value,
                        DeviceID = item.Value
                    };
                    MainWindowViewModel.productDFUModels.Add(product);
                }

            }
            catch (Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
            }

        }
        /// <summary>
        /// Loads the error table into productErorCode, reusing ProductDFUISPModel: DeviceName holds
        /// the numeric code and DeviceID the resource key that GetErrorCode looks up. Like the DFU
        /// loader, it replaces the list first and logs any exception.
        /// </summary>
        private void ReadErrocCodeInfo()
        {
            try
            {
                Stream filePath = Assembly.GetExecutingAssembly().GetManifestResourceStream(@"BrivoBex.Resources.ErrorIndex.xml");
                XElement root = XElement.Load(filePath);

                filePath.Close();
                var results = from ele in root.Elements() select ele;
                MainWindowViewModel.productErorCode = new List<ProductDFUISPModel>();
                foreach (var item in results)
                {
                    ProductDFUISPModel product = new ProductDFUISPModel()
                    {
                        DeviceName = item.Attribute("Name").Value,
                        DeviceID = item.Value
                    };
                    MainWindowViewModel.productErorCode.Add(product);
                }

            }
            catch (Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
            }

        }
        /// <summary>
        /// Returns an empty string when GetErrorData reports 0 or when no table entry matches the
        /// code. Every entry is checked and a later match overwrites an earlier one, so with
        /// duplicate codes the last one wins. For example, code 5 and an entry whose Name is "5"
        /// give " Error : " followed by the text of that entry's resource.
        /// </summary>
        private string GetErrorCode()
        {
            string retStr = string.Empty;
            try
            {

                int num_ = ProgClass.GetErrorData();
                if (num_ == 0)
                {
                    return "";
                }
                foreach(var item in MainWindowViewModel.productErorCode)
                {
                    if (Convert.ToInt32(item.DeviceName) == num_)
                    {
                        retStr = " Error : " + this.FindResource(item.DeviceID).ToString();
                    }
                }
            }
            catch
            {
                // Any failure, such as a Name that is not an integer or a key FindResource cannot
                // find, yields the Error57 resource text instead.
                return this.FindResource(("Error57")).ToString();
            }
            return retStr;
        }

        /// <summary>
        /// Copies the embedded resource named by file into ProgBootloaderByte. Returns true only
        /// when the stream existed, was non-empty and one Read call filled the whole buffer. A
        /// missing resource leaves both counters at 0 and the old buffer untouched, which gives
        /// false.
        /// </summary>
        private bool ReadBootLoader(string file)
        {
            try
            {

                long len_ = 0;
                int read_ = 0;
                // Dispatcher.Invoke is synchronous, so len_ and read_ are set before the checks
                // below run.
                this.Dispatcher.Invoke(delegate
                      {
                          Assembly assembly = Assembly.GetExecutingAssembly();
                          using (Stream stream = assembly.GetManifestResourceStream(file))
                          {
                              if (stream != null)
                              {
                                  using (BinaryReader br = new BinaryReader(stream))
                                  {
                                      len_ = stream.Length;
                                      ProgBootloaderByte = new byte[len_];

                                      // A single Read may return fewer bytes than requested; such
                                      // a shortfall fails the read_ == len_ check below.
                                      read_ = br.Read(ProgBootloaderByte, 0, (int)len_);
                                  }
                              }
                          }
                      });


                if (read_ == 0 || len_ == 0)
                {
                    return false;
                }

                if (read_ == len_)
                {
                   
                    return true;

                }

            }
            catch (Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Each child of ProductPROG.xml is a product type and is added to ProgChipSelect; its
        /// Number, Sequence and Chip children fill the model. The product whose Number is "0"
        /// becomes the selected type. Only its chips are listed in ProgChipTypeSelect, and the chip
        /// whose index is "0" is selected and stored in ProgClass.productnumberProg.
        /// </summary>
        private void ReadProductPROGInfo()
        {
            try
            {
                Stream filePath = Assembly.GetExecutingAssembly().GetManifestResourceStream(@"BrivoBex.Resources.ProductPROG.xml");
                XElement root = XElement.Load(filePath);
                filePath.Close();
                var results = from ele in root.Elements() select ele;
                MainWindowViewModel.productPROGModels = new List<ProductPROGModel>();
                foreach (var item in results)
                {
                    ProductPROGModel product = new ProductPROGModel()
                    {
                        Type = item.Attribute("Name").Value,
                        Chips = new List<CoordsChip>()
                    };
                    ProgChipSelect.Items.Add(product.Type);


                    //历遍每种芯片里面的变量 找到对应的序列号 和 编号
                    var listParament = from eletemp in item.Elements() select eletemp;
                    foreach (var value in listParament)
                    {
                        CoordsChip chip = new CoordsChip();
                        // Each child of a Chip element gets its own CoordsChip below, so every
                        // entry keeps its own name and index.
                        if (value.Name == "Number")
                        {
                            product.Number = value.Value;

                            if (value.Value.Equals("0"))
                            {
                                ProgChipSelect.SelectedItem = product.Type;
                            }

                        }
                        if (value.Name == "Sequence")
                        {
                            product.Sequence = value.Value;
                        }
                        else if (value.Name == "Chip")
                        {
                            var results1 = from elet in value.Elements() select elet;
                            foreach (var tmp in results1)
                            {
                                chip = new CoordsChip();
                                chip.Name = tmp.Name.ToString();
                                chip.Index = tmp.Value;                       
                                product.Chips.Add(chip);
                                // product.Number is read as it stands when the chips are reached,
                                // so Number has to come before Chip within the product element for
                                // that product's chips to be listed.
                                if (product.Number.Equals("0"))
                                {
                                    ProgChipTypeSelect.Items.Add(chip.Name);

                                    //如果请求编号 一致时候 先显示对应同于配置的芯片型号
                                    if (chip.Index.Equals("0"))
                                    {
                                        ProgChipTypeSelect.SelectedItem = chip.Name;

                                        //将选定号芯片型号 保存在全局变量里面
                                        ViewModels.ProgClass.productnumberProg = Convert.ToInt32(chip.Index);
                                    }



                                }
                            }

                        }
                    }

                    // A product is added only after all its children are read. An exception
                    // anywhere stops the loading of later products, and its message is logged.
                    MainWindowViewModel.productPROGModels.Add(product);
                }

            }
            catch (Exception ex)
            {
                MainWindowViewModel.Logger.Error(ex.Message);
            }

        }
        /// <summary>
        /// Runs on the UI thread, so Dispatcher.Invoke executes its block immediately, before
        /// SysDirectory and ExePath are set.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Dispatcher.Invoke(((Action)delegate
            {
                // Log lines appear in this window's RtbLogger rich text box as timestamp,
                // upper-case level and message. At most 1000 lines are kept, and the box scrolls
                // to the newest.
                WpfRichTextBoxTarget target = new WpfRichTextBoxTarget
                {
                    Name = "log",
                    Layout = "[${longdate}] ${uppercase:${level}} ${message}",
                    ControlName = "RtbLogger",
                    FormName = this.GetType().Name,
                    AutoScroll = true,
                    MaxLines = 1000,
                    UseDefaultRowColoringRules = true
                };

                // The async wrapper moves writing off the logging call. The rule inserted at
                // position 0 sends Info and higher from every logger to it.
                NLog.Targets.Wrappers.AsyncTargetWrapper asyncWrapper = new NLog.Targets.Wrappers.AsyncTargetWrapper { Name = "RichTextAsyn", WrappedTarget = target };

                // A fresh configuration replaces any existing one, and ReconfigExistingLoggers
                // applies it to loggers already created, such as MainWindowViewModel.Logger.
                NLog.LogManager.Configuration = new NLog.Config.LoggingConfiguration();
                NLog.LogManager.Configuration.AddTarget(asyncWrapper.Name, asyncWrapper);

                NLog.LogManager.Configuration.LoggingRules.Insert(0, new NLog.Config.LoggingRule("*", NLog.LogLevel.Info, asyncWrapper));
                NLog.LogManager.ReconfigExistingLoggers();

                //init

                ReadProductDFUInfo();

                // This loader fills combo boxes, so it has to run on the UI thread, as this block
                // does.
                ReadProductPROGInfo();

                ReadErrocCodeInfo();

                // Startup matches the COM choice: the serial port list is refreshed and the
                // option-byte tab is shown.
                ComRefreshBtn_Click(this, null);
                OBText_Tab.Visibility = Visibility.Visible;
                productModels.OBText_Tab_Enable = true;
            }));

            // SysDirectory is the process's current directory, not necessarily the executable's
            // folder; ReadProgDefaultConfig builds the myconfig.ini path from it.
            SysDirectory = System.IO.Directory.GetCurrentDirectory();
            ExePath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;

        }

        /// <summary>
        /// Expects CRLF-separated lines and counts them in i; a blank first line stops parsing with
        /// i at 0. Leading whitespace, including blank lines between entries, is trimmed away at
        /// each step. A final line without a trailing CRLF is still taken as the last entry.
        /// </summary>
        private bool HandleConfig(String str)
        {
            //尝试解析myconfig.ini文件
            try
            {
                int i = 0;
                List<String> list_ = new List<string>();
                String d = str;
                String temp = "";
                int index = d.IndexOf("\r\n");
                while (index != -1)
                {
                    temp = d.Substring(0, index);
                    temp = temp.Trim();
                    if (temp != "")
                    {
                        list_.Add(temp);
                    }
                    else
                    {
                        break;
                    }

                    i = i + 1;
                    if (d.Length > 2)
                    {
                        d = d.Substring(index + 2);
                        d = d.Trim();
                        if (d == "")
                        {
                            break;
                        }
                    }
                    else if (d.Length <= 2)
                    {
                        break;
                    }
                    index = d.IndexOf("\r\n");

                    // With no further CRLF, the trimmed remainder becomes the final line and is
                    // added without any check of its own.
                    if (index == -1)
                    {
                        list_.Add(d);
                        i++;
                        break;
                    }
                }

                // For example, a file of 35 lines such as "1F" passes here, while 34 or 36 lines
                // return false.
                if (i != 35)
                {
                    return false;
                }

                int tmpindex = 0;
                byte[] tmpbyte = new byte[34];
                // Each of the first 34 lines must be hex from 00 to FF; for example, "1F" gives
                // 31. Anything else throws, and the catch returns false. The 35th line is counted
                // but never parsed.
                for (int j = 0; j < 34; j++)
                {
                    temp = list_[j];
                    tmpindex = Convert.ToByte(temp, 16);
                    tmpbyte[j] = (byte)tmpindex;
                }

                // The parsed bytes count as accepted only if ShowConfig reports success; otherwise
                // the caller treats the file as unreadable.
                if (!ShowConfig(tmpbyte))
                {
                    return false;
                }


                return true;
            }
            catch
            {
                return false;
            }
        }
    }

}
