using System.Security.Cryptography;
using System.Text.Json;

namespace CalraTor.Core.Workspace;

/// <summary>The licensee's PIN, name and role, agency logo and signature.</summary>
/// <remarks>
/// <para>One PIN guards the agency logo, the licensee's name and role, and the
/// signature stamped on schedules.  Every write to any of the three asks for it;
/// the signature also has the PIN baked into its encryption, so "by this person
/// and no-one else" is more than a promise about which dialog appeared.
/// </para>
/// </remarks>
public sealed class LicenseeStore
{
    /// <summary>The per-user local folder the licensee's files live in by default.</summary>
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PelmeRen", "CalraTor");

    private const string SettingsFile = "licensee.json";
    private const string LogoFile = "agency-logo.img";
    // AES-GCM under a key derived from the PIN, then wrapped by the protector.
    // Its own salt rather than the PIN hash's.
    private const string SignatureFile = "signature.bin";
    // PBKDF2 rounds that turn the PIN into the signature's key.
    private const int KeyIterations = 210_000;

    private sealed record Stored(
        string? SignatoryName,
        string? SignatoryRole,
        PinHash? Pin,
        string? SignatureSalt);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _folder;
    private readonly ISecretProtector _protector;
    private Stored _stored;

    public LicenseeStore(string folder, ISecretProtector protector)
    {
        _folder = folder;
        _protector = protector;
        _stored = Read();
    }

    public bool HasPin => _stored.Pin is not null;
    /// <summary>
    /// This only checks that the file exists; it may still fail to open.
    /// </summary>
    public bool HasSignature => File.Exists(Path.Combine(_folder, SignatureFile));
    public LicenseeDetails Details => new(_stored.SignatoryName, _stored.SignatoryRole);

    public bool CheckPin(string pin) => _stored.Pin is { } h && PinLock.Verify(pin, h);

