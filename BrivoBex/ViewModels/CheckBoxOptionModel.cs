using System.Collections.Generic;

namespace BrivoBex.ViewModels
{
    /// <summary>
    /// One option-byte field. Address is hex parsed with base 16. BitOffset counts bits from
    /// Address and may exceed 7; whole bytes of it are added to the byte index. BitConfig is either
    /// empty or a hex key matched against ConfigurationsValueModel.Number.
    /// </summary>
    public class CheckBoxOptionModel
    {
        /// <summary>
        /// 类别名称
        /// </summary>
        public string CategoryName { get; set; }

        /// <summary>
        /// 选项名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 选项地址
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// 参数名
        /// </summary>
        public string ParametersName { get; set; }

        /// <summary>
        /// 偏移位
        /// </summary>
        public byte BitOffset { get; set; }

        /// <summary>
        /// 有效长度
        /// </summary>
        public byte BitWidth { get; set; }

        /// <summary>
        /// X代表可使能 J代表不可使能
        /// </summary>
        public string BitConfig { get; set; }

        /// <summary>
        /// 选项数据
        /// </summary>
        public List<ValueModel> Value { get; set; }

        /// <summary>
        /// 选项寄存器Configurations
        /// </summary>
        public string ConfigurationsReference { get; set; }
    }

    public class ValueModel
    {
        /// <summary>
        /// CheckBox选项数据
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// CheckBox显示数据
        /// </summary>
        public string ContentText { get; set; }

        /// <summary>
        /// CheckBox显示状态
        /// </summary>
        public bool CheckedStatus { get; set; }
    }

    public class F003ValueModel
    {
        /// <summary>
        /// CheckBox选项数据
        /// </summary>
        public string F003Value { get; set; }

        /// <summary>
        /// F003
        /// </summary>
        public string F003Name { get; set; }

        /// <summary>
        /// CheckBox显示数据
        /// </summary>
        public string F003ContentText { get; set; }
    }

    /// <summary>
    /// All three fields are hex text parsed with base 16. A row applies when SPRModeValue equals
    /// MainWindowViewModel.WriteProtectSPRMode. CheckValue is the bit level that does not count as
    /// write-protected.
    /// </summary>
    public class ConfigurationsValueModel
    {
        /// <summary>
        /// Configurations 类型
        /// </summary>
        public string Number { get; set; }

        /// <summary>
        /// 0-JPRM 1-SPRM
        /// </summary>
        public string SPRModeValue { get; set; }

        /// <summary>
        /// SPR 中选项是否使能
        /// </summary>
        public string CheckValue { get; set; }
    }
}
