/*
 * Integration tests run the built installer under mono as a child process and check its console
 * output, the files it writes, the Print_Server_Pi5 value of the Run key in Mono's file-based
 * registry, and the tray processes found through /proc. The constructor builds a fresh temporary
 * root with app, work and home folders for each test. Run points PATH at the stubs folder, HOME at
 * home and MONO_REGISTRY_PATH at registryPath, so the installer's side effects land under that
 * root. A test may change registryPath before calling Run. Dispose kills tray processes whose
 * program lies under the root, then deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace PrintServerInstaller.Tests
{
    /// <summary>
    /// Runs the built installer as a user does, `mono PrintServerInstaller.exe` as root from a
    /// temporary folder, with the stand-ins of stubs/ first on PATH. One class, so the tests run
    /// one at a time: the installer ends every process named Print_Server_Pi5.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Found once per class by walking up from the test binaries to the first folder holding
        /// stubs.
        /// </summary>
        static readonly string Repo = FindRepo();
        /// <summary>
        /// Path inside a hive where Mono keeps the Run key's values as XML; RunValue reads it from
        /// either hive.
        /// </summary>
        const string RunKey = "software/microsoft/windows/currentversion/run/values.xml";

        /// <summary>
        /// xUnit builds a new instance for every test, so no two tests share a root.
        /// </summary>
        readonly string root = Directory.CreateTempSubdirectory("print-server-installer-").FullName;
        /// <summary>
        /// Not readonly: a test can point it elsewhere before Run, which passes it to the
        /// installer; Hklm follows it.
        /// </summary>
        string registryPath;

        string App => Path.Combine(root, "app");
        string Work => Path.Combine(root, "work");
        string Home => Path.Combine(root, "home");
        string Hklm => Path.Combine(registryPath, "LocalMachine");
        /// <summary>
        /// HKCU values are read here under HOME, so redirecting registryPath moves only HKLM.
        /// </summary>
        string Hkcu => Path.Combine(Home, ".mono/registry/CurrentUser");
        string UserInstallDir => Path.Combine(Home, ".local/share/Print_Server_Pi5");

        public InstallerTests()
        {
            registryPath = Path.Combine(root, "registry");
            Directory.CreateDirectory(App);
            Directory.CreateDirectory(Work);
            Directory.CreateDirectory(Home);
            // Copies from the net48 Debug build output; File.Copy throws if the build has not run.
            foreach (var f in new[] { "PrintServerInstaller.exe", "PrintServerInstaller.exe.config" })
                File.Copy(Path.Combine(Repo, "src/bin/Debug/net48", f), Path.Combine(App, f));
            foreach (var f in new[] { "Print_Server_Pi5.exe", "pirata.ico" })
                File.Copy(Path.Combine(Repo, "stubs", f), Path.Combine(App, f));
        }

        public void Dispose()
        {
            foreach (int pid in TrayPids())
            {
                // A listed process may have exited before the lookup; GetProcessById then throws
                // ArgumentException, which is ignored.
                try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
            }
            Directory.Delete(root, true);
        }

        [Fact]
        public void SilentInstallFromIpFileDeploysRegistersAndStartsTray()
        {
            File.WriteAllText(Path.Combine(App, "ip_servidor.txt"), "127.0.0.1\n");
            Directory.CreateDirectory(Path.Combine(App, "Scripts_Ejecucion_Manual"));
            File.WriteAllText(Path.Combine(App, "Scripts_Ejecucion_Manual", "reparar.bat"), "echo reparar");
            Directory.CreateDirectory(UserInstallDir);
            // An old address in the per-user folder and an old HKCU value are seeded, so the
            // asserts show the first is overwritten and the second removed.
            File.WriteAllText(Path.Combine(UserInstallDir, "ip_servidor.txt"), "antigua");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Hkcu, RunKey)));
            File.WriteAllText(Path.Combine(Hkcu, RunKey), "<values><value name=\"Print_Server_Pi5\" type=\"string\">antiguo</value></values>");

            // A listener on loopback port 631 lets the installer's connection check print
            // [CONECTADO OK]; stopping it in finally frees the port even if Run fails.
            var server = new TcpListener(IPAddress.Loopback, 631);
            server.Start();
            string output;
            try { output = Run("", "/S"); }
            finally { server.Stop(); }

            Assert.Contains("[CONECTADO OK]", output);
            string installDir = Path.Combine(Work, "Print_Server_Pi5");
            foreach (var f in new[] { "Print_Server_Pi5.exe", "pirata.ico", "DESINSTALAR.bat", "Scripts_Ejecucion_Manual/reparar.bat" })
                Assert.True(File.Exists(Path.Combine(installDir, f)), f);
            Assert.Equal("127.0.0.1", File.ReadAllText(Path.Combine(installDir, "ip_servidor.txt")));
            Assert.Equal("127.0.0.1", File.ReadAllText(Path.Combine(UserInstallDir, "ip_servidor.txt")));

            // The powershell program found first on PATH is expected to log the scripts it
            // receives here, so only their text is checked.
            string scripts = File.ReadAllText(Path.Combine(Work, "powershell.log"));
            Assert.Contains("$pName = 'HP LaserJet M14-M17 (Red Hogar)'", scripts);
            Assert.Contains("$port = 'http://127.0.0.1:631/printers/HP_LaserJet_M14_M17'", scripts);
            Assert.Contains("$s.TargetPath = 'Print_Server_Pi5/Print_Server_Pi5.exe'", scripts);
            Assert.Contains("$s.IconLocation = 'Print_Server_Pi5/pirata.ico'", scripts);

            Assert.Equal("\"Print_Server_Pi5/Print_Server_Pi5.exe\" --startup", RunValue(Hklm));
            Assert.Null(RunValue(Hkcu));
            Assert.Contains("[OK] Print_Server_Pi5 iniciado", output);
            Assert.NotEmpty(TrayPids());
        }

        [Fact]
        public void TypedAddressIsAskedUntilGivenAndSavedAndInstallGoesOnWithoutServer()
        {
            // With empty input and /s, no address is given: exit code 1 is expected and no address
            // file is written.
            Assert.Contains("[X] No se indicó la dirección IP del servidor", Run("", 1, "/s"));
            Assert.False(File.Exists(Path.Combine(Work, "Print_Server_Pi5", "ip_servidor.txt")));

            // An empty line and a blank-only line precede the address, so the prompt shows three
            // times. Nothing listens on 631, so the warning path is taken.
            string output = Run("\n   \n127.0.0.1\n");

            Assert.Equal(3, Regex.Matches(output, "Dirección IP: ").Count);
            Assert.Equal("127.0.0.1", File.ReadAllText(Path.Combine(App, "ip_servidor.txt")));
            Assert.Contains("[Aviso: Puerto 631 no respondió de inmediato, continuando...]", output);
            Assert.Contains("¡INSTALACIÓN COMPLETADA DE FORMA EXITOSA!", output);
            Assert.NotNull(RunValue(Hklm));
        }

        [Fact]
        public void NewInstallEndsRunningTrayAndStartsNewOne()
        {
            File.WriteAllText(Path.Combine(App, "ip_servidor.txt"), "127.0.0.1");
            // The program lies under root, so TrayPids can see this process.
            using var old = Process.Start(Path.Combine(App, "Print_Server_Pi5.exe"));

            Run("", "/s");

            Assert.True(old.HasExited);
            // At least one tray process other than the old one must be running after the install.
            Assert.Contains(TrayPids(), pid => pid != old.Id);
        }

        [Fact]
        public void FallsBackToLocalAppDataAndHkcuWhenProgramFilesAndHklmCannotBeWritten()
        {
            File.WriteAllText(Path.Combine(App, "ip_servidor.txt"), "127.0.0.1");
            // A plain file at the install path stops the directory from being created there.
            File.WriteAllText(Path.Combine(Work, "Print_Server_Pi5"), "");
            File.WriteAllText(Path.Combine(root, "blocked"), "");
            // Registry path under a file, so HKLM writes fail and the installer must use the
            // per-user folder and HKCU.
            registryPath = Path.Combine(root, "blocked", "registry");

            Run("", "/s");

            Assert.True(File.Exists(Path.Combine(UserInstallDir, "Print_Server_Pi5.exe")));
            Assert.Equal("\"" + Path.Combine(UserInstallDir, "Print_Server_Pi5.exe") + "\" --startup", RunValue(Hkcu));
        }

        [Fact]
        public void MissingTrayProgramIsReportedAndNotRegistered()
        {
            File.WriteAllText(Path.Combine(App, "ip_servidor.txt"), "127.0.0.1");
            File.Delete(Path.Combine(App, "Print_Server_Pi5.exe"));

            string output = Run("", "/s");

            Assert.Contains("[X] ERROR: No se encontró Print_Server_Pi5.exe", output);
            Assert.Null(RunValue(Hklm));
            Assert.Null(RunValue(Hkcu));
        }

        string Run(string input, params string[] args) => Run(input, 0, args);

        /// <summary>
        /// exitCode is the expected exit status; any text on standard error also fails the test.
        /// </summary>
        string Run(string input, int exitCode, params string[] args)
        {
            var psi = new ProcessStartInfo("mono")
            {
                WorkingDirectory = Work,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.ArgumentList.Add(Path.Combine(App, "PrintServerInstaller.exe"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            // PATH entries are colon-separated on Linux; stubs goes first so its programs are
            // found before system ones.
            psi.Environment["PATH"] = Path.Combine(Repo, "stubs") + ":" + psi.Environment["PATH"];
            psi.Environment["HOME"] = Home;
            psi.Environment["MONO_REGISTRY_PATH"] = registryPath;
            // Without XDG_DATA_HOME, local application data resolves to .local/share under HOME,
            // which is UserInstallDir.
            psi.Environment.Remove("XDG_DATA_HOME");

            using var p = Process.Start(psi);
            p.StandardInput.Write(input);
            // Closing input makes further reads by the installer see end of stream instead of
            // waiting forever.
            p.StandardInput.Close();
            // Standard error is drained asynchronously while standard output is read to the end,
            // so neither pipe fills and stalls the child.
            var errors = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal("", errors.Result);
            Assert.Equal(exitCode, p.ExitCode);
            return output;
        }

        /// <summary>The value Print_Server_Pi5 of the Run key in one hive of Mono's registry store.</summary>
        static string RunValue(string hive)
        {
            string file = Path.Combine(hive, RunKey);
            if (!File.Exists(file)) return null;
            // Yields null when the file is missing or holds no value with that name; the first
            // match wins.
            return XDocument.Load(file).Root.Elements("value")
                .FirstOrDefault(v => (string)v.Attribute("name") == "Print_Server_Pi5")?.Value;
        }

        /// <summary>The running tray stand-ins whose program lies in this test's folder.</summary>
        List<int> TrayPids()
        {
            var pids = new List<int>();
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out int pid)) continue;
                try
                {
                    // /proc/<pid>/exe links to the running program. Adding "/" stops a sibling
                    // folder that shares the root's prefix from matching. Unreadable entries of
                    // other processes throw and are skipped.
                    if (new FileInfo(Path.Combine(dir, "exe")).LinkTarget?.StartsWith(root + "/") == true) pids.Add(pid);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return pids;
        }

        static string FindRepo()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir.FullName;
        }
    }
}
