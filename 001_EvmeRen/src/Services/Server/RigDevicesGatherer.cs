/*
 * Fills a RigSpecs with game controllers, audio devices, monitors and peripherals from WMI
 * queries, sorting devices by matching their names against regexes. Gather reads the names of PnP
 * devices whose status is OK once and passes that list to both Classify and ReadInput, while
 * audio, monitors and the extra keyboard and mouse rows come from their own queries. Each name
 * from WMI goes through RigSpecsGatherer.CleanName and the GenericNoise filter, Add drops
 * case-insensitive duplicate names within one list, and Cap keeps only the earliest entries.
 * Errors in a query or a single row are swallowed, so a failing source yields an empty or partial
 * list. ReadMonitors also writes Resolution, RefreshHz and DisplayCount on the rig.
 */
using System.Management;
using EvmeRen.Models.Rig;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System;

namespace EvmeRen.Services.Server;

/// <summary>
/// The rest of the rig: controllers, miscellaneous peripherals, audio, and the displays,
/// classified by the names Windows reports for the devices that are present.
///
///     a device whose name is recognisably VR gear, a wheel, a flight stick or a controller -> that
///     keyboards and mice come from their PNPClass
///
/// Driver and chipset devices are filtered out first, because a lot of them contain
/// the word "controller" or "keyboard" in their name without being one.
/// </summary>
public sealed class RigDevicesGatherer {
    /// <summary>
    /// The PnP snapshot is read once, so Controllers and Peripherals are both drawn from the same
    /// filtered names.
    /// </summary>
    public void Gather(RigSpecs rig) {
        List<string> pnp = ReadPnpNames();
        rig.Controllers = Classify(pnp);

        rig.Audio = ReadAudio();

        // Includes which screen is the main one and at what resolution/refresh rate.
        rig.Displays = ReadMonitors(rig);

        rig.Peripherals = ReadInput(pnp);

    }

    /// <summary>
    /// Duplicates are kept here because Add removes them later, per list; if the query fails,
    /// whatever was collected so far, possibly nothing, is returned.
    /// </summary>
    private static List<string> ReadPnpNames() {
        var names = new List<string>();
        try {
            using var s = new ManagementObjectSearcher(
                "SELECT Name, PNPClass, Status FROM Win32_PnPEntity WHERE Status='OK'");
            foreach (ManagementObject o in s.Get()) {
                try {
                    string name = RigSpecsGatherer.CleanName(o["Name"]?.ToString() ?? "");
                    // Names shorter than three characters after cleaning are dropped along with
                    // generic or virtual entries.
                    if (name.Length < 3) continue;
                    if (GenericNoise.IsMatch(name)) continue;
                    names.Add(name);
                } catch { }
            }
        } catch { }
        return names;
    }

    private static List<RigDevice> Classify(List<string> pnp) {
        var list = new List<RigDevice>();
        foreach (string name in pnp) {
            // The exclusion runs before any kind pattern, so a name containing the word "usb" or
            // "bluetooth" is skipped even if it also mentions a controller.
            if (NotAGameController.IsMatch(name)) continue;
            // Order sets priority: a name with "joystick" matches FlightNames before
            // ControllerNames and becomes Flight, while "Xbox Wireless Controller" fails the VR,
            // wheel and flight patterns and becomes Controller.
            string kind = VrNames.IsMatch(name)      ? "VR" :
                           WheelNames.IsMatch(name)   ? "Wheel" :
                           FlightNames.IsMatch(name)  ? "Flight" :
                           ControllerNames.IsMatch(name) ? "Controller" : "";
            if (kind.Length == 0) continue;
            Add(list, name, kind);
        }
        // At most eight devices remain, in WMI enumeration order.
        return Cap(list, 8);
    }

    private static List<RigDevice> ReadAudio() {
        var list = new List<RigDevice>();
        try {
            using var s = new ManagementObjectSearcher(
                "SELECT ProductName, Status FROM Win32_SoundDevice WHERE Status='OK'");
            foreach (ManagementObject o in s.Get()) {
                try {
                    string n = RigSpecsGatherer.CleanName(o["ProductName"]?.ToString() ?? "");
                    if (n.Length < 3 || GenericNoise.IsMatch(n)) continue;
                    // A device is tagged Headset only when its product name matches HeadsetNames;
                    // everything else is plain Audio.
                    Add(list, n, HeadsetNames.IsMatch(n) ? "Headset" : "Audio");
                } catch { }
            }
        } catch { }
        return Cap(list, 6);
    }

