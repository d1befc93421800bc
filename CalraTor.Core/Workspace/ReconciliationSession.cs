using CalraTor.Core.Model;

namespace CalraTor.Core.Workspace;

/// <summary>
/// One reconciliation being worked through with the business – exactly
/// the sort of job a spreadsheet cannot carry, so persistence is the
/// reason this class has to exist.
///
/// Everything the people add lives in here: the explanations that clear
/// an item, the overrides that changed the pairing, and the sign-off
/// that closes the job. The report itself is read-only; changing the
/// rules or the sources afterwards means starting from a fresh
/// reconciliation and changing them then, not quietly mid-way.
/// </summary>
public sealed class ReconciliationSession
{
    private readonly List<MatchOverride> _overrides;
    private readonly Dictionary<string, Explanation> _explanations;

    public ReconciliationSession(
        AdministratorReport administrator,
        AgencyReport agency,
        IEnumerable<MatchOverride>? overrides = null,
        IReadOnlyDictionary<string, Explanation>? explanations = null,
        SignOff? signOff = null)
    {
        AdministratorReport = administrator;
        AgencyReport = agency;
        Rules = StateRules.For(administrator.State);
        // Copied, so changes made here never reach the caller's sequence; with none given the
        // session starts with no overrides.
        _overrides = overrides?.ToList() ?? [];
        // Copied with ordinal comparison, so keys differing only in case stay separate items.
        _explanations = explanations?.ToDictionary(
            e => e.Key,
            e => e.Value,
            StringComparer.Ordinal) ?? [];
        SignedOff = signOff;
        // The constructor runs the matching once, so Current is never null, even for a session
        // loaded already signed off.
        Current = Rerun();
    }

    public AdministratorReport AdministratorReport { get; }
    public AgencyReport AgencyReport { get; }
    public StateRules Rules { get; }

    /// <summary>
    /// The result as it stands now, working around everything resolved
    /// so far – so an override that helps is seen to help.
    /// </summary>
    public Reconciliation Current { get; private set; }

    public event EventHandler? Changed;

    // ------------------------------------------------------------------
    // Keys
    // ------------------------------------------------------------------

    /// <summary>
    /// Stable per session: a reference can repeat between two bonds at
    /// the same house, so the link (or both bonds of a match) is the
    /// only place the people's answer can attach.
    /// </summary>
    public static string KeyOf(BondMatch match) => match.Id;

    /// <summary>
    /// The "A:" and "G:" prefixes keep an administrator id and an agency id that happen to be equal
    /// from sharing one explanation.
    /// </summary>
    public static string KeyOf(AdministratorBond bond) => "A:" + bond.Id;

    public static string KeyOf(AgencyBond bond) => "G:" + bond.Id;

    public Explanation? ExplanationFor(string key) =>
        _explanations.GetValueOrDefault(key);

    public IReadOnlyList<MatchOverride> Overrides => _overrides;

    public IReadOnlyDictionary<string, Explanation> Explanations => _explanations;

    // ------------------------------------------------------------------
    // Explanations
    // ------------------------------------------------------------------

    public void Explain(string key, string text, string author)
    {
        EnsureOpen();

        // Blank or whitespace text clears an existing explanation, so the item shows as
        // outstanding again.
        if (string.IsNullOrWhiteSpace(text))
            _explanations.Remove(key);
        else
            _explanations[key] = new Explanation(text.Trim(), author, DateTimeOffset.Now, null);

        // Explanations do not feed the matching, so no rerun is needed; listeners are still told.
        OnChanged(rerun: false);
    }

