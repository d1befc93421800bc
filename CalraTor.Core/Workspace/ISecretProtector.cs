namespace CalraTor.Core.Workspace;

/// <summary>Seals bytes at rest so that only this user on this PC can open them again.</summary>
public interface ISecretProtector
{
    byte[] Protect(byte[] data);

    /// <exception cref="System.Security.Cryptography.CryptographicException">The bytes cannot be opened here.</exception>
    byte[] Unprotect(byte[] data);
}
