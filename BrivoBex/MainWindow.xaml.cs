/*
 * Code-behind for the main window. The constructor fits the window to the primary screen and loads
 * a language dictionary. The Loaded handler sends NLog output into the window's rich text box,
 * loads the product lists, and queues a background update check that can start updater.exe and
 * close the window. Chip selection cascades through events: choosing a family fills the chip-type
 * list and rebuilds the operation and protocol lists, and choosing a chip type applies that chip's
 * addresses, flash size and option-byte controls. A 70-byte configuration read from hex text is
 * split into a socket half and a programmer half and shown in the same controls, and much state is
 * shared through static members of MainWindowViewModel and ProgClass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media;
using BrivoBex.LogHelper;
using BrivoBex.ViewModels;
using BrivoBex.ViewModels.RemoteDefine;
using Microsoft.Win32;
using NLog;
using NLog.Config;
using NLog.Targets.Wrappers;
using Panuon.UI.Silver;


namespace BrivoBex
{
    public partial class MainWindow : WindowX
    {
        /// <summary>
        /// Parameterless callback type; the five handler fields below are declared with it.
        /// </summary>
        private delegate void CppCallBack();
        private double initX = 0;
        private double initY = 0;
        private bool InitFlag = true;
        private readonly string Prog_FW_Path = @"BrivoBex.Resources.APM32_PROG_v0.29_2024-4-22 161405.bin";
        private readonly string Prog_Boot_Path = @"BrivoBex.Resources.BootLoaderv3.1_0x08002000_APPv99.99_0x08004000_2023-8-30 105617.bin";
        private DelegateCommand dc = null;
        private bool CommucationTypeFlag = true;
        private byte[] ProgBootloaderByte = null;
        private bool BootLoderUpgrate = false;
        private int StartAddressResult = 0;
        private CppCallBack ProgAddHandler;
        private CppCallBack ProgRemoveHandler;
        private CppCallBack ProgProgressValueHandler;
        private CppCallBack DfuProgressValueHandler;
        private CppCallBack IspProgressValueHandler;
        private bool saveFile = false;
        private string saveFileName = String.Empty;
        private string beginText = null;
        private Dictionary<String, ViewModels.ProgClass.HID_DEVICE_INFO> myDictionary;
        private bool ConfigInfoinvalid = false;
        public static string SysDirectory = "";
        public static string ExePath = "";
        private string PathDownCurrent = string.Empty;
        private bool isProgUpdateFWSuccess = false;
        private bool WriteConfigOnly = true;
        private int MutilCountNumber = 0;
        private byte[] OptionBytes_Auto = null;
        private bool AutoOperationFlag = true;
        private bool AutoRunFlag = true;
        public ViewModels.Read32BitVM Read32VM;
        public ViewModels.Read16BitVM Read16VM;
        public ViewModels.Read8BitVM Read8VM;
        private readonly string Programmer_FW_Path = @"BrivoBex.Resources.APM32_Programmer_v0.32.bin";
        /// <summary>
        /// First and second 35-byte halves of a parsed configuration. HandleConfig fills each one
        /// only while it is still null, so a later configuration is shown but does not replace
        /// these cached copies.
        /// </summary>
        private byte[] progConfigDatas = null;
        private byte[] programmerConfigDatas = null;
        /// <summary>
        /// The pyOCD child process of the LINK mode.
        /// </summary>
        private Process process;
        private string projectFolder = string.Empty;
        private bool listflag = false;
        private string binloadaddress = string.Empty;
        private byte[] sendCom = null;
        private bool isHex = true;
        private bool isBin = false;
        private bool MergeFileFlag = true;
        private string MergeFileName = string.Empty;

        /// <summary>
        /// Both scale factors default to 1.0 and share one coerce callback and one change callback.
        /// WPF runs the coerce callback on each new value before the change callback sees it.
        /// </summary>
        public static readonly DependencyProperty xScaleValueProperty = DependencyProperty.Register("xScaleValue", typeof(double), typeof(MainWindow),
            new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));
        public static readonly DependencyProperty yScaleValueProperty = DependencyProperty.Register("yScaleValue", typeof(double), typeof(MainWindow),
            new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));

        #region 升级检查
        /// <summary>
        /// This program's version, in the form that updater.exe takes.
        /// </summary>
        private static string thisVersion = "1.000";
        /// <summary>
        /// Base address of the update service; IsNetOK appends "/version" to it and posts the
        /// encrypted request there.
        /// </summary>
        private static string U_Address = "http://update-server.example:803/UMServer";
        /// <summary>
        /// Newest version string cut out of the server reply by IsNetOK. It is cleared to empty
        /// when the reply has no closing quote after the version key.
        /// </summary>
        private static string version1 = "";
        /// <summary>
        /// Cookies kept between requests. PostData fills this only when it is called without a
        /// container, and IsNetOK passes it back in, so a call made while it is null starts a fresh
        /// cookie set.
        /// </summary>
        private static CookieContainer cookieC;

        /* Constant array */
        private static short[] k1 = new short[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};

        /* Constant array */
        private static short[] k2 = new short[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};

        /// <summary>
        /// Four words read by Tools_enCrypt: slots 1 and 2 are XORed into the input halves, and
        /// slots 0 to 3 are passed to MUL_64, one per round.
        /// </summary>
        private static long[] pu32_2k1 = new long[4];

        /* The 128 bits subkeys */
        private static long[] pu32_2k2 = new long[4];

        /* 64 bits output */
        private static long[] pu32_1 = new long[2];

        /// <summary>
        /// Scratch state of Tools_enCrypt: slots 0 and 1 hold the two halves between rounds, and
        /// slots 2 and 3 are read back right after each MUL_64 call. Because these arrays are
        /// static, every window instance and every thread that encrypts shares them.
        /// </summary>
        private static long[] tempu32 = new long[4];
        private static short incnum = 0;
        private static long[] tempint = new long[8];
        private static int rep = 0;
        #endregion
        public MainWindow()
        {
            InitializeComponent();
            ConnectNamedElements();

            productModels = new ProductModel();



            //设置显示窗体大小不超过自己的屏幕大小
            double systemwidth = SystemParameters.PrimaryScreenWidth;
            double systemheigtht = SystemParameters.PrimaryScreenHeight;
            this.Width = 1320;
            this.Height = 780;

            if ((systemwidth < 1320) || (systemheigtht < 780))
            {
                // On a screen smaller than 1320x780 a short side scales by the square of the screen
                // ratio, e.g. a 1280-wide screen gives 1280 * (1280/1320) ≈ 1241, and a side that
                // is not short keeps its size, so the window stays inside the screen.
                double widthRate = systemwidth / 1320;
                double heightRate = systemheigtht / 780;
                this.Width = Math.Min(this.Width, systemwidth * widthRate);
                this.Height = Math.Min(this.Height, systemheigtht * heightRate);
            }
            // The starting size becomes the minimum, so the user can enlarge the window but not
            // shrink it below the size that fits the screen.
            this.MinWidth = this.Width;
            this.MinHeight = this.Height;
            initX = this.Width;// 初始窗口宽  
            initY = this.Height;// 初始窗口高
            this.DataContext = productModels;

            // Only an installed UI culture whose native name is exactly the Chinese (China) string
            // starts in Chinese. Every other culture, including other Chinese variants, starts in
            // English.
            string name = CultureInfo.InstalledUICulture.NativeName;
            MainWindowViewModel.isEnglish  = !name.Equals("中文(中国)");
            SetLanguage();
        }


        /// <summary>
        /// Swaps the window's merged dictionaries for the one language file chosen by
        /// MainWindowViewModel.isEnglish. Clearing first removes every merged dictionary of the
        /// window, so no key of the old language can remain, and later FindResource lookups, such
        /// as the update prompt texts, resolve against the new file.
        /// </summary>
        private void SetLanguage()
        {
            // 先加载语言资源文件
            this.Resources.MergedDictionaries.Clear();
            ResourceDictionary resources = new ResourceDictionary();
                           
            if (MainWindowViewModel.isEnglish)
            {
                // 英文
                resources.Source = new Uri(@"pack://application:,,,/Language/English.xaml", UriKind.Absolute);
            }
            else
            {
                // 中文
                resources.Source = new Uri(@"pack://application:,,,/Language/Chinese.xaml", UriKind.Absolute);
            }
            this.Resources.MergedDictionaries.Add(resources);
           
        }

        /// <summary>
        /// Any selected item whose content is not exactly "中文" switches to English, and the
        /// dictionaries are reloaded at once.
        /// </summary>
        private void LanguageSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var tmp = (sender as ComboBox).SelectedItem as ComboBoxItem;
            if (tmp.Content.ToString().Equals("中文"))
            {
                MainWindowViewModel.isEnglish = false;
            }
            else
            {
                MainWindowViewModel.isEnglish = true;
            }
            SetLanguage();

        }
        /// <summary>
        /// Encrypts one 4-character block and returns it as 16 uppercase hex digits, reading pu32_1
        /// right after ini is given the block. The halves are first XORed with subkey words 1 and
        /// 2. Each of four rounds then passes the right half and one subkey word to MUL_64, adds
        /// slots 2 and 3, XORs the sum into the left half and swaps the halves. The result is
        /// stored back into pu32_1 crosswise.
        /// </summary>
        private string Tools_enCrypt(char[] jiAry)
        {
            char[] buf=new char[25];
            char[] buf1 = jiAry;
            Int16 i = 0;
            Int16 j = 0;
            Int16 Len = 0;
            ini(buf1);
            tempu32[0] = pu32_1[0] ^ pu32_2k1[1];
            tempu32[1] = pu32_1[1] ^ pu32_2k1[2];

            for (i = 0; i < 4; i++)
            {
                MUL_64(tempu32[1], pu32_2k1[i]);
                tempu32[2] = tempu32[2] + tempu32[3];
                tempu32[2] = tempu32[0] ^ tempu32[2];
                tempu32[0] = tempu32[1];
                tempu32[1] = tempu32[2];

            }
            pu32_1[0] = tempu32[1];
            pu32_1[1] = tempu32[0];

            // Only the low four bytes of each word are written, least significant byte first and
            // each byte high nibble first, at buffer index i*8 + j*2 + Len. A nibble becomes a
            // digit by adding 0x30 and, when past '9', 7 more: byte 0x3C gives 3 → '3' and 12 → 60
            // → 67 'C', so "3C".
            for (i = 0; i < 2; i++)
            {
                for (j = 0; j < 4; j++)
                {

                    char tempb = (char)((pu32_1[i] >> (int)(j << 3)) & 0xff);
                    for (Len = 0; Len < 2; Len++)
                        
                        {
                            char ta = (char)((tempb >> (int)((1 - Len) << 2)) & 0x0f);
                            ta = (char)(ta + 0x30);
                            if (ta > 57) ta = (char)(ta + 7);
                            buf[(i << 3) + (j << 1) + Len] = ta;
                        }
                }
            }

            // Only the first 16 of the 25 buffer cells are filled and read.
            string te = "";
            for (i = 0; i < 16; i++)
                te = te + buf[i];
            return te;
        }

        /// <summary>
        /// Encrypts str in 4-character blocks with the hex key androm and joins the 16-digit block
        /// results, so the output has 16 digits per started block. A null or empty text or key
        /// gives an empty string.
        /// </summary>
        private string enCryptString(string str, string androm)
        {
            string pass = "";

            if (str == null || str == "")
            {
                return pass;
            }
            if (androm == null || androm == "")
            {
                return pass;
            }
            int i;

            char[] and = androm.ToCharArray();

            // Decodes the first 32 key characters as 16 bytes in place. Pair i sits at 2i and 2i+1
            // and is written to i, which never overtakes a pair still to be read. Each digit maps
            // by subtracting 0x30 and, above 9, another 7, so "3A" gives 3 and 10, then (3 << 4) +
            // 10 = 0x3A. The key therefore needs at least 32 characters.
            for (i = 0; i < 16; i++)
            {
                int ta = and[i << 1] - 0x30;
                if (ta > 9) ta = ta - 7;
                and[i] = (char)ta;

                int ta1 = and[(i << 1) + 1] - 0x30;
                if (ta1 > 9) ta1 = ta1 - 7;
                ta = (ta << 4) + ta1;
                and[i] = (char)ta;
            }
            Tools_setkey(and);


            int len = str.Length;

            char[] s = str.ToCharArray();
            char[] tem = new char[4];


            // A final block shorter than 4 is padded with '\0'. "2" becomes "2\0\0\0", one block
            // and 16 digits, while a 12-character name gives three blocks and 48 digits.
            for (i = 0; i < len; i += 4)
            {
                int ss = len - i;
                int j;
                if (ss < 4)
                {
                    for (j = i; j < len; j++)
                        tem[j - i] = s[j];
                    for (j = ss; j < 4; j++)
                        tem[j] = '\0';

                }
                else
                {
                    for (j = i; j < i + 4; j++)
                        tem[j - i] = s[j];
                }

                string tt = Tools_enCrypt(tem);
                pass = pass + tt;

            }
            return pass;


        }

        /// <summary>
        /// Posts tempstr as a UTF-8 form body to myUrl and returns the reply text. Any exception
        /// returns an empty string, which callers treat as failure. The given cookie container is
        /// used when present; otherwise a new empty one is used.
        /// </summary>
        private string PostData(string myUrl, string tempstr, CookieContainer cc)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(myUrl);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.CookieContainer = new CookieContainer();
                if (cc != null)
                {
                    req.CookieContainer = cc;
                }
                HttpWebResponse response;
                var datas = Encoding.UTF8.GetBytes(tempstr);
                req.ContentLength = datas.Length;
                var stream = req.GetRequestStream();

                stream.Write(datas, 0, datas.Length);
                stream.Flush();
                stream.Close();

                response = (HttpWebResponse)req.GetResponse();
                if (response == null)
                {
                    response.Close();
                    req.Abort();
                    return "";
                }

                var reader = new StreamReader(response.GetResponseStream());

                var revstr = reader.ReadToEnd();
                // Only a call made without a container captures the reply's cookies into cookieC,
                // replacing any earlier set, so the next caller can pass them back.
                if (cc == null)
                {
                    cookieC = new CookieContainer();
                    foreach (Cookie co in response.Cookies)
                    {
                        cookieC.Add(co);
                    }
                }
                response.Close();
                req.Abort();
                return revstr;
            }
            catch (Exception)
            {
            }
            return "";
        }
        
        /// <summary>
        /// Runs on a thread-pool thread and ignores its argument. When ServerConnect returns 1, it
        /// posts an encrypted version request. If the server's version is higher, it asks the user
        /// whether to update and, on yes, starts updater.exe and closes the window. Every exception
        /// ends the check silently, including a version that does not parse as a decimal.
        /// </summary>
        private void IsNetOK(object ject)
        {
            if (ServerConnect() == 1)
            {
                try
                {
                    // The code from GenerateCheckCode(32) keys both encrypted fields and is also
                    // sent as the randomc field.
                    string tempr = GenerateCheckCode(32);
                    string umid = enCryptString("BrivoBex.zip", tempr);
                    string tpe = enCryptString("2", tempr);
                    string posData = "type=" + tpe + "&umid=" + umid + "&randomc=" + tempr;

                    string resultData = PostData(U_Address + "/version", posData, cookieC);

                    if (resultData == "")
                    {
                        return;
                    }

                    string rempdata = "";

                    // Values are cut out of the reply text rather than parsed. A value is taken to
                    // start 3 characters past its key and to end at the next quote, which fits
                    // "version1":"1.002": the closing quote, colon and opening quote are skipped,
                    // giving 1.002.
                    int ks = resultData.IndexOf("version1");
                    if (ks == -1)
                    {
                        return;
                    }
                    version1 = resultData.Substring(ks + "version1".Length + 3);

                    int index1 = version1.IndexOf("\"");
                    if (index1 == -1)
                    {
                        version1 = "";
                        return;
                    }
                    version1 = version1.Substring(0, index1);

                    // Compared as invariant-culture decimals, so 1.002 beats 1.000 and 1.10 equals
                    // 1.1; a lower or equal server version ends the check.
                    if (decimal.Parse(version1, CultureInfo.InvariantCulture) > decimal.Parse(thisVersion, CultureInfo.InvariantCulture))
                    {
                        ks = resultData.IndexOf("md5program");
                        if (ks == -1)
                        {
                            return;
                        }
                        rempdata = resultData.Substring(ks + "md5program".Length + 3);

                        index1 = rempdata.IndexOf("\"");
                        if (index1 == -1)
                        {
                            return;
                        }
                        rempdata = rempdata.Substring(0, index1); 
                        // The prompt goes through Dispatcher.Invoke because this method is not on
                        // the UI thread, and Invoke waits for the user's answer.
                        var r = Dispatcher.Invoke(() => MessageBox.Show(this.FindResource("Info34").ToString(), this.FindResource("Info35").ToString(), MessageBoxButton.YesNo));
                        if (r == MessageBoxResult.Yes)
                        {
                            if (File.Exists(SysDirectory + @"\updater.exe"))
                            {
                                // updater.exe is started from SysDirectory with thisVersion as its
                                // only argument. The window closes only when Process.Start returns
                                // a process.
                                Process myPro = Process.Start(SysDirectory + @"\updater.exe", thisVersion);
                                if (myPro == null)
                                {
                                    MainWindowViewModel.Logger.Error("Program upgrade failed!");
                                }
                                else
                                {
                                    // Close is queued onto the UI thread, because the window
                                    // cannot be closed from this worker thread.
                                    Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            Close();
                                        }));
                                }
                            }
                            else
                            {
                                MainWindowViewModel.Logger.Error("The file updater.exe does not exist!");
                            }
                        }
                    }
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Sets up logging and loads the product and error-code lists on the UI thread, finishes
        /// any pending updater replacement, then queues IsNetOK. Any exception ends the handler
        /// silently, so an early failure also skips the later steps, including the update check.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The NLog configuration is replaced entirely: Info and above go through an
                // asynchronous wrapper to the rich text box named RtbLogger, which keeps at most
                // 1000 lines. It is installed before the Read calls so that anything they log
                // reaches the box.
                Dispatcher.Invoke(new Action(() =>
                {
                    WpfRichTextBoxTarget richTarget = new WpfRichTextBoxTarget
                    {
                        Name = "log",
                        Layout = "[${longdate}] ${uppercase:${level}} ${message}",
                        ControlName = "RtbLogger",
                        FormName = this.GetType().Name,
                        AutoScroll = true,
                        MaxLines = 1000,
                        UseDefaultRowColoringRules = true
                    };
                    AsyncTargetWrapper asyncTarget = new AsyncTargetWrapper
                    {
                        Name = "RichTextAsyn",
                        WrappedTarget = richTarget
                    };
                    LogManager.Configuration = new LoggingConfiguration();
                    LogManager.Configuration.AddTarget(asyncTarget.Name, asyncTarget);
                    LogManager.Configuration.LoggingRules.Insert(0, new LoggingRule("*", LogLevel.Info, asyncTarget));
                    // ReconfigExistingLoggers makes loggers that already exist use the new
                    // configuration.
                    LogManager.ReconfigExistingLoggers();
                    ReadProductDFUInfo();
                    ReadProductPROGInfo();
                    ReadProductLINKInfo();
                    ReadProductProgrammerInfo();
                    ReadErrocCodeInfo();
                    // Runs the refresh button's handler once, with null event arguments.
                    ComRefreshBtn_Click(this, null);
                    // Visible at start; HandleProgChips collapses it again for chips without
                    // option bytes.
                    OBText_Tab.Visibility = Visibility.Visible;
                }));
                // SysDirectory is the process's current directory, which need not be the
                // executable's folder.
                SysDirectory = Directory.GetCurrentDirectory();
                // A pending updater_temp.exe replaces updater.exe before the update check is
                // queued, so IsNetOK starts the new copy. The old file is deleted first because
                // File.Move fails when the destination exists.
                if (File.Exists(SysDirectory + @"\updater_temp.exe"))
                {
                    if (File.Exists(SysDirectory + @"\updater.exe"))
                    {
                        File.Delete(SysDirectory + @"\updater.exe");
                    }
                    File.Move(SysDirectory + @"\updater_temp.exe", SysDirectory + @"\updater.exe");
                }
                // The network check runs on the thread pool, so waiting on the server does not
                // block the window.
                ThreadPool.QueueUserWorkItem(new WaitCallback(IsNetOK));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Parses configuration text, one hex byte per CRLF-separated line, into 70 bytes, caches
        /// each 35-byte half on first use, and shows the bytes through ShowConfig. It returns false
        /// unless exactly 70 entries are read, and also when any entry fails to parse as a byte.
        /// </summary>
        bool HandleConfig(string str)
        {
            try
            {
                List<string> lst = new List<string>();
                int ss = 0;
                string temp = str;
                string temp2 = "";
                int jj = temp.IndexOf("\r\n");
                // Each line is trimmed. A blank line ends the scan, as does text that is empty
                // after the last CRLF. The last line needs no CRLF: when none follows, the
                // remaining text is added as the final entry. For "01\r\n02" the loop adds 01,
                // finds no CRLF in "02", adds it and ends with ss = 2. Text with no CRLF at all
                // gives no entries.
                while (jj != -1)
                {
                    temp2 = temp.Substring(0, jj);
                    temp2 = temp2.Trim();
                    if (temp2 != "")
                    {
                        lst.Add(temp2);
                    }
                    else
                    {
                        break;
                    }
                    ss++;
                    if (temp.Length > 2)
                    {
                        temp = temp.Substring(jj + 2);
                        temp = temp.Trim();
                        if (temp == "")
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                    jj = temp.IndexOf("\r\n");
                    if (jj == -1)
                    {
                        lst.Add(temp);
                        ss++;
                        break;
                    }
                    
                }


                // ss counts the same entries as lst, so exactly 70 lines are required; 69 or 71
                // both fail.
                if (ss != 70)
                {
                    return false;
                }
                int jj2 = 0;
                byte[] Con_Info = new byte[70];
                for (int i = 0; i < 70; i++)
                {
                    temp2 = lst[i];
                    // Convert.ToByte with base 16 accepts one or two hex digits and an optional 0x
                    // prefix. Anything above FF throws, and the catch returns false.
                    jj2 = Convert.ToByte(temp2,16);
                    Con_Info[i] = (byte)jj2;
                }

                // Bytes 0 to 34 are the socket half and 35 to 69 the programmer half, matching the
                // offsets ShowConfig reads.
                if (progConfigDatas == null)
                {
                    progConfigDatas = new byte[35];
                    Array.Copy(Con_Info, 0, progConfigDatas, 0, 35);
                }
                if (programmerConfigDatas == null)
                {
                    programmerConfigDatas = new byte[35];
                    Array.Copy(Con_Info, 35, programmerConfigDatas, 0, 35);
                }
                return ShowConfig(Con_Info);

				
            }
            catch
            {
                return false;

            }
        }

         /// <summary>
         /// Writes configuration bytes into the controls of the current device type: offsets 0 to
         /// 33 for a socket device and 35 to 69 for a programmer. Both write into the shared
         /// operation, serial-number, erase and offline controls. Other device types change nothing
         /// and still return true. An exception returns false and leaves any controls already set
         /// in their new state.
         /// </summary>
         bool ShowConfig(byte[] Con_Info)
        {
            try
            {
                if (MainWindowViewModel.deviceType == (int)EDeviceType.Socket)
                {
                    int index = 0;
                    // The family is found by matching byte 0 against each model's Sequence and
                    // taking that model's Number; with no match, index 0 is selected.
                    foreach (ProductPROGModel item in MainWindowViewModel.productPROGModels)
                    {
                        if (Con_Info[0] == Convert.ToInt32(item.Sequence))
                        {
                            index = Convert.ToInt32(item.Number);
                            break;
                        }
                    }
                    // When the index changes, ProgChipSelect_SelectionChanged fires and rebuilds
                    // CmbOperstion and the protocol list. The operation and protocol bytes are
                    // therefore matched only afterwards, against the rebuilt items.
                    ProgChipSelect.SelectedIndex = index;
                    // Bytes 1 and 2 form a big-endian value; for example 0x01, 0x23 gives 0x0123.
                    int idc = (Con_Info[1] << 8) + Con_Info[2];
                    ProgChipSelectIndex(idc);

                    ProgExternalPowerSelect.SelectedIndex = (int)Con_Info[3];
                    ProgCommResetSelect.SelectedIndex = (int)Con_Info[33];

                    foreach (ComboBoxItem cm in ProgCommProtocolSelect.Items)
                    {
                        string value = cm.Tag.ToString();
                        // Protocol byte 5 is matched against item Tags (0 JTAG, 1 SWD); a value
                        // with no matching Tag leaves the current selection.
                        if (Convert.ToInt32(value) == Con_Info[5])
                        {
                            ProgCommProtocolSelect.SelectedItem = cm;
                            break;
                        }
                    }
                    ProgCommSpeedSelect.SelectedIndex = (int)Con_Info[6];

                    // The start address is stored low half first, each half high byte first. Bytes
                    // 7 to 10 = 40 00 08 00 give (0x08 << 24) + (0x00 << 16) + (0x40 << 8) + 0x00
                    // = 0x08004000, shown in lowercase and padded to eight digits.
                    int beginAddress = (Con_Info[9] << 24) + (Con_Info[10] << 16) + (Con_Info[7] << 8) + Con_Info[8];
                    string hx = Convert.ToString(beginAddress, 16).PadLeft(8, '0');
                    productModels.BeginAddressProg = "0x" + hx;
                    foreach (ComboBoxItem cm in CmbOperstion.Items)
                    {
                        string value = cm.Tag.ToString();
                        if (Convert.ToInt32(value) == Con_Info[11])
                        {
                            CmbOperstion.SelectedItem = cm;
                            break;
                        }
                    }

                    // Only a value of 1 enables serial numbers. The address then uses bytes 19,
                    // 17, 16, 18 from most to least significant, the step is byte 14, and the
                    // origin uses bytes 23, 20, 21, 22 and is not zero-padded.
                    if (Con_Info[12] == 1)
                    {
                        SNenable.IsChecked = true;
                        beginAddress = (Con_Info[19] << 24) + (Con_Info[17] << 16) + (Con_Info[16] << 8) + Con_Info[18];
                        hx = Convert.ToString(beginAddress, 16).PadLeft(8, '0');
                        SNaddressText.Text = "0x" + hx.ToUpper();
                        SNIncText.Text = "0x" + Convert.ToString(Con_Info[14], 16).ToUpper();

                        beginAddress = (Con_Info[23] << 24) + (Con_Info[20] << 16) + (Con_Info[21] << 8) + Con_Info[22];
                        hx = Convert.ToString(beginAddress, 16);
                        SNOriginText.Text = "0x" + hx.ToUpper();
                    }
                    else
                    {
                        SNenable.IsChecked = false;
                           
                    }
                    // Only 1 selects page erase; any other value selects full erase.
                    if (Con_Info[30] == 1)
                    {
                        ErasePageProg.IsChecked = true;
                    }
                    else
                    {
                        EraseAllProg.IsChecked = true;
                    }

                    // Bytes 31 and 32 form a big-endian count. 0xFFFF unchecks the box and leaves
                    // the old text; any other value, such as 00 64, is shown as 0x64 and checked.
                    int offline = (Con_Info[31] << 8) + Con_Info[32];
                    if (offline == 65535)
                    {
                        OffLineNumber.IsChecked = false;
                    }
                    else
                    {
                        OffLineNumberText.Text = "0x" + Convert.ToString(offline, 16).ToUpper();
                        OffLineNumber.IsChecked = true;
                    }
                }
                //编程器
                if (MainWindowViewModel.deviceType == (int)EDeviceType.Programmer)
                {
                    // The programmer block mirrors the socket layout with every offset shifted by
                    // 35, so family is 35, address bytes 44, 45, 42, 43, reset 68, and so on, plus
                    // a buzzer byte at 69.
                    int index = 0;
                    foreach (ProductPROGModel item in MainWindowViewModel.productProgrammerModels)
                    {
                        if (Con_Info[35] == Convert.ToInt32(item.Sequence))
                        {
                            index = Convert.ToInt32(item.Number);
                            break;
                        }
                    }
                    ProgrammerChipSelect.SelectedIndex = index;
                    int idc = (Con_Info[36] << 8) + Con_Info[37];
                    ProgrammerChipSelectIndex(idc);

                    ProgrammerExternalPowerSelect.SelectedIndex = (int)Con_Info[38];
                    ProgrammerCommResetSelect.SelectedIndex = (int)Con_Info[68];
                    ProgrammerBuzzerSelect.SelectedIndex = (int)Con_Info[69];

                    foreach (ComboBoxItem cm in ProgrammerCommProtocolSelect.Items)
                    {
                        string value = cm.Tag.ToString();
                        if (Convert.ToInt32(value) == Con_Info[40])
                        {
                            ProgrammerCommProtocolSelect.SelectedItem = cm;
                            break;
                        }
                    }
                    ProgrammerCommSpeedSelect.SelectedIndex = (int)Con_Info[41];

                    int beginAddress = (Con_Info[44] << 24) + (Con_Info[45] << 16) + (Con_Info[42] << 8) + Con_Info[43];
                    string hx = Convert.ToString(beginAddress, 16).PadLeft(8, '0');
                    productModels.BeginAddressProg = "0x" + hx;
                    foreach (ComboBoxItem cm in CmbOperstion.Items)
                    {
                        string value = cm.Tag.ToString();
                        if (Convert.ToInt32(value) == Con_Info[46])
                        {
                            CmbOperstion.SelectedItem = cm;
                            break;
                        }
                    }

                    if (Con_Info[47] == 1)
                    {
                        SNenable.IsChecked = true;
                        beginAddress = (Con_Info[54] << 24) + (Con_Info[52] << 16) + (Con_Info[51] << 8) + Con_Info[53];
                        hx = Convert.ToString(beginAddress, 16).PadLeft(8, '0');
                        SNaddressText.Text = "0x" + hx.ToUpper();
                        SNIncText.Text = "0x" + Convert.ToString(Con_Info[49], 16).ToUpper();

                        beginAddress = (Con_Info[58] << 24) + (Con_Info[55] << 16) + (Con_Info[56] << 8) + Con_Info[57];
                        hx = Convert.ToString(beginAddress, 16);
                        SNOriginText.Text = "0x" + hx.ToUpper();
                    }
                    else
                    {
                        SNenable.IsChecked = false;
                    }
                    if (Con_Info[65] == 1)
                    {
                        ErasePageProg.IsChecked = true;
                    }
                    else
                    {
                        EraseAllProg.IsChecked = true;
                    }

                    int offline = (Con_Info[66] << 8) + Con_Info[67];
                    if (offline == 65535)
                    {
                        OffLineNumber.IsChecked = false;
                    }
                    else
                    {
                        OffLineNumberText.Text = "0x" + Convert.ToString(offline, 16).ToUpper();
                        OffLineNumber.IsChecked = true;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Applies a newly chosen chip family. It shows the DCS key tab only for the two name
        /// patterns tested here, sets L072Mark from the family name, refills the chip-type list
        /// with the family's chips and selects the one whose Index is "0", then rebuilds the
        /// operation and protocol lists for it.
        /// </summary>
        private void ProgChipSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MainWindowViewModel.productPROGModels.Count <= 0)
            {
                return;
            }
            if (ProgChipSelect.SelectedItem.ToString().Contains("G32R501") || ProgChipSelect.SelectedItem.ToString().Contains("G32R502"))
            {
                DCSKEY_Tab.Visibility = Visibility.Visible;
                MainWindowViewModel.DCSKEYflag = true;
            }
            else
            {
                DCSKEY_Tab.Visibility = Visibility.Collapsed;
                MainWindowViewModel.DCSKEYflag = false;
            }
            MainWindowViewModel.L072Mark = ProgChipSelect.SelectedItem.ToString().Contains("APM32L072");
            // If a type was selected, clearing fires ProgChipTypeSelect_SelectionChanged, which
            // returns early on the empty list.
            ProgChipTypeSelect.Items.Clear();
            string defaultStr = "";
            foreach (ProductPROGModel item in MainWindowViewModel.productPROGModels)
            {
                if (item.Type.Equals(ProgChipSelect.SelectedItem.ToString()))
                {
                    foreach (CoordsChip coo in item.Chips)
                    {
                        ProgChipTypeSelect.Items.Add(coo.Name);
                        if (coo.Index.Equals("0"))
                        {
                            defaultStr = coo.Name;
                        }
                    }
                }
            }
            // If no chip has Index "0", the empty string is selected; it matches no item, and the
            // operation list falls to the full seven-entry set with both protocols. Otherwise
            // selecting the default fires ProgChipTypeSelect_SelectionChanged, which applies that
            // chip.
            ProgChipTypeSelect.SelectedItem = defaultStr;
            CmbOperstionItemChanged(defaultStr);
        }

        /// <summary>
        /// Rebuilds the operation list and both protocol lists from the chip name prefix. Each
        /// operation's Tag is the code ShowConfig matches: 0 program, 1 verify, 2 erase, 3 secure,
        /// 4 unsecure, 5 program and verify, 6 program, verify and secure. The first prefix group
        /// gets codes 0, 1, 2 and 5, the second every code but 4, and all other names all seven;
        /// Program starts selected in each.
        /// </summary>
        private void CmbOperstionItemChanged(string item)
        {
            CmbOperstion.Items.Clear();
            if (item.StartsWith("G32A1445") || item.StartsWith("G32A1465") || item.StartsWith("APM32F445") || item.StartsWith("APM32F446") ||
                item.StartsWith("G32M3101")|| item.StartsWith("APM32F62x9") || item.StartsWith("G32F002") || item.StartsWith("G32F020") || item.StartsWith("G32R501") || item.StartsWith("G32R502"))
            {
                CmbOperstion.Items.Add(new ComboBoxItem() { Content = "Program", IsSelected = true, Tag = "0" });
                CmbOperstion.Items.Add(new ComboBoxItem() { Content = "Verify", Tag = "1" });
                CmbOperstion.Items.Add(new ComboBoxItem() { Content = "Erase Chip", Tag = "2" });
                CmbOperstion.Items.Add(new ComboBoxItem() { Content = "Program + Verify", Tag = "5" });
            }
            else if (item.StartsWith("G32F031") || item.StartsWith("G32M3114") || item.StartsWith("G32M3115") || item.StartsWith("G32M3122") || item.StartsWith("G32F037"))
            {
                CmbOperstion.Items.Add(new ComboBoxItem() { Content = "Program", IsSelected = true, Tag = "0" });
                CmbOperstion.Items.Add(new ComboBoxItem() { Content = "Verify", Tag = "1" });
                CmbOperstion.Items.Add(new ComboBoxItem() { Content = "Erase Chip", Tag = "2" });
                CmbOperstion.Items.Add(new ComboBoxItem() { Content = "Secure Chip", Tag = "3" });
                CmbOperstion.Items.Add(new ComboBoxItem() { Content = "Program + Verify", Tag = "5" });
                CmbOperstion.Items.Add(new ComboBoxItem() { Content = "Program + Verify + Secure", Tag = "6" });
            }
            else
            {
                CmbOperstion.Items.Add(new ComboBoxItem() { Content = "Program", IsSelected = true, Tag = "0" });
                CmbOperstion.Items.Add(new ComboBoxItem() { Content = "Verify", Tag = "1" });
                CmbOperstion.Items.Add(new ComboBoxItem() { Content = "Erase Chip", Tag = "2" });
                CmbOperstion.Items.Add(new ComboBoxItem() { Content = "Secure Chip", Tag = "3" });
                CmbOperstion.Items.Add(new ComboBoxItem() { Content = "Unsecure Chip", Tag = "4" });
                CmbOperstion.Items.Add(new ComboBoxItem() { Content = "Program + Verify", Tag = "5" });
                CmbOperstion.Items.Add(new ComboBoxItem() { Content = "Program + Verify + Secure", Tag = "6" });
            }
            // Names matching the listed prefixes get SWD only. All others get JTAG (Tag 0) and SWD
            // (Tag 1), with SWD selected. The socket and programmer lists are filled the same way.
            ProgCommProtocolSelect.Items.Clear();
            ProgrammerCommProtocolSelect.Items.Clear();
            if (item.StartsWith("APM32F0") || item.StartsWith("APM32E0") || item.StartsWith("APM32A0") || item.StartsWith("APM32S0") || item.StartsWith("APM32L0") || item.StartsWith("APM32H0") || item.StartsWith("APM32M35") ||
                item.StartsWith("G32M3101") || item.StartsWith("G32F031") || item.StartsWith("APM32F62x9") || item.StartsWith("G32F002") || item.StartsWith("G32F020") || item.StartsWith("G32F037") ||
                item.StartsWith("G32M3114") || item.StartsWith("G32M3115") || item.StartsWith("G32M3122") || item.StartsWith("G32R430") || item.StartsWith("G32A10") )
            {
                ProgCommProtocolSelect.Items.Add(new ComboBoxItem() { Content = "SWD", IsSelected = true, Tag = "1" });
                ProgrammerCommProtocolSelect.Items.Add(new ComboBoxItem() { Content = "SWD", IsSelected = true, Tag = "1" });
            }
            else
            {
                ProgCommProtocolSelect.Items.Add(new ComboBoxItem() { Content = "JTAG", Tag = "0" });
                ProgCommProtocolSelect.Items.Add(new ComboBoxItem() { Content = "SWD", IsSelected = true, Tag = "1" });

                ProgrammerCommProtocolSelect.Items.Add(new ComboBoxItem() { Content = "JTAG", Tag = "0" });
                ProgrammerCommProtocolSelect.Items.Add(new ComboBoxItem() { Content = "SWD", IsSelected = true, Tag = "1" });
            }
        }

        /// <summary>
        /// 芯片型号切换到下一级菜单
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ProgChipTypeSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The empty-list check covers the moment the family handler clears this list.
            if (MainWindowViewModel.productPROGModels.Count <= 0 || ProgChipTypeSelect.Items.Count==0)
            {
                return;
            }
            List<CoordsChip> listXY = null;
            foreach (ProductPROGModel item in MainWindowViewModel.productPROGModels)
            {
                if (item.Type.Equals(ProgChipSelect.SelectedItem.ToString()))
                {
                    listXY = item.Chips;
                    break;
                }
            }
            // A family with no matching model clears the type list and stops.
            if (listXY == null)
            {
                ProgChipTypeSelect.Items.Clear();
                return;
            }
            foreach (CoordsChip itc in listXY)
            {
                if (itc.Name.Equals(ProgChipTypeSelect.SelectedItem.ToString()))
                {
                    // The chip's Index is stored in ProgClass.productnumberProg before
                    // HandleProgChips runs for the chip name.
                    ProgClass.productnumberProg = Convert.ToInt32(itc.Index);
                    HandleProgChips(ProgChipTypeSelect.SelectedItem.ToString());
                    
                    break;
                }
            }
        }

        /// <summary>
        /// 根据芯片类型设置各项参数
        /// </summary>
        /// <param name="chipName"></param>
        private void HandleProgChips(string chipName)
        {
            // Option-byte state and controls are reset here and turned on again below only for the
            // option-byte chip families.
            ProgClass.W_Option = false;
            OBText_Tab.Visibility = Visibility.Collapsed;
            OptionByteSelect.Visibility = Visibility.Collapsed;
            OptionByteSelect.IsChecked = false;
            if (chipName.StartsWith("G32R501") || chipName.StartsWith("G32R502"))
            {
                TabControl_Operation.SelectedItem = DCSKEY_Tab;
            }
            else
            {
                TabControl_Operation.SelectedItem = ProgText_Tab;
            }

            ProgClass.CheckConfigAddress(chipName);//必须在前面，先做配置
            // The device ID shown is the value MainWindowViewModel.deviceIDProg holds after
            // CheckConfigAddress, in lowercase hex without padding. The same hex text is the key
            // for ReadProductInfo, except for one family, which uses "FFE".
            productModels.DeviceID = "0x" + Convert.ToString(MainWindowViewModel.deviceIDProg, 16);
            string max32 = Convert.ToString(MainWindowViewModel.deviceIDProg, 16);
            if (chipName.StartsWith("G32M3101"))
            {
                max32 = "FFE";
            }
            // When ReadProductInfo fails, the error is logged and the rest is skipped. The address
            // fields keep their previous values, while the option-byte resets above stay in
            // effect.
            if (!ReadProductInfo(max32))
            {
                MainWindowViewModel.Logger.Error(this.FindResource("XmlError"));
                return;
            }
            // flashSizeProg counts kilobytes: 64 gives 64 * 1024 = 65536 = 0x10000, and with a
            // start of 0x08000000 the end is 0x08010000, one past the last byte. Convert.ToInt32
            // with base 16 accepts the 0x prefix of FlashStartAddress.
            productModels.FlashSize = "0x" + Convert.ToString(ProgClass.flashSizeProg * 1024, 16).ToUpper();
            productModels.FlashEndAddress = "0x" + Convert.ToString(ProgClass.flashSizeProg * 1024 + Convert.ToInt32(productModels.FlashStartAddress, 16), 16).ToUpper();
            // The program, read and programmer start addresses all reset to the flash start.
            productModels.BeginAddress = productModels.FlashStartAddress;
            productModels.ReadBeginAddress = productModels.FlashStartAddress;
            productModels.BeginAddressProg = productModels.FlashStartAddress;

            SNaddressText.Text = productModels.FlashStartAddress;
            SNaddressText.Foreground = System.Windows.Media.Brushes.Black;
            // UidLegth is hex text, so "0xC" allocates a 12-byte UID buffer.
            MainWindowViewModel.DeviceUID = new byte[Convert.ToInt32(productModels.UidLegth, 16)];
            // For the listed option-byte chips, the option tab and write-protect area are shown,
            // W_Option is set, and the read and update option buttons are hidden; then
            // ReadProgOptionBytes runs.
            if (chipName.StartsWith("APM32F003") || chipName.StartsWith("APM32S003") || chipName.StartsWith("APM32A003") || chipName.StartsWith("G32A1085") || chipName.StartsWith("G32A1035"))
            {
                OptionByteSelect.Visibility = Visibility.Visible;
                OptionByteSelect.IsChecked = false;
                OBText_Tab.Visibility = Visibility.Visible;

                ProgClass.W_Option = true;
                WriteProtectBorder.Visibility = Visibility.Visible;
                BtnReadOption.Visibility = Visibility.Hidden;
                BtnUpdateOption.Visibility = Visibility.Hidden;

                ReadProgOptionBytes();
            }
            // The data-flash check is cleared for every chip, and its box is shown only for one
            // family.
            productModels.DflashCheck = false;
            ProgFilePathUpdateText0.Foreground = System.Windows.Media.Brushes.Black;
            if (chipName.StartsWith("G32A1085"))
            {
                productModels.DflashCheckVisibility = Visibility.Visible;
            }
            else
            {
                productModels.DflashCheckVisibility = Visibility.Collapsed;
            }

        }
    }
}
