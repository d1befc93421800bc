/*
 * Turns reconciliation results into display rows whose properties return text ready for binding.
 * Addresses go through Display.Of and amounts through Money.Format. The explainable rows share one
 * ReconciliationSession, and each reads and writes its explanation under the key
 * ReconciliationSession.KeyOf gives for its match or bond. The author is passed as a function, so
 * it is evaluated at each write rather than when the row is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalraTor.Core;
using CalraTor.Core.Model;
using CalraTor.Core.Workspace;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CalraTor.App.ViewModels;

public sealed record CheckRow(CheckResult Result)
{
    /// <summary>
    /// A kind not listed falls back to its enum member name, so it still gets a label.
    /// </summary>
    public string Name => Result.Kind switch
    {
        CheckKind.Reference => "Bond reference",
        CheckKind.Address => "Property address",
        CheckKind.Value => "Bond value",
        CheckKind.Rent => "Bond vs 4 weeks rent",
        CheckKind.Tenants => "Tenant names",
        _ => Result.Kind.ToString(),
    };
    /// <summary>
    /// The Warning outcome is shown as "Check", and any outcome not listed here shows as "Not
    /// checked".
    /// </summary>
    public string Outcome => Result.Outcome switch
    {
        CheckOutcome.Pass => "Pass",
        CheckOutcome.Warning => "Check",
        CheckOutcome.Fail => "Issue",
        _ => "Not checked",
    };
    public string Detail => Result.Detail;
    /// <summary>
    /// Keeps the raw outcome beside the text, so callers can compare severities without parsing the
    /// label.
    /// </summary>
    public CheckOutcome Level => Result.Outcome;
}

/// <summary>
/// A row a person can explain: the text is the session's explanation under the item's key, and
/// writing it records it in the session by whoever prepares the reconciliation.
/// </summary>
public abstract class ExplainableRow(ReconciliationSession session, string key, Func<string> author) : ObservableObject
{
    public string Key { get; } = key;

    public string Explanation
    {
        // With no explanation recorded this yields an empty string, so bindings never receive
        // null.
        get => session.ExplanationFor(Key)?.Text ?? "";
        set
        {
            // Writes that leave the text unchanged are skipped, so they neither call Explain nor
            // record a new author; setting an empty string when nothing is recorded is also a
            // no-op.
            if (value == Explanation) return;
            // The author function is called on every change, so each edit records whoever is named
            // at that moment.
            session.Explain(Key, value, author());
            // Notification is raised only after the session holds the new text, so a re-read
            // through the getter sees it.
            OnPropertyChanged();
        }
    }
}

public sealed class MatchRow(ReconciliationSession session, BondMatch match, Func<string> author)
    : ExplainableRow(session, ReconciliationSession.KeyOf(match), author)
{
    public BondMatch Match { get; } = match;
    public string Reference => Match.Administrator.ReferenceText;
    public string AgencyReference => Match.Agency.ReferenceText;
    public string AdministratorAddress => Display.Of(Match.Administrator.Address);
    public string AgencyAddress => Display.Of(Match.Agency.Address);
    public string AdministratorTenants => Match.Administrator.Tenants;
    public string AgencyTenants => Match.Agency.Tenants;
    public string AdministratorAmount => Money.Format(Match.Administrator.Balance);
    public string AgencyAmount => Money.Format(Match.Agency.Held);
    public bool HasIssues => Match.HasIssues;
    /// <summary>
    /// Names come from checks whose NeedsExplanation is true, joined with commas, for example "Bond
    /// reference, Property address"; when HasIssues is false the text is "None".
    /// </summary>
    public string Issues => HasIssues ? string.Join(", ", Match.Checks.Where(c => c.NeedsExplanation).Select(c => new CheckRow(c).Name)) : "None";
    public string Method => Match.Method switch
    {
        MatchMethod.BondReference => "Reference",
        MatchMethod.AddressAndAmount => "Address and amount",
        MatchMethod.Manual => "Linked by user",
        _ => Match.Method.ToString(),
    };
    public string Evidence => Match.Evidence;
    /// <summary>
    /// Built once at construction, so every read returns the same CheckRow instances.
    /// </summary>
    public IReadOnlyList<CheckRow> Checks { get; } = match.Checks.Select(c => new CheckRow(c)).ToList();
}

public sealed class AdministratorOnlyRow(ReconciliationSession session, AdministratorBond bond, Func<string> author)
    : ExplainableRow(session, ReconciliationSession.KeyOf(bond), author)
{
    public AdministratorBond Bond { get; } = bond;
    public string Reference => Bond.ReferenceText;
    public string Address => Display.Of(Bond.Address);
    public string Tenants => Bond.Tenants;
    public string Amount => Money.Format(Bond.Balance);
    /// <summary>
    /// Uses the invariant culture, so the separator is always '/'; a missing date shows as empty.
    /// </summary>
    public string Lodged => Bond.LodgedOn?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "";
}

public sealed class AgencyOnlyRow(ReconciliationSession session, AgencyBond bond, Func<string> author)
    : ExplainableRow(session, ReconciliationSession.KeyOf(bond), author)
{
    public AgencyBond Bond { get; } = bond;
    public string Reference => Bond.ReferenceText;
    public string Address => Display.Of(Bond.Address);
    public string Tenants => Bond.Tenants;
    public string Amount => Money.Format(Bond.Held);
    /// <summary>
    /// Joins the Line of every row, so a bond spread over rows 4 and 9 shows "4, 9".
    /// </summary>
    public string Line => string.Join(", ", Bond.Rows.Select(r => r.Line));
    /// <summary>
    /// Only the first row's manager is shown.
    /// </summary>
    public string Manager => Bond.First.Manager ?? "";
    /// <summary>
    /// Takes the first non-blank note across rows, and is null when none exists.
    /// </summary>
    public string Note => Bond.Rows.Select(r => r.Note).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
}

public sealed class ExcludedRow
{
    public ExcludedRow(ExcludedAgencyBond item) => Item = item;
    public ExcludedAgencyBond Item { get; }
    public string Reference => Item.Bond.ReferenceText;
    public string Address => Display.Of(Item.Bond.Address);
    public string Tenants => Item.Bond.Tenants;
    public string Amount => Money.Format(Item.Bond.Held);
    public string Manager => Item.Bond.First.Manager ?? "";
    /// <summary>
    /// Any exclusion kind other than Commercial is shown as "No bond required".
    /// </summary>
    public string Reason => Item.Exclusion.Kind == AgencyExclusionKind.Commercial ? "Commercial bond" : "No bond required";
    /// <summary>
    /// The date uses the current culture, so '/' becomes that culture's date separator, unlike
    /// Lodged.
    /// </summary>
    public string MarkedBy => $"{Item.Exclusion.Author}, {Item.Exclusion.At:dd/MM/yyyy}";
    public string Comment => Item.Exclusion.Comment;
}

public sealed class SuggestionRow(Suggestion suggestion, AdministratorBond admin, AgencyBond agency)
{
    public Suggestion Suggestion { get; } = suggestion;
    public string AdministratorText => $"{admin.ReferenceText} · {Display.Of(admin.Address)} · {Money.Format(admin.Balance)} · {admin.Tenants}";
    /// <summary>
    /// Trimming spaces and middle dots from both ends drops the empty trailing field when the
    /// agency has no tenants; AdministratorText is not trimmed.
    /// </summary>
    public string AgencyText => $"{agency.ReferenceText} · {Display.Of(agency.Address)} · {Money.Format(agency.Held)} · {agency.Tenants}".Trim(" ·".ToCharArray());
    public string Reason => Suggestion.Reason;
}

public sealed record TotalRow(string Letter, string Label, int Count, decimal Amount)
{
    public string AmountText => Money.Format(Amount);
}

internal static class Display
{
    /// <summary>
    /// Splits on the space character only, collapsing runs and dropping edge spaces, so "  12  High
    /// St " becomes "12 High St"; tabs are kept.
    /// </summary>
    public static string Of(Core.Addresses.PropertyAddress address) => string.Join(' ', address.Raw.Split(' ', StringSplitOptions.RemoveEmptyEntries));
}
