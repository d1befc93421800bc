using System.Security.Cryptography;

namespace CalraTor.Core.Workspace;

/// <summary>A small PIN, stored as a slow hash rather than as typed.</summary>
/// <remarks>
/// <para>A PIN is 4 to 12 ASCII digits.  It is kept as a PBKDF2-HMAC-SHA256 hash
/// with a random salt and the iteration count it was made with.
/// </para>
/// </remarks>
public static class PinLock
{
    private const int Iterations = 210_000;
    private const int HashBytes = 32;

    /// <summary>
    /// IsAsciiDigit rejects digits from other scripts. Length counts UTF-16 chars.
    /// </summary>
    public static bool IsAcceptable(string pin) =>
        pin.Length is >= 4 and <= 12 && pin.All(char.IsAsciiDigit);

    public static PinHash Create(string pin)
    {
        if (!IsAcceptable(pin)) throw new ArgumentException("A PIN is 4 to 12 digits.", nameof(pin));

        // A 16-byte random salt per PIN makes equal PINs hash differently.
        var salt = RandomNumberGenerator.GetBytes(16);
        return new PinHash(
            Salt: Convert.ToBase64String(salt),
            Hash: Convert.ToBase64String(Derive(pin, salt, Iterations)),
            Iterations: Iterations);
    }

    /// <summary>Compares in constant time, so the PIN cannot be timed character by character.</summary>
    public static bool Verify(string pin, PinHash stored)
    {
        ArgumentNullException.ThrowIfNull(stored);
        var expected = Convert.FromBase64String(stored.Hash);
        // The stored salt and iteration count are used, so hashes made with a different Iterations
        // value still verify.
        var actual = Derive(pin, Convert.FromBase64String(stored.Salt), stored.Iterations);
        // FixedTimeEquals also returns false when the lengths differ.
        return CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    private static byte[] Derive(string pin, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(pin, salt, iterations, HashAlgorithmName.SHA256, HashBytes);
}
