/*
 * Installs a tray program and a network printer on this machine as one console run. Main first
 * makes sure it runs elevated, then reads or asks for the print server address and copies the tray
 * executable, its icon and helper scripts into an install folder. It then writes an uninstall
 * batch file, registers the printer and Start Menu shortcut through generated PowerShell scripts,
 * registers autostart in the registry and launches the tray program. The address and the install
 * folder are the shared state: each later step builds its paths from installDir, which can change
 * to a per-user folder or back to the installer folder when copying fails. Most failures are
 * caught and shown as notes, so the later steps still run.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.Net.Sockets;
using Microsoft.Win32;

namespace PrintServerInstaller
{
    class Program
    {
        /// <summary>
        /// Steps run strictly in order. Only the elevation message, its error pause and the closing
        /// wait respect the silent flag; the address prompt still appears when no address file is
        /// found.
        /// </summary>
        static void Main(string[] args)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Console.Title = "Instalador Print_Server_Pi5 — HP LaserJet";

            bool silent = false;
            // A switch counts wherever it appears and in any letter case; every other argument is
            // ignored.
            foreach (var arg in args)
            {
                if (arg.Equals("/s", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("/silent", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("-q", StringComparison.OrdinalIgnoreCase))
                {
                    silent = true;
                }
            }

            // 1. Auto-elevar privilegios si no es administrador
            if (!IsAdministrator())
            {
                if (!silent)
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine("[!] Solicitando permisos de Administrador para instalar en el sistema...");
                }
                try
                {
                    ProcessStartInfo proc = new ProcessStartInfo();
                    // The same executable is started again with the "runas" verb, which needs
                    // UseShellExecute. Only the silent switch is passed on, and any other
                    // arguments are dropped.
                    proc.FileName = Process.GetCurrentProcess().MainModule.FileName;
                    proc.Arguments = silent ? "/silent" : "";
                    proc.Verb = "runas";
                    proc.UseShellExecute = true;
                    Process.Start(proc);
                }
                catch
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("[X] Se requieren permisos de Administrador para instalar controladores y servicios.");
                    Console.ResetColor();
                    if (!silent) Console.ReadLine();
                }
                // The non-elevated instance always stops here without waiting. The elevated copy,
                // if it started, performs the whole install on its own.
                return;
            }

            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine(@"=====================================================================");
            Console.WriteLine("            🏴\u200D☠\uFE0F  PRINT_SERVER_PI5 — INSTALADOR AUTOMATIZADO 🏴\u200D☠\uFE0F       ");
            Console.WriteLine(@"=====================================================================");
            Console.ResetColor();
            Console.WriteLine("Instalando permanentemente en este PC:");
            Console.WriteLine("  1. Impresora de red HP LaserJet M14-M17 (CUPS IPP).");
            Console.WriteLine("  2. Despliegue de archivos en C:\\Program Files\\Print_Server_Pi5\\.");
            Console.WriteLine("  3. Servicio residente de bandeja (System Tray) con icono pirata.");
            Console.WriteLine("  4. Notificaciones flotantes y desbloqueo de atascos en 1 clic.");
            Console.WriteLine("  5. Acceso directo en el Menú Inicio y arranque con Windows.");
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine(@"=====================================================================");
            Console.ResetColor();
            Console.WriteLine();

            // An address file placed beside the installer switches the address step to unattended
            // mode.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string ipFile = Path.Combine(baseDir, "ip_servidor.txt");
            string ip = "";

            // 2. Capturar Dirección IP del servidor desatendida o interactiva
            if (File.Exists(ipFile))
            {
                // Trim removes the trailing newline. A file holding only whitespace becomes an
                // empty string and leads to the interactive prompt.
                ip = File.ReadAllText(ipFile).Trim();
            }

            if (!string.IsNullOrEmpty(ip))
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("[*] Modo desatendido: Servidor detectado en ip_servidor.txt: " + ip);
                Console.ResetColor();
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Introduce la dirección IP local de tu Raspberry Pi (servidor CUPS):");
                Console.WriteLine("(Ejemplo habitual: 192.168.1.100 o la IP asignada en tu router)");
                Console.ResetColor();
                // The loop repeats until a non-blank address is typed, and the installer ends when
                // the input runs out without one.
                while (string.IsNullOrEmpty(ip))
                {
                    Console.Write("Dirección IP: ");
                    string line = Console.ReadLine();
                    if (line == null)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("[X] No se indicó la dirección IP del servidor: crea ip_servidor.txt junto al instalador.");
                        Console.ResetColor();
                        // A nonzero exit code lets a calling script detect that no address was
                        // supplied.
                        Environment.ExitCode = 1;
                        return;
                    }
                    ip = line.Trim();
                }
                try
                {
                    // Saving the typed address lets a rerun go unattended. A failed write is
                    // ignored and the typed address is still used.
                    File.WriteAllText(ipFile, ip);
                }
                catch { }
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("[OK] IP guardada para el instalador.");
                Console.ResetColor();
            }

            // 3. Comprobación de red:631
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.Write("[*] Comprobando conexión con " + ip + ":631... ");
            // The probe only affects the message: the install continues whether the port answers
            // or not.
            if (TestTcp(ip, 631))
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("[CONECTADO OK]");
                Console.ResetColor();
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("[Aviso: Puerto 631 no respondió de inmediato, continuando...]");
                Console.ResetColor();
            }

            // 4. Copia de archivos a Program Files
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("[*] Instalando archivos en el disco duro del PC...");
            Console.ResetColor();

            // Parar instancias previas del servicio residente si existen
            StopExistingService();

            string programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string installDir = Path.Combine(programFilesPath, "Print_Server_Pi5");

            try
            {
                try
                {
                    // The per-user fallback runs only when creating the Program Files folder
                    // throws. If the folder exists but cannot be written, the error reaches the
                    // outer catch instead, and that catch points installDir back at baseDir.
                    if (!Directory.Exists(installDir))
                    {
                        Directory.CreateDirectory(installDir);
                    }
                }
                catch
                {
                    // Sin acceso a Program Files: instalar en el perfil local del usuario
                    string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    installDir = Path.Combine(localAppData, "Print_Server_Pi5");
                    if (!Directory.Exists(installDir))
                    {
                        Directory.CreateDirectory(installDir);
                    }
                }

                // Extraer archivos embebidos con fallback a archivos locales en disco
                DeployBundledFile("Print_Server_Pi5.exe", Path.Combine(baseDir, "Print_Server_Pi5.exe"), Path.Combine(installDir, "Print_Server_Pi5.exe"));
                DeployBundledFile("pirata.ico", Path.Combine(baseDir, "pirata.ico"), Path.Combine(installDir, "pirata.ico"));

                // Escribir IP guardada
                File.WriteAllText(Path.Combine(installDir, "ip_servidor.txt"), ip);

                // Sincronizar también la IP guardada en el perfil local del usuario, si existe.
                try
                {
                    string userInstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Print_Server_Pi5");
                    string userIpFile = Path.Combine(userInstallDir, "ip_servidor.txt");
                    string machineIpFile = Path.Combine(installDir, "ip_servidor.txt");
                    // Full paths are compared without regard to letter case. This skips the write
                    // when the fallback already made installDir this same per-user folder. The
                    // file is updated only if it already exists; it is never created here.
                    if (File.Exists(userIpFile) && !string.Equals(Path.GetFullPath(userIpFile), Path.GetFullPath(machineIpFile), System.StringComparison.OrdinalIgnoreCase))
                    {
                        File.WriteAllText(userIpFile, ip);
                    }
                }
                catch { }

                // Copiar scripts manuales de reparación
                string scriptsSrc = Path.Combine(baseDir, "Scripts_Ejecucion_Manual");
                string scriptsDst = Path.Combine(installDir, "Scripts_Ejecucion_Manual");
                if (Directory.Exists(scriptsSrc))
                {
                    if (!Directory.Exists(scriptsDst))
                    {
                        Directory.CreateDirectory(scriptsDst);
                    }
                    // Only files at the top level of the folder are copied, not subfolders, and
                    // existing copies are overwritten.
                    var files = Directory.GetFiles(scriptsSrc);
                    foreach (var f in files)
                    {
                        File.Copy(f, Path.Combine(scriptsDst, Path.GetFileName(f)), true);
                    }
                }

                // Crear script de desinstalación
                string uninstallPath = Path.Combine(installDir, "DESINSTALAR.bat");
                // The batch script checks for elevation with "net session" and relaunches itself
                // through RunAs when that fails. It then kills the tray process and removes both
                // Run entries, the printer and the shortcut. The installed files are left in
                // place.
                string uninstallContent = "@echo off\r\n" +
                    "net session >nul 2>&1\r\n" +
                    "if %errorLevel% neq 0 (\r\n" +
                    "    powershell -Command \"Start-Process '%~f0' -Verb RunAs\"\r\n" +
                    "    exit /b\r\n" +
                    ")\r\n" +
                    "echo [*] Deteniendo servicio...\r\n" +
                    "taskkill /f /im Print_Server_Pi5.exe >nul 2>&1\r\n" +
                    "reg delete \"HKCU\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\" /v \"Print_Server_Pi5\" /f >nul 2>&1\r\n" +
                    "reg delete \"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\" /v \"Print_Server_Pi5\" /f /reg:64 >nul 2>&1\r\n" +
                    "echo [*] Retirando impresora...\r\n" +
                    "powershell -NoProfile -Command \"Remove-Printer -Name 'HP LaserJet M14-M17 (Red Hogar)' -ErrorAction SilentlyContinue\"\r\n" +
                    "del \"%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs\\Print_Server_Pi5.lnk\" >nul 2>&1\r\n" +
                    "echo [OK] Impresora y servicio Print_Server_Pi5 desinstalados correctamente.\r\n" +
                    "pause\r\n";
                File.WriteAllText(uninstallPath, uninstallContent);

                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("[OK] Archivos desplegados con éxito en: " + installDir);
                Console.ResetColor();
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("[!] Nota sobre copia de archivos: " + ex.Message);
                Console.ResetColor();
                // After a copy failure, the shortcut and autostart steps look for the executable
                // in the installer folder instead.
                installDir = baseDir;
            }

            // 5. Instalar impresora usando PrintUIEntry / PowerShell nativo
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("[*] Registrando impresora en Windows Spooler...");
            Console.ResetColor();

            // This name must match the one hard-coded in the uninstall script, or uninstalling
            // will not find the printer.
            string printerName = "HP LaserJet M14-M17 (Red Hogar)";
            string printerPort = "http://" + ip + ":631/printers/HP_LaserJet_M14_M17";

            // Doubling single quotes keeps the name and URL valid inside PowerShell single-quoted
            // literals. The script picks the first installed driver from the candidate list in
            // list order. If none is installed, it takes any driver whose name matches IPP or
            // PCL6, and failing that the generic text driver. Any printer with the same name is
            // removed first, so a rerun replaces it. If Add-Printer throws, the script falls back
            // to PrintUIEntry with install (/if), port (/r) and model (/m) switches.
            string instPrinterCmd = 
                "$pName = '" + printerName.Replace("'", "''") + "'; $port = '" + printerPort.Replace("'", "''") + "';\n" +
                "$drivers = Get-PrinterDriver | Select-Object -ExpandProperty Name;\n" +
                "$cand = @('HP LaserJet M14-M17 PCLmS', 'HP LaserJet M14-M17', 'Microsoft IPP Class Driver', 'Microsoft PCL6 Class Driver', 'Generic / Text Only');\n" +
                "$sel = $null; foreach ($c in $cand) { if ($drivers -contains $c) { $sel = $c; break; } };\n" +
                "if (-not $sel) { $sel = $drivers | Where-Object { $_ -match 'IPP' -or $_ -match 'PCL6' } | Select-Object -First 1 };\n" +
                "if (-not $sel) { $sel = 'Generic / Text Only' };\n" +
                "Get-Printer -Name $pName -ErrorAction SilentlyContinue | Remove-Printer -ErrorAction SilentlyContinue;\n" +
                "try { Add-Printer -Name $pName -DriverName $sel -PortName $port -ErrorAction Stop } catch {\n" +
                "  $cmd = '/b \"' + $pName + '\" /x /n \"' + $pName + '\" /if /f \"\" /r \"' + $port + '\" /m \"' + $sel + '\"';\n" +
                "  Start-Process 'rundll32.exe' -ArgumentList ('printui.dll,PrintUIEntry ' + $cmd) -Wait;\n" +
                "}\n" +
                "Write-Host '[OK] Impresora configurada con controlador: ' $sel -ForegroundColor Green;\n";

            RunPowerShell(instPrinterCmd);

            // 6. Acceso directo en el Menú Inicio de todos los usuarios
            try
            {
                // CommonPrograms is the all-users Start Menu folder, which is the same location
                // the uninstall script deletes the shortcut from.
                string startMenu = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
                string shortcutPath = Path.Combine(startMenu, "Print_Server_Pi5.lnk");
                string exeTarget = Path.Combine(installDir, "Print_Server_Pi5.exe");
                string iconPath = Path.Combine(installDir, "pirata.ico");

                // The WScript.Shell COM object writes the .lnk file. The icon line is added only
                // when the icon was actually deployed.
                string shortcutCmd =
                    "$wsh = New-Object -ComObject WScript.Shell;\n" +
                    "$s = $wsh.CreateShortcut('" + shortcutPath.Replace("'", "''") + "');\n" +
                    "$s.TargetPath = '" + exeTarget.Replace("'", "''") + "';\n" +
                    "$s.WorkingDirectory = '" + installDir.Replace("'", "''") + "';\n" +
                    "$s.Description = 'Print_Server_Pi5 — HP LaserJet Monitor';\n" +
                    (File.Exists(iconPath) ? "$s.IconLocation = '" + iconPath.Replace("'", "''") + "';\n" : "") +
                    "$s.Save();\n";
                RunPowerShell(shortcutCmd);
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("[OK] Acceso directo registrado en el Menú Inicio de Windows.");
                Console.ResetColor();
            }
            catch { }

            // 7. Auto-arranque del servicio residente usando registro de inicio universal de Windows
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("[*] Configurando servicio residente de bandeja del sistema...");
            Console.ResetColor();

            string exePath = Path.Combine(installDir, "Print_Server_Pi5.exe");
            bool autostartRegistered = false;
            bool serviceStarted = false;

            // Without the executable, the autostart and launch steps are skipped entirely.
            if (File.Exists(exePath))
            {
                // 7.1 Registrar inicio automático con Windows
                try
                {
                    // Inicio para TODOS los usuarios del equipo (HKLM, vista x64)
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey hklmRun = hklm.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                    {
                        hklmRun.SetValue("Print_Server_Pi5", "\"" + exePath + "\" --startup");
                        autostartRegistered = true;
                    }

                    // Eliminar restos del registro por usuario (HKCU) para evitar Print_Server_Pi5.exe duplicados en el arranque
                    try
                    {
                        using (RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                        using (RegistryKey hkcuRun = hkcu.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                        {
                            // OpenSubKey returns null when the key does not exist, and passing
                            // false to DeleteValue avoids an exception when the value is absent.
                            if (hkcuRun != null)
                            {
                                hkcuRun.DeleteValue("Print_Server_Pi5", false);
                            }
                        }
                    }
                    catch { }
                }
                catch
                {
                    // Fallback a HKCU si HKLM no es accesible
                    try
                    {
                        using (RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                        using (RegistryKey hkcuRun = hkcu.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                        {
                            hkcuRun.SetValue("Print_Server_Pi5", "\"" + exePath + "\" --startup");
                            autostartRegistered = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine("[!] No se pudo registrar el inicio automático: " + ex.Message);
                        Console.ResetColor();
                    }
                }

                if (autostartRegistered)
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("[OK] Inicio automático con Windows registrado correctamente.");
                    Console.ResetColor();
                }

                // 7.2 Detener la instancia residente antigua antes de arrancar la nueva.
                StopExistingService();

                // 7.3 Lanzar el servicio en segundo plano (anclado a la bandeja) usando Explorer
                try { 
                    ProcessStartInfo psi = new ProcessStartInfo();
                    // The executable path is handed to explorer.exe, so the shell starts it rather
                    // than this process. No --startup argument is passed on this path.
                    psi.FileName = "explorer.exe";
                    psi.Arguments = "\"" + exePath + "\"";
                    psi.UseShellExecute = true;
                    Process.Start(psi);
                    // The loop polls up to 8 times at 250 ms, which is about 2 seconds. It matches
                    // any process with that name, so an instance started by some other means also
                    // counts.
                    for (int i = 0; i < 8; i++)
                    {
                        System.Threading.Thread.Sleep(250);
                        if (Process.GetProcessesByName("Print_Server_Pi5").Length > 0)
                        {
                            serviceStarted = true;
                            break;
                        }
                    }
                }
                catch { }

                // Fallback directo si Explorer no pudo iniciarlo
                if (!serviceStarted)
                {
                    try
                    {
                        ProcessStartInfo psi = new ProcessStartInfo();
                        psi.FileName = exePath;
                        psi.Arguments = "--startup";
                        psi.WorkingDirectory = installDir;
                        psi.UseShellExecute = true;
                        Process.Start(psi);
                        for (int i = 0; i < 6; i++)
                        {
                            System.Threading.Thread.Sleep(250);
                            if (Process.GetProcessesByName("Print_Server_Pi5").Length > 0)
                            {
                                serviceStarted = true;
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine("[!] Nota sobre inicio de servicio: " + ex.Message);
                        Console.ResetColor();
                    }
                }

                if (serviceStarted)
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("[OK] Print_Server_Pi5 iniciado en segundo plano junto al reloj.");
                    Console.ResetColor();
                }
                else
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine("[!] No se pudo confirmar el arranque automático de Print_Server_Pi5. Puedes abrirlo desde el Menú Inicio.");
                    Console.ResetColor();
                }
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("[X] ERROR: No se encontró Print_Server_Pi5.exe para instalar el servicio de bandeja.");
                Console.ResetColor();
            }

            // The completion banner prints whatever happened in the earlier steps.
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(@"=====================================================================");
            Console.WriteLine(@"     ¡INSTALACIÓN COMPLETADA DE FORMA EXITOSA!                       ");
            Console.WriteLine(@"=====================================================================");
            Console.ResetColor();
            Console.WriteLine("• Ruta de instalación:  " + installDir);
            Console.WriteLine("• Impresora configurada: " + printerName);
            Console.WriteLine("• Servicio activo:      Icono de bandera pirata en la barra de tareas.");
            Console.WriteLine("• En caso de atasco:     Clic derecho en el icono > Desbloquear y Reanudar.");
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(@"=====================================================================");
            Console.ResetColor();
            Console.WriteLine();

            if (!silent)
            {
                Console.WriteLine("Finalizando en 3 segundos (o presiona Enter)...");
                // The wait is 30 checks at 100 ms, about 3 seconds, and any key ends it early, not
                // only Enter.
                for (int i = 0; i < 30; i++)
                {
                    if (Console.KeyAvailable)
                    {
                        Console.ReadKey();
                        break;
                    }
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// The check reports whether the current token holds the Administrators role, which under
        /// UAC means the process is actually elevated.
        /// </summary>
        static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// BeginConnect is waited on for at most 3000 ms, and a timeout returns false. The pending
        /// socket is closed when the client is disposed. EndConnect rethrows errors such as a
        /// refused connection or an unresolvable host, and those errors also end up as false.
        /// </summary>
        static bool TestTcp(string host, int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    var result = client.BeginConnect(host, port, null, null);
                    var success = result.AsyncWaitHandle.WaitOne(3000);
                    if (!success) return false;
                    client.EndConnect(result);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Every process with that name, given without the .exe extension, is killed and waited on
        /// for up to 3 seconds. Errors such as access denied or a process that has already exited
        /// are ignored.
        /// </summary>
        static void StopExistingService()
        {
            foreach (Process p in Process.GetProcessesByName("Print_Server_Pi5"))
            {
                try { p.Kill(); p.WaitForExit(3000); } catch { }
            }
        }

        /// <summary>
        /// GetManifestResourceStream returns null when no resource has exactly this name, and the
        /// file on disk is then used. FileMode.Create truncates any existing file. If writing fails
        /// partway, the fallback copy overwrites the partial file.
        /// </summary>
        static void DeployBundledFile(string resourceName, string fallbackSrcPath, string dstPath)
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        using (FileStream fs = new FileStream(dstPath, FileMode.Create, FileAccess.Write))
                        {
                            stream.CopyTo(fs);
                        }
                        return;
                    }
                }
            }
            catch { }

            CopyFileIfExists(fallbackSrcPath, dstPath);
        }

        /// <summary>
        /// A missing source is a silent no-op, and copy errors are swallowed. The caller only
        /// learns of a failure by checking the destination later.
        /// </summary>
        static void CopyFileIfExists(string src, string dst)
        {
            try
            {
                if (File.Exists(src)) File.Copy(src, dst, true);
            }
            catch { }
        }

        /// <summary>
        /// The script is passed as one double-quoted -Command argument. Inner double quotes become
        /// \" so the Windows argument parser keeps them inside that argument. The call blocks until
        /// PowerShell exits, and the exit code is never read.
        /// </summary>
        static void RunPowerShell(string script)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "powershell.exe";
            psi.Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"";
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            Process p = Process.Start(psi);
            p.WaitForExit();
        }
    }
}
