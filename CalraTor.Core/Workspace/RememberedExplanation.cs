namespace CalraTor.Core.Workspace;

/// <summary>Why a tenancy is not covered by one bond, remembered tenancy to tenancy.</summary>
/// <param name="Author">Who wrote it.</param>
public sealed record RememberedExplanation(string Text, string? Author, string? Period);
