namespace BrivoBex.ViewModels
{
    /// <summary>
    /// One entry of the Multi Data list. Address is hex text, while Length is an int byte count.
    /// </summary>
    public class MultiDataModel
    {
        /// <summary>
        /// 索引
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// 数据名称
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// 开始地址
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// 长度
        /// </summary>
        public int Length { get; set; }

        /// <summary>
        /// 是否擦除标志 0-false 1-true
        /// </summary>
        public int EarseFlag { get; set; }

        /// <summary>
        /// bin路径
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// 写入的数据
        /// </summary>
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// ChexkBoxStartAddress is an int, not hex text like most addresses here.
    /// </summary>
    public class CheckBoxModel
    {
        /// <summary>
        /// CheckBox名称
        /// </summary>
        public string CheckBoxText { get; set; }

        /// <summary>
        /// 起始地址
        /// </summary>
        public int ChexkBoxStartAddress { get; set; }
    }
}
