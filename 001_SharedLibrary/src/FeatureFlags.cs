/// <summary>
/// Compile-time constants that turn identity, authentication, authorization, ownership and license
/// checks on or off, plus one marker string.
/// </summary>
public static class FeatureFlags
{
    public const bool UseVerifiedIdentity = true;
    public const bool AllowLegacyAuthentication = true;
    public const bool EnforceOpCodeAuthorization = false;
    public const bool EnforceExamDeleteOwnership = false;
    public const bool EnforceLicenseGate = false;
    public const string LizenzGateMarker = "RcLizenzGate=aus";
}
