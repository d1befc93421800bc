/*
 * Same fields as ManualLink, but record equality also compares runtime type, so an unlink never
 * equals a link with identical values.
 */
namespace CalraTor.Core.Model;

public sealed record ManualUnlink(int AdministratorId, string AgencyId, string Comment) : MatchOverride(Comment);
