namespace CalraTor.Core.Workspace;

/// <summary>Thrown when a licensee change is asked for without the right PIN.</summary>
public sealed class WrongPinException : Exception
{
    /// <summary>
    /// The message is user-facing: either no PIN is set, or the PIN is wrong.
    /// </summary>
    public WrongPinException(string message) : base(message)
    {
    }
}
