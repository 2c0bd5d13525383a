using System;
using System.Diagnostics;

namespace EvmeRen.Services.Core;

public static class UIHelper
{
    public static void OpenUrl(string url)
    {
        try
        {
            // Use ProcessStartInfo with UseShellExecute to ensure the URL opens in the default browser
            var psi = new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            };
            Process.Start(psi);
        }
        catch (Exception)
        {
        }
    }
}
