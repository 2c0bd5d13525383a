/*
 * Where heart-rate data comes from and the state of the link to it; Off is 0, and so the default,
 * in both enums.
 */
namespace EvmeRen.Models.Speedrun
{
    public enum HeartRateSource
    {
        Off,
        Bluetooth,
        Pulsoid
    }

    public enum HeartRateState
    {
        Off,
        Scanning,
        Connecting,
        Connected,
        NoContact,
        Reconnecting,
        BluetoothOff,
        NoAdapter
    }
}
