/*
 * Locates option-byte fields described in MainWindowViewModel.productOptionBytes and counts the
 * flash sectors that MainWindowViewModel.OptionBytes mark as write-protected. The lookup helpers
 * match entries by category and name. They turn an entry's hex Address, BitOffset and BitWidth
 * into a [byte index, width, bit-in-byte] triple relative to a start address. WriteProtectHandle
 * resets the shared counters and passes each "Write Protection" entry's triple, in list order, to
 * one of two bit scanners; both advance the shared CountFlashSector per bit, so sector numbers run
 * on across entries. OptionBytes, WriteProtectSPRMode and productConfigurationsBytes must be set
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoBex.ViewModels
{
    public class OptionBytesHandle
    {
        /// <summary>
        /// 根据传入值获取数组index
        /// </summary>
        /// <param name="CommandCategoryName"></param>
        /// <param name="CommandName"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        public static int[] GetOptionByteIndex(string CommandCategoryName, string CommandName, string address)
        //[B0 , Width, Offset]
        {
            // Returns [byte index, BitWidth, BitOffset % 8] for the first entry whose CategoryName
            // and Name both match; the byte index is Address minus the start address plus
            // BitOffset / 8. Example: Address 0x10, start 0x08, BitOffset 10 and BitWidth 4 give
            // [9, 4, 2]. If the list is null or empty, the zeroed array [0, 0, 0] is returned.
            int[] arr = new int[3];
            try
            {
                if (MainWindowViewModel.productOptionBytes != null && MainWindowViewModel.productOptionBytes.Count > 0)
                {
                    //查找选中的类型，返回 address,offset  和 width
                    int baseaddress = 0;//开始地址，才产品型号配置里的值   getint
                    int offset = 0;  //BitOffset
                    int width = 0; //BitWidth

                    // Only the first match is used. With no match baseaddress stays 0, so a start
                    // address above 0 yields an empty array and a start of 0 yields [0, 0, 0].
                    foreach (CheckBoxOptionModel com in MainWindowViewModel.productOptionBytes)
                    {
                        if (CommandCategoryName == com.CategoryName && CommandName == com.Name)
                        {
                            baseaddress = Convert.ToInt32(com.Address, 16);
                            offset = com.BitOffset;
                            width = com.BitWidth;
                            break;
                        }
                    }
                    // An entry lying below the start address gives an empty array, as does a hex
                    // string Convert cannot parse (caught below); callers test the result by its
                    // length.
                    if (baseaddress == Convert.ToInt32(address, 16))
                    {
                        arr[0] = 0;
                    }
                    else if (baseaddress > Convert.ToInt32(address, 16))
                    {
                        arr[0] = baseaddress - Convert.ToInt32(address, 16);
                    }
                    else return new int[] { };
                    arr[0] += offset / 8;
                    arr[1] = width;
                    arr[2] = offset % 8;
                }

            }
            catch
            {
                return new int[] { };
            }
            return arr;
        }

        /// <summary>
        /// 根据传入值获取值
        /// </summary>
        /// <param name="CommandCategoryName"></param>
        /// <param name="CommandName"></param>
        /// <returns></returns>
        public static List<ValueModel> GetOptionByteValue(string CommandCategoryName, string CommandName)
        {
            // Returns the matching entry's own Value list, not a copy, so edits to it change the
            // shared entry. Returns null when nothing matches, when the list is null or empty, or
            // when lookup throws.
            List<ValueModel> valueModels = null;
            try
            {
                if (MainWindowViewModel.productOptionBytes != null && MainWindowViewModel.productOptionBytes.Count > 0)
                {
                    //查找选中的类型，返回 address,offset  和 width
                    foreach (CheckBoxOptionModel com in MainWindowViewModel.productOptionBytes)
                    {
                        if (CommandCategoryName == com.CategoryName && CommandName == com.Name)
                        {
                            valueModels = com.Value;
                            break;
                        }
                    }
                }

            }
            catch
            {
                return null;
            }
            return valueModels;
        }

        /// <summary>
        /// 根据传入CommandCategoryName获取OptionBytes相同CommandCategory的值
        /// </summary>
        /// <param name="CommandCategoryName"></param>
        /// <returns></returns>
        static List<CheckBoxOptionModel> GetOptionByteValues(string CommandCategoryName)
        {
            // Collects every entry of the given category in list order. The result is empty when
            // none match or the shared list is null or empty, and null only if enumeration throws.
            List<CheckBoxOptionModel> arr = new List<CheckBoxOptionModel>();
            try
            {
                if (MainWindowViewModel.productOptionBytes != null && MainWindowViewModel.productOptionBytes.Count > 0)
                {
                    //查找选中的类型，返回 address,offset  和 width
                    foreach (CheckBoxOptionModel com in MainWindowViewModel.productOptionBytes)
                    {
                        if (CommandCategoryName == com.CategoryName)
                        {
                            arr.Add(com);
                        }
                    }
                }

            }
            catch
            {
                return null;
            }
            return arr;
        }

        /// <summary>
        /// 倒叙字符串
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        static string ReserverStr(string s)
        {
            // Reverses the characters, so "abc" becomes "cba".
            char[] c = s.ToArray();
            System.Array.Reverse(c);
            return new string(c);
        }

        /// <summary>
        /// 根据传入值获取数组 可能会更改
        /// </summary>
        /// <param name="com"></param>
        /// <param name="address"></param>
        /// <returns></returns>
        static int[] GetOptionByteIndex(CheckBoxOptionModel com, string address)
        //[B0 , Width, Offset]
        {
            // Same arithmetic as the public overload, applied to an entry already in hand, so
            // there is no unmatched case. An address below the start, or an unparsable hex string,
            // gives an empty array.
            int[] arr = new int[3];
            try
            {
                //查找选中的类型，返回 address,offset  和 width
                int baseaddress = Convert.ToInt32(com.Address, 16);//开始地址，才产品型号配置里的值   getint
                int offset = com.BitOffset;  //BitOffset
                int width = com.BitWidth; //BitWidth

                if (baseaddress == Convert.ToInt32(address, 16))
                {
                    arr[0] = 0;
                }
                else if (baseaddress > Convert.ToInt32(address, 16))
                {
                    arr[0] = baseaddress - Convert.ToInt32(address, 16);
                }
                else return new int[] { };
                arr[0] += offset / 8;
                arr[1] = width;
                arr[2] = offset % 8;

            }
            catch
            {
                return new int[] { };
            }
            return arr;
        }

        /// <summary>
        /// 处理写保护  写保护4个字节，FLASH一个扇区一个bit1
        /// </summary>
        /// <param name="index"></param>
        /// <param name="offset"></param>
        /// <param name="width"></param>
        static void WriteProtect(int index, int offset, int width)
        {
            // Reads width bits starting offset bits into byte index, in ceil(width / 8) passes of
            // at most eight bits: width 12 gives passes of 8 and 4 bits, and width 0 reads
            // nothing. Every bit read moves CountFlashSector on by one, so sector numbers follow
            // bit order.
            int length = (int)Math.Ceiling(width / 8.0); //字节长度   48个bit 6个字节
            int w;
            int tempW = width;
            for (int i = 0; i < length; i++)
            {
                if (tempW > 8)  //下个字节还有bit位数
                {
                    w = 8;
                    tempW = tempW - 8;
                }
                else
                {
                    w = tempW;
                }

                for (int ii = 0; ii < w; ii++)
                {
                    // Bit i * 8 + ii of the field lies offset bits on from bit 0 of byte index,
                    // so a field can run on into the next option byte. A cleared bit marks its
                    // sector as protected.
                    if (((MainWindowViewModel.OptionBytes[index + (offset + i * 8 + ii) / 8] >> ((offset + i * 8 + ii) % 8)) & 0x01) != 1)
                    {
                        MainWindowViewModel.WriteProtect++;
                        MainWindowViewModel.WriteProtectSector.Add(MainWindowViewModel.CountFlashSector);
                    }
                    MainWindowViewModel.CountFlashSector++;
                }
            }
        }

        /// <summary>
        /// 处理写保护  写保护4个字节，FLASH一个扇区一个bit1
        /// </summary>
        /// <param name="index"></param>
        /// <param name="offset"></param>
        /// <param name="width"></param>
        /// <param name="flagvalue"></param>
        static void WriteProtectSPRMode(int index, int offset, int width, int flagvalue)
        {
            // Same walk as WriteProtect, but a bit counts as protected when it differs from
            // flagvalue rather than when it is 0. With flagvalue 1 the two agree; with flagvalue
            // 0, each set bit counts.
            int length = (int)Math.Ceiling(width / 8.0); //字节长度   48个bit 6个字节
            int w;
            int tempW = width;
            for (int i = 0; i < length; i++)
            {
                if (tempW > 8)  //下个字节还有bit位数
                {
                    w = 8;
                    tempW = tempW - 8;
                }
                else
                {
                    w = tempW;
                }

                for (int ii = 0; ii < w; ii++)
                {
                    // Example: with index 9 and offset 2, bit 7 of the field is bit 9 from the
                    // field start, so byte 10, bit 1 is read.
                    int a = (MainWindowViewModel.OptionBytes[index + (offset + i * 8 + ii) / 8] >> ((offset + i * 8 + ii) % 8)) & 0x01;
                    if (a != flagvalue)
                    {
                        MainWindowViewModel.WriteProtect++;
                        MainWindowViewModel.WriteProtectSector.Add(MainWindowViewModel.CountFlashSector);
                    }
                    MainWindowViewModel.CountFlashSector = MainWindowViewModel.CountFlashSector + 1;
                }
            }
        }


        /// <summary>
        /// 判断写保护，写保护的字节
        /// </summary>
        public static void WriteProtectHandle()
        {
            //SPRMode  isWriteProtectSPRMode 这两个变量已经初始化
            MainWindowViewModel.WriteProtect = 0;
            // Resetting these first stops a second run from adding to the previous sector list and
            // numbering.
            MainWindowViewModel.CountFlashSector = 0;
            MainWindowViewModel.WriteProtectSector = new List<int>();
            try
            {
                // GetOptionByteValues returns null only after an exception; the foreach then
                // throws, and the catch below logs it.
                List<CheckBoxOptionModel> arr = GetOptionByteValues("Write Protection");
                foreach (CheckBoxOptionModel el in arr)
                {
                    // Positions are taken relative to the option-area start address held on
                    // MainWindow.productModels.
                    int[] index = GetOptionByteIndex(el, MainWindow.productModels.OptionsStartAddress);//offset 和width
                    // An empty index ends the whole scan rather than skipping the entry, and keeps
                    // whatever earlier entries already added.
                    if (index == null || index.Length < 1) { return; }
                    if (el.BitConfig == "")
                    {
                        WriteProtect(index[0], index[2], index[1]);//Address偏移+offset ，width
                    }
                    else
                    {
                        // An entry with a BitConfig is scanned only if some configuration has the
                        // same Number and the current WriteProtectSPRMode. Otherwise its bits are
                        // skipped and CountFlashSector does not advance, so later entries get
                        // lower sector numbers.
                        if (MainWindowViewModel.productConfigurationsBytes != null && MainWindowViewModel.productConfigurationsBytes.Count > 0)
                        {
                            foreach (ConfigurationsValueModel el2 in MainWindowViewModel.productConfigurationsBytes)
                            {

                                //匹配配置位的值
                                if (Convert.ToInt32(el2.Number, 16) == Convert.ToInt32(el.BitConfig, 16)
                                    && Convert.ToInt32(el2.SPRModeValue, 16) == MainWindowViewModel.WriteProtectSPRMode)
                                {
                                    // CheckValue becomes the bit value that means unprotected;
                                    // only the first matching configuration is used.
                                    WriteProtectSPRMode(index[0], index[2], index[1], Convert.ToInt32(el2.CheckValue, 16));
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; counts and sectors gathered before the failure stay
                // in the shared fields.
                MainWindowViewModel.Logger.Error(ex.Message);
            }
        }
    }
}
