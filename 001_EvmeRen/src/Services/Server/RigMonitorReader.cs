using System.Management;
using System.Runtime.InteropServices;

namespace EvmeRen.Services.Server;

/// <summary>
/// The screens attached to the desktop, for <see cref="RigDevicesGatherer"/>: each active display
/// with its mode (size and refresh rate, from EnumDisplaySettings) and, where Windows knows it,
/// the panel's name and maker (WmiMonitorID), matched to the displays in the order both report
/// them. Reading fails soft: what can't be read stays empty or 0.
/// </summary>
public sealed class RigMonitorReader
{
    public sealed class Monitor
    {
        public string Name { get; init; } = "";
        public string Manufacturer { get; init; } = "";
        public int Width { get; init; }
        public int Height { get; init; }
        public int RefreshHz { get; init; }
        public bool IsPrimary { get; init; }
        /// <summary>"2560 x 1440 · 144 Hz"; empty when the mode is unknown.</summary>
        public string Detail => Width > 0 && Height > 0
            ? $"{Width} x {Height}" + (RefreshHz > 0 ? $" · {RefreshHz} Hz" : "")
            : "";
    }

    public IEnumerable<Monitor> Read()
    {
        var names = ReadNames();
        var list = new List<Monitor>();
        var device = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        for (uint i = 0; EnumDisplayDevices(null, i, ref device, 0); i++)
        {
            if ((device.StateFlags & AttachedToDesktop) != 0)
            {
                var mode = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
                bool hasMode = EnumDisplaySettings(device.DeviceName, CurrentSettings, ref mode);
                var name = list.Count < names.Count ? names[list.Count] : ("", "");
                list.Add(new Monitor
                {
                    Name = name.Item1,
                    Manufacturer = name.Item2,
                    Width = hasMode ? mode.dmPelsWidth : 0,
                    Height = hasMode ? mode.dmPelsHeight : 0,
                    RefreshHz = hasMode && mode.dmDisplayFrequency > 1 ? mode.dmDisplayFrequency : 0,
                    IsPrimary = (device.StateFlags & PrimaryDevice) != 0,
                });
            }
            device = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        }
        return list;
    }

    /// <summary>(friendly name, maker code) of each active monitor, from root\wmi.</summary>
    private static List<(string, string)> ReadNames()
    {
        var names = new List<(string, string)>();
        try
        {
            using var s = new ManagementObjectSearcher(@"root\wmi", "SELECT UserFriendlyName, ManufacturerName FROM WmiMonitorID WHERE Active=TRUE");
            foreach (ManagementObject o in s.Get())
                names.Add((Decode(o["UserFriendlyName"]), Decode(o["ManufacturerName"])));
        }
        catch { }
        return names;
    }

    /// <summary>WmiMonitorID strings are arrays of UTF-16 code units padded with zeros.</summary>
    private static string Decode(object? v)
    {
        if (v is not Array arr) return "";
        var chars = new List<char>();
        foreach (var c in arr)
        {
            var n = Convert.ToInt32(c);
            if (n == 0) break;
            chars.Add((char)n);
        }
        return new string(chars.ToArray()).Trim();
    }

    private const int AttachedToDesktop = 0x1;
    private const int PrimaryDevice = 0x4;
    private const int CurrentSettings = -1;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }
}
