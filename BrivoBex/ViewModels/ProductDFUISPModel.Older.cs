namespace BrivoBex.ViewModels
{
    /// <summary>
    /// One entry of the DFU/ISP lists. The same shape is reused for productErorCode.
    /// </summary>
    public class ProductDFUISPModel
    {
        /// <summary>
        /// 设备DFU识别名称
        /// </summary>
        public string DeviceName { get; set; }

        /// <summary>
        /// 设备Code
        /// </summary>
        public string DeviceID { get; set; }
    }
}
