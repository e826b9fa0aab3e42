using System.Collections.Generic;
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
    }
}
