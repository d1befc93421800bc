namespace CalraTor.Core.Workspace;

/// <summary>The licensee's name and role.</summary>
public sealed record LicenseeDetails(
    string? SignatoryName,
    string? SignatoryRole);
