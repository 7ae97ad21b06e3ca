/*
 * Backs the main window: it holds the admin lock state, the indicator-bar and autostart settings,
 * the list of drive profiles and the recent log entries, and exposes them as change-notifying
 * properties for binding. Construction runs in a fixed order: per-user settings are read from the
 * registry, network state changes from the monitor are subscribed to, policy-enforced gateway and
 * verification URL values are pushed into that monitor, then profiles and the lock state are
 * loaded. After that, a timer polls the service process, the WinFsp install, each profile's drive
 * and the log table. Every profile edit first checks the lock, then writes through a fresh
 * database context and reloads the list.
 */
using System;
using System.Collections.ObjectModel;
using SyteTec.App.Services;
using SyteTec.Core.Database;
using SyteTec.Core.Encryption;
using SyteTec.Core.Logging;
using SyteTec.Core.Models;
using SyteTec.Core.Network;
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace SyteTec.App.ViewModels;

/// <summary>
/// ViewModel for the main UI window and its tabs.
/// </summary>
public class MainViewModel : ViewModelBase
{
    private readonly IGpoPolicyManager _gpoManager;
    private readonly NetworkMonitor _networkMonitor;

    /// <summary>
    /// Null means CreateContext falls back to the context's parameterless constructor.
    /// </summary>
    private readonly DbContextOptions<BOSUtilDbContext>? _dbOptions;

    private NetworkState _networkState = NetworkState.Online;

    /// <summary>
    /// Starts unlocked, but LoadData in the constructor overwrites this from the policy hash before
    /// any binding can read it.
    /// </summary>
    private bool _isAdminMode = true;
    private bool _hasAdminPasswordSet = false;
    private string _adminPasswordInput = string.Empty;
    private string _statusText = "Online";
    private bool _isIndicatorBarEnabled = true;
    private double _indicatorBarHeight = 4.0;
    private double _indicatorBarOpacity = 1.0;
    private bool _startWithWindows;
    private ProfileViewModel? _selectedProfile;
    private ObservableCollection<LogEntry> _recentLogs = new();
    private bool _isServiceRunning = true;
    private bool _isWinFspInstalled = true;

    /// <summary>
    /// Created on the constructing thread, so each Tick, and with it RefreshStatus, runs on that
    /// thread's dispatcher.
    /// </summary>
    private readonly DispatcherTimer _statusTimer;

    public bool IsServiceRunning
    {
        get => _isServiceRunning;
        set
        {
            // SetField only returns true on a real change, so the dependent Visibility is
            // re-announced only then.
            if (SetField(ref _isServiceRunning, value))
            {
                OnPropertyChanged(nameof(IsServiceRunningVisibility));
            }
        }
    }

    public Visibility IsServiceRunningVisibility => IsServiceRunning ? Visibility.Collapsed : Visibility.Visible;

    public bool IsWinFspInstalled
    {
        get => _isWinFspInstalled;
        set
        {
            if (SetField(ref _isWinFspInstalled, value))
            {
                OnPropertyChanged(nameof(IsWinFspMissingVisibility));
            }
        }
    }

    public Visibility IsWinFspMissingVisibility => IsWinFspInstalled ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Checks the 64-bit registry view first and then the 32-bit view. Either one counts only if
    /// its InstallDir value is non-empty and names a directory that exists. A key whose directory
    /// was deleted counts as not installed, and any registry exception also yields false.
    /// </summary>
    public bool CheckIsWinFspInstalled()
    {
        try
        {
            using var hklm64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var winFspKey64 = hklm64.OpenSubKey(@"SOFTWARE\WinFsp");
            if (winFspKey64 != null)
            {
                var installDir = winFspKey64.GetValue("InstallDir") as string;
                if (!string.IsNullOrEmpty(installDir) && Directory.Exists(installDir))
                {
                    return true;
                }
            }

            using var hklm32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var winFspKey32 = hklm32.OpenSubKey(@"SOFTWARE\WinFsp");
            if (winFspKey32 != null)
            {
                var installDir = winFspKey32.GetValue("InstallDir") as string;
                if (!string.IsNullOrEmpty(installDir) && Directory.Exists(installDir))
                {
                    return true;
                }
            }
        }
        catch
        {
            // Ignore registry access errors
        }

        return false;
    }

