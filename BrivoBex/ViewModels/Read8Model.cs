/*
 * Holds one row of a read grid of single bytes: the address, sixteen cells headed by their hex
 * offset, and a text column. The Panuon.UI.Silver attributes set each column's header, star width
 * and read-only state.
 */
using Panuon.UI.Silver.Core;
using System.ComponentModel;

namespace BrivoBex.ViewModels
{
    /// <summary>
    /// Sixteen 8-bit cells at byte offsets 0 to F, covering 16 bytes per row like Read16Model.
    /// </summary>
    public class Read8Model
    {
        /// <summary>
        /// At 1.5*, this column is one and a half times as wide as each data cell at *.
        /// </summary>
        [DisplayName("Address")]
        [ReadOnlyColumn]
        [ColumnWidth("1.5*")]
        public string Address { get; set; }

        [DisplayName("0")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data0 { get; set; }

        [DisplayName("1")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data1 { get; set; }

        [DisplayName("2")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data2 { get; set; }

        [DisplayName("3")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data3 { get; set; }

        [DisplayName("4")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data4 { get; set; }

        [DisplayName("5")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data5 { get; set; }

        [DisplayName("6")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data6 { get; set; }

        [DisplayName("7")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data7 { get; set; }

        [DisplayName("8")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data8 { get; set; }

        [DisplayName("9")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data9 { get; set; }

        [DisplayName("A")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string DataA { get; set; }

        [DisplayName("B")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string DataB { get; set; }

        [DisplayName("C")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string DataC { get; set; }

        [DisplayName("D")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string DataD { get; set; }

        [DisplayName("E")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string DataE { get; set; }

        [DisplayName("F")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string DataF { get; set; }

        /// <summary>
        /// The header is spelled as it stands. ControlUtils.GetASCII builds one string per 16 bytes
        /// and shows bytes outside 0x20 to 0x7E as '.', which fits one row here.
        /// </summary>
        [DisplayName("ASSCII")]
        [ColumnWidth("1.6*")]
        [ReadOnlyColumn]
        public string ASSCII { get; set; }
    }
}
