using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Media;

[assembly: InternalsVisibleTo("BrivoBex.Tests")]

namespace BrivoBex.ViewModels
{
    /// <summary>
    /// Shared helpers of the tabs: file loading, input checks, data alignment and page lookup.
    /// Check results: 0 valid, 1 outside the device memory (Error4), 2 not hex (Error3).
    /// File results in MainWindowViewModel.FileErrorResult, as FileEventHandle logs them:
    /// 0 loaded, 1 missing, 2 no data, 3 record checksum wrong, 4 read failed, 5 record malformed,
    /// 6 not a hex, bin, s19 or dfu file, 7 loaded but longer than the flash (warning),
    /// 8 dfu loaded, 9 dfu malformed.
    /// </summary>
    public static class ControlUtils
    {
        public delegate void Handle();
        /// <summary>
        /// Raised after every load with FileErrorResult set. FileEventFlag keeps subscribers from
        /// attaching twice.
        /// </summary>
        public static event Handle FileEvent;
        public static bool FileEventFlag = false;

        #region 文件加载

        /// <summary>
        /// Program tab (thread pool): the image goes to DataReal and MultiDataList entry 0, and a
        /// hex or s19 file also sets BeginAddress and BeginAddressProg; a dfu file fills
        /// dfuFileList and DfuAddressList instead.
        /// </summary>
        public static void ThreatInputFile(object path)
        {
            try
            {
                string file = (string)path;
                if (".dfu".Equals(Path.GetExtension(file), StringComparison.OrdinalIgnoreCase))
                {
                    var files = new Dictionary<string, byte[]>();
                    MainWindowViewModel.FileErrorResult = ReadDfu(file, files);
                    MainWindowViewModel.dfuFileList = files;
                    // The check box text is the key, so a ticked box finds its block again.
                    MainWindow.productModels.DfuAddressList = files.Keys.Select(k => new CheckBoxModel
                    {
                        CheckBoxText = k,
                        ChexkBoxStartAddress = Convert.ToInt32(k.Substring(0, k.IndexOf('-')), 16)
                    }).ToList();
                }
                else
                {
                    MultiDataModel model = Load(file, 0);
                    if (model != null)
                    {
                        MainWindow.productModels.DataReal = model.Data;
                        if (model.Address != null)
                        {
                            MainWindow.productModels.BeginAddress = model.Address;
                            MainWindow.productModels.BeginAddressProg = model.Address;
                        }
                    }
                }
            }
            catch
            {
                MainWindowViewModel.FileErrorResult = 4;
            }
            FileEvent?.Invoke();
        }

        /// <summary>
        /// Extra file of slot index (MainWindowViewModel.FilePath): becomes MultiDataList entry
        /// index and DataRealMutil, and for hex or s19 sets MultiAddress.
        /// </summary>
        public static void ThreatInputFileMutil(object index)
        {
            try
            {
                MultiDataModel model = Load(MainWindowViewModel.FilePath, Convert.ToInt32(index));
                if (model != null)
                {
                    MainWindow.productModels.DataRealMutil = model.Data;
                    if (model.Address != null)
                    {
                        MainWindowViewModel.MultiAddress = model.Address;
                    }
                }
            }
            catch
            {
                MainWindowViewModel.FileErrorResult = 4;
            }
            FileEvent?.Invoke();
        }

        /// <summary>
        /// First file of the merge tab (thread pool): becomes MultiDataList entry 0.
        /// </summary>
        public static void MergeThreatInputFile(object path)
        {
            try
            {
                Load((string)path, 0);
            }
            catch
            {
                MainWindowViewModel.FileErrorResult = 4;
            }
            FileEvent?.Invoke();
        }

        /// <summary>
        /// The records of a hex file without blank lines and the end-of-file record, so that two
        /// files can be joined under one end record.
        /// </summary>
        public static List<string> ReadHexFile(string path)
        {
            return File.ReadAllLines(path).Select(l => l.Trim())
                .Where(l => l.Length > 0 && !(l.Length > 8 && l.Substring(7, 2) == "01")).ToList();
        }

