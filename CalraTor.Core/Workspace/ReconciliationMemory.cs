/*
 * Keeps explanations and agency exclusions across reconciliation sessions in one protected file in
 * a folder. The constructor loads that file. Learn stores a session's explanations under keys
 * built from bond identity rather than session item ids, and Apply applies stored exclusions and
 * then looks those keys up again for the session's outstanding items. Remember and Forget edit
 * exclusions keyed by identity, and each change is saved at once.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

using CalraTor.Core.Model;

namespace CalraTor.Core.Workspace;

public sealed record Explanation(string Text, string Author, DateTimeOffset At, string? RememberedFrom = null);

public sealed record SignOff(
    string Name,
    string Role,
    DateTimeOffset At,
    byte[]? Signature = null,
    string? PreparedBy = null);

public sealed record OutstandingItem(string Key, ItemSection Section, string Description);

/// <summary>Where an outstanding item is listed.</summary>
public enum ItemSection { MatchedWithIssues, AdministratorOnly, AgencyOnly }

public sealed class ReconciliationMemory
{
    private const string FileName = "memory.dat";

    private readonly string _folder;
    private readonly ISecretProtector _protector;

    private Stored _stored;

    /// <summary>
    /// Enums in the stored data are written by name rather than by number.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    public ReconciliationMemory(string folder, ISecretProtector protector)
    {
        _folder = folder;
        _protector = protector;
        _stored = Load();
    }

    public IReadOnlyDictionary<string, RememberedExplanation> Explanations => _stored.Explanations;

    public IReadOnlyDictionary<string, AgencyExclusion> Exclusions => _stored.Exclusions;

    /// <summary>
    /// Maps a session item key to a key that outlives the session, or null. "M:" keys resolve only
    /// for matches with issues. The kinds of checks needing explanation are sorted and joined, so
    /// kinds B and A give "match|identity|A,B", and an explanation is reused only when the same set
    /// of issue kinds recurs. Unknown prefixes and ids not found give null.
    /// </summary>
    public static string? MemoryKey(Reconciliation r, string itemKey)
    {
        ArgumentNullException.ThrowIfNull(r);
        ArgumentNullException.ThrowIfNull(itemKey);

        if (itemKey.StartsWith("M:", StringComparison.Ordinal))
        {
            BondMatch? match = r.Matched.FirstOrDefault(x => x.Id == itemKey);
            if (match is null || !match.HasIssues)
                return null;

            string checks = string.Join(
                ",",
                match.Checks.Where(c => c.NeedsExplanation).Select(c => c.Kind.ToString()).Order(StringComparer.Ordinal));

            return $"match|{BondIdentity.Of(match.Administrator)}|{checks}";
        }

        if (itemKey.StartsWith("A:", StringComparison.Ordinal)
            && int.TryParse(itemKey.AsSpan(2), NumberStyles.None, CultureInfo.InvariantCulture, out int adminId))
        {
            AdministratorBond? admin = r.AdministratorOnly.FirstOrDefault(a => a.Id == adminId);
            if (admin is not null)
                return $"admin|{BondIdentity.Of(admin)}";
        }

        if (itemKey.StartsWith("G:", StringComparison.Ordinal))
        {
            AgencyBond? agency = r.AgencyOnly.FirstOrDefault(g => g.Id == itemKey[2..]);
            if (agency is not null)
                return $"agency|{BondIdentity.Of(agency)}";
        }

        return null;
    }

    public void Learn(ReconciliationSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // This is an empty string when the administrator report has no period.
        string? period = Period(session);

        foreach ((string key, Explanation explanation) in session.Explanations)
        {
            string? memoryKey = MemoryKey(session.Current, key);
            if (memoryKey is not null)
                _stored.Explanations[memoryKey] = new RememberedExplanation(
                    explanation.Text,
                    explanation.Author,
                    explanation.RememberedFrom ?? period);
        }

        Save();
    }

    public int Apply(ReconciliationSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Stored exclusions go to the session before its outstanding items are listed.
        if (_stored.Exclusions.Count > 0)
            session.ApplyExclusions(_stored.Exclusions.Values);

        DateTimeOffset now = DateTimeOffset.Now;
        List<(string Key, Explanation Explanation)> pairs = [];
        foreach (OutstandingItem item in session.Outstanding())
        {
            string? memoryKey = MemoryKey(session.Current, item.Key);
            if (memoryKey is not null && _stored.Explanations.TryGetValue(memoryKey, out RememberedExplanation? remembered))
                pairs.Add((item.Key, new Explanation(remembered.Text, remembered.Author, now, remembered.Period)));
        }

        return session.ApplyRemembered(pairs);
    }

    public void Remember(AgencyExclusion exclusion)
    {
        ArgumentNullException.ThrowIfNull(exclusion);
        // An exclusion with the same identity replaces the earlier one.
        _stored.Exclusions[exclusion.Identity] = exclusion;
        Save();
    }

    public void Forget(string identity)
    {
        // The file is written only when something was actually removed, so an unknown identity
        // changes nothing.
        if (_stored.Exclusions.Remove(identity))
            Save();
    }

    private static string Period(ReconciliationSession session)
        => session.AdministratorReport.Period?.ToString("yyyy-MM", CultureInfo.InvariantCulture) ?? "";

    private sealed class Stored
    {
        public Dictionary<string, RememberedExplanation> Explanations { get; init; }
            = new(StringComparer.Ordinal);

        public Dictionary<string, AgencyExclusion> Exclusions { get; init; }
            = new(StringComparer.Ordinal);
    }

    private Stored Load()
    {
        string file = Path.Combine(_folder, FileName);
        if (!File.Exists(file))
            return new Stored();

        try
        {
            // A file holding JSON null also yields empty memory.
            return JsonSerializer.Deserialize<Stored>(_protector.Unprotect(File.ReadAllBytes(file)), Json) ?? new Stored();
        }
        catch (Exception ex) when (ex is JsonException or System.Security.Cryptography.CryptographicException)
        {
            // Malformed JSON or failed unprotection gives empty memory, and the next save
            // overwrites the unreadable file. Other errors, such as I/O failures, propagate to the
            // caller.
            return new Stored();
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(_folder);
        string file = Path.Combine(_folder, FileName);
        // Writing to a temporary file and then moving it over the old one means a write that fails
        // partway leaves the previous file intact.
        File.WriteAllBytes(file + ".tmp", _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(_stored, Json)));
        File.Move(file + ".tmp", file, overwrite: true);
    }
}
