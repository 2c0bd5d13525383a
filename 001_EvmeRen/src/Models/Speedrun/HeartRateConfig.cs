/*
 * Heart-rate settings: the source, which defaults to Off, the last Bluetooth device's address and
 * name, and a Pulsoid token.
 */
namespace EvmeRen.Models.Speedrun
{
    public sealed class HeartRateConfig
    {
        public HeartRateSource Source { get; set; } = HeartRateSource.Off;
        public ulong LastBluetoothAddress { get; set; }
        public string? LastBluetoothName { get; set; }
        public string? PulsoidToken { get; set; }
    }
}
