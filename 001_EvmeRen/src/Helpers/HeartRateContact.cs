namespace EvmeRen.Helpers
{
    /// <summary>Sensor-contact status of a BLE heart-rate measurement (flags bits 1-2).</summary>
    public enum HeartRateContact
    {
        NotSupported,
        NoContact,
        Contact,
    }
}
