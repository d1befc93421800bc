namespace CalraTor.Import;

/// <summary>What an uploaded file turned out to be — routing, not just a label.</summary>
public enum ReportKind
{
    /// <summary>
    /// Unknown comes first so that an unset or default value is never taken as a real report kind.
    /// </summary>
    Unknown,
    WaBondsOnline,
    PropertyMe,
    PropertyTree,
    Ailo,
}
