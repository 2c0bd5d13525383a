namespace EvmeRen.Helpers
{
    /// <summary>Pure Bluetooth SIG Heart Rate Measurement decoder — testable without BLE hardware.</summary>
    public readonly struct HeartRateMeasurement
    {
        public HeartRateMeasurement(bool valid, int bpm, HeartRateContact contact)
        {
            Valid = valid;
            Bpm = bpm;
            Contact = contact;
        }

        public bool Valid { get; }
        public int Bpm { get; }
        public HeartRateContact Contact { get; }
    }

    /// <summary>
    /// Decodes the standard GATT Heart Rate Measurement characteristic (0x2A37) value.
    /// Layout per the Bluetooth SIG spec: byte 0 is a flags field (bit 0 = UINT16 BPM follows,
    /// bits 1-2 = sensor contact status: 0/1 not supported, 2 = no contact detected,
    /// 3 = contact detected), followed by the BPM as a little-endian UINT8 or UINT16.
    /// </summary>
    public static class HeartRateMeasurementParser
    {
        public static HeartRateMeasurement Parse(byte[]? data)
        {
            // At least a flags byte and one BPM byte are needed; shorter input is invalid and its
            // contact status is reported as not supported.
            if (data == null || data.Length < 2)
                return new HeartRateMeasurement(false, 0, HeartRateContact.NotSupported);

            byte flags = data[0];
            bool uint16Bpm = (flags & 0x01) != 0;
            int contactBits = (flags >> 1) & 0x03;

            int bpm;
            if (uint16Bpm)
            {
                // The UINT16 flag needs two BPM bytes; the contact bits are still reported when
                // they are missing.
                if (data.Length < 3)
                    return new HeartRateMeasurement(false, 0, MapContact(contactBits));
                // Little-endian: bytes 0x2C 0x01 give 300.
                bpm = data[1] | (data[2] << 8);
            }
            else
            {
                bpm = data[1];
            }

            return new HeartRateMeasurement(true, bpm, MapContact(contactBits));
        }

        /// <summary>
        /// Both 0 and 1 map to NotSupported, and so does any other value.
        /// </summary>
        private static HeartRateContact MapContact(int contactBits) => contactBits switch
        {
            0x02 => HeartRateContact.NoContact,
            0x03 => HeartRateContact.Contact,
            _ => HeartRateContact.NotSupported
        };
    }
}
