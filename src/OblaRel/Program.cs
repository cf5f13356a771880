/*
 * Installs or refreshes a program from a zip archive appended to the end of the running
 * executable. Main extracts the archive into a unique temporary folder and compares the version in
 * its surum.json with the installed one under Kok. If the installed version is the same or newer,
 * Main only refreshes the hash file and desktop shortcut and then launches the program. Otherwise
 * it stops running copies, copies the files over and runs the cleanup steps before launching. Any
 * exception ends in an error dialog, and the temporary folder is removed in every case.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

namespace OblaRel
{
    internal static class Program
    {
        /// <summary>
        /// Eight ASCII characters that must end the executable for PaketiAc to accept an appended
        /// package.
        /// </summary>
        private const string Imza = "ERAHPK01";
        /// <summary>
        /// Fixed install root that holds the installed files, the version file and the hash file.
        /// </summary>
        private const string Kok = @"C:\SoldenorTeknoloji\DijitalMenu";

        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            // A new GUID on each run keeps separate runs from sharing an extraction folder.
            var gecici = Path.Combine(Path.GetTempPath(), "soldenor-menu-" + Guid.NewGuid().ToString("N"));
            try
            {
                var exe = Environment.ProcessPath ?? throw new InvalidOperationException("Kurulum dosyası bulunamadı.");
                Directory.CreateDirectory(gecici);
                var hedef = Path.Combine(gecici, "ac");
                if (!PaketiAc(exe, hedef))
                {
                    MessageBox.Show("Bu dosyanın içinde kurulum paketi yok.", "SOLDENOR Teknoloji",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var yeni = SurumOku(Path.Combine(hedef, "surum.json"));
                var eski = SurumOku(Path.Combine(Kok, "surum.json"));
                // Copying is skipped only when both versions parse and the installed one is equal
                // or newer, e.g. installed 2.1 against package 2.0; a missing or unreadable
                // installed version counts as a first install.
                if (eski is not null && yeni is not null && eski >= yeni)
                {
                    OzetiYaz(exe);
                    KisayolYaz();
                    Ac();
                    return;
                }

                // Captured before copying, because after Kopyala the installed surum.json exists
                // and the message could no longer tell a first install from an update.
                var ilk = eski is null;
                // Runs before Kopyala so that files held open by the service or processes can be
                // overwritten.
                CalisaniKapat();
                Kopyala(hedef, Kok);
                OzetiYaz(exe);
                // Runs the freshly copied executable, so it must come after Kopyala.
                HizmetiKaldir();
                EskiAcilisiSil();
                KisayolYaz();
                MessageBox.Show(ilk ? "Kurulum tamam. SOLDENOR Dijital Menü açılıyor."
                    : "Güncellendi. Menü ayarları ve Wolvox bağlantısı duruyor.", "SOLDENOR Teknoloji");
                Ac();
            }
            catch (Exception s)
            {
                MessageBox.Show(s.Message, "SOLDENOR Teknoloji", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Cleanup failures are ignored so they cannot replace the result or error already
                // shown.
                try { if (Directory.Exists(gecici)) Directory.Delete(gecici, true); }
                catch { }
            }
        }

        /// <summary>
        /// Reads a 16-byte trailer in which bytes 0 to 7 hold the package length as BitConverter
        /// reads an Int64 and bytes 8 to 15 hold the signature, with the zip directly before the
        /// trailer. Returns false when the trailer or a plausible length is missing, and true only
        /// when the extracted package contains surum.json.
        /// </summary>
        private static bool PaketiAc(string exe, string hedef)
        {
            using var fs = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (fs.Length < 16) return false;
            fs.Position = fs.Length - 16;
            var son = new byte[16];
            if (fs.Read(son, 0, 16) != 16) return false;
            if (System.Text.Encoding.ASCII.GetString(son, 8, 8) != Imza) return false;
            var boy = BitConverter.ToInt64(son, 0);
            // The length must fit between the start of the file and the trailer.
            if (boy <= 0 || boy > fs.Length - 16) return false;
            var zip = Path.Combine(Path.GetDirectoryName(hedef)!, "paket.zip");
            // Example: in a 1000-byte file with a length of 600, the zip starts at offset 1000 -
            // 16 - 600 = 384.
            fs.Position = fs.Length - 16 - boy;
            using (var cikis = File.Create(zip))
            {
                var tampon = new byte[262_144];
                var kalan = boy;
                while (kalan > 0)
                {
                    var n = fs.Read(tampon, 0, (int)Math.Min(tampon.Length, kalan));
                    // Stops at end of stream instead of looping when fewer bytes remain than the
                    // length promised.
                    if (n <= 0) break;
                    cikis.Write(tampon, 0, n);
                    kalan -= n;
                }
            }
            ZipFile.ExtractToDirectory(zip, hedef);
            return File.Exists(Path.Combine(hedef, "surum.json"));
        }

        private static void CalisaniKapat()
        {
            // Komut waits at most 20 seconds for the service stop and does not check its outcome.
            Komut("sc.exe", "stop SOLDENORDijitalMenu");
            foreach (var ad in new[] { "SoldenorDijitalMenu" })
                foreach (var p in Process.GetProcessesByName(ad))
                    try { p.Kill(true); p.WaitForExit(4000); } catch { }
            // yalnız bu kurulumun çalıştırdığı Node
            foreach (var p in Process.GetProcessesByName("node"))
                try
                {
                    // Reading MainModule can throw for processes the installer cannot inspect, and
                    // the catch below skips those processes.
                    var yol = p.MainModule?.FileName;
                    if (yol is null || !yol.StartsWith(Kok, StringComparison.OrdinalIgnoreCase)) continue;
                    p.Kill(true);
                    p.WaitForExit(4000);
                }
                catch { }
        }

        /// <summary>
        /// Copies each file to the same relative path under hedef, creating folders as needed and
        /// overwriting files that already exist.
        /// </summary>
        private static void Kopyala(string kaynak, string hedef)
        {
            foreach (var dosya in Directory.EnumerateFiles(kaynak, "*", SearchOption.AllDirectories))
            {
                var goreli = Path.GetRelativePath(kaynak, dosya);
                if (goreli.Contains("..", StringComparison.Ordinal)) continue;
                // Müşterinin verisi pakette gelmez ve güncellemede ezilmez.
                var normal = goreli.Replace('/', '\\');
                if (normal.Equals("veri", StringComparison.OrdinalIgnoreCase)
                    || normal.StartsWith("veri\\", StringComparison.OrdinalIgnoreCase)) continue;
                var cikis = Path.Combine(hedef, goreli);
                Directory.CreateDirectory(Path.GetDirectoryName(cikis)!);
                File.Copy(dosya, cikis, true);
            }
        }

        /// <summary>
        /// Returns null when the file is missing, is not JSON, lacks a string surum value, or holds
        /// text Version cannot parse, such as "1.2-beta".
        /// </summary>
        private static Version? SurumOku(string yol)
        {
            if (!File.Exists(yol)) return null;
            try
            {
                var belge = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(yol)) as System.Text.Json.Nodes.JsonObject;
                return Version.TryParse(belge?["surum"]?.GetValue<string>(), out var v) ? v : null;
            }
            catch { return null; }
        }

        private static void HizmetiKaldir()
        {
            var exe = Path.Combine(Kok, "SoldenorDijitalMenu.exe");
            if (!File.Exists(exe)) return;
            // Asks the installed executable to remove its service, and does nothing when that
            // executable is absent.
            Komut(exe, "--hizmet-kaldir");
        }

        private static void EskiAcilisiSil()
        {
            try
            {
                using var anahtar = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true);
                // Passing false means a missing value is not treated as an error.
                anahtar?.DeleteValue("SOLDENOR Dijital Menu", false);
            }
            catch { }
        }

        /// <summary>
        /// Starts a hidden process without the shell and waits up to 20 seconds; the exit code is
        /// ignored, and a process still running after the wait is left running.
        /// </summary>
        private static void Komut(string dosya, string arguman)
        {
            var baslat = new ProcessStartInfo(dosya, arguman)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
            };
            using var p = Process.Start(baslat);
            p?.WaitForExit(20_000);
        }

        private static void OzetiYaz(string exe)
        {
            Directory.CreateDirectory(Kok);
            using var sha = SHA256.Create();
            using var fs = File.OpenRead(exe);
            // Lowercase hex of the SHA-256 of the installer executable itself, 64 characters
            // written with a trailing newline.
            var ozet = Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
            File.WriteAllText(Path.Combine(Kok, "paket.sha256"), ozet + Environment.NewLine);
        }

        private static void KisayolYaz()
        {
            var masa = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var exe = Path.Combine(Kok, "SoldenorDijitalMenu.exe");
            if (!File.Exists(exe)) return;
            File.WriteAllText(Path.Combine(masa, "SOLDENOR Dijital Menü.url"),
                "[InternetShortcut]" + Environment.NewLine
                + "URL=file:///" + exe.Replace('\\', '/') + Environment.NewLine);
        }

        private static void Ac()
        {
            var exe = Path.Combine(Kok, "SoldenorDijitalMenu.exe");
            if (!File.Exists(exe)) throw new FileNotFoundException("Menü penceresi pakette yok.");
            // Launched through the shell and not waited on, so the installer can finish and delete
            // its temporary folder.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        }
    }
}