        /// <summary>
        /// Reads the file, sets FileErrorResult and inserts the image into MultiDataList in Index
        /// order. Address is null for a bin file, which carries none. Returns null on failure.
        /// </summary>
        private static MultiDataModel Load(string file, int index)
        {
            int result = ReadImage(file, out long address, out byte[] data);
            if (result == 0 && MainWindowViewModel.deviceFlashSize > 0 && data.Length > MainWindowViewModel.deviceFlashSize)
            {
                result = 7;
            }
            MainWindowViewModel.FileErrorResult = result;
            if (data == null)
            {
                return null;
            }
            var model = new MultiDataModel
            {
                Index = index,
                Address = address < 0 ? null : "0x" + address.ToString("X8"),
                Data = data,
                Length = data.Length,
                Path = file
            };
            List<MultiDataModel> list = MainWindow.productModels.MultiDataList ?? new List<MultiDataModel>();
            list.Insert(list.Count(m => m.Index < index), model);
            MainWindow.productModels.MultiDataList = list;
            return model;
        }

        /// <summary>
        /// Reads a hex (Intel HEX), s19 (Motorola S-record) or bin file into one image. Gaps
        /// between records are filled with 0xFF; address is the lowest record address, or -1 for
        /// bin. Returns the FileErrorResult code (0 to 6); data is null unless 0.
        /// </summary>
        internal static int ReadImage(string path, out long address, out byte[] data)
        {
            address = -1;
            data = null;
            string ext = Path.GetExtension(path).ToLower();
            if (ext != ".hex" && ext != ".s19" && ext != ".bin")
            {
                return 6;
            }
            if (!File.Exists(path))
            {
                return 1;
            }
            if (ext == ".bin")
            {
                byte[] bin = File.ReadAllBytes(path);
                data = bin.Length > 0 ? bin : null;
                return bin.Length > 0 ? 0 : 2;
            }
            var records = new SortedDictionary<long, byte[]>();
            int result = ext == ".hex" ? ReadHex(File.ReadAllLines(path), records) : ReadS19(File.ReadAllLines(path), records);
            if (result != 0 || records.Count == 0)
            {
                return result != 0 ? result : 2;
            }
            address = records.Keys.First();
            long end = records.Max(r => r.Key + r.Value.Length);
            data = Enumerable.Repeat((byte)0xFF, (int)(end - address)).ToArray();
            foreach (var record in records)
            {
                Array.Copy(record.Value, 0, data, record.Key - address, record.Value.Length);
            }
            return 0;
        }

        /// <summary>
        /// Intel HEX: data (00) records under the last extended segment (02) or linear (04)
        /// address, up to the end record (01). Each record's bytes sum to 0 modulo 256.
        /// </summary>
        private static int ReadHex(string[] lines, IDictionary<long, byte[]> records)
        {
            long upper = 0;
            foreach (string text in lines.Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                byte[] rec = text[0] == ':' && text.Length % 2 == 1 ? StrToHexByte(text.Substring(1)) : new byte[0];
                if (rec.Length < 5 || rec.Length != rec[0] + 5 || (rec[3] == 2 || rec[3] == 4) && rec[0] != 2)
                {
                    return 5;
                }
                if ((rec.Sum(b => b) & 0xFF) != 0)
                {
                    return 3;
                }
                switch (rec[3])
                {
                    case 0:
                        records[upper + (rec[1] << 8 | rec[2])] = rec.Skip(4).Take(rec[0]).ToArray();
                        break;
                    case 1:
                        return 0;
                    case 2:
                        upper = (rec[4] << 8 | rec[5]) << 4;
                        break;
                    case 4:
                        upper = (long)(rec[4] << 8 | rec[5]) << 16;
                        break;
                }
            }
            return 0;
        }

