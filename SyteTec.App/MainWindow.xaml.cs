/*
 * Hosts the main dashboard window and keeps the app alive in the system tray: closing the window
 * only hides it unless an exit was requested from the tray menu. The constructor binds the view
 * model and creates or hides the indicator bar from the view model's settings. It then re-syncs
 * the bar whenever those settings change. Tray menu entries and button handlers forward to the
 * view model to connect, disconnect, create, edit and delete profiles and to lock or unlock admin
 * mode. The _isExplicitExit flag links the tray's exit entry to OnClosing, which then tears down
 * the tray icon and indicator bar.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using SyteTec.App.ViewModels;
using SyteTec.App.Views;
using SyteTec.Core.Network;

namespace SyteTec.App
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel;
        private readonly NetworkMonitor _networkMonitor;
        private readonly NotifyIcon _notifyIcon;
        /// <summary>
        /// Created on first enable and reused afterwards. Disabling only hides it, so it stays null
        /// until the bar has been enabled once.
        /// </summary>
        private IndicatorBarWindow? _indicatorBar;
        /// <summary>
        /// Set only by ExitApplication. While false, OnClosing cancels every close and hides the
        /// window instead.
        /// </summary>
        private bool _isExplicitExit = false;

        public MainWindow(MainViewModel viewModel, NetworkMonitor networkMonitor)
        {
            InitializeComponent();

            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            _networkMonitor = networkMonitor ?? throw new ArgumentNullException(nameof(networkMonitor));
            this.DataContext = _viewModel;

            // Runs once before subscribing, so the bar reflects the starting settings and not only
            // later changes.
            UpdateIndicatorBarState();

            _viewModel.PropertyChanged += OnViewModelPropertyChanged;

            // Initialisiere Tray-Icon
            System.Drawing.Icon? appIcon = null;
            // Any failure while loading the logo leaves appIcon null, and the tray falls back to
            // the default application icon.
            try
            {
                string logoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo_wappen.png");
                if (File.Exists(logoPath))
                {
                    using var bmp = new Bitmap(logoPath);
                    IntPtr hIcon = bmp.GetHicon();
                    // The tray icon is built from a native icon handle created from the loaded
                    // bitmap.
                    appIcon = System.Drawing.Icon.FromHandle(hIcon);
                }
            }
            catch { }

            // Visible is set here, so the tray icon appears as soon as the window object exists,
            // even when Program never shows the window in silent mode.
            _notifyIcon = new NotifyIcon
            {
                Icon = appIcon ?? SystemIcons.Application,
                Text = "BOS.Util - Cloud-Laufwerkverbindung",
                Visible = true
            };

            _notifyIcon.DoubleClick += (s, e) => RestoreWindow();

            var menu = new ContextMenuStrip();
            menu.Items.Add("BOS.Util Dashboard anzeigen", null, (s, e) => RestoreWindow());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Alle verbinden", null, (s, e) => ConnectAllProfiles());
            menu.Items.Add("Alle trennen", null, (s, e) => DisconnectAllProfiles());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Beenden", null, (s, e) => ExitApplication());
            _notifyIcon.ContextMenuStrip = menu;
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only the three indicator-bar settings trigger a refresh. Other property changes are
            // ignored here.
            if (e.PropertyName is nameof(MainViewModel.IsIndicatorBarEnabled) or nameof(MainViewModel.IndicatorBarHeight) or nameof(MainViewModel.IndicatorBarOpacity))
            {
                UpdateIndicatorBarState();
            }
        }

        private void UpdateIndicatorBarState()
        {
            if (_viewModel.IsIndicatorBarEnabled)
            {
                // Height and opacity are reapplied on every call, so changing either setting
                // updates an existing bar in place instead of creating a new one.
                _indicatorBar ??= new IndicatorBarWindow(_networkMonitor);
                _indicatorBar.Height = _viewModel.IndicatorBarHeight;
                _indicatorBar.OnlineOpacity = _viewModel.IndicatorBarOpacity;
                _indicatorBar.Show();
                _indicatorBar.PositionWindow();
            }
            else
            {
                _indicatorBar?.Hide();
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_isExplicitExit)
            {
                // Cancelling keeps the process and tray icon running. Because Program sets
                // ShutdownMode to OnExplicitShutdown, only Application.Shutdown ends the process.
                e.Cancel = true;
                this.Hide();
                _notifyIcon.ShowBalloonTip(3000, "BOS.Util", "Die Anwendung läuft minimiert im System-Tray weiter.", ToolTipIcon.Info);
            }
            else
            {
                // On an explicit exit the tray icon is hidden before it is disposed, and the
                // indicator bar is closed along with the window.
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                _indicatorBar?.Close();
            }
            // Raises the Closing event in both branches, with Cancel already decided above.
            base.OnClosing(e);
        }

        private void RestoreWindow()
        {
            // Show undoes the Hide from OnClosing. Resetting WindowState brings back a minimized
            // window before it is activated.
            this.Show();
            this.WindowState = WindowState.Normal;
            this.Activate();
        }

        private void ConnectAllProfiles()
        {
            // Only disconnected profiles are toggled, so running the command again leaves already
            // connected profiles alone.
            foreach (var profile in _viewModel.Profiles)
            {
                if (!profile.IsConnected)
                {
                    _viewModel.ToggleProfileConnection(profile);
                }
            }
        }

        private void DisconnectAllProfiles()
        {
            // Mirrors ConnectAllProfiles: only connected profiles are toggled, so disconnected
            // ones are not reconnected by accident.
            foreach (var profile in _viewModel.Profiles)
            {
                if (profile.IsConnected)
                {
                    _viewModel.ToggleProfileConnection(profile);
                }
            }
        }

        private void ExitApplication()
        {
            // Must be set before Shutdown so that OnClosing lets the close through instead of
            // hiding the window.
            _isExplicitExit = true;
            System.Windows.Application.Current.Shutdown();
        }

        private void OnUnlockAdminClick(object sender, RoutedEventArgs e)
        {
            var password = AdminPasswordBox.Password;
            var success = _viewModel.UnlockAdminMode(password);
            // The box is cleared whether or not the unlock succeeded.
            AdminPasswordBox.Clear();

            if (!success)
            {
                System.Windows.MessageBox.Show("Falsches Admin-Passwort. Zugriff verweigert.", "Admin-Sperre", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnLockAdminClick(object sender, RoutedEventArgs e)
        {
            _viewModel.LockAdminMode();
        }

        private void OnAddProfileClick(object sender, RoutedEventArgs e)
        {
            var addWindow = new AddProfileWindow
            {
                Owner = this
            };

            // ShowDialog returns true only when the dialog set DialogResult to true. Cancelling or
            // closing the dialog creates nothing.
            if (addWindow.ShowDialog() == true)
            {
                _viewModel.CreateProfile(addWindow.NewProfile);
            }
        }

        private void OnEditProfileClick(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is the ProfileViewModel of its row, so each row's
            // button acts on its own profile.
            var button = (System.Windows.Controls.Button)sender;
            var profileVM = (ProfileViewModel)button.DataContext;
            var modelToEdit = profileVM.Model;

            var editWindow = new AddProfileWindow(modelToEdit)
            {
                Owner = this
            };

            if (editWindow.ShowDialog() == true)
            {
                // The dialog was opened with the existing model, and the NewProfile it returns is
                // passed to UpdateProfile.
                _viewModel.UpdateProfile(editWindow.NewProfile);
            }
        }

        private void OnDeleteProfileClick(object sender, RoutedEventArgs e)
        {
            var button = (System.Windows.Controls.Button)sender;
            var profileVM = (ProfileViewModel)button.DataContext;

            var result = System.Windows.MessageBox.Show(
                $"Möchten Sie das Laufwerk '{profileVM.Name}' wirklich löschen?", 
                "Laufwerk löschen", 
                MessageBoxButton.YesNo, 
                MessageBoxImage.Warning);

            // Deletion happens only on an explicit Yes. Choosing No or closing the box keeps the
            // profile.
            if (result == MessageBoxResult.Yes)
            {
                _viewModel.DeleteProfile(profileVM);
            }
        }

        private void OnProfileToggleClick(object sender, RoutedEventArgs e)
        {
            var button = (System.Windows.Controls.Button)sender;
            var profile = (ProfileViewModel)button.DataContext;
            _viewModel.ToggleProfileConnection(profile);
        }

        private async void OnInstallWinFspClick(object sender, RoutedEventArgs e)
        {
            var button = (System.Windows.Controls.Button)sender;
            // The button stays disabled and relabelled for the whole install, and the finally
            // block restores it even after an exception.
            button.IsEnabled = false;
            var originalContent = button.Content;
            button.Content = "Installiere...";

            try
            {
                // PowerShell launches winget elevated through -Verb RunAs with -Wait, so the
                // PowerShell process ends only after the winget install has finished.
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"Start-Process winget -ArgumentList 'install -e --id WinFsp.WinFsp' -Verb RunAs -Wait\"",
                    UseShellExecute = true,
                    CreateNoWindow = false
                };

                var process = Process.Start(psi);
                // If Process.Start returns null, nothing is re-checked and no message is shown.
                if (process != null)
                {
                    await process.WaitForExitAsync();
                    
                    // The installed state is read again rather than taken from the exit code, so a
                    // declined elevation prompt or a failed install ends in the warning below.
                    _viewModel.IsWinFspInstalled = _viewModel.CheckIsWinFspInstalled();
                    if (_viewModel.IsWinFspInstalled)
                    {
                        System.Windows.MessageBox.Show("Der WinFsp-Treiber wurde erfolgreich installiert!", "Installation abgeschlossen", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("Die WinFsp-Installation konnte nicht verifiziert werden. Bitte installieren Sie WinFsp manuell von https://winfsp.dev/.", "Verifizierung fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when starting PowerShell or waiting for it throws, for example when
                // powershell.exe cannot be started.
                System.Windows.MessageBox.Show("Fehler bei der Installation von WinFsp: " + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                button.IsEnabled = true;
                button.Content = originalContent;
            }
        }
    }
}
