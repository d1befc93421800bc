using System;

namespace CalraTor.Core.Model;

/// <summary>
/// Comment defaults to empty, so exclusions need no note; record equality still compares it with
/// identity, kind, author and time.
/// </summary>
public sealed record AgencyExclusion(string Identity, AgencyExclusionKind Kind, string Author, DateTimeOffset At, string Comment = "") : MatchOverride(Comment);

/// <summary>Why an agency bond needs no administrator bond.</summary>
public enum AgencyExclusionKind { Commercial, NoBond }
