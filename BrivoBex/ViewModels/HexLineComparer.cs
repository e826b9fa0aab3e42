/*
 * Sorts strings by their four characters from index 3 (culture-sensitive); shorter than seven
 * characters throws.
 */
using System.Collections.Generic;

namespace BrivoBex.ViewModels
{
    public class HexLineComparer : IComparer<string>
    {
        #region IComparer<HexLine> 成员

        public int Compare(string x, string y)
        {
            return string.Compare(x.Substring(3, 4), y.Substring(3, 4));
        }

        #endregion
    }
}