        /// <summary>
        /// Motorola S-record: S1, S2 and S3 carry data under a 2, 3 or 4 byte address, S7 to S9
        /// end a part and are skipped, as a merged file holds one per part. Count, address and
        /// data bytes sum to 0xFF minus the checksum.
        /// </summary>
        private static int ReadS19(string[] lines, IDictionary<long, byte[]> records)
        {
            foreach (string text in lines.Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                byte[] rec = text[0] == 'S' && text.Length % 2 == 0 ? StrToHexByte(text.Substring(2)) : new byte[0];
                int size = rec.Length < 3 ? 0 : "123".IndexOf(text[1]) + 2;
                if (rec.Length < 3 || rec.Length != rec[0] + 1 || size > 1 && rec[0] < size + 1)
                {
                    return 5;
                }
                if ((rec.Sum(b => b) & 0xFF) != 0xFF)
                {
                    return 3;
                }
                if (size > 1)
                {
                    long address = rec.Skip(1).Take(size).Aggregate(0L, (a, b) => a << 8 | b);
                    records[address] = rec.Skip(1 + size).Take(rec[0] - size - 1).ToArray();
                }
            }
            return 0;
        }

        /// <summary>
        /// DfuSe file: prefix "DfuSe", then per target a 274-byte "Target" prefix and elements of
        /// address, size and data (little endian). Keys are "0x&lt;address&gt;-&lt;file name&gt;", the
        /// form UpdateFirmWareDFU takes apart. Returns 8 when loaded, 9 when malformed, 1 when missing.
        /// </summary>
        internal static int ReadDfu(string path, IDictionary<string, byte[]> files)
        {
            if (!File.Exists(path))
            {
                return 1;
            }
            byte[] b = File.ReadAllBytes(path);
            if (b.Length < 11 || Encoding.ASCII.GetString(b, 0, 5) != "DfuSe")
            {
                return 9;
            }
            int pos = 11;
            for (int target = 0; target < b[10]; target++)
            {
                if (pos + 274 > b.Length || Encoding.ASCII.GetString(b, pos, 6) != "Target")
                {
                    return 9;
                }
                int elements = BitConverter.ToInt32(b, pos + 270);
                pos += 274;
                for (int i = 0; i < elements; i++)
                {
                    int size = pos + 8 > b.Length ? -1 : BitConverter.ToInt32(b, pos + 4);
                    if (size < 0 || pos + 8 + size > b.Length)
                    {
                        return 9;
                    }
                    files["0x" + BitConverter.ToUInt32(b, pos).ToString("X") + "-" + Path.GetFileName(path)] = b.Skip(pos + 8).Take(size).ToArray();
                    pos += 8 + size;
                }
            }
            return files.Count > 0 ? 8 : 9;
        }

        #endregion

        #region 地址与长度检查

        /// <summary>Update start address: flash, SRAM or option bytes.</summary>
        public static int AddressTextHandle(string text) => AddressCheck(text, MemoryRanges(false));

        /// <summary>Read start address: flash, SRAM, option bytes or UID.</summary>
        public static int ReadAddressTextHandle(string text) => AddressCheck(text, MemoryRanges(true));

        /// <summary>Start address of an extra PROG file: flash only.</summary>
        public static int AddressTextMutilHandle(string text) => AddressCheck(text, FlashRanges());

        /// <summary>Start address of the PROG file: flash only.</summary>
        public static int AddressTextProgHandle(string text) => AddressCheck(text, FlashRanges());

        /// <summary>Serial number address: flash only.</summary>
        public static int SnAddressTextHandle(string text) => AddressCheck(text, FlashRanges());

        /// <summary>
        /// Read length (hex) from ReadBeginAddress: 0 valid, 1 start outside the device memory,
        /// 2 not above 0, 3 runs past the end of the start's region, 4 not hex.
        /// </summary>
        public static int DataLengthRead(string text)
        {
            long begin;
            try
            {
                begin = Hex(MainWindow.productModels.ReadBeginAddress);
            }
            catch
            {
                return 1;
            }
            return DataLengthRead(text, begin, MemoryRanges(true));
        }

        /// <summary>
        /// How many of length bytes fit from address to the end of its region (flash, SRAM or
        /// option bytes), cut to a multiple of 4; 0 when none fit.
        /// </summary>
        public static int DataLengthRight(int length, int address) => DataLengthRight(length, (uint)address, MemoryRanges(false));

