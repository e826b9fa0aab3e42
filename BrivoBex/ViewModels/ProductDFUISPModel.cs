/*
 * Plain name and ID pair; MainWindowViewModel keeps lists of it.
 */
namespace BrivoBex.ViewModels
{
    public class ProductDFUISPModel
    {
        public string DeviceName { get; set; }
        public string DeviceID { get; set; }
    }
}
