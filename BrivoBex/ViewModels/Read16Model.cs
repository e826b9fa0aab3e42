/*
 * Describes one row of the 16-bit flash view for a Panuon data grid: an address, eight 16-bit
 * values whose headers are the hex offsets 0 to E in steps of 2, so a row spans 16 bytes, and a
 * text column.
 */
using Panuon.UI.Silver.Core;
using System.ComponentModel;

namespace BrivoBex.ViewModels
{
    public class Read16Model
    {
        /// <summary>
        /// Every column carries ReadOnlyColumn, so none of this view can be edited in the grid;
        /// star widths give Address 1.5 and ASSCII 1.6 shares against 1 per data column.
        /// </summary>
        [DisplayName("Address")]
        [ReadOnlyColumn]
        [ColumnWidth("1.5*")]
        public string Address { get; set; }

        [DisplayName("0")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data0 { get; set; }

        [DisplayName("2")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data2 { get; set; }

        [DisplayName("4")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data4 { get; set; }

        [DisplayName("6")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data6 { get; set; }

        [DisplayName("8")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string Data8 { get; set; }

        [DisplayName("A")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string DataA { get; set; }

        [DisplayName("C")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string DataC { get; set; }

        [DisplayName("E")]
        [ColumnWidth("*")]
        [ReadOnlyColumn]
        public string DataE { get; set; }

        [DisplayName("ASSCII")]
        [ColumnWidth("1.6*")]
        [ReadOnlyColumn]
        public string ASSCII { get; set; }
    }
}
