namespace TouchMcdu.Bridge.Core.Licensing;

/// <summary>Outcome of validating a plugin's license.</summary>
public sealed record LicenseStatus(bool IsValid, string Description);
