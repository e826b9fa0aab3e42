/*
 * Tests ControlUtils' static helpers for loading program images, checking addresses and lengths
 * against a memory map, padding data to word boundaries, splitting bytes into ASCII rows and
 * finding flash pages. Each test instance gets its own temporary folder for input files, deleted
 * in Dispose. The memory map is a flat array of [start, end) pairs, so an end address counts as
 * outside its region. The page test sets static MainWindowViewModel fields first, because
 * GetPageNumber reads the sector table from there and reports its result there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrivoBex.ViewModels;
using Xunit;

namespace BrivoBex.Tests
{
    /// <summary>
    /// File loading, address and length checks, alignment, page lookup and the ASCII column of
    /// ControlUtils, through the members that load no WPF type.
    /// </summary>
    public class ControlUtilsTests : IDisposable
    {
        // Flash 0x08000000-0x08010000 and SRAM 0x20000000-0x20005000 as [start, end) pairs.
        private static readonly long[] Map = { 0x08000000, 0x08010000, 0x20000000, 0x20005000 };

        /// <summary>
        /// xunit builds a new instance for each test case, so every case gets a fresh random
        /// folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ControlUtilsTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string Write(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        // The same image four ways: 4 bytes at 0x08000000, a 4-byte gap, 2 bytes at 0x08000008;
        // the second s19 is two parts joined as generate_Click merges them, each with its end record.
        [Theory]
        [InlineData("a.hex", ":020000040800F2\n:0400000001020304F2\n\n:02000800AABB91\n:00000001FF\n", 0x08000000L, "01020304FFFFFFFFAABB")]
        [InlineData("a.s19", "S0030000FC\nS3090800000001020304E4\nS30708000008AABB83\nS70508000000F2\n", 0x08000000L, "01020304FFFFFFFFAABB")]
        [InlineData("b.s19", "S3090800000001020304E4\nS70508000000F2\nS30708000008AABB83\nS70508000000F2\n", 0x08000000L, "01020304FFFFFFFFAABB")]
        [InlineData("a.BIN", "\u0001\u0002\u0003", -1L, "010203")]
        public void ReadImage_GivesTheBytesAndStartAddressToSend(string name, string text, long address, string hex)
        {
            // Result code 0 means success; the file's start address and bytes come back through
            // the out parameters.
            Assert.Equal(0, ControlUtils.ReadImage(Write(name, text), out long start, out byte[] data));
            Assert.Equal(address, start);
            // BitConverter.ToString writes "01-02-03", so the dashes are removed before comparing
            // with the expected hex.
            Assert.Equal(hex, BitConverter.ToString(data).Replace("-", ""));
        }

        /// <summary>
        /// Codes as these inputs show them: 1 for a missing file, 2 for a file with no data bytes,
        /// 3 for a bad checksum, 5 for a malformed record, 6 for an extension the loader does not
        /// take. Code 5 covers a missing ':', a byte count of 5 over only 4 data bytes, and an S3
        /// count of 3, which is too short for its 4-byte address.
        /// </summary>
        [Theory]
        [InlineData("a.txt", ":0400000001020304F2\n", 6)]
        [InlineData("gone.hex", null, 1)]
        [InlineData("a.bin", "", 2)]
        [InlineData("a.hex", ":00000001FF\n", 2)]
        [InlineData("a.hex", ":0400000001020304F3\n", 3)]
        [InlineData("a.s19", "S3090800000001020304E5\n", 3)]
        [InlineData("a.hex", "0400000001020304F2\n", 5)]
        [InlineData("a.hex", ":0500000001020304F2\n", 5)]
        [InlineData("a.s19", "S3030800F4\n", 5)]
        public void ReadImage_ReportsFileErrorCodes(string name, string text, int code)
        {
            // A null text creates no file, so the path points at nothing and the loader returns
            // code 1.
            string path = text == null ? Path.Combine(dir, name) : Write(name, text);
            Assert.Equal(code, ControlUtils.ReadImage(path, out _, out byte[] data));
            // On every error case the data out parameter is null.
            Assert.Null(data);
        }

        [Fact]
        public void ReadHexFile_DropsBlankLinesAndTheEndRecord()
        {
            string path = Write("a.hex", ":020000040800F2\n\n:0400000001020304F2\n:00000001FF\n");
            Assert.Equal(new[] { ":020000040800F2", ":0400000001020304F2" }, ControlUtils.ReadHexFile(path));
        }

        [Theory]
        [InlineData("0x08000000", true, 0)]
        [InlineData("20004FFC", true, 0)]
        [InlineData("0x08010000", true, 1)]
        [InlineData("0x1FFFF800", true, 1)]
        [InlineData("0x1FFFF800", false, 0)]
        [InlineData("0xG0", true, 2)]
        public void AddressCheck_CodesAgainstTheMemoryMap(string text, bool mapped, int code)
        {
            // An all-zero map turns the out-of-map result for 0x1FFFF800 into 0. Addresses are
            // accepted with or without the 0x prefix. 0x08010000 is flash's exclusive end, so it
            // gives 1. Non-hex text gives 2.
            Assert.Equal(code, ControlUtils.AddressCheck(text, mapped ? Map : new long[4]));
        }

        [Theory]
        [InlineData("0x400", 0x08000000L, 0)]
        [InlineData("10000", 0x08000000L, 0)]
        [InlineData("0x10001", 0x08000000L, 3)]
        [InlineData("0x8", 0x20004FFCL, 3)]
        [InlineData("0x10", 0x30000000L, 1)]
        [InlineData("0", 0x08000000L, 2)]
        [InlineData("zz", 0x08000000L, 4)]
        public void DataLengthRead_CodesForTheReadLength(string text, long begin, int code)
        {
            // Codes trace as follows. 0x10000 from 0x08000000 exactly fills flash, giving 0, while
            // 0x10001 overruns and gives 3. Eight bytes at 0x20004FFC pass SRAM's end, where only
            // 4 remain, giving 3. A start outside every region gives 1, a zero length gives 2, and
            // non-hex text gives 4.
            Assert.Equal(code, ControlUtils.DataLengthRead(text, begin, Map));
        }

        [Theory]
        [InlineData(0x100, 0x08000000L, 0x100)]
        [InlineData(0x20000, 0x08000000L, 0x10000)]
        [InlineData(6, 0x20000000L, 4)]
        [InlineData(0x100, 0x30000000L, 0)]
        public void DataLengthRight_KeepsWhatFitsInTheRegion(int length, long address, int expected)
        {
            // 0x20000 from the flash start is cut to the 0x10000 left in flash. Length 6 in SRAM
            // gives 4, and an address in no region gives 0.
            Assert.Equal(expected, ControlUtils.DataLengthRight(length, address, Map));
        }

        [Theory]
        [InlineData(5, 0x08000000, 8)]
        [InlineData(8, 0x08000000, 8)]
        [InlineData(2, 0x08000002, 2)]
        public void DataAlignment_PadsWithFFToAWordBoundary(int length, int address, int padded)
        {
            byte[] data = Enumerable.Range(1, length).Select(i => (byte)i).ToArray();
            // Padding is counted from the address. Five bytes at 0x08000000 grow to 8, while 2
            // bytes at 0x08000002 already end on 0x08000004 and gain none.
            Assert.Equal(data.Concat(Enumerable.Repeat((byte)0xFF, padded - length)), ControlUtils.DataAlignment(data, address));
        }

        [Fact]
        public void GetASCII_OneRowPer16BytesWithDotsForUnprintable()
        {
            byte[] bytes = "ABCDEFGHIJKLMNOP".Select(c => (byte)c).Concat(new byte[] { 0x00, 0x7F, 0x20, 0x7E }).ToArray();
            // 0x00 and 0x7F become dots; space and '~' (0x20 and 0x7E) are kept as printable. The
            // 17th byte starts a second row.
            Assert.Equal(new[] { "ABCDEFGHIJKLMNOP", ".. ~" }, ControlUtils.GetASCII(bytes));
        }

        // Pages 0-3 of 0x400 from 0x08000000, pages 4-5 of 0x800 from 0x08001000.
        [Theory]
        [InlineData("80003FF", 0)]
        [InlineData("8000400", 1)]
        [InlineData("8001FFF", 5)]
        [InlineData("8002000", -1)]
        public void GetPageNumber_FindsThePageHoldingTheAddress(string address, int page)
        {
            // Each sector row is [start, page count, page size]. Pages 4 and 5 span
            // 0x08001000-0x080017FF and 0x08001800-0x08001FFF, so 0x8001FFF is the last byte of
            // page 5.
            MainWindowViewModel.FlashSector = new List<List<string>>
            {
                new List<string> { "0x08000000", "0x4", "0x400" },
                new List<string> { "0x08001000", "0x2", "0x800" }
            };
            // Reset so that the miss case, 0x8002000 past the last page, can expect -1 after
            // GetPageNumber returns false.
            MainWindowViewModel.pageNumber = -1;
            Assert.Equal(page >= 0, ControlUtils.GetPageNumber(address));
            Assert.Equal(page, MainWindowViewModel.pageNumber);
        }
    }
}
