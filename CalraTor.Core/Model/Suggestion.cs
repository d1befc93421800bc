namespace CalraTor.Core.Model;

/// <summary>
/// Diagnostic only. Points an Administrator bond at the Agency bond it probably
/// corresponds to, with the reason for the suggestion.
/// </summary>
public sealed record Suggestion(int AdministratorId, string AgencyId, string Reason);
