namespace SyteTec.App.Services;

/// <summary>
/// Provides the system-wide GPO enforced policies.
/// </summary>
public interface IGpoPolicyManager
{
    bool IsPolicyEnforced { get; }
    string? GatewayAddress { get; }
    string? VerificationUrl { get; }
    bool? TrustSelfSignedCert { get; }
    int? BandwidthLimitKbps { get; }
    string? AdminPasswordHash { get; }
    void RefreshPolicies();
}