    /// <summary>Set the PIN, or change it when one already exists.</summary>
    /// <remarks>
    /// <para>The current PIN must be supplied once one exists: otherwise anyone with
    /// casual access could lock the licensee out by putting their own PIN on it.
    /// </para>
    /// <para>A stored signature is read under the old PIN and sealed again under
    /// the new one, with a fresh salt.
    /// </para>
    /// </remarks>
    public void SetPin(string? currentPin, string newPin)
    {
        if (!PinLock.IsAcceptable(newPin))
            throw new ArgumentException("A PIN is 4 to 12 digits.", nameof(newPin));

        // With no PIN yet, currentPin is ignored.
        byte[]? image = null;
        if (HasPin)
        {
            Demand(currentPin);
            // The image must be opened before the salt changes below, because SignatureKey reads
            // the salt from _stored. With no stored signature there is nothing to carry over.
            image = HasSignature ? ReadSignature(currentPin!) : null;
        }

        // A fresh salt on every PIN change means the new signature key shares no input with the
        // old one.
        _stored = _stored with
        {
            Pin = PinLock.Create(newPin),
            SignatureSalt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)),
        };
        // This persists the new salt before the signature is sealed with it, so the sealed file
        // can be opened after a restart.
        Write();
        // The image was opened under the old key; seal it under the new one.
        if (image is not null) WriteSignature(newPin, image);
    }

    /// <summary>Forget the licensee again, PIN, logo and all.</summary>
    public void Reset()
    {
        // A missing file is not an error for File.Delete, so a partly set-up folder resets too.
        foreach (var name in new[] { SettingsFile, LogoFile, SignatureFile })
            File.Delete(Path.Combine(_folder, name));
        _stored = new Stored(null, null, null, null);
    }

    /// <summary>Sets the licensee's name and role; a blank field is cleared.</summary>
    /// <remarks>
    /// <para>Reading them needs no PIN (<see cref="Details"/>); changing them does.
    /// </para>
    /// </remarks>
    public void SetDetails(string pin, LicenseeDetails details)
    {
        ArgumentNullException.ThrowIfNull(details);
        Demand(pin);
        _stored = _stored with { SignatoryName = Clean(details.SignatoryName), SignatoryRole = Clean(details.SignatoryRole) };
        Write();
    }

    /// <summary>The agency logo as the licensee uploaded it (<see langword="null"/> when never saved).</summary>
    public byte[]? AgencyLogo
    {
        get
        {
            var path = Path.Combine(_folder, LogoFile);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
    }

    /// <param name="image">The logo's raw bytes, or <see langword="null"/> to
    /// remove it.</param>
    public void SetAgencyLogo(string pin, byte[]? image)
    {
        Demand(pin);
        var path = Path.Combine(_folder, LogoFile);
        if (image is null)
        {
            File.Delete(path);
            return;
        }
        WriteAtomic(path, image);
    }

    /// <param name="image">The signature image's bytes, or <see langword="null"/> to remove.</param>
    public void SetSignature(string pin, byte[]? image)
    {
        Demand(pin);
        if (image is null)
        {
            File.Delete(Path.Combine(_folder, SignatureFile));
            return;
        }
        WriteSignature(pin, image);
    }

    /// <summary>The signature bytes behind the PIN (<see langword="null"/> when none).</summary>
    /// <remarks>
    /// <para>Also <see langword="null"/> when the stored envelope cannot be opened.
    /// </para>
    /// </remarks>
    /// <exception cref="WrongPinException">No PIN is held, or the one given is not it.</exception>
    public byte[]? ReadSignature(string pin)
    {
        Demand(pin);
        var path = Path.Combine(_folder, SignatureFile);
        if (!File.Exists(path)) return null;
        try
        {
            var envelope = _protector.Unprotect(File.ReadAllBytes(path));
            // Envelope layout is a 12-byte nonce, a 16-byte tag, then ciphertext, matching the
            // order concatenated in WriteSignature.
            var nonce = envelope.AsSpan(0, AesGcm.NonceByteSizes.MaxSize);
            var tag = envelope.AsSpan(nonce.Length, AesGcm.TagByteSizes.MaxSize);
            var ciphertext = envelope.AsSpan(nonce.Length + tag.Length);
            // GCM adds no padding, so the plaintext is exactly as long as the ciphertext.
            var image = new byte[ciphertext.Length];
            using var aes = new AesGcm(SignatureKey(pin), AesGcm.TagByteSizes.MaxSize);
            // A wrong key or altered bytes make Decrypt throw CryptographicException, which is
            // caught below.
            aes.Decrypt(nonce, ciphertext, tag, image);
            return image;
        }
        catch (CryptographicException)
        {
            // A corrupt or tampered envelope.
            return null;
        }
    }

    private void WriteSignature(string pin, byte[] image)
    {
        // Every seal takes a new random nonce, because GCM must not reuse a nonce under one key.
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        var ciphertext = new byte[image.Length];
        using var aes = new AesGcm(SignatureKey(pin), AesGcm.TagByteSizes.MaxSize);
        aes.Encrypt(nonce, image, ciphertext, tag);

        byte[] body = [.. nonce, .. tag, .. ciphertext];
        WriteAtomic(Path.Combine(_folder, SignatureFile), _protector.Protect(body));
    }

    /// <summary>
    /// Callers pass Demand first, so a PIN exists, and SetPin sets SignatureSalt together with
    /// every PIN. 32 bytes gives an AES-256 key.
    /// </summary>
    private byte[] SignatureKey(string pin) =>
        Rfc2898DeriveBytes.Pbkdf2(pin, Convert.FromBase64String(_stored.SignatureSalt!),
            KeyIterations, HashAlgorithmName.SHA256, 32);

    private void Demand(string? pin)
    {
        // With no PIN, every guarded change is refused, so a PIN must come before details, logo or
        // signature.
        if (!HasPin) throw new WrongPinException("Set a licensee PIN first.");
        // A null PIN is reported as wrong rather than as an argument error.
        if (pin is null || !CheckPin(pin)) throw new WrongPinException("That PIN is not right.");
    }

    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private Stored Read()
    {
        var path = Path.Combine(_folder, SettingsFile);
        if (!File.Exists(path)) return new Stored(null, null, null, null);

        try
        {
            return JsonSerializer.Deserialize<Stored>(File.ReadAllText(path), Json)
                ?? new Stored(null, null, null, null);
        }
        catch (JsonException)
        {
            // An unreadable file starts a fresh licensee.
            return new Stored(null, null, null, null);
        }
    }

    private void Write() =>
        WriteAtomic(Path.Combine(_folder, SettingsFile), JsonSerializer.SerializeToUtf8Bytes(_stored, Json));

    private void WriteAtomic(string path, byte[] bytes)
    {
        // The folder is created on first write; the constructor does not create it.
        Directory.CreateDirectory(_folder);
        // The bytes are staged in a sibling file and then moved over the target. A write that
        // fails partway then leaves the previous file in place.
        var staging = path + ".tmp";
        File.WriteAllBytes(staging, bytes);
        File.Move(staging, path, overwrite: true);
    }
}
