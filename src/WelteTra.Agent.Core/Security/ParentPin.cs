using System.Security.Cryptography;
using System.Text;

namespace WelteTra.Agent.Core.Security;

/// <summary>Checks a parent PIN against DevicePolicy.ParentPinHash (lowercase hex SHA-256 of the PIN).</summary>
public static class ParentPin
{
    /// <summary>Compares in constant time, so the time taken tells nothing about the hash.</summary>
    public static bool Verify(string pin, string hash)
    {
        var actual = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pin))).ToLowerInvariant();
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(actual), Encoding.ASCII.GetBytes(hash.Trim().ToLowerInvariant()));
    }
}
