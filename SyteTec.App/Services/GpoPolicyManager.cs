using System;
using Microsoft.Win32;

namespace SyteTec.App.Services;

/// <summary>
/// Reads and manages system-wide GPO enforced policies under HKLM\SOFTWARE\Policies.
/// </summary>
public class GpoPolicyManager : IGpoPolicyManager
{
    private const string PolicyRegistryPath = @"SOFTWARE\Policies\briteBex\BOSUtil";
    private readonly RegistryKey _baseKey;

    /// <summary>
    /// Gets whether any system-wide policies are configured and present in the registry.
    /// </summary>
    public bool IsPolicyEnforced { get; private set; }

    /// <summary>
    /// Gets the enforced gateway/host to check connectivity.
    /// </summary>
    public string? GatewayAddress { get; private set; }

    /// <summary>
    /// Gets the enforced verification URL to check internet connectivity.
    /// </summary>
    public string? VerificationUrl { get; private set; }

    /// <summary>
    /// Gets whether self-signed certificates are enforced to be trusted.
    /// </summary>
    public bool? TrustSelfSignedCert { get; private set; }

    /// <summary>
    /// Gets the enforced maximum upload/download bandwidth limit in Kbps.
    /// </summary>
    public int? BandwidthLimitKbps { get; private set; }

    /// <summary>
    /// Gets the stored administrator password hash, as written by /set-admin-password.
    /// </summary>
    public string? AdminPasswordHash { get; private set; }

    /// <summary>
    /// Initializes the GPO policy manager and reads policies under HKLM.
    /// </summary>
    /// <param name="baseKey">Optional custom registry base key for unit testing.</param>
    public GpoPolicyManager(RegistryKey? baseKey = null)
    {
        _baseKey = baseKey ?? Registry.LocalMachine;
        RefreshPolicies();
    }

    /// <summary>
    /// Reads all policy keys from the registry store.
    /// </summary>
    public void RefreshPolicies()
    {
        // Values from an earlier read are dropped, so removed policies stop applying
        GatewayAddress = VerificationUrl = AdminPasswordHash = null;
        TrustSelfSignedCert = null;
        BandwidthLimitKbps = null;
        try
        {
            using var key = _baseKey.OpenSubKey(PolicyRegistryPath);
            if (key != null)
            {
                IsPolicyEnforced = true;
                
                GatewayAddress = key.GetValue("GatewayAddress") as string;
                VerificationUrl = key.GetValue("VerificationUrl") as string;
                AdminPasswordHash = key.GetValue("AdminPassword") as string;

                var trustVal = key.GetValue("TrustSelfSignedCert");
                if (trustVal is int tInt) TrustSelfSignedCert = tInt == 1;
                else if (trustVal is string tStr) TrustSelfSignedCert = bool.TryParse(tStr, out var tBool) ? tBool : null;

                var bandwidthVal = key.GetValue("BandwidthLimitKbps");
                if (bandwidthVal is int bInt) BandwidthLimitKbps = bInt;
                else if (bandwidthVal is string bStr) BandwidthLimitKbps = int.TryParse(bStr, out var bInt2) ? bInt2 : null;
            }
            else
            {
                IsPolicyEnforced = false;
            }
        }
        catch (Exception)
        {
            IsPolicyEnforced = false;
        }
    }
}
