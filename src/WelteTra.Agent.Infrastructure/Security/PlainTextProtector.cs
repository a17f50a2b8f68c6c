namespace WelteTra.Agent.Infrastructure.Security;

/// <summary>
/// NO PROTECTION: passes the bytes through unchanged. Used off Windows, where DPAPI does not exist;
/// the secret file is then only as safe as its folder's permissions.
/// </summary>
public sealed class PlainTextProtector : ISecretProtector
{
    public byte[] Protect(byte[] data) => data;

    public byte[] Unprotect(byte[] data) => data;
}
