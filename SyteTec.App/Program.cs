/*
 * Entry point that prepares the database schema, then either runs one command-line task and exits
 * or starts the interactive tray application. The switches are checked in a fixed order: service
 * installation, configuration import, admin password. Only the first one that is set is carried
 * out. The interactive path wires the network monitor, a five-second polling timer, the view model
 * and the main window into a WPF application whose shutdown must be requested explicitly. Service
 * registration, import and password setting each report their outcome through message boxes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Threading;
using SyteTec.Core.Database;
using SyteTec.Core.Encryption;
using SyteTec.Core.Models;
using SyteTec.Core.Network;
using SyteTec.App.Services;
using SyteTec.App.ViewModels;
using Microsoft.Win32;

namespace SyteTec.App
{
    public static class Program
    {
        [STAThread]
        [SupportedOSPlatform("windows")]
        public static void Main(string[] args)
        {
            // 1. Datenbank initialisieren
            try
            {
                // A failure to open or migrate the database ends startup before any arguments are
                // parsed.
                using var db = new BOSUtilDbContext();
                db.MigrateSchema();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Datenbank-Initialisierungsfehler: " + ex.Message, "BOS.Util Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 2. CLI-Argumente parsen (für Windows-Service-Installation / Enterprise-Deployment)
            var cliParser = new CliParser();
            cliParser.Parse(args);

            // The branches are exclusive. When several options are given, only the first matching
            // one runs and no window is opened.
            if (cliParser.InstallService)
            {
                InstallWindowsService();
            }
            else if (!string.IsNullOrEmpty(cliParser.ImportConfigPath))
            {
                ImportConfigurations(cliParser.ImportConfigPath);
                // Sensitive argument values are cleared only after the chosen task has run.
                cliParser.ClearSensitiveData();
            }
            else if (!string.IsNullOrEmpty(cliParser.AdminPasswordToSet))
            {
                SetAdminPassword(cliParser.AdminPasswordToSet);
                cliParser.ClearSensitiveData();
            }
            else
            {
                // 3. Interaktive WPF-Anwendung starten
                // GPO-Richtlinien initialisieren
                var gpoManager = new GpoPolicyManager();

                // NetworkMonitor initialisieren
                var pingProvider = new DefaultPingProvider();
                var httpProvider = new DefaultHttpProvider();
                var networkMonitor = new NetworkMonitor(pingProvider, httpProvider);

                // Zeitgesteuerten Connectivity-Check starten
                var connectivityTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(5)
                };
                // DispatcherTimer raises Tick on this thread's dispatcher, so ticks arrive only
                // once app.Run starts pumping messages. The initial check below runs synchronously
                // before that.
                connectivityTimer.Tick += async (s, e) => await networkMonitor.CheckConnectivityAsync();
                connectivityTimer.Start();

                // Initialer Check
                networkMonitor.CheckConnectivityAsync().GetAwaiter().GetResult();

                // ViewModel initialisieren
                var viewModel = new MainViewModel(gpoManager, networkMonitor);

                // WPF App & MainWindow erstellen
                var app = new System.Windows.Application();
                // MainWindow hides itself to the tray instead of closing, so closing it must not
                // end the process. Only the Shutdown call in ExitApplication ends app.Run.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown; // Minimierung im Tray erlauben

                // The window is created even in silent mode, so the tray icon and indicator bar
                // exist without a visible dashboard.
                var mainWindow = new MainWindow(viewModel, networkMonitor);

                // Fenster nur anzeigen, wenn CLI --Silent NICHT gesetzt ist
                if (!cliParser.IsSilent)
                {
                    mainWindow.Show();
                }

                // Event-Loop der Anwendung starten
                app.Run();
            }
        }

        private static void InstallWindowsService()
        {
            Console.WriteLine("Registering BOS.Util background service (SC.EXE)...");
            // Stays null on success. Any exit code that is not accepted, or any exception, stores
            // a message, and that message decides which dialog is shown afterwards.
            string? failure = null;
            try
            {
                var binPath = Path.Combine(AppContext.BaseDirectory, "SyteTec.Service.exe");
                // The spaces after binPath= and start= are part of the sc.exe syntax. binPath is
                // quoted so an install folder containing spaces stays a single argument.
                int createCode = RunServiceControl($"create SyteTec.Service binPath= \"{binPath}\" start= auto");
                // Besides 0, exit code 1073 is accepted and continues to the start step. Any other
                // code stops before starting.
                if (createCode != 0 && createCode != 1073)
                {
                    failure = $"sc.exe create endete mit Exit-Code {createCode}.";
                }
                else
                {
                    int startCode = RunServiceControl("start SyteTec.Service");
                    // In the same way, 1056 is accepted alongside 0 for the start step.
                    if (startCode != 0 && startCode != 1056)
                    {
                        failure = $"sc.exe start endete mit Exit-Code {startCode}.";
                    }
                }
            }
            catch (Exception ex)
            {
                failure = ex.Message;
            }

            if (failure == null)
            {
                System.Windows.MessageBox.Show("Der BOS.Util Hintergrunddienst wurde erfolgreich registriert.", 
                    "Enterprise Deployment", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                System.Windows.MessageBox.Show("Fehler beim Registrieren des Hintergrunddienstes: " + failure + 
                    "\nStellen Sie sicher, dass Sie als Administrator ausgeführt werden.", 
                    "Berechtigungsfehler", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static int RunServiceControl(string arguments)
        {
            // Runs sc.exe without a window and blocks until it exits, returning its exit code. A
            // failure to start it throws into the catch in InstallWindowsService.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true
            })!;
            process.WaitForExit();
            return process.ExitCode;
        }

        private static void SetAdminPassword(string password)
        {
            try
            {
                // CreateSubKey opens the key or creates it. Writing under HKLM without sufficient
                // rights throws, which lands in the catch below.
                using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\briteBex\BOSUtil");
                if (key != null)
                {
                    // Only the result of EncryptionProvider.HashPassword is written, not the
                    // password argument itself.
                    key.SetValue("AdminPassword", EncryptionProvider.HashPassword(password));
                    System.Windows.MessageBox.Show("Das Admin-Passwort wurde erfolgreich in den GPO-Richtlinien registriert.", 
                        "Enterprise GPO", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Fehler beim Schreiben des Passworts in die GPO-Registrierung: " + ex.Message + 
                    "\nStellen Sie sicher, dass Sie als Administrator ausgeführt werden.", 
                    "Berechtigungsfehler", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static void ImportConfigurations(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    System.Windows.MessageBox.Show("Die angegebene Import-Datei existiert nicht.", "Importfehler", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var json = File.ReadAllText(path);
                // The file must hold a JSON array of Profile objects. A JSON null yields null, and
                // the method then ends without any message.
                var profiles = JsonSerializer.Deserialize<Profile[]>(json);
                if (profiles != null)
                {
                    using var db = new BOSUtilDbContext();
                    // Each imported profile gets a new Guid and the current UTC time, so importing
                    // the same file twice adds a second copy of each profile instead of failing on
                    // its IDs.
                    foreach (var p in profiles)
                    {
                        // Ignoriere duplicate IDs, falls vorhanden
                        p.Id = Guid.NewGuid(); 
                        p.CreatedAt = DateTime.UtcNow;
                        db.Profiles.Add(p);
                    }
                    // A single SaveChanges after the loop writes all profiles. An exception thrown
                    // here is reported by the catch below.
                    db.SaveChanges();
                    // The count is the array length: a file with three entries reports 3, and an
                    // empty array reports 0.
                    System.Windows.MessageBox.Show($"{profiles.Length} Profile wurden erfolgreich importiert.", 
                        "Konfigurations-Import", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Fehler beim Importieren der Profile: " + ex.Message, 
                    "Importfehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
