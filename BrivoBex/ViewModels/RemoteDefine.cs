namespace BrivoBex.ViewModels.RemoteDefine
{
    /// <summary>
    /// The box behind MainWindowViewModel.deviceType: 2 is the PROG box, 4 the Programmer.
    /// </summary>
    public enum EDeviceType
    {
        Socket = 2,
        Programmer = 4,
    }
}
