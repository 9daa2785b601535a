/*
 * Supplies IEntropy from the system through one shared instance, with new GUIDs and integers from
 * the cryptographic RandomNumberGenerator whose upper bounds are exclusive.
 */
namespace SYRENO.Providers.Universal.Runtime;
using System.Security.Cryptography;

sealed class SystemEntropy : IEntropy
{
    public static SystemEntropy Instance { get; } = new();
    public Guid NewGuid() => Guid.NewGuid();
    public int Next(int maxExclusive) => RandomNumberGenerator.GetInt32(maxExclusive);
    public int Next(int minInclusive, int maxExclusive) => RandomNumberGenerator.GetInt32(minInclusive, maxExclusive);
}