    public bool IsIndicatorBarEnabled
    {
        get => _isIndicatorBarEnabled;
        set
        {
            // Each of these three setters rewrites all three values through SaveSettings, not just
            // the one that changed.
            if (SetField(ref _isIndicatorBarEnabled, value)) SaveSettings();
        }
    }
    public double IndicatorBarHeight
    {
        get => _indicatorBarHeight;
        set
        {
            if (SetField(ref _indicatorBarHeight, value)) SaveSettings();
        }
    }
    public double IndicatorBarOpacity
    {
        get => _indicatorBarOpacity;
        set
        {
            if (SetField(ref _indicatorBarOpacity, value)) SaveSettings();
        }
    }
    public bool StartWithWindows
    {
        get => _startWithWindows;
        set
        {
            // The registry Run entry is updated only on a real change, so assigning the current
            // value does not touch the registry.
            if (SetField(ref _startWithWindows, value)) ApplyAutostartSetting(value);
        }
    }

    /// <summary>
    /// Enabling writes a per-user Run value holding the quoted process path followed by /silent,
    /// the same flag CliParser recognises. When no process path is available, nothing is written.
    /// Disabling deletes the value and passes false so a missing value does not throw. Failures
    /// only go to debug output, so the property can show a state that the registry does not hold.
    /// </summary>
    private void ApplyAutostartSetting(bool enable)
    {
        const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
            if (key != null)
            {
                if (enable)
                {
                    var exePath = Environment.ProcessPath;
                    if (!string.IsNullOrEmpty(exePath))
                    {
                        key.SetValue("BOSUtil", $"\"{exePath}\" /silent");
                    }
                }
                else
                {
                    key.DeleteValue("BOSUtil", false);
                }
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine("Error applying autostart setting: " + ex.Message);
        }
    }

