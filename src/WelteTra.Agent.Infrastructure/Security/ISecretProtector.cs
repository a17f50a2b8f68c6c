namespace WelteTra.Agent.Infrastructure.Security;

/// <summary>Protects the secret file's bytes at rest.</summary>
public interface ISecretProtector
{
    byte[] Protect(byte[] data);

    byte[] Unprotect(byte[] data);
}