    /// <summary>
    /// Seeds explanations carried over from earlier reconciliations.
    ///
    /// Never overwrites one this reconciliation already holds -- whatever
    /// is being worked on now must win.
    /// </summary>
    public int ApplyRemembered(
        IEnumerable<(string Key, Explanation Explanation)> remembered)
    {
        ArgumentNullException.ThrowIfNull(remembered);

        EnsureOpen();

        var applied = 0;
        foreach (var (key, explanation) in remembered)
        {
            // TryAdd leaves an existing key untouched, and a key repeated in the input keeps its
            // first value.
            if (_explanations.TryAdd(key, explanation))
                applied++;
        }

        // Listeners hear of it only when something was actually added.
        if (applied > 0) OnChanged(rerun: false);
        return applied;
    }

    // ------------------------------------------------------------------
    // Exclusions
    // ------------------------------------------------------------------

    /// <summary>
    /// Exclusions are recorded exactly as <see cref="Link"/> and
    /// <see cref="Unlink"/> are, so they survive a rerun and a restart.
    /// </summary>
    public IEnumerable<AgencyExclusion> Exclusions => _overrides.OfType<AgencyExclusion>();

    public void Exclude(AgencyBond bond, AgencyExclusionKind kind, string author, string comment = "")
    {
        ArgumentNullException.ThrowIfNull(bond);
        EnsureOpen();

        // Keyed by identity rather than row id, so the exclusion can still find the bond when the
        // same bond is loaded again.
        var identity = BondIdentity.Of(bond);

        // One exclusion per bond: the latest decision is the one that stands.
        _overrides.RemoveAll(o => o is AgencyExclusion e && e.Identity == identity);
        _overrides.Add(new AgencyExclusion(identity, kind, author, DateTimeOffset.Now, comment));

        OnChanged(rerun: true);
    }

    /// <summary>
    /// Carries the labelling over from an earlier reconciliation.
    /// Bonds this one already decided about are left alone -- this
    /// one's decisions must win -- and anything carried over is still
    /// shown as an override, since it describes a judgement someone made.
    /// </summary>
    public void ApplyExclusions(IEnumerable<AgencyExclusion> exclusions)
    {
        ArgumentNullException.ThrowIfNull(exclusions);
        EnsureOpen();

        // Adding to this set as the incoming items are filtered also drops duplicates within the
        // incoming sequence, the first one winning.
        var known = Exclusions.Select(e => e.Identity).ToHashSet(StringComparer.Ordinal);
        var incoming = exclusions.Where(e => known.Add(e.Identity)).ToList();
        // Nothing new means no rerun and no Changed event.
        if (incoming.Count == 0) return;

        _overrides.AddRange(incoming);
        OnChanged(rerun: true);
    }

    public void RemoveExclusion(string identity)
    {
        EnsureOpen();

        // Removing an identity that has no exclusion changes nothing and raises no event.
        if (_overrides.RemoveAll(o => o is AgencyExclusion e && e.Identity == identity) > 0)
            OnChanged(rerun: true);
    }

    // ------------------------------------------------------------------
    // Overrides
    // ------------------------------------------------------------------

    public void Link(int administratorId, string agencyId, string comment)
    {
        EnsureOpen();

        // An earlier decision that this very pair is not a match stops
        // applying once they are linked by hand.
        _overrides.RemoveAll(o => o is ManualUnlink u
            && u.AdministratorId == administratorId && u.AgencyId == agencyId);
        _overrides.Add(new ManualLink(administratorId, agencyId, comment));

        OnChanged(rerun: true);
    }

    public void Unlink(BondMatch match, string comment)
    {
        EnsureOpen();

        var administratorId = match.Administrator.Id;
        var agencyId = match.Agency.Id;

        // A manual link becomes nothing at all; an automatic match has
        // to be broken explicitly or the next run would simply remake it.
        _overrides.RemoveAll(o => o is ManualLink l
            && l.AdministratorId == administratorId && l.AgencyId == agencyId);

        // Removing only the manual link would leave an automatic pair to be rebuilt on the next
        // rerun, so the break is recorded as an override.
        if (match.Method != MatchMethod.Manual)
            _overrides.Add(new ManualUnlink(administratorId, agencyId, comment));

        OnChanged(rerun: true);
    }

