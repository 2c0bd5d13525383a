using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// The id that binds saved sign-in, activation and device records to this PC: 32 uppercase hex
    /// characters of a SHA-256 over the OS install's machine GUID, the same on every run and
    /// never the raw GUID. A record written on another PC carries another id.
    /// </summary>
    public static class MachineIdentity
    {
        private static readonly Lazy<string> _machineId = new Lazy<string>(Compute);

        public static string GetMachineId() => _machineId.Value;

        private static string Compute()
        {
            string raw = ReadOsMachineGuid();
            // Without an OS id the machine name still keeps the id stable on this PC.
            if (string.IsNullOrWhiteSpace(raw)) raw = Environment.MachineName;
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("EVMEREN-MACHINE:" + raw.Trim()));
            return Convert.ToHexString(hash, 0, 16);
        }

        private static string ReadOsMachineGuid()
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                        .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    return key?.GetValue("MachineGuid") as string ?? string.Empty;
                }
                return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id") : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