    /// <summary>
    /// Every monitor RigMonitorReader reports, named and counted.
    ///
    /// The primary screen also sets the rig's resolution and refresh rate. A screen whose name
    /// can't be read is listed as "Display". Identical panels (same name and detail) are merged
    /// into one row carrying a count, and DisplayCount is the number of screens read.
    /// </summary>
    private static List<RigDevice> ReadMonitors(RigSpecs rig) {
        var list = new List<RigDevice>();
        try {
            // panels holds merged rows keyed by name and detail; active counts every monitor
            // enumerated.
            var panels = new List<(string Name, string Detail, int Count)>(); int active = 0;
            foreach (var m in new RigMonitorReader().Read()) {
                try {
                    // active is incremented before anything else in the row, so a monitor is still
                    // counted if a later step throws.
                    active++;
                    // When several monitors report IsPrimary, the last one wins; 2560 and 1440
                    // become "2560 x 1440", and a zero refresh rate leaves the previous RefreshHz
                    // untouched.
                    if (m.IsPrimary && m.Width > 0 && m.Height > 0) {
                        rig.Resolution = m.Width.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                       + " x " + m.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        if (m.RefreshHz > 0) rig.RefreshHz = m.RefreshHz;
                    }

                    string full;
                    if (m.Name.Length == 0 || GenericNoise.IsMatch(m.Name)) full = "Display";
                    else {
                        // The manufacturer is prefixed only when the name lacks it: "Dell" with
                        // "U2720Q" gives "Dell U2720Q", but "Dell U2720Q" stays as it is.
                        full = m.Manufacturer.Length > 0 && !m.Name.Contains(m.Manufacturer, StringComparison.OrdinalIgnoreCase)
                                          ? m.Manufacturer + " " + m.Name : m.Name;
                        full = RigSpecsGatherer.CleanName(full);
                        if (string.IsNullOrWhiteSpace(full)) full = "Display";
                    }
                    string detail = m.Detail;
                    // Matching is case-insensitive on both name and detail, so panels that differ
                    // only in detail stay separate rows.
                    int i = panels.FindIndex(c => string.Equals(c.Name, full, StringComparison.OrdinalIgnoreCase) && string.Equals(c.Detail, detail, StringComparison.OrdinalIgnoreCase));
                    if (i >= 0) panels[i] = (panels[i].Name, panels[i].Detail, panels[i].Count + 1); else panels.Add((full, detail, 1));
                } catch { }
            }
            foreach (var c in panels) {
                // Two identical panels produce one row named "Name x2" with Count 2.
                string name = c.Count > 1 ? $"{c.Name} x{c.Count}" : c.Name;
                list.Add(new RigDevice { Name = name, Kind = "Monitor", Detail = c.Detail, Count = c.Count });
            }
            // This is set only when enumeration completes; if the reader throws, DisplayCount
            // keeps its prior value.
            rig.DisplayCount = active;
        } catch {}

        // The cap applies to merged rows, so DisplayCount can exceed the sum of the listed counts
        // when there are more than six distinct panels.
        var capped = Cap(list, 6);
        return capped;
    }

    private static List<RigDevice> ReadInput(List<string> pnp) {
        var list = new List<RigDevice>();

        foreach (string name in pnp) {
            // Capture devices are checked first and the continue stops a capture card from also
            // being listed as a webcam.
            if (CaptureNames.IsMatch(name)) { Add(list, name, "Capture"); continue; }
            if (System.Text.RegularExpressions.Regex.IsMatch(name, @"web ?cam|\bcam\b|camera|facecam|kiyo|streamcam|brio|c9\d\d|c2\d\d", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) {
                Add(list, name, "Webcam");
            }
        }
        // Keyboards are added before mice, so when the cap of ten is hit, mice are dropped first,
        // after the capture and webcam entries taken from the PnP list.
        TryAddClass(list, "Keyboard", "Keyboard");
        TryAddClass(list, "Mouse", "Mouse");
        return Cap(list, 10);
    }

    /// <summary>
    /// Each OK-status device of the given PNPClass is added; a name already in the list, for
    /// example a webcam, is not added again.
    /// </summary>
    private static void TryAddClass(List<RigDevice> list, string pnpClass, string kind) {
        try {
            using var s = new ManagementObjectSearcher(
                "SELECT Name, Status FROM Win32_PnPEntity WHERE PNPClass='" + pnpClass + "' AND Status='OK'");
            foreach (ManagementObject o in s.Get()) {
                try {
                    string n = RigSpecsGatherer.CleanName(o["Name"]?.ToString() ?? "");
                    if (n.Length < 3 || GenericNoise.IsMatch(n)) continue;
                    // The name decides over the class: a device in the Keyboard class named with
                    // "G502" is listed as Mouse, and only names matching neither pattern take the
                    // class kind.
                    string k = MouseNames.IsMatch(n) ? "Mouse" : KeyboardNames.IsMatch(n) ? "Keyboard" : kind;
                    Add(list, n, k);
                } catch { }
            }
        } catch { }
    }

    private static void Add(List<RigDevice> list, string name, string kind) {
        if (string.IsNullOrWhiteSpace(name)) return;
        // The first entry wins, so a later call cannot change the kind of a name that is already
        // listed.
        foreach (var d in list) if (string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)) return;
        list.Add(new RigDevice { Name = name, Kind = kind });
    }

