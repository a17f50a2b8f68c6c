using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace WelteTra.Agent.Infrastructure.Security;

/// <summary>Windows DPAPI in machine scope: only this machine can read the secrets back.</summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiProtector : ISecretProtector
{
    public byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine);

    public byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine);
}
