using NLog;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BrivoBex.ViewModels
{
    /// <summary>
    /// Process-wide state kept in static fields. Every window and handler reads and writes the same
    /// values, so a change here affects all device modes and any later operation.
    /// </summary>
    public class MainWindowViewModel
    {
        /// <summary>
        /// 语言
        /// </summary>
        public static bool isEnglish = true;
        public static bool L072Mark = false;

        /// <summary>
        /// One logger shared by the view models; OptionBytesHandle writes the exceptions it catches
        /// here.
        /// </summary>
        public static Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Flash start kept as hex text, the same form and value as the address defaults in
        /// ProductModel. Convert.ToInt32 with base 16 accepts the 0x prefix.
        /// </summary>
        public static string APM32StartAdress = "0x08000000";

        /// <summary>
        /// Isp下拉列表数据
        /// </summary>
        public static List<ProductDFUISPModel> productDFUModels = null;

        /// <summary>
        /// 编程器下拉列表数据
        /// </summary>
        public static List<ProductPROGModel> productPROGModels = null;

        /// <summary>
        /// Option bytes多选数据
        /// </summary>
        public static List<CheckBoxOptionModel> productOptionBytes = null;

        /// <summary>
        /// Option bytes数据
        /// </summary>
        public static byte[] OptionBytes = null;

        /// <summary>
        /// Configurations
        /// </summary>
        public static List<ConfigurationsValueModel> productConfigurationsBytes = null;

        /// <summary>
        /// 设备类型 不选择设备-0 ISP-1 DFU-2 编程器-3
        /// </summary>
        public static int deviceType = 0;

        /// <summary>
        /// 设备FLASH大小
        /// </summary>
        public static int deviceFlashSize = 0;

        /// <summary>
        /// Error Code
        /// </summary>
        public static List<ProductDFUISPModel> productErorCode = null;

        /// <summary>
        /// 通讯端口类
        /// </summary>
        public static ComClass deviceCom = null;

        /// <summary>
        /// USB通讯类
        /// </summary>
        public static UsbClass deviceUsb = null;

        /// <summary>
        /// 编程器端口类
        /// </summary>
        public static ProgClass deviceProg = null;

        /// <summary>
        /// DFU设备操作
        /// </summary>
        public static DfuDevice DfuDevice = null;

        /// <summary>
        /// DFU 文件列表
        /// </summary>
        public static IDictionary<string, byte[]> dfuFileList = null;

        /// <summary>
        /// 读取的Flash数据 (32位)
        /// </summary>
        public static ObservableCollection<Read32Model> DataList = null;

        /// <summary>
        /// 读取的Flash数据 (16位)
        /// </summary>
        public static ObservableCollection<Read16Model> DataListRead16Model = null;

        /// <summary>
        /// 读取的Flash数据 (8位)
        /// </summary>
        public static ObservableCollection<Read8Model> DataListRead8Model = null;

        /// <summary>
        /// ISP设备 true-ISP false-APM
        /// </summary>
        public static bool IspDevice = false;

        /// <summary>
        /// ISP设备操作标志位 true-已开启 false-未开启
        /// </summary>
        public static bool IspDeviceFlag = false;

        /// <summary>
        /// isp读取数据长度 默认256
        /// </summary>
        public static int IspDataLength = 256;

        /// <summary>
        ///  DFU设备操作标志位 true-已开启 false-未开启
        /// </summary>
        public static bool DfuDeviceFlag = false;

        /// <summary>
        /// 编程器设备操作标志位 true-已开启 false-未开启
        /// </summary>
        public static bool ProgDevice = false;

        /// <summary>
        /// 多选数据数量
        /// </summary>
        public static int MultiDataNumber = 0;

        /// <summary>
        /// 新添加数据中数据地址是否可修改
        /// </summary>
        public static bool AddressIsEnabled = true;

        /// <summary>
        /// 多选数据起始地址
        /// </summary>
        public static string MultiAddress = "";

        /*仅供Prog*/

        /// <summary>
        /// 设备ID
        /// </summary>
        public static int deviceIDProg = 0xFFF;

        /// <summary>
        /// 设备IPS执行芯片名称
        /// </summary>
        public static string DeviceIspChipname = string.Empty;

        /// <summary>
        /// 设备读UID
        /// </summary>
        public static byte[] DeviceUID = null;

        /// <summary>
        /// 读保护本地存储变量
        /// </summary>
        public static bool ReadProtect = false;

        /// <summary>
        /// 写保护本地存储变量
        /// </summary>
        public static int WriteProtect = 0;

        /// <summary>
        /// 写保护SPR标志位 0-false 1-true
        /// </summary>
        public static int WriteProtectSPRMode = 0;

        /// <summary>
        /// 错误类型 00-正常 1-FW文件错误 2-页长度不是2或4的倍数 3-页不均匀 4-前除8错误 5-前除4错误 6-读取错误 7-写入错误 8-校验错误
        ///                                  9-擦除错误 10-锁定错误 11-弹出错误 12-EEPROM长度不是4的倍数 13-Flash锁定失败 14-清零超时 15-数据为空 18-地址错误 19-擦除失败
        ///                                  21-UID空错误 22-写保护失败 23-读保护失败 24-地址不对齐 25-解除写保护设备不支持 26-FID不匹配 27-数据未对齐
        ///                                  12-选项字节长度不是4的倍数 128-连接失败 129-连接设备错误 130-无该型号设备
        /// </summary>
        public static int ErrorResult = 0;

        /// <summary>
        /// Kept apart from ErrorResult, so setting one leaves the other unchanged.
        /// </summary>
        public static int UpdateErrorResult = 0;

        /// <summary>
        /// Separate from ErrorResult and UpdateErrorResult, so a file error code does not overwrite
        /// the others.
        /// </summary>
        public static int FileErrorResult = 0;

        /// <summary>
        /// 设备Flash扇区划分
        /// </summary>
        public static List<List<string>> FlashSector = null;

        /// <summary>
        /// 仅读取状态
        /// </summary>
        public static bool isCheck = false;

        /// <summary>
        /// 读取执行状态
        /// </summary>
        public static bool isRuning = false;
        /// <summary>
        /// Static flags like this keep their value between operations until code resets them.
        /// </summary>
        public static bool isEraseAll = false;
        public static bool isContinueUpdate = false;
        public static string FilePath = string.Empty;

        /// <summary>
        /// 仅读取状态
        /// </summary>
        public static bool isCheckAuto = false;

        /// <summary>
        /// 读取执行状态
        /// </summary>
        public static bool isRuningAuto = false;
        /// <summary>
        /// The Auto flags start cleared. isStopAuto alone starts set, so the automatic sequence
        /// begins in the stopped state.
        /// </summary>
        public static bool isEraseAllAuto = false;
        public static bool isEraseUsedAuto = false;
        public static bool isDownloadAuto = false;
        public static bool isOptionBytesAuto = false;
        public static bool isStopAuto = true;
    }
}
