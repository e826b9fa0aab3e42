/*
 * Orders strings by the four characters starting at index 3, culture-sensitively; strings under
 * seven characters make Substring throw.
 */
using System.Collections.Generic;
using System.Windows;

namespace BrivoBex.ViewModels
{
    public class HexLineComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            //Extract the line number[3,4]
            string p1 = x.Substring(3, 4);
            string p2 = y.Substring(3, 4);
            return string.Compare(p1, p2);
        }
    }
}
