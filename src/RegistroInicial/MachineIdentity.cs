/*
 * Returns an identifier for this computer that stays the same across runs. A value already saved
 * in machine.id.dat wins. Otherwise the Windows MachineGuid, the Linux /etc/machine-id, the macOS
 * IOPlatformUUID and the fastest active network card's MAC are collected, joined with '|' and
 * hashed with SHA-256 into Base64URL. A random GUID is used when none of these is found. The
 * result is saved to the file: encrypted with DPAPI on Windows, plain Base64 elsewhere. Every
 * probe and file step catches its own exceptions and returns null or does nothing, so a failure
 * only drops that source.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace RegistroInicial
{
    public static class MachineIdentity
    {
        // Nombre de archivo donde persistimos el ID como fallback
        private const string LocalIdFile = "machine.id.dat";

        /// <summary>
        /// Obtiene (o crea y persiste) un ID estable para este equipo.
        /// Prioridad: ID persistido → hash de los identificadores del SO y de la MAC principal → UUID aleatorio persistido.
        /// </summary>
        public static string GetOrCreateMachineId()
        {
            // 1) Intentar leer de persistencia local
            string persisted = ReadPersistedId();
            // The decoded file content is returned as it is, with no check of its format.
            if (!string.IsNullOrEmpty(persisted))
                return persisted;

            // 2) Generar ID "nativo" según SO
            var candidates = new[]
            {
                GetWindowsMachineGuid(),
                GetLinuxMachineId(),
                GetMacOSMachineId(),
                GetPrimaryMacAddress()
            }
            .Where(s => !string.IsNullOrEmpty(s))
            .ToArray();

            string generatedRaw;
            // The hash depends on which sources were found and in what order. Saving it keeps the
            // value fixed even if, for example, a different network card is up on a later run.
            if (candidates.Length == 0)
            {
                // 3) Fallback completamente random
                generatedRaw = Guid.NewGuid().ToString("D");
                // If saving fails, each run creates a new random GUID.
                PersistId(generatedRaw);
                return generatedRaw;
            }

            // 4) Combinar varios identificadores (MAC + nativo) y hashear para unicidad + privacidad
            string combined = string.Join("|", candidates);
            // With only a Linux machine-id "abc" and MAC "001122334455", the input is
            // "abc|001122334455". The 32-byte digest becomes 44 Base64 characters ending in one
            // '='. After trimming, the result is 43 characters.
            string hashed = HashToBase64Url(combined);

            // 5) Persistir para reusar en futuros arranques
            PersistId(hashed);
            return hashed;
        }

        // -------------------- Windows --------------------
        private static string GetWindowsMachineGuid()
        {
            try
            {
                // Registry64 reads the 64-bit view even from a 32-bit process. Any exception, such
                // as on a platform without a registry, yields null.
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    // A missing key or a value that is not a string gives null.
                    return key?.GetValue("MachineGuid") as string;
                }
            }
            catch { return null; }
        }

        // -------------------- Linux --------------------
        private static string GetLinuxMachineId()
        {
            try
            {
                // IsLinux also accepts other Unix platform ids, so on those systems the file check
                // alone decides.
                if (!IsLinux()) return null;
                // /etc/machine-id (systemd)
                string path = "/etc/machine-id";
                // Trim removes the trailing newline. An empty file gives "", which the caller
                // filters out.
                if (File.Exists(path)) return File.ReadAllText(path).Trim();
            }
            catch { }
            return null;
        }

        // -------------------- macOS --------------------
        private static string GetMacOSMachineId()
        {
            try
            {
                if (!IsMac()) return null;

                // ioreg -rd1 -c IOPlatformExpertDevice; la línea IOPlatformUUID se filtra abajo
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "ioreg",
                    Arguments = "-rd1 -c IOPlatformExpertDevice",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var p = new System.Diagnostics.Process { StartInfo = psi })
                {
                    p.Start();
                    // Reading all of the output before WaitForExit keeps the child from blocking
                    // on a full output pipe.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();

                    // Ej: IOPlatformUUID = "XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX"
                    var line = output.Split('\n').FirstOrDefault(l => l.Contains("IOPlatformUUID"));
                    if (line != null)
                    {
                        var parts = line.Split('=');
                        // Takes the text after the last '=' and strips spaces and then quotes, so
                        // a line ending in = "ABC" gives ABC.
                        var val = parts.LastOrDefault()?.Trim().Trim('"');
                        return string.IsNullOrEmpty(val) ? null : val;
                    }
                }
            }
            catch { }
            return null;
        }

        // -------------------- MAC (fallback común) --------------------
        private static string GetPrimaryMacAddress()
        {
            try
            {
                // OrderByDescending is stable, so cards with equal speed keep the order in which
                // the system lists them.
                var nics = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                                n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .OrderByDescending(n => n.Speed); // intenta agarrar la de mayor velocidad

                var nic = nics.FirstOrDefault();
                if (nic != null)
                {
                    // PhysicalAddress.ToString gives hex digits without separators. An empty
                    // address returns null without trying the next card.
                    var mac = nic.GetPhysicalAddress().ToString(); // ej. "001122334455"
                    if (!string.IsNullOrWhiteSpace(mac)) return mac;
                }
            }
            catch { }
            return null;
        }

        // -------------------- Hash y persistencia --------------------
        private static string HashToBase64Url(string input)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                // Base64URL: reemplaza +/ por -_ y quita =
                return Convert.ToBase64String(bytes).TrimEnd('=')
                                                    .Replace('+', '-')
                                                    .Replace('/', '_');
            }
        }

        private static void PersistId(string id)
        {
            try
            {
                // Guardado: con IsWindows() usamos DPAPI (user-scope); en el resto, Base64 en texto plano.
                var raw = Encoding.UTF8.GetBytes(id);
                if (IsWindows())
                {
                    // CurrentUser scope means only the same Windows user can decrypt the file. For
                    // anyone else, ReadPersistedId fails and a new identifier is written.
                    var protectedBytes = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
                    File.WriteAllBytes(LocalIdFile, protectedBytes);
                }
                else
                {
                    File.WriteAllText(LocalIdFile, Convert.ToBase64String(raw));
                }
            }
            catch { }
        }

        private static string ReadPersistedId()
        {
            try
            {
                // The relative file name is resolved against the current working directory, so
                // starting from another directory creates a separate identifier.
                if (!File.Exists(LocalIdFile)) return null;

                if (IsWindows())
                {
                    var protectedBytes = File.ReadAllBytes(LocalIdFile);
                    var raw = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(raw);
                }
                else
                {
                    var b64 = File.ReadAllText(LocalIdFile);
                    // A corrupted file throws a FormatException here, which becomes null and leads
                    // to a new identifier.
                    var raw = Convert.FromBase64String(b64);
                    return Encoding.UTF8.GetString(raw);
                }
            }
            catch { return null; }
        }

        // -------------------- Utilidades de SO --------------------
        private static bool IsWindows()
        {
            var p = Environment.OSVersion.Platform;
            return p == PlatformID.Win32NT || p == PlatformID.WinCE;
        }

        private static bool IsLinux()
        {
            var p = Environment.OSVersion.Platform;
            return p == PlatformID.Unix || p == PlatformID.MacOSX || (int)p == 128; // 128: valor Unix de Mono antiguo
        }

        private static bool IsMac()
        {
            return OperatingSystem.IsMacOS();
        }
    }
}
