using System.Text.RegularExpressions;

namespace CalraTor.Core.Addresses;

/// <summary>Reads a street address into its parts and its normalised form.</summary>
/// <remarks>
/// The reports write one address many ways: "Unit 3, 12 Smith Street, Nedlands WA 6009",
/// "3/12 SMITH ST NEDLANDS 6009", "U3 12 Smith St". Case, punctuation and spacing are dropped,
/// street types are cut to their abbreviation, every unit form becomes "3/12", and the
/// suburb, state and postcode tail is split off.
/// </remarks>
public static partial class AddressParser
{
    public static PropertyAddress Parse(string? raw)
    {
        var text = raw?.Trim() ?? "";
        return new PropertyAddress(text, Parts(text).Normalised);
    }

    private static readonly Dictionary<string, string> StreetTypes = Types(
        "ST STREET", "RD ROAD", "AVE AVENUE AV", "DR DRIVE DRV", "PL PLACE", "CT COURT CRT",
        "CRES CRESCENT CR CRS", "CL CLOSE", "WAY WY", "LANE LN", "PDE PARADE", "TCE TERRACE TER",
        "HWY HIGHWAY", "BVD BOULEVARD BOULEVARDE BLVD", "CCT CIRCUIT", "GR GROVE", "RISE", "LOOP",
        "ESP ESPLANADE", "MEWS", "VISTA", "GDNS GARDENS", "RTT RETREAT", "APP APPROACH",
        "ENT ENTRANCE", "HTS HEIGHTS", "PROM PROMENADE", "SQ SQUARE", "CHASE", "GLADE", "GATE",
        "GRN GREEN", "BEND", "PKWY PARKWAY", "ROW", "QUAY", "WALK");

    private static readonly Dictionary<string, string> States = new(StringComparer.Ordinal)
    {
        ["WA"] = "WA", ["NSW"] = "NSW", ["VIC"] = "VIC", ["QLD"] = "QLD", ["SA"] = "SA",
        ["TAS"] = "TAS", ["NT"] = "NT", ["ACT"] = "ACT",
    };

    internal sealed record AddressParts(
        string? Unit, string Number, string Street, string? StreetType, string? Suburb, string? State, string? Postcode)
    {
        public string Normalised => string.Join(' ', new[]
        {
            Number.Length == 0 ? null : Unit is null ? Number : Unit + "/" + Number,
            Street, StreetType, Suburb, State, Postcode,
        }.Where(p => !string.IsNullOrEmpty(p)));
    }

    internal static AddressParts Parts(string raw)
    {
        var text = Separators().Replace(Punctuation().Replace(raw.ToUpperInvariant(), " "), m => m.Value.Trim());
        text = Spaces().Replace(text, " ").Trim().Replace("WESTERN AUSTRALIA", "WA", StringComparison.Ordinal);

        var head = Head().Match(text);
        var unit = head.Groups["unit"].Success ? head.Groups["unit"].Value : null;
        var number = head.Success ? head.Groups["number"].Value : "";
        var words = (head.Success ? head.Groups["rest"].Value : text).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();

        string? postcode = null, state = null;
        if (words.Count > 1 && words[^1] is { Length: 4 } last && last.All(char.IsAsciiDigit)) { postcode = last; words.RemoveAt(words.Count - 1); }
        if (words.Count > 1 && States.TryGetValue(words[^1], out var s)) { state = s; words.RemoveAt(words.Count - 1); }

        // The street type is the first type word after at least one word of name, so "St" in
        // "12 St Georges Tce" is read as part of the name rather than as the type.
        var at = words.Count == 0 ? -1 : words.FindIndex(1, w => StreetTypes.ContainsKey(w));
        if (at < 0)
            return new AddressParts(unit, number, string.Join(' ', words), null, null, state, postcode);
        var suburb = string.Join(' ', words.Skip(at + 1));
        return new AddressParts(unit, number, string.Join(' ', words.Take(at)), StreetTypes[words[at]],
            suburb.Length == 0 ? null : suburb, state, postcode);
    }

    private static Dictionary<string, string> Types(params string[] rows)
    {
        var types = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            var names = row.Split(' ');
            foreach (var name in names) types[name] = names[0];
        }
        return types;
    }

    // Anything that is not a letter, digit, slash or hyphen is only punctuation.
    [GeneratedRegex(@"[^A-Z0-9/\-]+")]
    private static partial Regex Punctuation();

    // "3 / 12" and "12 - 14" close up to "3/12" and "12-14".
    [GeneratedRegex(@"\s*[/\-]\s*")]
    private static partial Regex Separators();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    // "UNIT 3 12 ...", "U3 12 ...", "APT 3/12 ..." and "3/12 ..." all give unit 3 and number 12.
    [GeneratedRegex(@"^(?:(?:UNIT|APARTMENT|APT|FLAT|VILLA|SUITE|SHOP|U)\s?(?<unit>\d+[A-Z]?|[A-Z])[/ ]|(?<unit>\d+[A-Z]?|[A-Z])/)?(?<number>\d+[A-Z]?(?:-\d+[A-Z]?)?) (?<rest>.+)$")]
    private static partial Regex Head();
}
