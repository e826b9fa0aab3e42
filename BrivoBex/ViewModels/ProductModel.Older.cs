/*
 * Holds the state of the selected device and of the current read, write and firmware operations
 * for binding to the main window. Most properties store a backing field and raise PropertyChanged
 * on every assignment, even when the value is unchanged, using either the string or the lambda
 * form from NotificationObject. Addresses, sizes and lengths are kept as text, several defaulting
 * to the hex string 0x08000000, and the plain auto properties among them raise no notification.
 */
using Panuon.UI.Silver.Core;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BrivoBex.ViewModels
{
    public class ProductModel : NotificationObject
    {
        /// <summary>
        /// Nothing is set up here; every field starts from its initializer or its type default, so
        /// lists, collections and byte arrays start as null.
        /// </summary>
        public ProductModel()
        {
        }

        private string deviceid;

        /// <summary>
        /// 设备ID
        /// </summary>
        public string DeviceID
        {
            get { return deviceid; }
            set
            {
                deviceid = value;
                // The string passed must match the property name exactly, or bound controls
                // listening for DeviceID will not refresh.
                this.RaisePropertyChanged("DeviceID");
            }
        }

        private string devicetype;

        /// <summary>
        /// 设备类型
        /// </summary>
        public string DeviceType
        {
            get { return devicetype; }
            set
            {
                devicetype = value;
                this.RaisePropertyChanged("DeviceType");
            }
        }

        /// <summary>
        /// 设备基地址
        /// </summary>
        public string FlashAddress { get; set; }

        /// <summary>
        /// FlashSize is text, not a number, so a bound input is stored exactly as typed.
        /// </summary>
        private string flashsize;

        /// <summary>
        /// 设备Flash大小
        /// </summary>
        public string FlashSize
        {
            get { return flashsize; }
            set
            {
                flashsize = value;
                this.RaisePropertyChanged("FlashSize");
            }
        }

        /// <summary>
        /// Start and end both begin as 0x08000000, the same text held in
        /// MainWindowViewModel.APM32StartAdress.
        /// </summary>
        private string flashstartaddress = "0x08000000";

        /// <summary>
        /// 设备Flash起始地址
        /// </summary>
        public string FlashStartAddress
        {
            get { return flashstartaddress; }
            set
            {
                flashstartaddress = value;
                this.RaisePropertyChanged("FlashStartAddress");
            }
        }

        private string flashendaddress = "0x08000000";

        /// <summary>
        /// 设备Flash结束地址
        /// </summary>
        public string FlashEndAddress
        {
            get { return flashendaddress; }
            set
            {
                flashendaddress = value;
                this.RaisePropertyChanged("FlashEndAddress");
            }
        }

        /// <summary>
        /// 设备SRAM大小
        /// </summary>
        public string SRAMSize { get; set; }

        /// <summary>
        /// 内存起始地址
        /// </summary>
        public string SRAMStartAddress { get; set; }

        /// <summary>
        /// 设备Options大小
        /// </summary>
        public string OptionsSize { get; set; }

        /// <summary>
        /// Options地址
        /// </summary>
        public string OptionsStartAddress { get; set; }

        /// <summary>
        /// 设备Uid大小
        /// </summary>
        public string UidLegth { get; set; }

        /// <summary>
        /// 设备UID地址
        /// </summary>
        public string UidAddress { get; set; }

        /// <summary>
        /// Backing field for EraseData; the setter replaces the list and raises the change, while
        /// adding or removing CheckBoxModel items in place raises nothing because List&lt;T&gt; has
        /// no change events.
        /// </summary>
        private List<CheckBoxModel> esrsedatalist;

        /// <summary>
        /// 设备选项
        /// </summary>
        public List<CheckBoxModel> EraseData
        {
            get { return esrsedatalist; }
            set
            {
                esrsedatalist = value;
                // The lambda form reads the name EraseData from the expression, so renaming the
                // property with refactoring tools keeps the notification in step.
                this.RaisedPropertyChanged(() => EraseData);
            }
        }

        private string fwversion;

        /// <summary>
        /// 固件版本
        /// </summary>
        public string FWVersion
        {
            get { return fwversion; }
            set
            {
                fwversion = value;
                this.RaisePropertyChanged("FWVersion");
            }
        }

        /// <summary>
        /// PID and VID are stored as given text; nothing here checks their format.
        /// </summary>
        private string pid;

        /// <summary>
        /// USB PID
        /// </summary>
        public string PID
        {
            get { return pid; }
            set
            {
                pid = value;
                this.RaisePropertyChanged("PID");
            }
        }

        private string vid;

        /// <summary>
        /// USB VID
        /// </summary>
        public string VID
        {
            get { return vid; }
            set
            {
                vid = value;
                this.RaisePropertyChanged("VID");
            }
        }

        /// <summary>
        /// DFU name, USB version, factory, device string, serial number and chip name are separate
        /// notifying text fields, each raising its own property name.
        /// </summary>
        private string deviceDFUName;

        /// <summary>
        /// USB 设备名称
        /// </summary>
        public string DeviceDFUName
        {
            get { return deviceDFUName; }
            set
            {
                deviceDFUName = value;
                this.RaisePropertyChanged("DeviceDFUName");
            }
        }

        private string usbVersion;

        /// <summary>
        /// USB 协议版本
        /// </summary>
        public string USBVersion
        {
            get { return usbVersion; }
            set
            {
                usbVersion = value;
                this.RaisePropertyChanged("USBVersion");
            }
        }

        private string factory;

        /// <summary>
        /// USB 厂家名称
        /// </summary>
        public string Factory
        {
            get { return factory; }
            set
            {
                factory = value;
                this.RaisePropertyChanged("Factory");
            }
        }

        private string deviceString;

        /// <summary>
        /// USB 设备识别码
        /// </summary>
        public string DeviceStringUsb
        {
            get { return deviceString; }
            set
            {
                deviceString = value;
                this.RaisePropertyChanged("DeviceStringUsb");
            }
        }

        private string serialNumber;

        /// <summary>
        /// USB 序列号
        /// </summary>
        public string SerialNumberUsb
        {
            get { return serialNumber; }
            set
            {
                serialNumber = value;
                this.RaisePropertyChanged("SerialNumberUsb");
            }
        }

        private string deviceDFUChipName;

        /// <summary>
        /// USB 工作芯片
        /// </summary>
        public string DeviceDFUChipName
        {
            get { return deviceDFUChipName; }
            set
            {
                deviceDFUChipName = value;
                this.RaisePropertyChanged("DeviceDFUChipName");
            }
        }

        private string packetLength;

        /// <summary>
        /// USB 包长度
        /// </summary>
        public string PacketLength
        {
            get { return packetLength; }
            set
            {
                packetLength = value;
                this.RaisePropertyChanged("PacketLength");
            }
        }

        /// <summary>
        /// ISP RDP级别显示
        /// </summary>
        private List<string> rdpList;

        /// <summary>
        /// Replacing RDPList raises a change; editing the existing list does not, so a new list
        /// must be assigned for the view to refresh.
        /// </summary>
        public List<string> RDPList
        {
            get { return rdpList; }
            set
            {
                rdpList = value;
                this.RaisePropertyChanged("RDPList");
            }
        }

        /// <summary>
        /// RDP级别
        /// </summary>
        private string rdpListToolTip;

        public string RDPListToolTip
        {
            get { return rdpListToolTip; }
            set
            {
                rdpListToolTip = value;
                this.RaisePropertyChanged("RDPListToolTip");
            }
        }

        /// <summary>
        /// BOR Level
        /// </summary>
        private List<string> borlevList;

        /// <summary>
        /// The BOR level list and its tool tip follow the same pattern as the RDP pair: only
        /// replacing the whole value notifies.
        /// </summary>
        public List<string> BORLEVList
        {
            get { return borlevList; }
            set
            {
                borlevList = value;
                this.RaisePropertyChanged("BORLEVList");
            }
        }

        private string borlevListToolTip;

        public string BORLEVListToolTip
        {
            get { return borlevListToolTip; }
            set
            {
                borlevListToolTip = value;
                this.RaisePropertyChanged("BORLEVListToolTip");
            }
        }

        /// <summary>
        /// BORLEVFlag and UserDataFlag hold visibility as text, starting as Hidden, the name of a
        /// WPF Visibility value.
        /// </summary>
        private string borlevFlag = "Hidden";

        /// <summary>
        /// BORLEV标志
        /// </summary>
        public string BORLEVFlag
        {
            get { return borlevFlag; }
            set
            {
                borlevFlag = value;
                this.RaisePropertyChanged("BORLEVFlag");
            }
        }

        private string userdataFlag = "Hidden";

        /// <summary>
        /// UserData标志
        /// </summary>
        public string UserDataFlag
        {
            get { return userdataFlag; }
            set
            {
                userdataFlag = value;
                this.RaisePropertyChanged("UserDataFlag");
            }
        }

        /// <summary>
        /// User configurations
        /// </summary>
        private List<ValueModel> userconfiglist;

        /// <summary>
        /// UserConfigList and WriteProtectList share ValueModel, whose CheckedStatus can change per
        /// item without any notification, as ValueModel does not implement INotifyPropertyChanged.
        /// </summary>
        public List<ValueModel> UserConfigList
        {
            get { return userconfiglist; }
            set
            {
                userconfiglist = value;
                this.RaisedPropertyChanged(() => UserConfigList);
            }
        }

        /// <summary>
        /// Write Protect configurations
        /// </summary>
        private List<ValueModel> writeprotectlist;

        public List<ValueModel> WriteProtectList
        {
            get { return writeprotectlist; }
            set
            {
                writeprotectlist = value;
                this.RaisedPropertyChanged(() => WriteProtectList);
            }
        }

        /// <summary>
        /// User configurations for F003
        /// </summary>
        private List<F003ValueModel> userF003configlist = null;

        /// <summary>
        /// Starts explicitly null, like the other list properties that have no initializer.
        /// </summary>
        public List<F003ValueModel> UserF003ConfigList
        {
            get { return userF003configlist; }
            set
            {
                userF003configlist = value;
                this.RaisedPropertyChanged(() => UserF003ConfigList);
            }
        }

        /// <summary>
        /// BeginAddress, ReadBeginAddress and BeginAddressProg each hold their own copy of
        /// 0x08000000, so changing one default leaves the others untouched.
        /// </summary>
        private string beginAddress = "0x08000000";

        /// <summary>
        /// 开始地址
        /// </summary>
        public string BeginAddress
        {
            get { return beginAddress; }
            set
            {
                beginAddress = value;
                this.RaisePropertyChanged("BeginAddress");
            }
        }

        private string readbeginAddress = "0x08000000";

        /// <summary>
        /// 读取Flash开始地址
        /// </summary>
        public string ReadBeginAddress
        {
            get { return readbeginAddress; }
            set
            {
                readbeginAddress = value;
                this.RaisePropertyChanged("ReadBeginAddress");
            }
        }

        private string beginAddressProg = "0x08000000";

        /// <summary>
        /// Kept separate from BeginAddress, so editing one does not move the other.
        /// </summary>
        public string BeginAddressProg
        {
            get { return beginAddressProg; }
            set
            {
                beginAddressProg = value;
                this.RaisePropertyChanged("BeginAddressProg");
            }
        }

        /// <summary>
        /// Default read length text 0x0400, which as hex is 1024.
        /// </summary>
        private string dataLengthRead = "0x0400";

        public string DataLengthRead
        {
            get { return dataLengthRead; }
            set
            {
                dataLengthRead = value;
                this.RaisePropertyChanged("DataLengthRead");
            }
        }

        /// <summary>
        /// Bound enable flag for the data address input; it starts true, as does
        /// MainWindowViewModel.AddressIsEnabled.
        /// </summary>
        private bool dataAddressIsEnabled = true;

        public bool DataAddressIsEnabled
        {
            get { return dataAddressIsEnabled; }
            set
            {
                dataAddressIsEnabled = value;
                this.RaisePropertyChanged("DataAddressIsEnabled");
            }
        }

        private bool oBText_Tab_Enable = true;

        public bool OBText_Tab_Enable
        {
            get { return oBText_Tab_Enable; }
            set
            {
                oBText_Tab_Enable = value;
                this.RaisePropertyChanged("OBText_Tab_Enable");
            }
        }

        /// <summary>
        /// Byte array properties raise a change only when a new array is assigned; writing into the
        /// existing array is not reported.
        /// </summary>
        private byte[] datas;

        /// <summary>
        /// 读取的Flash数据
        /// </summary>
        public byte[] Datas
        {
            get { return datas; }
            set
            {
                datas = value;
                this.RaisedPropertyChanged(() => Datas);
            }
        }

        /// <summary>
        /// The 32, 16 and 8 bit read views have separate collections; ObservableCollection reports
        /// item changes itself, so the setter matters only when the whole collection is replaced.
        /// MainWindowViewModel has static collections of the same three types that are separate
        /// from these.
        /// </summary>
        private ObservableCollection<Read32Model> _DataList;

        /// <summary>
        /// 读取的Flash数据
        /// </summary>
        public ObservableCollection<Read32Model> DataList
        {
            get { return _DataList; }
            set
            {
                _DataList = value;
                this.RaisedPropertyChanged(() => DataList);
            }
        }

        /// <summary>
        /// Rows here are Read16Model, with eight 16-bit columns per 16-byte row.
        /// </summary>
        private ObservableCollection<Read16Model> _DataListRead16Model;

        /// <summary>
        /// 读取的Flash数据
        /// </summary>
        public ObservableCollection<Read16Model> DataListRead16Model
        {
            get { return _DataListRead16Model; }
            set
            {
                _DataListRead16Model = value;
                this.RaisedPropertyChanged(() => DataListRead16Model);
            }
        }

        private ObservableCollection<Read8Model> _DataListRead8Model;

        /// <summary>
        /// 读取的Flash数据
        /// </summary>
        public ObservableCollection<Read8Model> DataListRead8Model
        {
            get { return _DataListRead8Model; }
            set
            {
                _DataListRead8Model = value;
                this.RaisedPropertyChanged(() => DataListRead8Model);
            }
        }

        /// <summary>
        /// Holds a DelegateCommand for the DataGrid actions; it starts null, so a bound control has
        /// no command until one is assigned.
        /// </summary>
        private DelegateCommand _SubmitCommand;

        /// <summary>
        /// DataGrid 增删改查
        /// </summary>
        public DelegateCommand SubmitCommand
        {
            get { return _SubmitCommand; }
            set
            {
                _SubmitCommand = value;
                this.RaisedPropertyChanged(() => SubmitCommand);
            }
        }

        /// <summary>
        /// bin文件数据
        /// </summary>
        private byte[] dataReal;

        public byte[] DataReal
        {
            get { return dataReal; }
            set
            {
                // Assigning a new array replaces the reference; the model keeps whatever array the
                // caller passed.
                dataReal = value;
                this.RaisedPropertyChanged(() => DataReal);
            }
        }

        private string filePathDownLoad = string.Empty;

        /// <summary>
        /// 下载固件的地址
        /// </summary>
        public string FilePathDownLoad
        {
            get { return filePathDownLoad; }
            set
            {
                // Assigning a path only stores text; no file is read here.
                filePathDownLoad = value;
                this.RaisePropertyChanged("FilePathDownLoad");
            }
        }

        /// <summary>
        /// bin文件数据
        /// </summary>
        private byte[] dataRealMutil;

        /// <summary>
        /// Second byte buffer, stored and raised the same way as DataReal.
        /// </summary>
        public byte[] DataRealMutil
        {
            get { return dataRealMutil; }
            set
            {
                dataRealMutil = value;
                this.RaisedPropertyChanged(() => DataRealMutil);
            }
        }

        /// <summary>
        /// Progress value as a float starting at 0; every assignment raises StatusValue, so
        /// frequent updates each cause a binding refresh.
        /// </summary>
        private float statusValue = 0;

        /// <summary>
        /// 进度条
        /// </summary>
        public float StatusValue
        {
            get { return statusValue; }
            set
            {
                statusValue = value;
                this.RaisePropertyChanged("StatusValue");
            }
        }

        /// <summary>
        /// Backing field for DfuAddressList, whose items carry CheckBoxText and an int
        /// ChexkBoxStartAddress.
        /// </summary>
        private List<CheckBoxModel> dfudatalist;

        /// <summary>
        /// DFU地址
        /// </summary>
        public List<CheckBoxModel> DfuAddressList
        {
            get { return dfudatalist; }
            set
            {
                dfudatalist = value;
                this.RaisedPropertyChanged(() => DfuAddressList);
            }
        }

        /// <summary>
        /// Current and latest firmware versions are plain text; this class does not compare them.
        /// </summary>
        private string currentFWVersion;

        /// <summary>
        /// 当前固件版本
        /// </summary>
        public string CurrentFWVersion
        {
            get { return currentFWVersion; }
            set
            {
                currentFWVersion = value;
                this.RaisePropertyChanged("CurrentFWVersion");
            }
        }

        private string latestFWVersion;

        /// <summary>
        /// 最新固件版本
        /// </summary>
        public string LatestFWVersion
        {
            get { return latestFWVersion; }
            set
            {
                latestFWVersion = value;
                this.RaisePropertyChanged("LatestFWVersion");
            }
        }

        /// <summary>
        /// Each MultiDataModel carries index, address, length, erase flag, path and data; the
        /// setter raises only when the list itself is replaced, not when its items change.
        /// </summary>
        private List<MultiDataModel> multidatalist;

        /// <summary>
        /// Multi Data 数据
        /// </summary>
        public List<MultiDataModel> MultiDataList
        {
            get { return multidatalist; }
            set
            {
                multidatalist = value;
                this.RaisedPropertyChanged(() => MultiDataList);
            }
        }
    }
}
