/*
 * A rule object that NLog can build from configuration: it pairs an NLog condition expression with
 * a font color, a background color, a font style and a font weight. CheckCondition evaluates the
 * condition against a log event and yields true only when the result is the boolean true. A static
 * Default rule holds "Empty" for both colors, normal style and weight, and no condition.
 */
using NLog;
using NLog.Conditions;
using System;
using System.ComponentModel;
using System.Windows;


namespace BrivoBex.LogHelper
{
    /// <summary>
    /// NLogConfigurationItem lets NLog's configuration loader create and fill instances from
    /// configuration elements. Condition is marked RequiredParameter, so a configured rule must
    /// supply it. The DefaultValue attributes record "Empty" for the colors, which matches what the
    /// constructors pass.
    /// </summary>
    [NLog.Config.NLogConfigurationItem]
    public class WpfRichTextBoxRowColoringRule
    {
        /// <summary>
        /// 该静态构造方法定义了默认的FontColorAndBackgroundColor， 
        /// 用于当配置文件中没有定义字体颜色和背景颜色规则的时候应用到LogView控件上
        /// </summary>
        static WpfRichTextBoxRowColoringRule()
        {
            // Built once through the parameterless constructor, so Default carries a null
            // Condition, "Empty" colors, and Normal style and weight.
            WpfRichTextBoxRowColoringRule.Default = new WpfRichTextBoxRowColoringRule()
            {

            };
        }

        /// <summary>
        /// 初始化一个字体颜色和背景颜色规则
        /// </summary>
        public WpfRichTextBoxRowColoringRule() : this(null, "Empty", "Empty", FontStyles.Normal, FontWeights.Normal)
        {
        }

        /// <summary>
        /// Style and weight are fixed to Normal here.
        /// </summary>
        public WpfRichTextBoxRowColoringRule(string condition, string fontColor, string backColor) : this(condition, fontColor, backColor, FontStyles.Normal, FontWeights.Normal)
        {
        }

        /// <summary>
        /// 初始化一个字体颜色和背景颜色规则
        /// </summary>
        public WpfRichTextBoxRowColoringRule(string condition, string fontColor, string backColor, FontStyle fontStyle, FontWeight fontWeight)
        {
            // A string is assigned to a ConditionExpression property, so this compiles only
            // through NLog's implicit conversion from string.
            this.Condition = condition;
            this.FontColor = fontColor;
            this.BackgroundColor = backColor;
            this.Style = fontStyle;
            this.Weight = fontWeight;
        }

        /// <summary>
        /// The setter is private, so only the static constructor assigns Default.
        /// </summary>
        public static WpfRichTextBoxRowColoringRule Default
        {
            get;
            private set;
        }

        /// <summary>
        /// 定义字体颜色规则的条件
        /// </summary>
        [NLog.Config.RequiredParameter]
        public ConditionExpression Condition
        {
            get;
            set;
        }

        /// <summary>
        /// 定义需要使用的字体颜色
        /// </summary>
        [DefaultValue("Empty")]
        public string FontColor
        {
            get;
            set;
        }

        /// <summary>
        /// 定义需要使用的背景颜色
        /// </summary>
        [DefaultValue("Empty")]
        public string BackgroundColor
        {
            get;
            set;
        }

        /// <summary>
        /// 定义需要使用的字体样式
        /// </summary>
        public FontStyle Style
        {
            get;
            set;
        }

        /// <summary>
        /// 定义需要使用的字体粗细程度
        /// </summary>
        public FontWeight Weight
        {
            get;
            set;
        }

        /// <summary>
        /// 判断logEvent是否满足规则所定义的条件
        /// </summary>
        /// <param name="logEvent"></param>
        /// <returns></returns>
        public bool CheckCondition(LogEventInfo logEvent)
        {
            /// 只有在logEvent满足该过滤条件的时候才会被显示到wpf richtextbox 控件上
            return true.Equals(this.Condition.Evaluate(logEvent));
        }
    }
}