        internal static int AddressCheck(string text, long[] ranges)
        {
            try
            {
                return RegionEnd(Hex(text), ranges) > 0 ? 0 : 1;
            }
            catch
            {
                return 2;
            }
        }

        internal static int DataLengthRead(string text, long begin, long[] ranges)
        {
            long length;
            try
            {
                length = Convert.ToInt32(text, 16);
            }
            catch
            {
                return 4;
            }
            long end = RegionEnd(begin, ranges);
            return length <= 0 ? 2 : end == 0 ? 1 : begin + length > end ? 3 : 0;
        }

        internal static int DataLengthRight(int length, long address, long[] ranges)
        {
            long fit = Math.Min(length, RegionEnd(address, ranges) - address);
            return fit > 0 ? (int)(fit - fit % 4) : 0;
        }

        /// <summary>
        /// End of the first [start, end) pair in ranges that holds address, 0 when none does.
        /// Before a device is read every range is empty, and then nothing is bounded.
        /// </summary>
        internal static long RegionEnd(long address, long[] ranges)
        {
            if (Enumerable.Range(0, ranges.Length / 2).All(i => ranges[2 * i] >= ranges[2 * i + 1]))
            {
                return long.MaxValue;
            }
            for (int i = 0; i + 1 < ranges.Length; i += 2)
            {
                if (address >= ranges[i] && address < ranges[i + 1])
                {
                    return ranges[i + 1];
                }
            }
            return 0;
        }

        /// <summary>Flash, P-flash and D-flash of the connected device as [start, end) pairs.</summary>
        private static long[] FlashRanges()
        {
            ProductModel p = MainWindow.productModels;
            long pflash = Hex(MainWindowViewModel.PflashStartAddress), dflash = Hex(MainWindowViewModel.DflashStartAddress);
            return new[] { Hex(p.FlashStartAddress), Hex(p.FlashEndAddress), pflash, pflash + MainWindowViewModel.PFlashSize,
                dflash, dflash + MainWindowViewModel.DFlashSize };
        }

        /// <summary>FlashRanges with SRAM and option bytes, and with uid the UID.</summary>
        private static long[] MemoryRanges(bool uid)
        {
            ProductModel p = MainWindow.productModels;
            long sram = Hex(p.SRAMStartAddress), options = Hex(p.OptionsStartAddress), id = uid ? Hex(p.UidAddress) : 0;
            return FlashRanges().Concat(new[] { sram, sram + Hex(p.SRAMSize), options, options + Hex(p.OptionsSize),
                id, id + (uid ? Hex(p.UidLegth) : 0) }).ToArray();
        }

        /// <summary>Hex text as an unsigned 32-bit value; null gives 0, bad text throws.</summary>
        private static long Hex(string text) => (uint)Convert.ToInt32(text, 16);

        #endregion

        #region 数据处理

        /// <summary>
        /// Copy of data padded with 0xFF so that it ends on a 4-byte boundary after address.
        /// </summary>
        public static byte[] DataAlignment(byte[] data, int address)
        {
            byte[] aligned = Enumerable.Repeat((byte)0xFF, data.Length + (-(address + data.Length) & 3)).ToArray();
            Array.Copy(data, aligned, data.Length);
            return aligned;
        }

        /// <summary>
        /// Bytes of hex text, spaces ignored, first pair first; an odd digit count gets a leading
        /// 0. Empty on bad text.
        /// </summary>
        public static byte[] StrToHexByte(string text)
        {
            try
            {
                string hex = text.Replace(" ", "");
                hex = hex.Length % 2 == 0 ? hex : "0" + hex;
                return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            }
            catch
            {
                return new byte[0];
            }
        }

        /// <summary>
        /// The ASSCII column of the read grids: one string per 16 bytes, bytes outside 0x20 to
        /// 0x7E shown as '.'.
        /// </summary>
        public static List<string> GetASCII(byte[] bytes)
        {
            var rows = new List<string>();
            for (int i = 0; i < bytes.Length; i += 16)
            {
                rows.Add(new string(Enumerable.Range(i, Math.Min(16, bytes.Length - i))
                    .Select(j => bytes[j] >= 0x20 && bytes[j] < 0x7F ? (char)bytes[j] : '.').ToArray()));
            }
            return rows;
        }

