using System;

namespace SyteTec.App.Services;

/// <summary>
/// Parses command-line arguments and configures administrative flags.
/// </summary>
public class CliParser : ICliParser
{
    /// <summary>
    /// Gets whether silent mode is enabled.
    /// </summary>
    public bool IsSilent { get; private set; }

    /// <summary>
    /// Gets the file path to import configuration from.
    /// </summary>
    public string? ImportConfigPath { get; private set; }

    /// <summary>
    /// Gets the plain text administrator password to set.
    /// </summary>
    public string? AdminPasswordToSet { get; private set; }

    /// <summary>
    /// Gets whether the background service should be installed/restarted.
    /// </summary>
    public bool InstallService { get; private set; }

    /// <summary>
    /// Parses command line arguments.
    /// </summary>
    /// <param name="args">Array of execution arguments.</param>
    public void Parse(string[] args)
    {
        // Null or empty input leaves all properties unchanged.
        if (args == null || args.Length == 0) return;

        for (int i = 0; i < args.Length; i++)
        {
            // Only switch names are lowercased, so they match in any case; unrecognised arguments
            // are ignored.
            var arg = args[i].ToLowerInvariant();

            if (arg == "/silent" || arg == "/quiet")
            {
                IsSilent = true;
            }
            else if (arg == "/install-service")
            {
                InstallService = true;
            }
            else if (arg == "/import-config" && i + 1 < args.Length)
            {
                // The value is taken verbatim, original case kept, even if it starts with a slash;
                // a repeated switch overwrites, so the last one wins.
                ImportConfigPath = args[i + 1];
                // Advancing past the value keeps it from being read as a switch.
                i++; // Skip next argument (the value)
            }
            else if (arg == "/set-admin-password" && i + 1 < args.Length)
            {
                AdminPasswordToSet = args[i + 1];
                i++; // Skip next argument (the value)
            }
        }
    }

    /// <summary>
    /// Clears the stored plain text password and import path from parsed arguments.
    /// </summary>
    public void ClearSensitiveData()
    {
        // IsSilent and InstallService are left as parsed.
        AdminPasswordToSet = null;
        ImportConfigPath = null;
    }
}
