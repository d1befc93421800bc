namespace CalraTor.Import;

using System.Text.Json;
using System.Text.Json.Serialization;
using CalraTor.Core.Model;
using CalraTor.Core.Workspace;

/// <summary>
/// A saved reconciliation: both uploaded reports, the decisions made on them, and the sign-off.
///
/// The reports are stored whole — not just what the match used — so Excel and PDF remain
/// producible from the file alone, and a person reopens the same reconciliation rather than
/// starting over.
///
/// JSON is human-legible and diff-able in version control, which matters: a reconciliation is
/// exactly the sort of artefact two people want to compare.
/// </summary>
public static class SessionFile
{
    public const string Extension = ".calrator";

    /// <summary>Bump when the format changes incompatibly.</summary>
    const int Version = 1;

    /// <summary>
    /// Enums are written by name and null fields are omitted, which keeps the file readable and
    /// lets an absent sign-off or list load back as null.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public static void Save(ReconciliationSession session, string path)
    {
        // A null path is not checked here and fails inside the file calls.
        ArgumentNullException.ThrowIfNull(session);

        // Store the *parsed* reports. The uploaded source files are not kept: the parsed form
        // is everything the engine uses, and it is far smaller.
        var dto = new SessionDto(
            Version,
            session.AdministratorReport,
            session.AgencyReport,
            session.Overrides.OfType<ManualLink>()
                .Select(l => new DecisionDto(l.AdministratorId, l.AgencyId, l.Comment)).ToList(),
            session.Overrides.OfType<ManualUnlink>()
                .Select(u => new DecisionDto(u.AdministratorId, u.AgencyId, u.Comment)).ToList(),
            session.Explanations.ToDictionary(e => e.Key, e => e.Value),
            session.SignedOff,
            session.Exclusions.ToList());

        // Write to a temporary file and move it into place, so a crash mid-write cannot
        // leave a corrupt session where a good one used to be.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(dto, Options));
        // File.Move with overwrite replaces the target in a single step, so readers see either the
        // old session or the new one. The fixed ".tmp" name means two saves to the same path at
        // once can collide.
        File.Move(tmp, path, overwrite: true);
    }

    public static ReconciliationSession Load(string path)
    {
        SessionDto? dto;
        try
        {
            // Missing or unreadable files raise IO exceptions, not JsonException, so they pass
            // through unwrapped.
            dto = JsonSerializer.Deserialize<SessionDto>(File.ReadAllText(path), Options);
        }
        catch (JsonException e)
        {
            throw new ImportException($"{Path.GetFileName(path)} is not a CalraTor reconciliation file.", e);
        }

        // Deserialization can succeed on unrelated JSON and leave the reports null, so that case
        // gets the same message as a parse failure.
        if (dto is null || dto.Administrator is null || dto.Agency is null)
            throw new ImportException($"{Path.GetFileName(path)} is not a CalraTor reconciliation file.");

        // Older versions are accepted as they stand; only a version above the current one is
        // refused, because its fields cannot be trusted to mean the same thing.
        if (dto.Version > Version)
            throw new ImportException(
                $"{Path.GetFileName(path)} was saved by a newer version of CalraTor.");

        var decisions = new List<MatchOverride>();
        decisions.AddRange((dto.Links ?? []).Select(d => new ManualLink(d.AdministratorId, d.AgencyId, d.Comment)));
        decisions.AddRange((dto.Unlinks ?? []).Select(d => new ManualUnlink(d.AdministratorId, d.AgencyId, d.Comment)));
        // Exclusions go into the same decision list as links and unlinks, so they come back
        // through the session's overrides rather than a separate collection.
        decisions.AddRange(dto.Exclusions ?? []);

        return new ReconciliationSession(
            dto.Administrator,
            dto.Agency,
            decisions,
            dto.Explanations,
            dto.SignOff);
    }

    // ---- DTOs (private so the file format is free to change independently) -------------

    private sealed record SessionDto(
        int Version,
        AdministratorReport Administrator,
        AgencyReport Agency,
        List<DecisionDto>? Links,
        List<DecisionDto>? Unlinks,
        Dictionary<string, Explanation> Explanations,
        SignOff? SignOff,
        List<AgencyExclusion>? Exclusions);

    /// <summary>
    /// AdministratorId is the 1-based row number the reader assigns, so a decision only stays valid
    /// against the same stored report.
    /// </summary>
    private sealed record DecisionDto(int AdministratorId, string AgencyId, string? Comment);
}
