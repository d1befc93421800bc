using System.Security.Cryptography;

namespace CalraTor.Licensing;

/// <summary>
/// Where to find the licensing service and which keys to trust. Kept out of the client so tests
/// point it at a stub server and a test key pair.
/// </summary>
public sealed record LicensingOptions(Uri BaseAddress, string Issuer, IReadOnlyDictionary<string, ECDsa> PublicKeys)
{
    /// <summary>
    /// Both defaults share this host; tests override them by constructing the record with their own
    /// values.
    /// </summary>
    public const string DefaultIssuer = "https://licensing.example";

    public static readonly Uri DefaultBaseAddress = new("https://licensing.example/api/calrator/v1/");
}