        /// <summary>
        /// Progress step for each of count parts of percent.
        /// </summary>
        public static float PercentCount(int count, float percent)
        {
            return percent / count;
        }

        /// <summary>
        /// Every flash page as "page,address,size" (page numbered across sectors, hex address and
        /// size), joined by ';', for the native writers.
        /// </summary>
        public static string FlashSectorHandle()
        {
            return string.Join(";", Pages().Select(p => p[0] + ",0x" + p[1].ToString("X8") + ",0x" + p[2].ToString("X")));
        }

        /// <summary>
        /// True when WriteProtect is set and a page in [beginAddress, beginAddress + length) is in
        /// WriteProtectSector. In M3101 mode the address is shifted as GetM3101FlashSector shifted
        /// the sectors.
        /// </summary>
        public static bool IsWirteProtectUpdate(string beginAddress, int length)
        {
            if (MainWindowViewModel.WriteProtect < 1)
            {
                return false;
            }
            long begin = Hex(beginAddress);
            if (MainWindowViewModel.M3101Flag && MainWindowViewModel.IsM3101 && MainWindowViewModel.deviceType == 0)
            {
                begin += Convert.ToInt32(MainWindow.productModels.DeviceID, 16) == 0xF1 ? 0x800000 : 0x100000;
            }
            return Pages().Any(p => begin < p[1] + p[2] && p[1] < begin + length && MainWindowViewModel.WriteProtectSector.Contains((int)p[0]));
        }

        /// <summary>
        /// FlashSector rows ([0] start, [1] page count, [2] page size, hex) as {page, start, size}.
        /// </summary>
        private static IEnumerable<long[]> Pages()
        {
            long page = 0;
            foreach (List<string> sector in MainWindowViewModel.FlashSector)
            {
                long start = Hex(sector[0]), size = Hex(sector[2]);
                for (long i = 0; i < Hex(sector[1]); i++)
                {
                    yield return new[] { page++, start + i * size, size };
                }
            }
        }

        /// <summary>
        /// Sets MainWindowViewModel.pageNumber to the page that holds address add (hex) and returns
        /// true; false when FlashSector is empty or no page holds it.
        /// </summary>
        public static bool GetPageNumber(string add)
        {
            // FlashSector rows are hex strings: [0] start address, [1] page count, [2] page size.
            if (MainWindowViewModel.FlashSector == null || MainWindowViewModel.FlashSector.Count < 1)
            {
                return false;
            }
            else
            {
                int allPage = 0;
                // Pages are numbered continuously across all sectors, so the index is global
                // rather than per sector.
                int addr = Convert.ToInt32(add, 16);
                for (int i = 0; i < MainWindowViewModel.FlashSector.Count; i++)
                {
                    int sectorSize = Convert.ToInt32(MainWindowViewModel.FlashSector[i][2], 16);
                    int pageAddr = Convert.ToInt32(MainWindowViewModel.FlashSector[i][0], 16);
                    for (int j = 0; j < Convert.ToInt32(MainWindowViewModel.FlashSector[i][1], 16); j++)
                    {
                        // pageEndAddr is inclusive: the last byte of a page belongs to it.
                        int pageEndAddr = pageAddr + sectorSize - 1;
                        if (addr >= pageAddr && addr <= (pageEndAddr))
                        {
                            MainWindowViewModel.pageNumber = allPage;
                            return true;
                        }
                        else
                        {
                            allPage = allPage + 1;
                            // Pages are assumed to be contiguous within a sector. The next page
                            // starts right after the previous one ends.
                            pageAddr = pageEndAddr + 1;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Every T in the visual tree below parent whose Name is name, or every T when name is
        /// empty.
        /// </summary>
        public static List<T> GetChildObjects<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            var children = new List<T>();
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T element && (string.IsNullOrEmpty(name) || element.Name == name))
                {
                    children.Add(element);
                }
                children.AddRange(GetChildObjects<T>(child, name));
            }
            return children;
        }

        #endregion
    }
}