    /// <summary>
    /// Records that a suggested pairing is not in fact a match.
    /// </summary>
    public void Dismiss(Suggestion suggestion, string comment)
    {
        EnsureOpen();

        // Unlike Link, this does not first remove an existing unlink for the same pair, so
        // dismissing twice records two entries.
        _overrides.Add(new ManualUnlink(
            suggestion.AdministratorId, suggestion.AgencyId, comment));

        OnChanged(rerun: true);
    }

    // ------------------------------------------------------------------
    // Outstanding work
    // ------------------------------------------------------------------

    /// <summary>
    /// Whatever still needs a reason recorded before the report can be
    /// signed: every variance without an explanation, every bond in one
    /// set or the other, in the order they were presented.
    /// </summary>
    public IReadOnlyList<OutstandingItem> Outstanding()
    {
        var pending = new List<OutstandingItem>();

        // Only matches with issues count; among their checks, only the ones that need an
        // explanation are listed.
        foreach (var match in Current.Matched.Where(m => m.HasIssues && !_explanations.ContainsKey(KeyOf(m))))
        {
            var issues = string.Join(", ", match.Checks
                .Where(c => c.NeedsExplanation)
                .Select(c => c.Kind));
            pending.Add(new OutstandingItem(
                KeyOf(match),
                ItemSection.MatchedWithIssues,
                $"{match.Administrator.ReferenceText} {match.Administrator.Address.Normalised}: {issues}"));
        }

        foreach (var bond in Current.AdministratorOnly.Where(a => !_explanations.ContainsKey(KeyOf(a))))
            pending.Add(new OutstandingItem(
                KeyOf(bond),
                ItemSection.AdministratorOnly,
                $"{bond.ReferenceText} {bond.Address.Normalised}"));

        foreach (var bond in Current.AgencyOnly.Where(g => !_explanations.ContainsKey(KeyOf(g))))
            pending.Add(new OutstandingItem(
                KeyOf(bond),
                ItemSection.AgencyOnly,
                $"{bond.ReferenceText} {bond.Address.Normalised}".Trim()));

        return pending;
    }

    // ------------------------------------------------------------------
    // Sign-off
    // ------------------------------------------------------------------

    public bool CanSignOff => !IsSignedOff && Outstanding().Count == 0;

    public bool IsSignedOff => SignedOff is not null;

    public SignOff? SignedOff { get; private set; }

    /// <summary>
    /// Records who signed off, in what role and who prepared it, and
    /// closes the job. The optional signature is stored as given.
    /// </summary>
    public void SignOffAs(string name, string role, byte[]? signature = null, string? preparedBy = null)
    {
        EnsureOpen();

        // Sign-off needs a name; role is trimmed without a null check.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A name is needed to sign off.", nameof(name));

        // Outstanding is checked again here rather than trusting CanSignOff, since items may have
        // changed since it was read.
        var pending = Outstanding();
        if (pending.Count > 0)
            throw new InvalidOperationException(
                $"{pending.Count} items still need an explanation.");

        SignedOff = new SignOff(name.Trim(), role.Trim(), DateTimeOffset.Now, signature, preparedBy);
        // Signing off does not change the matching, so no rerun is done.
        OnChanged(rerun: false);
    }

    private void EnsureOpen()
    {
        // A signed-off session refuses every change, including clearing an explanation or removing
        // an exclusion.
        if (IsSignedOff)
            throw new InvalidOperationException(
                "This reconciliation is signed off and can no longer be changed.");
    }

    /// <summary>
    /// The engine is given every override added so far, including exclusions, each time it runs.
    /// </summary>
    private Reconciliation Rerun() =>
        Matching.ReconciliationEngine.Run(
            AdministratorReport, AgencyReport, Rules, _overrides);

    private void OnChanged(bool rerun)
    {
        // Current is replaced before listeners are told, so a handler reading Current sees the new
        // result.
        if (rerun)
            Current = Rerun();

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
