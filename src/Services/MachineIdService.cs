using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Zensalix.Services
{
    /// <summary>
    /// رقم الحاسوب الذي يُربط به رمز التفعيل: بصمة ثابتة من اسم الجهاز ومعرّف النظام.
    /// </summary>
    public static class MachineIdService
    {
        /// <summary>
        /// SHA-256 of the machine name and the OS installation id, shown as XXXX-XXXX-XXXX-XXXX
        /// like the activation codes. The same machine gives the same id on every call and run.
        /// </summary>
        public static string GetMachineId()
        {
            var raw = (Environment.MachineName ?? "").Trim().ToUpperInvariant() + "|" + ReadOsMachineGuid();
            using var sha = SHA256.Create();
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
            return ActivationService.FormatCode(BitConverter.ToString(bytes).Replace("-", "").Substring(0, 16));
        }

        /// <summary>
        /// Windows: MachineGuid under HKLM\SOFTWARE\Microsoft\Cryptography (64-bit view). Elsewhere
        /// (Mono on Linux): /etc/machine-id, then /var/lib/dbus/machine-id. Empty when none is readable.
        /// </summary>
        private static string ReadOsMachineGuid()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    var view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                    using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    var guid = Convert.ToString(key?.GetValue("MachineGuid"));
                    if (!string.IsNullOrWhiteSpace(guid))
                        return guid.Trim().ToUpperInvariant();
                }
                catch
                {
                    // fall through
                }
                return "";
            }

            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                try
                {
                    if (!File.Exists(path))
                        continue;
                    var id = File.ReadAllText(path).Trim();
                    if (id.Length > 0)
                        return id.ToUpperInvariant();
                }
                catch
                {
                    // try the next one
                }
            }
            return "";
        }
    }
}
