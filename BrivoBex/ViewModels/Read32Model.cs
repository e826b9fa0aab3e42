/*
 * One row of the 32-bit flash view: an address, four 32-bit values at offsets 0, 4, 8 and C
 * covering 16 bytes, and a text column.
 */
using Panuon.UI.Silver.Core;
using System.ComponentModel;

namespace BrivoBex.ViewModels
{
    public class Read32Model
    {
        [DisplayName("Address")]
        [ColumnWidth("1.5*")]
        [ReadOnlyColumn]
        public string Address { get; set; }

        /// <summary>
        /// Unlike Address and ASSCII, the data columns lack ReadOnlyColumn, so they can be edited
        /// in the grid.
        /// </summary>
        [DisplayName("0")]
        [ColumnWidth("*")]
        public string Data0 { get; set; }

        [DisplayName("4")]
        [ColumnWidth("*")]
        public string Data4 { get; set; }

        [DisplayName("8")]
        [ColumnWidth("*")]
        public string Data8 { get; set; }

        [DisplayName("C")]
        [ColumnWidth("*")]
        public string DataC { get; set; }

        [DisplayName("ASSCII")]
        [ColumnWidth("1.5*")]
        [ReadOnlyColumn]
        public string ASSCII { get; set; }
    }
}
