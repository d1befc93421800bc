using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalraTor.Core.Model;

namespace CalraTor.Licensing;

/// <summary>The signed claims of a licence; these are exactly the JWT's payload object.</summary>
public sealed record LicenceClaims(
    string Iss, string Aud, string Sub, string Act, string Dev, long Iat, long Exp, Entitlements Ent);

/// <summary>Verifies a signed licence token against CalraTor's own public keys, and says what it lets you do.</summary>
public static class LicenceToken
{
    /// <summary>Every licence token names this as its audience.</summary>
    public const string Audience = "calrator";

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private sealed record Header(string Alg, string? Kid, string Typ);

    /// <summary>Verifies a token's signature and who it is for, and returns its claims.</summary>
    /// <param name="token">The token to verify.</param>
    /// <param name="publicKeys">The device's own copies of the licensing service's public keys, by name.</param>
    /// <param name="issuer">Who the token must claim to be from.</param>
    /// <param name="deviceHash">This device's hash, which the licence must name: a licence works on one PC.</param>
    /// <exception cref="LicenseException">The token is damaged, unsigned by a known key, or for somewhere else.</exception>
    public static LicenceClaims Verify(
        string token, IReadOnlyDictionary<string, ECDsa> publicKeys, string issuer, string deviceHash)
    {
        ArgumentNullException.ThrowIfNull(token);
        ArgumentNullException.ThrowIfNull(publicKeys);
        var parts = token.Split('.');
        if (parts.Length != 3) throw Invalid("The licence token is damaged.");
        Header? header;
        LicenceClaims? claims;
        byte[] signature;
        try
        {
            // Header and claims are parsed before the signature is checked; nothing from them is
            // trusted until the signature passes.
            header = JsonSerializer.Deserialize<Header>(Base64Url.DecodeFromChars(parts[0]), Json);
            claims = JsonSerializer.Deserialize<LicenceClaims>(Base64Url.DecodeFromChars(parts[1]), Json);
            signature = Base64Url.DecodeFromChars(parts[2]);
        }
        catch (Exception reason) when (reason is JsonException or FormatException)
        {
            throw Invalid("The licence token is damaged.");
        }
        // Only ES256 is accepted and the key is chosen by kid from the device's own set, so a
        // token cannot name its own algorithm or key.
        if (header is null || header.Alg != "ES256" || header.Kid is null ||
            !publicKeys.TryGetValue(header.Kid, out var key))
            throw Invalid("The licence token was not signed by a key this version of CalraTor knows.");
        // The signature covers the encoded text exactly as received, not a re-serialisation of the
        // parsed claims.
        var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        // ES256 signatures are the raw 64-byte r||s form that JWTs use, not DER.
        if (!key.VerifyData(signed, signature,
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            throw Invalid("The licence token's signature is not valid.");
        // Claims are checked after the signature so a damaged token reports the signature failure
        // first.
        if (claims is null || claims.Ent is null) throw Invalid("The licence token is damaged.");
        if (claims.Aud != Audience || claims.Iss != issuer) throw Invalid("The licence token is not for CalraTor.");
        // Device hashes are hex, so case is ignored when comparing.
        if (!String.Equals(claims.Dev, deviceHash, StringComparison.OrdinalIgnoreCase))
            throw Invalid("The licence token belongs to another PC.");
        return claims;
    }

    /// <summary>Signs claims into a compact JWT.</summary>
    public static string Create(LicenceClaims claims, ECDsa privateKey, string kid)
    {
        ArgumentNullException.ThrowIfNull(privateKey);
        // Create and Verify share the Json options, so property names round-trip in camelCase.
        var head = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new Header("ES256", kid, "JWT"), Json));
        var body = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims, Json));
        var signed = Encoding.ASCII.GetBytes(head + "." + body);
        var signature = privateKey.SignData(signed, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return $"{head}.{body}.{Base64Url.EncodeToString(signature)}";
    }

    /// <summary>What a signed, in-date licence lets the operator do right now.</summary>
    public static LicenseState Evaluate(LicenceClaims claims, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(claims);
        var ent = claims.Ent;
        // Dates compare in the PC's local time zone, so ValidTo lasts to the end of that local
        // day.
        var today = DateOnly.FromDateTime(now.LocalDateTime);
        // Contract expiry is checked before the token expiry so the operator sees the renewal
        // message when both apply.
        if (today > ent.ValidTo)
            return new(LicenseStatus.Expired, ent, $"The licence ended on {ent.ValidTo:d MMM yyyy}. Renew it to keep reconciling.");
        // Exp is Unix seconds and bounds how long a token works without a refresh; the message
        // assumes it is set 30 days after Iat.
        if (now.ToUnixTimeSeconds() > claims.Exp)
            return new(LicenseStatus.Expired, ent,
                "CalraTor has not reached the licence service for 30 days. " +
                "Connect to the internet and refresh the licence.");
        if (today < ent.ValidFrom)
            return new(LicenseStatus.Invalid, ent, $"The licence starts on {ent.ValidFrom:d MMM yyyy}.");
        // Seven days is 604,800 seconds since issue; past that the licence still works but warns.
        if (now.ToUnixTimeSeconds() - claims.Iat > TimeSpan.FromDays(7).TotalSeconds)
            return new(LicenseStatus.RefreshOverdue, ent,
                "CalraTor has not reached the licence service for over a week. " +
                "It keeps working until the licence check is 30 days old.");
        // Counts whole days, so ValidTo of 31 March gives ExpiringSoon from 1 March.
        if (ent.ValidTo.DayNumber - today.DayNumber <= 30)
            return new(LicenseStatus.ExpiringSoon, ent, $"The licence ends on {ent.ValidTo:d MMM yyyy}.");
        return new(LicenseStatus.Valid, ent, null);
    }

    private static LicenseException Invalid(string message) => new("invalid_token", message);

    /// <summary>A stable, non-reversible hash of a machine id.</summary>
    public static string DeviceHash(string machineId) =>
        Convert.ToHexStringLower(SHA256.HashData(
            Encoding.UTF8.GetBytes("calrator-device|" + machineId)));
}