    /// <summary>
    /// Reports enabled only when the Run value contains the current process path, compared
    /// case-insensitively. An entry that points at the executable in another location therefore
    /// reads as off.
    /// </summary>
    private bool CheckAutostartSetting()
    {
        const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
            if (key != null)
            {
                var value = key.GetValue("BOSUtil") as string;
                if (!string.IsNullOrEmpty(value))
                {
                    var exePath = Environment.ProcessPath;
                    if (!string.IsNullOrEmpty(exePath))
                    {
                        return value.Contains(exePath, StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
        }
        catch
        {
            // Ignore registry access errors
        }
        return false;
    }

    /// <summary>
    /// Assigns the backing fields directly rather than the properties. The setters would call
    /// SaveSettings and ApplyAutostartSetting, which would write back the values just read. Opacity
    /// is stored as a whole percentage, so a stored 75 becomes 0.75. Missing values keep the field
    /// defaults: 4.0 height, 1.0 opacity, bar shown.
    /// </summary>
    private void LoadSettings()
    {
        const string RegistryPath = @"Software\briteBex\BOSUtil";
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            if (key != null)
            {
                var showBar = key.GetValue("ShowIndicatorBar");
                if (showBar != null) _isIndicatorBarEnabled = Convert.ToInt32(showBar) != 0;

                var height = key.GetValue("IndicatorBarHeight");
                if (height != null) _indicatorBarHeight = Convert.ToDouble(height);

                var opacity = key.GetValue("IndicatorBarOpacity");
                if (opacity != null) _indicatorBarOpacity = Convert.ToDouble(opacity) / 100.0;
            }
            // Autostart is read from the Run key even when the settings key is absent.
            _startWithWindows = CheckAutostartSetting();
        }
        catch { /* ignore registry access errors */ }
    }

    /// <summary>
    /// CreateSubKey opens the key or creates it. Doubles are stored as DWORDs via Convert.ToInt32,
    /// which rounds to the nearest integer with halves going to even: opacity 0.755 is saved as 76,
    /// and a height of 4.5 as 4.
    /// </summary>
    private void SaveSettings()
    {
        const string RegistryPath = @"Software\briteBex\BOSUtil";
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            if (key != null)
            {
                key.SetValue("ShowIndicatorBar", _isIndicatorBarEnabled ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("IndicatorBarHeight", Convert.ToInt32(_indicatorBarHeight), RegistryValueKind.DWord);
                key.SetValue("IndicatorBarOpacity", Convert.ToInt32(_indicatorBarOpacity * 100.0), RegistryValueKind.DWord);
            }
        }
        catch { /* ignore registry access errors */ }
    }

    public ProfileViewModel? SelectedProfile
    {
        get => _selectedProfile;
        set => SetField(ref _selectedProfile, value);
    }

    /// <summary>
    /// Gets or sets the current network reachability state.
    /// </summary>
    public NetworkState NetworkState
    {
        get => _networkState;
        set
        {
            // StatusText is recomputed only on a real change. The initial "Online" text matches
            // the initial Online state until the monitor reports something else.
            if (SetField(ref _networkState, value))
            {
                UpdateStatusText();
            }
        }
    }

    /// <summary>
    /// Gets or sets the general running status text.
    /// </summary>
    public string StatusText
    {
        get => _statusText;
        set => SetField(ref _statusText, value);
    }

    /// <summary>
    /// Gets or sets whether Admin Mode is currently unlocked.
    /// </summary>
    public bool IsAdminMode
    {
        get => _isAdminMode;
        set
        {
            // Only this setter raises the lock-related notifications, because they are derived
            // from both flags. Changing HasAdminPasswordSet alone does not refresh them.
            if (SetField(ref _isAdminMode, value))
            {
                OnPropertyChanged(nameof(IsGuiLocked));
                OnPropertyChanged(nameof(IsGuiUnlocked));
                OnPropertyChanged(nameof(GuiLockedVisibility));
                OnPropertyChanged(nameof(GuiUnlockedVisibility));
            }
        }
    }

    /// <summary>
    /// Gets or sets whether an Admin Password has already been configured.
    /// </summary>
    public bool HasAdminPasswordSet
    {
        get => _hasAdminPasswordSet;
        set => SetField(ref _hasAdminPasswordSet, value);
    }

    /// <summary>
    /// Gets or sets the admin password input string (for unlock screen).
    /// </summary>
    public string AdminPasswordInput
    {
        get => _adminPasswordInput;
        set => SetField(ref _adminPasswordInput, value);
    }

    /// <summary>
    /// Gets whether the GUI is currently locked (restricted if password exists and admin mode is off).
    /// </summary>
    public bool IsGuiLocked => HasAdminPasswordSet && !IsAdminMode;

    /// <summary>
    /// Gets whether the GUI is currently unlocked.
    /// </summary>
    public bool IsGuiUnlocked => !IsGuiLocked;

    /// <summary>
    /// Gets the visibility of the locked overlay (shown when locked).
    /// </summary>
    public Visibility GuiLockedVisibility => IsGuiLocked ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Gets the visibility of the unlocked tabs and buttons (shown when unlocked).
    /// </summary>
    public Visibility GuiUnlockedVisibility => IsGuiLocked ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Gets whether GPO policies currently enforce settings.
    /// </summary>
    public bool IsGpoEnforced => _gpoManager.IsPolicyEnforced;

    /// <summary>
    /// Gets all configured data profiles.
    /// </summary>
    public ObservableCollection<ProfileViewModel> Profiles { get; } = new();

    /// <summary>
    /// Gets or sets the latest database event log entries.
    /// </summary>
    public ObservableCollection<LogEntry> RecentLogs
    {
        get => _recentLogs;
        set => SetField(ref _recentLogs, value);
    }

    /// <summary>
    /// A null policy manager or monitor throws ArgumentNullException; a null dbOptions is allowed.
    /// </summary>
    public MainViewModel(IGpoPolicyManager gpoManager, NetworkMonitor networkMonitor, DbContextOptions<BOSUtilDbContext>? dbOptions = null)
    {
        _gpoManager = gpoManager ?? throw new ArgumentNullException(nameof(gpoManager));
        _networkMonitor = networkMonitor ?? throw new ArgumentNullException(nameof(networkMonitor));
        _dbOptions = dbOptions;

        // Load persistent UI settings
        LoadSettings();

        // Initialize with network status updates
        _networkMonitor.StatusChanged += (sender, newState) =>
        {
            // Goes through the property so that StatusText follows the new state.
            NetworkState = newState;
        };

        // Apply GPO enforcers as overrides for the NetworkMonitor if configured
        ApplyGpoPolicies();

        // Runs after the policy values are applied, so the lock state comes from the same policy
        // manager that supplied the network overrides.
        LoadData();

        // Auto-refresh status every 1.5 seconds to show live connection updates
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        _statusTimer.Tick += (s, e) => RefreshStatus();
        _statusTimer.Start();
    }

    /// <summary>
    /// Each call returns a new context, and callers dispose it with using, so no tracked entities
    /// survive between operations.
    /// </summary>
    private BOSUtilDbContext CreateContext() => _dbOptions != null ? new BOSUtilDbContext(_dbOptions) : new BOSUtilDbContext();

    /// <summary>
    /// Loads current profiles and status details from the database.
    /// </summary>
    public void LoadData()
    {
        try
        {
            // Fetch security settings first, so a database error cannot leave the GUI unlocked
            var storedHash = _gpoManager.AdminPasswordHash;
            if (!string.IsNullOrEmpty(storedHash))
            {
                // HasAdminPasswordSet is assigned before IsAdminMode, so when IsAdminMode raises
                // the lock notifications the derived properties already see the new flag.
                HasAdminPasswordSet = true;
                IsAdminMode = false; // Lock GUI by default
            }
            else
            {
                HasAdminPasswordSet = false;
                IsAdminMode = true; // No password configured, unlocked by default
            }

            using var db = CreateContext();

            // The list is cleared before the query runs, so a database failure leaves Profiles
            // empty rather than stale.
            Profiles.Clear();
            var profiles = db.Profiles.ToList();
            foreach (var p in profiles)
            {
                Profiles.Add(new ProfileViewModel(p));
            }

            RefreshLogs();
        }
        catch (Exception)
        {
            // Ignore database load exceptions
        }
    }

    /// <summary>
    /// Runs every 1.5 seconds on the dispatcher thread and queries the process list, both registry
    /// views, every profile's drive and the log table. Any process with that name counts as the
    /// service running.
    /// </summary>
    private void RefreshStatus()
    {
        var procs = Process.GetProcessesByName("SyteTec.Service");
        IsServiceRunning = procs.Length > 0;
        IsWinFspInstalled = CheckIsWinFspInstalled();

        foreach (var p in Profiles)
        {
            p.RefreshConnectionStatus();
        }
        RefreshLogs();
    }

    /// <summary>
    /// Keeps the newest 100 entries, newest first. The query is materialised before Clear, so a
    /// failure keeps the previous entries. The same collection instance is refilled rather than
    /// replaced.
    /// </summary>
    private void RefreshLogs()
    {
        try
        {
            using var db = CreateContext();
            var logs = db.LogEntries.OrderByDescending(l => l.Timestamp).Take(100).ToList();
            RecentLogs.Clear();
            foreach (var log in logs)
            {
                RecentLogs.Add(log);
            }
        }
        catch (Exception) { /* ignore */ }
    }

    /// <summary>
    /// Checks if any system-wide GPO restrictions are configured and applies them.
    /// </summary>
    private void ApplyGpoPolicies()
    {
        // Only non-empty policy values override the monitor; empty or missing ones leave its
        // current values untouched.
        if (_gpoManager.IsPolicyEnforced)
        {
            if (!string.IsNullOrEmpty(_gpoManager.GatewayAddress))
            {
                _networkMonitor.GatewayAddress = _gpoManager.GatewayAddress;
            }
            if (!string.IsNullOrEmpty(_gpoManager.VerificationUrl))
            {
                _networkMonitor.VerificationUrl = _gpoManager.VerificationUrl;
            }
        }
    }

    /// <summary>
    /// Unlocks or verifies Admin Mode with the provided password.
    /// </summary>
    /// <param name="password">Password to validate.</param>
    /// <returns>True if the password is valid and Admin Mode is unlocked.</returns>
    public bool UnlockAdminMode(string password)
    {
        // Empty input is rejected before the hash is read, and with no stored policy hash every
        // password fails. A failed attempt leaves IsAdminMode unchanged.
        if (string.IsNullOrEmpty(password)) return false;

        var storedHash = _gpoManager.AdminPasswordHash;
        bool isValid = !string.IsNullOrEmpty(storedHash) && EncryptionProvider.VerifyPassword(password, storedHash);

        if (isValid)
        {
            IsAdminMode = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Locks the GUI using the configured Admin Password.
    /// </summary>
    public void LockAdminMode()
    {
        // Without a configured password, locking is a no-op, because IsGuiLocked would stay false
        // anyway. Clearing the input keeps the last typed password out of the unlock field.
        if (HasAdminPasswordSet)
        {
            IsAdminMode = false;
            AdminPasswordInput = string.Empty;
        }
    }

    /// <summary>
    /// Toggles the connection (enable/disable) of a specific profile.
    /// </summary>
    /// <param name="pvm">Profile to toggle.</param>
    public async void ToggleProfileConnection(ProfileViewModel pvm)
    {
        if (pvm == null) return;
        if (IsGuiLocked) return; // Restricted in locked mode

        bool newActiveState = !pvm.IsActive;

        // Explicitly evaluate connectivity on connect
        if (newActiveState)
        {
            // Shows the profile as not connected while the attempt is pending.
            pvm.IsConnected = false;

            var logger = new DatabaseLogger("App");
            bool connectionOk = await Task.Run(() => ConnectionEstablisher.EstablishConnectionAsync(pvm.Model, logger));
            
            if (!connectionOk)
            {
                var result = MessageBox.Show(
                    $"Verbindungsaufbau zu '{pvm.Name}' fehlgeschlagen.\nMöchten Sie die Verbindung trotzdem aktivieren?\n\nDetails zum Fehler finden Sie im Diagnoselog.",
                    "Verbindung fehlgeschlagen",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                    
                // Declining returns before any state is saved, so the profile stays inactive in
                // both the view model and the database.
                if (result == MessageBoxResult.No)
                {
                    pvm.IsConnected = false;
                    RefreshStatus();
                    return;
                }
            }
        }

        // The UI is updated before saving. The catch below rolls back IsActive and recomputes
        // IsConnected from the drive if saving throws.
        pvm.IsActive = newActiveState;
        pvm.IsConnected = newActiveState;
        try
        {
            using var db = CreateContext();
            var profile = db.Profiles.Find(pvm.Id);
            if (profile != null)
            {
                profile.IsActive = pvm.IsActive;
                profile.UpdatedAt = DateTime.UtcNow;
                // Marking the entity Modified makes the save write all of its columns, not only
                // IsActive.
                db.Entry(profile).State = EntityState.Modified;
                db.SaveChanges();
            }

            // Log activity
            var log = new LogEntry
            {
                LogLevel = "Information",
                Module = "App",
                Message = $"User toggled profile '{pvm.Name}' connection to {pvm.IsActive}."
            };
            // The log entry goes into a second SaveChanges, after the profile update has been
            // committed.
            db.LogEntries.Add(log);
            db.SaveChanges();

            // Force an explicit immediate re-evaluation of the connection status!
            RefreshStatus();

        }
        catch (Exception ex)
        {
            // Restores the previous active flag. RefreshConnectionStatus then derives IsConnected
            // from whether the drive letter is currently present.
            pvm.IsActive = !newActiveState;
            pvm.RefreshConnectionStatus();
            MessageBox.Show("Fehler beim Speichern der Verbindung: " + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Deletes a profile.
    /// </summary>
    /// <param name="pvm">Profile to delete.</param>
    public void DeleteProfile(ProfileViewModel pvm)
    {
        // Locked mode or a null profile returns silently. A profile that is no longer in the
        // database is not an error; the list is reloaded either way.
        if (pvm == null || IsGuiLocked) return;

        try
        {
            using var db = CreateContext();
            var profile = db.Profiles.Find(pvm.Id);
            if (profile != null)
            {
                db.Profiles.Remove(profile);
                db.SaveChanges();
            }
            // LoadData also reapplies the lock state from the policy hash and rebuilds every
            // ProfileViewModel, so existing references to items of Profiles become detached.
            LoadData();
        }
        catch (Exception) { /* ignore */ }
    }

    /// <summary>
    /// Saves a new profile model.
    /// </summary>
    /// <param name="profile">Profile model to save.</param>
    public void CreateProfile(Profile profile)
    {
        if (IsGuiLocked) return;

        try
        {
            using var db = CreateContext();
            db.Profiles.Add(profile);
            db.SaveChanges();
            // The reload wraps freshly loaded entities, so the passed profile instance is not the
            // one that ends up in Profiles.
            LoadData();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Fehler beim Anlegen des Laufwerks: " + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Updates an existing profile model.
    /// </summary>
    /// <param name="profile">Profile model to update.</param>
    public void UpdateProfile(Profile profile)
    {
        if (IsGuiLocked) return;

        try
        {
            using var db = CreateContext();
            // Copies field by field from the passed profile onto the tracked entity; any field not
            // copied here keeps its stored value. If no row has that Id, nothing is saved, no
            // message is shown and no reload happens.
            var existing = db.Profiles.Find(profile.Id);
            if (existing != null)
            {
                existing.Name = profile.Name;
                existing.DriveLetter = profile.DriveLetter;
                existing.VolumeLabel = profile.VolumeLabel;
                existing.CloudProvider = profile.CloudProvider;
                existing.Url = profile.Url;
                existing.Protocol = profile.Protocol;
                existing.IsReadOnly = profile.IsReadOnly;
                existing.UseSsl = profile.UseSsl;
                existing.AutoBandwidth = profile.AutoBandwidth;
                existing.BandwidthLimitKbps = profile.BandwidthLimitKbps;
                existing.MountAsLocalDisk = profile.MountAsLocalDisk;
                existing.CreateConflictFiles = profile.CreateConflictFiles;
                existing.IsActive = profile.IsActive;
                existing.IsGlobalMount = profile.IsGlobalMount;
                existing.TrustSelfSignedCert = profile.TrustSelfSignedCert;
                existing.TlsVersion = profile.TlsVersion;
                existing.TimeoutSeconds = profile.TimeoutSeconds;

                existing.Username = profile.Username;
                existing.EncryptedPassword = profile.EncryptedPassword;
                existing.OAuthRefreshToken = profile.OAuthRefreshToken;

                existing.UpdatedAt = DateTime.UtcNow;
                db.Entry(existing).State = EntityState.Modified;
                db.SaveChanges();
                LoadData();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Fehler beim Speichern des Laufwerks: " + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void UpdateStatusText()
    {
        // Any state without a case here, including values added to the enum later, shows as
        // "Unknown".
        StatusText = NetworkState switch
        {
            NetworkState.Online => "Online",
            NetworkState.NoInternet => "No Internet (Local Only)",
            NetworkState.Offline => "Offline",
            _ => "Unknown"
        };
    }
}

/// <summary>
/// UI ViewModel wrapping a Profile model with mutable UI states.
/// </summary>
public class ProfileViewModel : ViewModelBase
{
    /// <summary>
    /// The property setters below write straight into this model instance without saving. Only the
    /// calls in MainViewModel persist changes.
    /// </summary>
    private readonly Profile _profile;
    /// <summary>
    /// UI-only state, kept apart from the model's IsActive; it is never stored.
    /// </summary>
    private bool _isConnected;

    public Guid Id => _profile.Id;

    public string Name
    {
        get => _profile.Name;
        set { if (_profile.Name != value) { _profile.Name = value; OnPropertyChanged(nameof(Name)); } }
    }

    public char DriveLetter
    {
        get => _profile.DriveLetter;
        set { if (_profile.DriveLetter != value) { _profile.DriveLetter = value; OnPropertyChanged(nameof(DriveLetter)); } }
    }

    public string VolumeLabel
    {
        get => _profile.VolumeLabel;
        set { if (_profile.VolumeLabel != value) { _profile.VolumeLabel = value; OnPropertyChanged(nameof(VolumeLabel)); } }
    }

    public string CloudProvider
    {
        get => _profile.CloudProvider;
        set { if (_profile.CloudProvider != value) { _profile.CloudProvider = value; OnPropertyChanged(nameof(CloudProvider)); } }
    }

    public string Url
    {
        get => _profile.Url;
        set { if (_profile.Url != value) { _profile.Url = value; OnPropertyChanged(nameof(Url)); } }
    }

    public string Username
    {
        get => _profile.Username;
        set { if (_profile.Username != value) { _profile.Username = value; OnPropertyChanged(nameof(Username)); } }
    }

    public bool IsActive
    {
        get => _profile.IsActive;
        set { if (_profile.IsActive != value) { _profile.IsActive = value; OnPropertyChanged(nameof(IsActive)); } }
    }

    public bool IsGlobalMount
    {
        get => _profile.IsGlobalMount;
        set { if (_profile.IsGlobalMount != value) { _profile.IsGlobalMount = value; OnPropertyChanged(nameof(IsGlobalMount)); } }
    }

    public bool IsConnected
    {
        get => _isConnected;
        set => SetField(ref _isConnected, value);
    }

    /// <summary>
    /// Computed on every read and has no backing field. An inactive profile is "Disconnected". An
    /// active one is "Connected" when a drive whose name starts with its letter and a colon exists,
    /// for example "E:\" for letter E; otherwise it is "Connecting".
    /// </summary>
    public string ConnectionStatus
    {
        get
        {
            string status;
            if (!_profile.IsActive)
            {
                status = "Disconnected";
            }
            else
            {
                bool driveExists = false;
                try
                {
                    driveExists = DriveInfo.GetDrives()
                        .Any(d => d.Name.StartsWith($"{_profile.DriveLetter}:", StringComparison.OrdinalIgnoreCase));
                }
                catch (Exception)
                {
                    // If enumerating drives throws, a direct check of the drive's root is used
                    // instead. If that also throws, the drive is assumed present.
                    try { driveExists = Directory.Exists($"{_profile.DriveLetter}:\\"); }
                    catch { driveExists = true; }
                }
                
                status = driveExists ? "Connected" : "Connecting";
            }
            return status;
        }
    }

    /// <summary>
    /// Uses the same drive test as ConnectionStatus but stores the result in IsConnected. It then
    /// announces ConnectionStatus explicitly, because that computed property has no setter to raise
    /// the notification itself.
    /// </summary>
    public void RefreshConnectionStatus()
    {
        if (_profile.IsActive)
        {
            bool driveExists = false;
            try
            {
                driveExists = DriveInfo.GetDrives()
                    .Any(d => d.Name.StartsWith($"{_profile.DriveLetter}:", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception)
            {
                try { driveExists = Directory.Exists($"{_profile.DriveLetter}:\\"); }
                catch { driveExists = true; }
            }
            IsConnected = driveExists;
        }
        else
        {
            IsConnected = false;
        }
        OnPropertyChanged(nameof(ConnectionStatus));
    }

    /// <summary>
    /// Returns the wrapped instance itself, so changes through either the model or the view model
    /// show up in both.
    /// </summary>
    public Profile Model => _profile;

    /// <summary>
    /// Sets the initial connection flag on the field directly, so no notification is raised during
    /// construction. Unlike the refresh path, a drive-enumeration failure here counts as connected
    /// straight away, without the directory fallback.
    /// </summary>
    public ProfileViewModel(Profile profile)
    {
        _profile = profile ?? throw new ArgumentNullException(nameof(profile));
        if (profile.IsActive)
        {
            try
            {
                _isConnected = DriveInfo.GetDrives()
                    .Any(d => d.Name.StartsWith($"{profile.DriveLetter}:", StringComparison.OrdinalIgnoreCase));
            }
            catch { _isConnected = true; }
        }
        else
        {
            _isConnected = false;
        }
    }
}
