/*
 * Immutable record pairing an integer administrator id with a string agency id; its comment is
 * passed up to MatchOverride.
 */
namespace CalraTor.Core.Model;

public sealed record ManualLink(int AdministratorId, string AgencyId, string Comment) : MatchOverride(Comment);
