namespace SyteTec.App.Services;

/// <summary>
/// Parses command-line arguments into the program's start mode.
/// </summary>
public interface ICliParser
{
    bool IsSilent { get; }
    string? ImportConfigPath { get; }
    string? AdminPasswordToSet { get; }
    bool InstallService { get; }
    void Parse(string[] args);
    void ClearSensitiveData();
}
