using System.Windows;

namespace BrivoBex
{
    public partial class App : Application
    {
        /// <summary>
        /// Runs before MainWindow is created; applies only to the UI thread.
        /// </summary>
        public App()
        {
            // Ensure number formatting always uses dots, regardless of regional settings
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        }
    }
}