    /// <summary>
    /// When the list fits, the same instance is returned; otherwise a new list holding the first
    /// max items is returned.
    /// </summary>
    private static List<RigDevice> Cap(List<RigDevice> list, int max) =>
        list.Count <= max ? list : list.GetRange(0, max);

    /// <summary>
    /// The anchored alternatives, such as "^audio device$", reject only names that consist exactly
    /// of that text, while the other alternatives reject a name wherever they occur.
    /// </summary>
    private static readonly Regex GenericNoise = new(
        @"^(usb )?(root hub|composite device|input device|hub)|generic|standard |hid-compliant|hid keyboard|hid mouse|virtual|remote desktop|rdp |citrix|parsec|teamviewer|microsoft gs wavetable|steam streaming|nvidia (virtual|broadcast) audio|realtek asio|voicemeeter|vb-audio|obs virtual|nahimic|sonic studio|sonic radar|dts audio|dolby (atmos|access|digital plus)|waves maxx|maxxaudio|mirroring device|easy surround|audio effects|sound blaster connect|communications headphones|primary sound|wave |midi |mapper|driver|controller \(.*chipset\)|host controller|pci |acpi |system speaker|line in|stereo mix|what u hear|^high definition audio device$|^usb audio device$|^audio device$|^display audio$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ControllerNames = new(
        @"xbox|xinput|gamepad|game ?pad|dualshock|dualsense|wireless controller|\bcontroller\b|joystick|switch pro|nintendo|8bitdo|dual ?shock|steam controller|stadia|luna",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Things such as chipset PCI Express controllers, storage, networking, buses whose names
    // contain the word "controller" without being a game controller.
    private static readonly Regex NotAGameController = new(
        @"sata|pci ?e|\brst\b|nvme|ahci|\braid\b|storage spaces|ethernet|gbe\b|network|wi-?fi|wireless lan|bluetooth|interrupt|\blpc\b|smbus|\busb\b|xhci|ehci|chipset|\bled\b|aura|\brgb\b|lighting|\bfan\b|thermal|audio controller|memory controller|management engine|serial|printer|scsi|\bide\b|firmware|bus |bridge|filter|enumerator|root port|volume|disk|\bspi\b|flash|trusted platform|\btpm\b|smart sound|host bridge|\bdram\b|iommu|watchdog|power button|\bpch\b|northbridge|southbridge|legacy|numeric data|programmable|timer",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Used only by TryAddClass to reclassify devices returned under either PnP class.
    /// </summary>
    private static readonly Regex MouseNames = new(
        @"\bmouse\b|gladius|deathadder|viper|basilisk|\bnaga\b|cobra|g ?502|g ?305|g ?703|g ?903|superlight|\brival\b|sensei|aerox|prime mini|model [od]\b|burst pro|harpoon|ironclaw|nightsword|scimitar|pulsefire|\bkatar\b|dark core|\bm65\b|\bec2\b|\bfk2\b|za13|xm1|pulsar|glorious|finalmouse|lamzu|vaxee",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex KeyboardNames = new(
        @"keyboard|keeb|blackwidow|huntsman|ornata|cynosa|deathstalker|k70|k95|k65|k100|strafe|apex ?(3|5|7|9|pro)|g ?915|g ?815|g ?613|g ?413|g ?512|gmmk|keychron|ducky|wooting|alloy|vulcan|\bryos\b|claymore|\bflare\b|drunkdeer|akko|varmilo|leopold",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex WheelNames = new(
        @"wheel|logitech g(25|27|29|920|923|pro racing)|thrustmaster|fanatec|clubsport|t300|t150|csl",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex FlightNames = new(
        @"flight stick|joystick|hotas|throttle|rudder|yoke|warthog|x52|t\.?16000|virpil|vkb",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// VR is tested first in Classify, so a name matching "quest" or "vive" is VR even if it also
    /// mentions a controller.
    /// </summary>
    private static readonly Regex VrNames = new(
        @"\bvr\b|oculus|quest|rift|valve index|htc vive|vive|windows mixed reality|pimax|varjo|bigscreen",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CaptureNames = new(
        @"elgato|cam ?link|avermedia|capture|game capture|ripsaw|live gamer",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Used only for sound devices, and only to choose between Headset and Audio.
    /// </summary>
    private static readonly Regex HeadsetNames = new(
        @"headset|headphone|steelseries|hyperx|astro|arctis|cloud|logitech g(3|4|5|6|7|9|pro)|razer (kraken|barracuda|blackshark)|corsair (void|hs)|turtle beach|sennheiser|epos|audeze|beyerdynamic|jbl quantum",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
