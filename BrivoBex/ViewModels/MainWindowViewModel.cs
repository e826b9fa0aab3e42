using NLog;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BrivoBex.ViewModels
{
    /// <summary>
    /// Every member is static, so all views and connections share one copy.
    /// OptionBytesHandle.WriteProtectHandle resets and refills WriteProtect, CountFlashSector and
    /// WriteProtectSector. It reads OptionBytes, productOptionBytes, productConfigurationsBytes and
    /// WriteProtectSPRMode, which must be set before it runs.
    /// </summary>
    public class MainWindowViewModel
    {
        /// <summary>
        /// 软件开始语言属性 true为英文
        /// </summary>
        public static bool isEnglish = true;
        /// <summary>
        /// L072用户芯片Flash参数修复标记
        /// </summary>
        public static bool L072Mark = false;
        /// <summary>
        /// 运行日志
        /// </summary>
        public static Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// APM32
        /// </summary>
        public static string APM32StartAdress = "0x08000000";
        /// <summary>
        /// FF
        /// </summary>
        public static string ALLFAdress = "0xFFFFFFFF";
        /// <summary>
        /// DC
        /// </summary>
        public static string DCAdress = "0xFFFFFFDC";
        /// <summary>
        /// DF
        /// </summary>
        public static string DFAdress = "0xFFFEDFFF";
        /// <summary>
        /// DCS key添加标记
        /// </summary>
        public static bool DCSKEYflag = false;
        /// <summary>
        /// 选择的烧录器类型，true ISP，false DFU
        /// </summary>
        public static int deviceType = 0;
        /// <summary>
        /// deviceType values as the merge and auto mode switches compare them: Prog is the serial
        /// bootloader (COM), Sptc the PROG box, Programmer the Programmer.
        /// </summary>
        public static class DeviceType
        {
            public const int Prog = 0;
            public const int Sptc = 2;
            public const int Programmer = 4;
        }
        /// <summary>
        /// 文件大小
        /// </summary>
        public static int deviceFlashSize = 0;
        /// <summary>
        /// 公共类
        /// </summary>
        public static ComClass deviceCom = null;
        /// <summary>
        /// USB类
        /// </summary>
        public static UsbClass deviceUsb = null;
        /// <summary>
        /// Swd类
        /// </summary>
        public static ProgClass deviceProg = null;

        /// <summary>
        /// ISP 型号家族
        /// </summary>
        public static List<ProductDFUISPModel> productDFUModels;

        /// <summary>
        /// Swd 型号家族
        /// </summary>
        public static List<ProductPROGModel> productPROGModels;

        /// <summary>
        /// Swd programmer 型号家族
        /// </summary>
        public static List<ProductPROGModel> productProgrammerModels;

        /// <summary>
        /// G驱 型号家族
        /// </summary>
        public static List<ProductPROGModel> productLINKModels;
        /// <summary>
        /// ISP是否连接成功
        /// </summary>
        public static bool IspDevice = false;
        /// <summary>
        /// ISP是否连接成功，如果成功设置成true，不成功赋值成false
        /// </summary>
        public static bool IspDeviceFlag = false;
        /// <summary>
        /// ISP每次发送长度
        /// </summary>
        public static int IspDataLength = 256;
        /// <summary>
        /// DFU是否连接成功，如果成功设置成true，不成功赋值成false
        /// </summary>
        public static bool DfuDeviceFlag = false;
        /// <summary>
        /// G驱maple是否连接
        /// </summary>
        public static bool LinkDevice = false;

        /// <summary>
        /// G驱的Bytes
        /// </summary>
        public static byte[] linkBytes;

        /// <summary>
        /// Option集合
        /// </summary>
        public static List<CheckBoxOptionModel> productOptionBytes;
        /// <summary>
        /// Raw option-byte image read from the device. OptionBytesHandle indexes it by byte offset
        /// from the options start address, so it must reach the last write-protection field. A
        /// shorter array throws inside WriteProtectHandle; the exception is logged and leaves the
        /// sector counts partly filled.
        /// </summary>
        public static byte[] OptionBytes;

        /// <summary>
        /// 需要读配置位的集合
        /// </summary>
        public static List<ConfigurationsValueModel> productConfigurationsBytes;

        /// <summary>
        /// 错误代码弹窗集合
        /// </summary>
        public static List<ProductDFUISPModel> productErorCode;

        /// <summary>
        /// dfu设备
        /// </summary>
        public static DfuDevice DfuDevice;

        /// <summary>
        /// 下载DFU文件
        /// </summary>
        public static IDictionary<string, byte[]> dfuFileList;

        /// <summary>
        /// 接收的设备参数集合
        /// </summary>
        public static List<byte> linkdata = new List<byte>();

        /// <summary>
        /// 接收设备参数字符串集合
        /// </summary>
        public static List<string> linkstringdata = new List<string>();

        /// <summary>
        /// ProgDevice设备判断
        /// </summary>
        public static bool ProgDevice = false;
        /// <summary>
        /// MultiData里集合的长度
        /// </summary>
        public static int MultiDataNumber = 0;
        /// <summary>
        /// MultiData地址是否可用
        /// </summary>
        public static bool AddressIsEnabled = true;
        /// <summary>
        /// MultiData的地址
        /// </summary>
        public static string MultiAddress = "";
        /// <summary>
        /// 设备ID
        /// </summary>
        public static int deviceIDProg = 0x0FFF;

        /// <summary>
        /// Option里写保护字节
        /// </summary>
        public static int WriteProtect = 0;

        /// <summary>
        /// 写保护模式  如果是大于128KB SPRMode 为1 ， 小于128KB SPRMode 为0       保存下载的模式进行对比，
        /// </summary>
        public static int WriteProtectSPRMode = 0;

        /// <summary>
        /// Swd校验错误次数
        /// </summary>
        public static int ErrorResult = 0;

        /// <summary>
        /// Swd更新校验错误次数
        /// </summary>
        public static int UpdateErrorResult = 0;

        /// <summary>
        /// 文件错误类型
        /// </summary>
        public static int FileErrorResult = 0;

        /// <summary>
        /// Flash扇区
        /// </summary>
        public static List<List<string>> FlashSector = null;
        /// <summary>
        /// Sram扇区
        /// </summary>
        public static List<List<string>> SRAMSector = null;
        /// <summary>
        /// 写保护扇区
        /// </summary>
        public static List<int> WriteProtectSector = null;
        /// <summary>
        /// 当前扇区
        /// </summary>
        public static int CountFlashSector = 0;
        /// <summary>
        /// 当前页数
        /// </summary>
        public static int pageNumber = 0;

        /// <summary>
        /// PG是否开启Auto
        /// </summary>
        public static bool isCheck = false;
        public static bool isRuning = false;
        public static bool isEraseAll = false;
        public static bool isCrcDownload = false;
        /// <summary>
        /// 解密情况下是否继续升级
        /// </summary>
        public static bool isContinueUpdate = false;

        /// <summary>
        /// PG发送命令标记
        /// </summary>
        public static bool isCheckAuto = false;
        public static bool isCrcDownloadAuto = false;
        public static bool isRuningAuto = false;
        public static bool isEraseAllAuto = false;
        public static bool isEraseUsedAuto = false;
        public static bool isDownloadAuto = false;
        public static bool isOptionBytesAuto = false;
        /// <summary>
        /// Auto停止标记
        /// </summary>
        public static bool isStopAuto = true;

        /// <summary>
        /// 下载的文件路径
        /// </summary>
        public static string FilePath = string.Empty;
        /// <summary>
        /// uID
        /// </summary>
        public static byte[] DeviceUID = null;

        /// <summary>
        /// 下载的产品型号ISP
        /// </summary>
        public static string DeviceIspChipname = string.Empty;
        /// <summary>
        /// 连续写4次3个Flash标记
        /// </summary>
        public static bool datalistflag = false;

        public static bool M3101Flag = false;
        public static bool IsM3101 = true;

        /// <summary>
        /// 计算设备ID，用来判断设备是G103（3000）还是M3003（1000）
        /// </summary>
        public static int ComPid = 0x0FFF;
        /// <summary>
        /// ProgDevice设备Pflash容量
        /// </summary>
        public static int PFlashSize = 0;
        /// <summary>
        /// ProgDevice设备Dflash容量
        /// </summary>
        public static int DFlashSize = 0;
        /// <summary>
        /// Pflash起始地址
        /// </summary>
        public static string PflashStartAddress = "0x00000000";
        /// <summary>
        /// Dflash起始地址
        /// </summary>
        public static string DflashStartAddress = "0x00000000";

        /// <summary>
        /// 32位数据集合
        /// </summary>
        public static ObservableCollection<Read32Model> DataList;
        /// <summary>
        /// 16位数据集合
        /// </summary>
        public static ObservableCollection<Read16Model> DataListRead16Model;
        /// <summary>
        /// 8位数据集合
        /// </summary>
        public static ObservableCollection<Read8Model> DataListRead8Model;

        /// <summary>
        /// mutil数据集合
        /// </summary>
        public static List<MultiDataModel> towdatalist;
    }
}
