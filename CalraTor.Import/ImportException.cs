namespace CalraTor.Import;

/// <summary>Raised when a report cannot be read intact - never a silently wrong figure.</summary>
public sealed class ImportException : Exception
{
    /// <summary>
    /// Inner keeps the underlying failure when there is one.
    /// </summary>
    public ImportException(string message, Exception? inner = null) : base(message, inner) { }
}
