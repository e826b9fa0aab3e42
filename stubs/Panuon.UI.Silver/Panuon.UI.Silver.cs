// Stand-in for the Panuon.UI.Silver UI library, which no package registry serves.
// It holds only the members that BrivoBex uses: the window base class and the two
// column attributes on the read-grid row models. It draws nothing of its own.
using System;
using System.Windows;

namespace Panuon.UI.Silver
{
    /// <summary>The window base class: a plain WPF window.</summary>
    public class WindowX : Window
    {
    }
}

namespace Panuon.UI.Silver.Core
{
    /// <summary>Width of the grid column generated for a property ("*", "1.5*", "80").</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnWidthAttribute : Attribute
    {
        public ColumnWidthAttribute(string width)
        {
            Width = width;
        }

        public string Width { get; }
    }

    /// <summary>Marks the grid column generated for a property as read-only.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ReadOnlyColumnAttribute : Attribute
    {
    }
}
