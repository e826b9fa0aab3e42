/*
 * Holds the bindable state of the selected device and the main window: device identity, flash,
 * SRAM and option-area addresses kept as hex strings, option-page selections, download data and
 * read-back tables. Each ProductModel setter stores the value and then raises change notification
 * through NotificationObject, either by property-name string or by lambda. It does so on every
 * assignment, even when the value is unchanged. The remaining classes are plain records.
 * CheckBoxOptionModel and ConfigurationsValueModel are the field descriptions and per-mode check
 * values that OptionBytesHandle reads to locate option-byte fields and count write-protected
 * sectors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace BrivoBex.ViewModels
{
    /// <summary>
    /// Only backing fields with initializers start non-null; every other string, list and array
    /// property here is null until assigned.
    /// </summary>
    public class ProductModel : NotificationObject
    {
        private string deviceid;

        public string DeviceID
        {
            get { return deviceid; }
            // The string passed names the property, not the backing field, so renaming the
            // property means renaming the literal with it; the same holds for every string-form
            // setter below.
            set { deviceid = value; RaisePropertyChanged("DeviceID"); }
        }

        private string devicetype;

        public string DeviceType
        {
            get { return devicetype; }
            set { devicetype = value; RaisePropertyChanged("DeviceType"); }
        }

        /// <summary>
        /// Auto-properties such as this one and the size, address and UID strings below raise no
        /// notification. A binding sees a later change to them only if it reads the value again.
        /// </summary>
        public string FlashAddress { get; set; }

        private string flashsize;

        public string FlashSize
        {
            get { return flashsize; }
            set { flashsize = value; RaisePropertyChanged("FlashSize"); }
        }

        /// <summary>
        /// Starts as the same text as MainWindowViewModel.APM32StartAdress, as do the end, begin,
        /// read-begin and Prog begin addresses below.
        /// </summary>
        private string flashstartaddress = "0x08000000";

        public string FlashStartAddress
        {
            get { return flashstartaddress; }
            set { flashstartaddress = value; RaisePropertyChanged("FlashStartAddress"); }
        }

        private string flashendaddress = "0x08000000";

        public string FlashEndAddress
        {
            get { return flashendaddress; }
            set { flashendaddress = value; RaisePropertyChanged("FlashEndAddress"); }
        }

        public string SRAMSize { get; set; }
        public string SRAMStartAddress { get; set; }
        public string OptionsSize { get; set; }
        public string OptionsStartAddress { get; set; }
        public string UidLegth { get; set; }
        public string UidAddress { get; set; }

        /// <summary>
        /// 保存当前设备的所数据
        /// </summary>
        private List<CheckBoxModel> esrsedatalist;
        public List<CheckBoxModel> EraseData
        {
            get { return esrsedatalist; }
            // Replacing the list notifies, but adding to or removing from the existing List does
            // not, since List raises no collection events. Every List-typed property here behaves
            // the same way.
            set { esrsedatalist = value; RaisedPropertyChanged(() => EraseData); }
        }

        private string fwversion;

        public string FWVersion
        {
            get { return fwversion; }
            set { fwversion = value; RaisePropertyChanged("FWVersion"); }

        }

        private string pid;

        public string PID
        {
            get { return pid; }
            set { pid = value; RaisePropertyChanged("PID"); }
        }

        private string vid;

        public string VID
        {
            get { return vid; }
            set { vid = value; RaisePropertyChanged("VID"); }
        }

        private string deviceDFUName;

        public string DeviceDFUName
        {
            get { return deviceDFUName; }
            set { deviceDFUName = value; RaisePropertyChanged("DeviceDFUName"); }
        }

        private string usbVersion;

        public string USBVersion
        {
            get { return usbVersion; }
            set { usbVersion = value; RaisePropertyChanged("USBVersion"); }
        }

        private string factory;

        public string Factory
        {
            get { return factory; }
            set { factory = value; RaisePropertyChanged("Factory"); }
        }

        private string deviceString;

        public string DeviceStringUsb
        {
            get { return deviceString; }
            set { deviceString = value; RaisePropertyChanged("DeviceStringUsb"); }
        }

        private string serialNumber;

        public string SerialNumberUsb
        {
            get { return serialNumber; }
            set { serialNumber = value; RaisePropertyChanged("SerialNumberUsb"); }
        }

        private string deviceDFUChipName;

        public string DeviceDFUChipName
        {
            get { return deviceDFUChipName; }
            set { deviceDFUChipName = value; RaisePropertyChanged("DeviceDFUChipName"); }
        }

        private string packetLength;

        public string PacketLength
        {
            get { return packetLength; }
            set { packetLength = value; RaisePropertyChanged("PacketLength"); }
        }

        /// <summary>
        /// Held as a string starting as "Hidden", like BORLEVFlag and UserDataFlag;
        /// DflashCheckVisibility below is instead a Visibility starting at Collapsed.
        /// </summary>
        private string rdpFlag = "Hidden";

        public string RDPFlag
        {
            get { return rdpFlag; }
            set { rdpFlag = value; RaisePropertyChanged("RDPFlag"); }
        }

        private List<string> rdpList;

        /// <summary>
        /// RDPList and RDPListToolTip are separate properties, so setting the list leaves the
        /// tooltip unchanged; the same is true of BORLEVList and SWDList.
        /// </summary>
        public List<string> RDPList
        {
            get { return rdpList; }
            set { rdpList = value; RaisePropertyChanged("RDPList"); }
        }

        private string rdpListToolTip;

        public string RDPListToolTip
        {
            get { return rdpListToolTip; }
            set { rdpListToolTip = value; RaisePropertyChanged("RDPListToolTip"); }
        }

        private List<string> borlevList;

        public List<string> BORLEVList
        {
            get { return borlevList; }
            set { borlevList = value; RaisePropertyChanged("BORLEVList"); }
        }

        private string borlevListToolTip;

        public string BORLEVListToolTip
        {
            get { return borlevListToolTip; }
            set { borlevListToolTip = value; RaisePropertyChanged("BORLEVListToolTip"); }
        }

        private string borlevFlag = "Hidden";

        public string BORLEVFlag
        {
            get { return borlevFlag; }
            set { borlevFlag = value; RaisePropertyChanged("BORLEVFlag"); }
        }

        private string userdataFlag = "Hidden";
        public string UserDataFlag
        {
            get { return userdataFlag; }
            set { userdataFlag = value; RaisePropertyChanged("UserDataFlag"); }
        }

        /// <summary>
        /// 保存user界面目前数据
        /// </summary>
        private List<ValueModel> userconfiglist;
        public List<ValueModel> UserConfigList
        {
            get { return userconfiglist; }
            set { userconfiglist = value; RaisedPropertyChanged(() => UserConfigList); }
        }

        /// <summary>
        /// 保存writeprotect界面目前数据
        /// </summary>
        private List<ValueModel> writeprotectlist;
        public List<ValueModel> WriteProtectList
        {
            get { return writeprotectlist; }
            set { writeprotectlist = value; RaisedPropertyChanged(() => WriteProtectList); }
        }

        /// <summary>
        /// 保存userF003界面目前数据
        /// </summary>
        private List<F003ValueModel> userF003configlist;
        public List<F003ValueModel> UserF003ConfigList
        {
            get { return userF003configlist; }
            set { userF003configlist = value; RaisedPropertyChanged(() => UserF003ConfigList); }
        }

        private List<F003ValueModel> userKeyconfiglist;
        public List<F003ValueModel> UserKeyConfigList
        {
            get { return userKeyconfiglist; }
            set { userKeyconfiglist = value; RaisedPropertyChanged(() => UserKeyConfigList); }
        }

        /// <summary>
        /// 保存DCS界面目前数据
        /// </summary>
        private string dcsAddress0 = "0xFFFFFFFF";
        /// <summary>
        /// DCSAddress0 to DCSAddress7 start as hex strings. Address 1 matches
        /// MainWindowViewModel.DCAdress, address 5 matches DFAdress, and the other six match
        /// ALLFAdress.
        /// </summary>
        public string DCSAddress0
        {
            get { return dcsAddress0; }
            set { dcsAddress0 = value; RaisePropertyChanged("DCSAddress0"); }
        }
         
        private string dcsAddress1 = "0xFFFFFFDC";
        public string DCSAddress1
        {
            get { return dcsAddress1; }
            set { dcsAddress1 = value; RaisePropertyChanged("DCSAddress1"); }
        }
        private string dcsAddress2 = "0xFFFFFFFF";
        public string DCSAddress2
        {
            get { return dcsAddress2; }
            set { dcsAddress2 = value; RaisePropertyChanged("DCSAddress2"); }
        }
        private string dcsAddress3 = "0xFFFFFFFF";
        public string DCSAddress3
        {
            get { return dcsAddress3; }
            set { dcsAddress3 = value; RaisePropertyChanged("DCSAddress3"); }
        }
        private string dcsAddress4 = "0xFFFFFFFF";
        public string DCSAddress4
        {
            get { return dcsAddress4; }
            set { dcsAddress4 = value; RaisePropertyChanged("DCSAddress4"); }
        }
        private string dcsAddress5 = "0xFFFEDFFF";
        public string DCSAddress5
        {
            get { return dcsAddress5; }
            set { dcsAddress5 = value; RaisePropertyChanged("DCSAddress5"); }
        }
        private string dcsAddress6 = "0xFFFFFFFF";
        public string DCSAddress6
        {
            get { return dcsAddress6; }
            set { dcsAddress6 = value; RaisePropertyChanged("DCSAddress6"); }
        }
        private string dcsAddress7 = "0xFFFFFFFF";
        public string DCSAddress7
        {
            get { return dcsAddress7; }
            set { dcsAddress7 = value; RaisePropertyChanged("DCSAddress7"); }
        }

        private string beginAddress = "0x08000000";

        public string BeginAddress
        {
            get { return beginAddress; }
            set { beginAddress = value; RaisePropertyChanged("BeginAddress"); }
        }
        private string readbeginAddress = "0x08000000";

        public string ReadBeginAddress
        {
            get { return readbeginAddress; }
            set { readbeginAddress = value; RaisePropertyChanged("ReadBeginAddress"); }
        }
        /// <summary>
        /// Kept apart from BeginAddress and ReadBeginAddress, so changing one start address leaves
        /// the other two as they were.
        /// </summary>
        private string beginAddressProg = "0x08000000";

        public string BeginAddressProg
        {
            get { return beginAddressProg; }
            set { beginAddressProg = value; RaisePropertyChanged("BeginAddressProg"); }
        }

        /// <summary>
        /// The length is kept as a hex string, in the same 0x form as the address fields.
        /// </summary>
        private string dataLengthRead = "0x0400";

        public string DataLengthRead
        {
            get { return dataLengthRead; }
            set { dataLengthRead = value; RaisePropertyChanged("DataLengthRead"); }
        }

        private bool dataAddressIsEnabled = true;

        public bool DataAddressIsEnabled
        {
            get { return dataAddressIsEnabled; }
            set { dataAddressIsEnabled = value; RaisePropertyChanged("DataAddressIsEnabled"); }
        }

        private string filePathDownLoad = string.Empty;

        /// <summary>
        /// 下载的文件路径
        /// </summary>
        public string FilePathDownLoad
        {
            get { return filePathDownLoad; }
            set { filePathDownLoad = value; RaisePropertyChanged("FilePathDownLoad"); }
        }

        /// <summary>
        /// Starts at 0; the setter takes any float without clamping.
        /// </summary>
        private float statusValue = 0;

        public float StatusValue
        {
            get { return statusValue; }
            set { statusValue = value; RaisePropertyChanged("StatusValue"); }
        }

        /// <summary>
        /// Starts as an empty string rather than null, unlike SWDList and SWDListToolTip below,
        /// which start null.
        /// </summary>
        private string swdName = "";
        /// <summary>
        /// Software Delivery Type枚举类型
        /// </summary>
        public string SWDName
        {
            get { return swdName; }
            set { swdName = value; RaisePropertyChanged("SWDName"); }
        }

        private byte[] datas;

        public byte[] Datas
        {
            get { return datas; }
            // Assigning a new array notifies, but writing into the elements of the current array
            // does not; DataReal and DataRealMutil follow the same rule.
            set { datas = value; RaisedPropertyChanged(() => Datas); }
        }

        private ObservableCollection<Read32Model> _DataList;
        /// <summary>
        /// The ObservableCollection reports item adds and removes on its own, while this setter
        /// notifies only when the whole collection is swapped. The 16-bit and 8-bit collections
        /// behave the same, and all three start null.
        /// </summary>
        public ObservableCollection<Read32Model> DataList
        {
            get { return _DataList; }
            set { _DataList = value; RaisedPropertyChanged(() => DataList); }
        }

        private ObservableCollection<Read16Model> _DataListRead16Model;
        public ObservableCollection<Read16Model> DataListRead16Model
        {
            get { return _DataListRead16Model; }
            set { _DataListRead16Model = value; RaisedPropertyChanged(() => DataListRead16Model); }
        }

        private ObservableCollection<Read8Model> _DataListRead8Model;
        public ObservableCollection<Read8Model> DataListRead8Model
        {
            get { return _DataListRead8Model; }
            set { _DataListRead8Model = value; RaisedPropertyChanged(() => DataListRead8Model); }
        }

        /// <summary>
        /// Starts null, so a binding finds a command only after one is assigned here.
        /// </summary>
        private DelegateCommand _SubmitCommand;
        public DelegateCommand SubmitCommand
        {
            get { return _SubmitCommand; }
            set { _SubmitCommand = value; RaisedPropertyChanged(() => SubmitCommand); }
        }

        /// <summary>
        /// 下载文件的字节
        /// </summary>
        private byte[] dataReal;

        public byte[] DataReal
        {
            get { return dataReal; }
            set { dataReal = value; RaisedPropertyChanged(() => DataReal); }
        }

        /// <summary>
        /// 多数据文件字节
        /// </summary>
        private byte[] dataRealMutil;

        public byte[] DataRealMutil
        {
            get { return dataRealMutil; }
            set { dataRealMutil = value; RaisedPropertyChanged(() => DataRealMutil); }
        }

        /// <summary>
        /// 保存DFU界面目前数据
        /// </summary>
        private List<CheckBoxModel> dfudatalist;
        /// <summary>
        /// Like EraseData, this holds CheckBoxModel items whose start addresses are ints, whereas
        /// the address properties above are strings.
        /// </summary>
        public List<CheckBoxModel> DfuAddressList
        {
            get { return dfudatalist; }
            set { dfudatalist = value; RaisedPropertyChanged(() => DfuAddressList); }
        }

        private string currentFWVersion;

        /// <summary>
        /// CurrentFWVersion and LatestFWVersion are independent strings; nothing here compares
        /// them.
        /// </summary>
        public string CurrentFWVersion
        {
            get { return currentFWVersion; }
            set { currentFWVersion = value; RaisePropertyChanged("CurrentFWVersion"); }
        }

        private string latestFWVersion;

        public string LatestFWVersion
        {
            get { return latestFWVersion; }
            set { latestFWVersion = value; RaisePropertyChanged("LatestFWVersion"); }
        }

        private List<MultiDataModel> multidatalist;

        /// <summary>
        /// 存储Multi数据信息
        /// </summary>
        public List<MultiDataModel> MultiDataList
        {
            get { return multidatalist; }
            set { multidatalist = value; RaisedPropertyChanged(() => MultiDataList); }
        }

        private List<string> swdList;
        /// <summary>
        /// Software Delivery Type集合字符串
        /// </summary>
        public List<string> SWDList
        {
            get { return swdList; }
            set { swdList = value; RaisePropertyChanged("SWDList"); }
        }

        private string swdListToolTip;

        public string SWDListToolTip
        {
            get { return swdListToolTip; }
            set { swdListToolTip = value; RaisePropertyChanged("SWDListToolTip"); }
        }

        /// <summary>
        /// The default tooltip, in Chinese, says that some chip models need "Dedicated" selected in
        /// order to connect correctly.
        /// </summary>
        private string comModeToolTip = "部分芯片型号需要选择“Dedicated”才能正确连接。";

        public string ComModeToolTip
        {
            get { return comModeToolTip; }
            set { comModeToolTip = value; RaisePropertyChanged("ComModeToolTip"); }
        }

        /// <summary>
        /// 显示dflash的数据
        /// </summary>
        private Visibility checkVisibility = Visibility.Collapsed;
        /// <summary>
        /// The backing field is named checkVisibility, but the name raised in the notification is
        /// DflashCheckVisibility.
        /// </summary>
        public Visibility DflashCheckVisibility
        {
            get { return checkVisibility; }
            set { checkVisibility = value; RaisePropertyChanged("DflashCheckVisibility"); }
        }

        /// <summary>
        /// Dflash容量
        /// </summary>
        private string dflashSize = "0x0000";
        /// <summary>
        /// Starts as the hex string "0x0000", unlike MainWindowViewModel.DFlashSize, which is an
        /// int.
        /// </summary>
        public string DflashSize
        {
            get { return dflashSize; }
            set { dflashSize = value; RaisePropertyChanged("DflashSize"); }
        }
        /// <summary>
        /// Dflash選中标记
        /// </summary>
        private bool dflashCheck = false;
        /// <summary>
        /// Starts false. DflashCheckVisibility and DflashSize are separate properties, so setting
        /// this changes neither of them.
        /// </summary>
        public bool DflashCheck
        {
            get { return dflashCheck; }
            set { dflashCheck = value; RaisePropertyChanged("DflashCheck"); }
        }
    }

    /// <summary>
    /// Plain record with no change notification. Lists of it are held in MultiDataList here and in
    /// MainWindowViewModel.towdatalist, so edits to an entry's fields are not announced to
    /// bindings.
    /// </summary>
    public class MultiDataModel
    {
        public int Index { get; set; }
        public int Number { get; set; }
        public string Address { get; set; }
        public int Length { get; set; }
        public int EarseFlag { get; set; }
        public string Path { get; set; }
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// Label and start-address pair, with the address kept as an int; it is the item type of
    /// EraseData and DfuAddressList.
    /// </summary>
    public class CheckBoxModel
    {
        public string CheckBoxText { get; set; }

        public int ChexkBoxStartAddress { get; set; }
    }

    /// <summary>
    /// Describes one option-byte field. OptionBytesHandle finds an entry by CategoryName plus Name,
    /// with the first match winning, and treats the category "Write Protection" as the set of
    /// write-protect fields. Address is parsed base 16. BitOffset / 8 is added to the byte index,
    /// so offsets above 7 still resolve. BitWidth is the number of bits read, one sector per bit
    /// for write protection. An empty BitConfig selects the cleared-bit rule; otherwise it is a hex
    /// key compared with ConfigurationsValueModel.Number.
    /// </summary>
    public class CheckBoxOptionModel
    {
        /// <summary>
        /// 类型
        /// </summary>
        public string CategoryName { get; set; }

        /// <summary>
        /// 名字
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 地址
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// 参数名
        /// </summary>
        public string ParametersName { get; set; }

        /// <summary>
        /// 偏移量 0..7
        /// </summary>
        public byte BitOffset { get; set; }

        /// <summary>
        /// 长度
        /// </summary>
        public byte BitWidth { get; set; }

        /// <summary>
        /// BitConfig  配置位
        /// </summary>
        public string BitConfig { get; set; }
        /// <summary>
        /// 选项可选值
        /// </summary>
        public List<ValueModel> Value { get; set; }

        /// <summary>
        /// 索引值
        /// </summary>
        public string ConfigurationsReference { get; set; }
    }

    /// <summary>
    /// Plain option value record. GetOptionByteValue hands back an entry's list of these, and
    /// UserConfigList and WriteProtectList are lists of the same type.
    /// </summary>
    public class ValueModel
    {
        /// <summary>
        /// 下位机读出来的值 0xff
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// 去掉 0x 之后值 ff
        /// </summary>
        public string RealValue { get; set; }

        /// <summary>
        /// 界面的值
        /// </summary>
        public string ContentText { get; set; }

        /// <summary>
        /// 是否默认
        /// </summary>
        public bool CheckedStatus { get; set; }
    }

    /// <summary>
    /// Plain three-string record, the item type of UserF003ConfigList and UserKeyConfigList.
    /// </summary>
    public class F003ValueModel
    {
        /// <summary>
        /// 下位机读出来的值 0xff
        /// </summary>
        public string F003Value { get; set; }

        /// <summary>
        /// 邮箱比对的值
        /// </summary>
        public string F003Name { get; set; }

        /// <summary>
        /// 界面显示的值
        /// </summary>
        public string F003ContentText { get; set; }
    }

    /// <summary>
    /// Per-mode check value for a write-protect field. WriteProtectHandle parses all three strings
    /// as hex. Number must equal the field's BitConfig, and SPRModeValue must equal
    /// MainWindowViewModel.WriteProtectSPRMode. CheckValue becomes the bit value that reads as
    /// unprotected. Example: with CheckValue "1", each bit reading 0 is counted as a protected
    /// sector.
    /// </summary>
    public class ConfigurationsValueModel
    {
        /// <summary>
        /// 配置位数 FC00
        /// </summary>
        public string Number { get; set; }
        /// <summary>
        /// SPRMode  0  ，1
        /// </summary>
        public string SPRModeValue { get; set; }
        /// <summary>
        /// 校验的值 1 0
        /// </summary>
        public string CheckValue { get; set; }
    }
}
