using System.Security.Cryptography;
using System.Text;

namespace CalraTor.Licensing;
/// <summary>The printed licence key: 20 characters of Crockford base32 behind a "BG" prefix, punctuated in fours.</summary>
public static class LicenceKey
{
    /// <remarks>Crockford base32 without I, L, O and U, so a key read from paper cannot be misread.</remarks>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    /// <summary>
    /// Twenty base32 characters carry 100 bits; Normalise rejects any other count, so this also
    /// fixes the printed length.
    /// </summary>
    private const int Length = 20;

    /// <summary>Canonicalises what the licensee typed, or returns null when it is not a key.</summary>
    /// <remarks>Accepts the key with or without punctuation and the "BG" prefix, in any case, and reads
    /// the letters a person would write for the characters that look like them: I and L as 1, O as 0.</remarks>
    public static string? Normalise(string? text)
    {
        if (String.IsNullOrWhiteSpace(text)) return null;
        var value = text.Trim().ToUpperInvariant();
        // The prefix is stripped before digits are read, so "BG" typed without punctuation is
        // never counted toward the 20.
        if (value.StartsWith("BG", StringComparison.Ordinal)) value = value[2..];
        var digits = new StringBuilder(Length);
        foreach (var character in value)
        {
            if (character is ' ' or '-' or '\t') continue;
            // Substitution happens before the alphabet check, so I, L and O pass while U is still
            // rejected.
            var read = character switch { 'I' or 'L' => '1', 'O' => '0', _ => character };
            if (!Alphabet.Contains(read, StringComparison.Ordinal)) return null;
            digits.Append(read);
        }
        if (digits.Length != Length) return null;
        var compact = digits.ToString();
        // Printed as four groups of five, for example "BG-ABCDE-FGHJK-MNPQR-STVWX".
        return $"BG-{compact[..5]}-{compact[5..10]}-{compact[10..15]}-{compact[15..]}";
    }

    /// <summary>A random key, in the printed form.</summary>
    public static string Generate() =>
        Normalise(RandomNumberGenerator.GetString(Alphabet, Length))!;
}
