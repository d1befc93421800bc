using System.Text.RegularExpressions;

namespace CalraTor.Core;

/// <summary>Reads a lease's tenant party names into independent people.</summary>
/// <remarks>
/// <para>Party tags in round brackets and numeric suffixes such as <c>_1</c> are
/// dropped, and the spaces around a hyphen are closed up.  "&amp;", "AND", commas,
/// semicolons and slashes separate one person from the next.
/// </para>
/// <para>Within a person only letters and hyphens count.  A hyphenated name is kept
/// both joined and as its parts.  Single letters and company or title words are
/// left out.
/// </para>
/// </remarks>
public static partial class TenantNames
{
    // Words that name a company, a trust or a title rather than a person.
    private static readonly HashSet<string> Noise = new(StringComparer.Ordinal)
    {
        "PTY", "LTD", "LIMITED", "ATF", "THE", "TRUST", "TRUSTEE", "AS",
        "MR", "MRS", "MS", "MISS", "DR",
    };

    /// <summary>The people one tenant entry is made of.</summary>
    public static IReadOnlyList<IReadOnlySet<string>> People(string? names)
    {
        if (string.IsNullOrWhiteSpace(names)) return [];

        // Upper-casing first lets the AND pattern and the ordinal, upper-case Noise set match
        // whatever case was typed.
        var text = names.ToUpperInvariant();
        // Tags are replaced with a space, not removed, so the words on either side do not run
        // together.
        text = Tag().Replace(text, " ");            // party tags such as (_1 and _2
        // This must run before the split on spaces. Otherwise "A - B" becomes three tokens and the
        // two halves are never joined.
        text = HyphenGap().Replace(text, "-");      // "A -B" and "A - B" become "A-B"
        text = AndWord().Replace(text, ",");        // the form writes both & and AND

        var people = new List<IReadOnlySet<string>>();
        foreach (var entry in text.Split([',', ';', '/'], StringSplitOptions.RemoveEmptyEntries))
        {
            var words = new HashSet<string>(StringComparer.Ordinal);
            foreach (var token in entry.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var word = Letters(token);
                if (word.Length == 0) continue;
                // The joined form is always kept, and the parts too when hyphenated. "SMITH-JONES"
                // gives SMITHJONES, SMITH and JONES, so it matches either surname alone.
                AddWord(words, word.Replace("-", "", StringComparison.Ordinal)); // the hyphenated word joined
                if (word.Contains('-', StringComparison.Ordinal))
                    foreach (var part in word.Split('-', StringSplitOptions.RemoveEmptyEntries))
                        AddWord(words, part);                                    // and each part on its own
            }
            // An entry holding only initials or noise words, such as "MR J", adds no person and
            // counts on neither side.
            if (words.Count > 0) people.Add(words);
        }
        return people;
    }

    /// <summary>Whether two tenancies list the same people.</summary>
    public static TenantMatch Compare(string? a, string? b)
    {
        var left = People(a);
        var right = People(b);
        // A blank or noise-only side is NotAvailable rather than None, so missing data is not read
        // as a mismatch.
        if (left.Count == 0 || right.Count == 0) return TenantMatch.NotAvailable;

        // One word in common is enough to pair two people. Both directions are counted: "ANN LEE &
        // BO CHAN" against "ANN LEE" gives hits 1 of 2, so Some.
        var hits = left.Count(p => right.Any(q => p.Overlaps(q)));
        if (hits == 0) return TenantMatch.None;

        var back = right.Count(q => left.Any(p => p.Overlaps(q)));
        return hits == left.Count && back == right.Count ? TenantMatch.All : TenantMatch.Some;
    }

    // Single letters and noise words are not names.
    private static void AddWord(HashSet<string> words, string word)
    {
        if (word.Length >= 2 && !Noise.Contains(word)) words.Add(word);
    }

    // Keeps the form's own spelling but drops everything that is not a letter
    // or a hyphen joining two of them: quotes, superscripts and stray digits.
    private static string Letters(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var c in s)
            if (char.IsLetter(c) || c == '-') sb.Append(c);
        // An edge hyphen, or a token that was only "-", trims away, leaving the empty word that is
        // skipped below.
        return sb.ToString().Trim('-');
    }

    // A party tag, round-bracketed or the bare numeric _1.
    [GeneratedRegex(@"\([^)]*\)|_\d+\b")]
    private static partial Regex Tag();

    [GeneratedRegex(@"\s*-\s*")]
    private static partial Regex HyphenGap();

    // The form writes "&" and "AND" interchangeably to join two tenants.
    [GeneratedRegex(@"&|\bAND\b")]
    private static partial Regex AndWord();
}

/// <summary>How far two tenancies' tenant names agree; NotAvailable when either side has none.</summary>
public enum TenantMatch { All, Some, None, NotAvailable }
