using EvmeRen.Models.Speedrun;
using NAudio.CoreAudioApi;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Lists active capture endpoints as MicDevice entries. Never throws: any failure yields an empty
/// or partial list.
/// </summary>
public static class AudioInputDeviceService
{
    public static Task<List<MicDevice>> ListDevicesAsync()
    {
        // Runs on the thread pool because COM endpoint enumeration blocks.
        return Task.Run(() =>
        {
            var list = new List<MicDevice>();

            try
            {
                var enumerator = new MMDeviceEnumerator();
                var capture = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);

                foreach (var device in capture)
                {
                    try
                    {
                        if (device == null || string.IsNullOrEmpty(device.ID))
                            continue;

                        // Falls back to the endpoint ID so every entry has a non-empty display
                        // name.
                        string name = string.IsNullOrWhiteSpace(device.FriendlyName)
                            ? device.ID
                            : device.FriendlyName;

                        list.Add(new MicDevice(device.ID, name));
                    }
                    catch
                    {
                        // skip a malformed endpoint — never let one bad
                        // device nuke the whole enumerate
                    }
                }
            }
            catch
            {
                // an empty list is the correct fallback. callers must
                // handle "no microphones" — never substitute a fake one
            }

            return list;
        });
    }
}
