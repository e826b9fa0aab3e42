/*
 * Maps option byte entries from MainWindowViewModel.productOptionBytes to positions in the
 * MainWindowViewModel.OptionBytes buffer and counts write protection bits there. An entry's hex
 * Address is taken relative to a base address, its BitOffset adds whole bytes and leaves a bit
 * within the byte, and BitWidth gives the field length in bits. WriteProtectHandle resets
 * MainWindowViewModel.WriteProtect, gathers the Write Protection entries, locates each one and
 * lets WriteProtect or WriteProtectSPRMode add to the count, so productOptionBytes and OptionBytes
 * must be loaded before it runs.
 */
using BrivoBex.ISP;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoBex.ViewModels
{
    public class OptionBytesHandle
    {
        /// <summary>
        /// 根据类别名称以及选项名称返回有效数据索引以及偏移
        /// </summary>
        /// <param name="CommandCategoryName">类别地址</param>
        /// <param name="CommandName">选项名称</param>
        /// <param name="address">基地址</param>
        /// <returns></returns>
        public static int[] GetOptionByteIndex(string CommandCategoryName, string CommandName, string address)
        {
            // Result layout: [0] byte index from the base, [1] field width in bits, [2] bit within
            // that byte; if productOptionBytes is null or empty this zeroed array is returned as
            // is.
            int[] integers = new int[3];
            try
            {
                if (MainWindowViewModel.productOptionBytes != null && MainWindowViewModel.productOptionBytes.Count > 0)
                {
                    int Address = 0;
                    int BitOffset = 0;
                    int BitWidth = 0;
                    foreach (CheckBoxOptionModel item in MainWindowViewModel.productOptionBytes)
                    {
                        // The first entry matching both names wins; with no match Address stays 0,
                        // so for any base above 0 the method returns an empty array.
                        if (CommandCategoryName == item.CategoryName && CommandName == item.Name)
                        {
                            Address = Convert.ToInt32(item.Address, 16);
                            BitOffset = item.BitOffset;
                            BitWidth = item.BitWidth;
                            break;
                        }
                    }
                    // Worked example: entry 0x1FFFF802, base 0x1FFFF800, BitOffset 10, BitWidth 4
                    // gives index 2 + 10 / 8 = 3, width 4 and bit 10 % 8 = 2, that is {3, 4, 2};
                    // an entry below the base yields an empty array.
                    if (Address == Convert.ToInt32(address, 16))
                    {
                        integers[0] = 0;
                    }
                    else if (Address > Convert.ToInt32(address, 16))
                    {
                        integers[0] = Address - Convert.ToInt32(address, 16);
                    }
                    else
                    {
                        return new int[0];
                    }
                    integers[0] += BitOffset / 8;
                    integers[1] = BitWidth;
                    integers[2] = BitOffset % 8;
                }
            }
            catch
            {
                // A string that is not valid hex lands here and gives an empty array;
                // Convert.ToInt32 with base 16 accepts an optional 0x prefix.
                return new int[0];
            }
            return integers;
        }

        /// <summary>
        /// 根据类别名称以及选项名称反转数据
        /// </summary>
        /// <param name="CommandCategoryName">类别名称</param>
        /// <param name="CommandName">选项名称</param>
        /// <returns></returns>
        public static List<ValueModel> GetOptionByteValue(string CommandCategoryName, string CommandName)
        {
            // Returns the Value list object of the first entry matching both names, or null when
            // nothing matches or productOptionBytes is null or empty.
            List<ValueModel> model = null;
            try
            {
                if (MainWindowViewModel.productOptionBytes != null && MainWindowViewModel.productOptionBytes.Count > 0)
                {
                    foreach (CheckBoxOptionModel item in MainWindowViewModel.productOptionBytes)
                    {
                        if (CommandCategoryName == item.CategoryName && CommandName == item.Name)
                        {
                            model = item.Value;
                            break;
                        }
                    }
                }
            }
            catch
            {
            }
            return model;
        }

        /// <summary>
        /// 根据类别名称以及选项名称反转数据
        /// </summary>
        /// <param name="CommandCategoryName">类别名称</param>
        /// <returns></returns>
        private static List<CheckBoxOptionModel> GetOptionByteValues(string CommandCategoryName)
        {
            // Collects every entry whose CategoryName equals the given name, in list order; the
            // result is empty, not null, when nothing matches, and null only when an exception is
            // caught.
            List<CheckBoxOptionModel> model = new List<CheckBoxOptionModel>();
            try
            {
                if (MainWindowViewModel.productOptionBytes != null && MainWindowViewModel.productOptionBytes.Count > 0)
                {
                    foreach (CheckBoxOptionModel item in MainWindowViewModel.productOptionBytes)
                    {
                        if (CommandCategoryName == item.CategoryName)
                        {
                            model.Add(item);
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
            return model;
        }

        /// <summary>
        /// 逆序
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static string ReserverStr(string s)
        {
            // Reverses the characters, so "abc" becomes "cba".
            char[] t = s.ToArray();
            Array.Reverse(t);
            return new string(t);
        }

        /// <summary>
        /// 根据名称search索引和偏移
        /// </summary>
        /// <param name="com">选项</param>
        /// <param name="address">基地址</param>
        /// <returns></returns>
        private static int[] GetOptionByteIndex(CheckBoxOptionModel com, string address)
        {
            int[] integers = new int[3];
            try
            {
                // Same index arithmetic as the public overload, but for an entry already chosen by
                // the caller, so there is no name lookup and no not-found case.
                int Address = Convert.ToInt32(com.Address, 16);
                int BitOffset = com.BitOffset;
                int BitWidth = com.BitWidth;

                if (Address == Convert.ToInt32(address, 16))
                {
                    integers[0] = 0;
                }
                else if (Address > Convert.ToInt32(address, 16))
                {
                    integers[0] = Address - Convert.ToInt32(address, 16);
                }
                else
                {
                    return new int[0];
                }
                integers[0] += BitOffset / 8;
                integers[1] = BitWidth;
                integers[2] = BitOffset % 8;
            }
            catch
            {
                return new int[0];
            }
            return integers;
        }

        /// <summary>
        ///处理Write Protect数据
        /// </summary>
        private static void WriteProtect(int index, int offset, int width)
        {
            // The field is walked in chunks of up to 8 bits: width 12 gives flag 2, with 8 bits
            // then 4; width 0 runs no loop and adds nothing.
            int flag = (int)Math.Ceiling(width / 8.0);
            int widthFlag;
            int lastWidth = width;
            for (int i = 0; i < flag; i++)
            {
                if (lastWidth > 8)
                {
                    widthFlag = 8;
                    lastWidth -= 8;
                }
                else
                {
                    widthFlag = lastWidth;
                }
                for (int j = 0; j < widthFlag; j++)
                {
                    // Bit i * 8 + j of the field lies offset bits on from bit 0 of byte index, so
                    // a field can run on into the next option byte. Each cleared bit adds one to
                    // WriteProtect.
                    if (((MainWindowViewModel.OptionBytes[index + (offset + i * 8 + j) / 8] >> ((offset + i * 8 + j) % 8)) & 0x01) != 1)
                    {
                        MainWindowViewModel.WriteProtect++;
                    }
                }
            }
        }

        /// <summary>
        /// Works like WriteProtect, but a bit is counted when it differs from flagvalue, the
        /// CheckValue of the matching configuration, so which bit level is counted depends on that
        /// configuration.
        /// </summary>
        private static void WriteProtectSPRMode(int index, int offset, int width, int flagvalue)
        {
            int flag = (int)Math.Ceiling(width / 8.0);
            int widthFlag;
            int lastWidth = width;
            for (int i = 0; i < flag; i++)
            {
                if (lastWidth > 8)
                {
                    widthFlag = 8;
                    lastWidth -= 8;
                }
                else
                {
                    widthFlag = lastWidth;
                }
                for (int j = 0; j < widthFlag; j++)
                {
                    // Bit i * 8 + j of the field, as in WriteProtect.
                    int value = (MainWindowViewModel.OptionBytes[index + (offset + i * 8 + j) / 8] >> ((offset + i * 8 + j) % 8)) & 0x01;
                    if (value != flagvalue)
                    {
                        MainWindowViewModel.WriteProtect++;
                    }
                }
            }
        }

        /// <summary>
        /// 获取写保护的结果
        /// </summary>
        public static void WriteProtectHandle()
        {
            // The count restarts at zero on each call and only grows; after the loop it holds the
            // total of bits counted across all Write Protection entries.
            MainWindowViewModel.WriteProtect = 0;
            try
            {
                List<CheckBoxOptionModel> idlist = GetOptionByteValues("Write Protection");
                foreach (CheckBoxOptionModel item in idlist)
                {
                    int[] value = GetOptionByteIndex(item, MainWindow.productModels.OptionsStartAddress);
                    // An entry that cannot be located ends the whole pass early, leaving the count
                    // at what earlier entries added.
                    if (value == null || value.Length < 1)
                    {
                        return;
                    }
                    // An empty BitConfig means the field is counted by cleared bits alone; any
                    // other value names a configuration by its hex Number.
                    if (item.BitConfig == "")
                    {
                        WriteProtect(value[0], value[2], value[1]);
                    }
                    else
                    {
                        if (MainWindowViewModel.productConfigurationsBytes != null && MainWindowViewModel.productConfigurationsBytes.Count > 0)
                        {
                            foreach (ConfigurationsValueModel com in MainWindowViewModel.productConfigurationsBytes)
                            {
                                // Both sides are parsed as hex, so 0x3 and 3 match; only the first
                                // configuration whose Number and SPRModeValue fit is used, and if
                                // none fits this entry adds nothing.
                                if (Convert.ToInt32(com.Number, 16) == Convert.ToInt32(item.BitConfig, 16) && Convert.ToInt32(com.SPRModeValue, 16) == MainWindowViewModel.WriteProtectSPRMode)
                                {
                                    WriteProtectSPRMode(value[0], value[2], value[1], Convert.ToInt32(com.CheckValue, 16));
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Parse and index errors are logged by message only; WriteProtect keeps whatever
                // was counted before the failure.
                MainWindowViewModel.Logger.Error(e.Message);
            }
        }
    }
}
