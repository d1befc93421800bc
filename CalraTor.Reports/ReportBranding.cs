namespace CalraTor.Reports;

/// <summary>The logos on a report. Both are optional.</summary>
public sealed record ReportBranding(byte[]? ProductLogo, byte[]? AgencyLogo);
