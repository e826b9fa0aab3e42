using System.Collections.Generic;
using System.Reflection;
using BrivoBex.ViewModels;
using Xunit;

namespace BrivoBex.Tests
{
    /// <summary>
    /// Where an option-byte field of the device description sits in the bytes read from the option
    /// area: [byte index, bit width, bit offset in that byte].
    /// </summary>
    public class OptionBytesHandleTests
    {
        [Theory]
        [InlineData("0x1FFFF800", new[] { 9, 4, 2 })]
        [InlineData("0x1FFFF808", new[] { 1, 4, 2 })]
        [InlineData("0x1FFFF810", new int[0])] // the field lies before the area read
        [InlineData("zz", new int[0])]
        public void GetOptionByteIndex_LocatesTheFieldFromTheAreaStart(string start, int[] expected)
        {
            MainWindowViewModel.productOptionBytes = new List<CheckBoxOptionModel>
            {
                new CheckBoxOptionModel { CategoryName = "User", Name = "WDG", Address = "0x1FFFF808", BitOffset = 10, BitWidth = 4 }
            };
            Assert.Equal(expected, OptionBytesHandle.GetOptionByteIndex("User", "WDG", start));
        }

        /// <summary>
        /// A write-protection field at bit offset 4, 8 bits wide, runs on into the next byte: one
        /// sector a bit, a cleared bit (a bit other than the SPR mode's check value) protected.
        /// </summary>
        [Theory]
        [InlineData("WriteProtect", new object[] { 0, 4, 8 })]
        [InlineData("WriteProtectSPRMode", new object[] { 0, 4, 8, 1 })]
        public void WriteProtect_CountsTheSectorsOfAFieldThatRunsIntoTheNextByte(string walk, object[] field)
        {
            MainWindowViewModel.OptionBytes = new byte[] { 0x0F, 0xFF };
            MainWindowViewModel.WriteProtect = 0;
            MainWindowViewModel.CountFlashSector = 0;
            MainWindowViewModel.WriteProtectSector = new List<int>();
            typeof(OptionBytesHandle).GetMethod(walk, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, field);
            Assert.Equal(new[] { 0, 1, 2, 3 }, MainWindowViewModel.WriteProtectSector);
            Assert.Equal(8, MainWindowViewModel.CountFlashSector);
        }
    }
}
