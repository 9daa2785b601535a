namespace SYRENO.Providers.Universal.Execution;

using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using SYRENO.Providers.Universal.Runtime;
using static SYRENO.Providers.Universal.Runtime.SignatureAlgorithm;

/// <summary>Produces and checks signatures: HMACs, plain digests, RSA and Ed25519, in their encodings.</summary>
internal static class Signatures
{
    /// <summary>The signature of <paramref name="base"/> under the key, encoded; Static is the key itself.</summary>
    public static string Compute(SignatureAlgorithm algorithm, SignatureEncoding encoding, string @base, string key, SigningKeyEncoding keyEncoding)
    {
        if (algorithm == Static) return key;

        var data = Encoding.UTF8.GetBytes(@base);
        byte[] Secret() => keyEncoding == SigningKeyEncoding.Hex ? Convert.FromHexString(key) : Encoding.UTF8.GetBytes(key);
        var signature = algorithm switch
        {
            HmacSha256 => HMACSHA256.HashData(Secret(), data),
            HmacSha512 => HMACSHA512.HashData(Secret(), data),
            HmacMd5 => HMACMD5.HashData(Secret(), data),
            HmacSha1 => HMACSHA1.HashData(Secret(), data),
            Sha256 => SHA256.HashData(data),
            Sha1 => SHA1.HashData(data),
            Md5 => MD5.HashData(data),
            RsaSha256 or RsaPkcs1 => WithRsa(key, rsa => rsa.SignData(data, Hash(algorithm), RSASignaturePadding.Pkcs1)),
            Ed25519 => Ed(true, key, data).GenerateSignature(),
            _ => throw new ArgumentOutOfRangeException(nameof(algorithm), algorithm, "The algorithm produces no signature."),
        };

        return Encode(signature, encoding);
    }

    /// <summary>Whether both signatures decode to the same bytes, compared in fixed time (hex ignores case).</summary>
    public static bool Matches(SignatureEncoding encoding, string produced, string carried)
        => Decode(produced, encoding) is { } a && Decode(carried, encoding) is { } b && CryptographicOperations.FixedTimeEquals(a, b);

    /// <summary>Whether the carried text is exactly the expected one, compared in fixed time; never for a missing expectation.</summary>
    public static bool MatchesExactly(string? expected, string carried)
        => !string.IsNullOrEmpty(expected)
            && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(carried));

    /// <summary>Whether the carried signature verifies over the base under the public key (RSA PEM or Ed25519).</summary>
    public static bool Verify(SignatureAlgorithm algorithm, SignatureEncoding encoding, string @base, string publicKey, string carried)
    {
        if (Decode(carried, encoding) is not { } signature) return false;

        var data = Encoding.UTF8.GetBytes(@base);
        return algorithm switch
        {
            RsaSha256 or RsaPkcs1 => WithRsa(publicKey, rsa => rsa.VerifyData(data, signature, Hash(algorithm), RSASignaturePadding.Pkcs1)),
            Ed25519 => Ed(false, publicKey, data).VerifySignature(signature),
            _ => false,
        };
    }

    private static HashAlgorithmName Hash(SignatureAlgorithm algorithm)
        => algorithm == RsaSha256 ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA1;

    private static T WithRsa<T>(string pem, Func<RSA, T> use)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        return use(rsa);
    }

    /// <summary>An Ed25519 signer over the data, set up to sign (private key) or to verify (public key).</summary>
    private static Ed25519Signer Ed(bool sign, string key, byte[] data)
    {
        var signer = new Ed25519Signer();
        signer.Init(sign, EdKey(key, sign));
        signer.BlockUpdate(data, 0, data.Length);
        return signer;
    }

    /// <summary>An Ed25519 key from PEM, or from base64 of its raw 32 bytes.</summary>
    private static ICipherParameters EdKey(string key, bool isPrivate)
    {
        if (key.Contains("-----BEGIN", StringComparison.Ordinal))
        {
            return (ICipherParameters)new PemReader(new StringReader(key)).ReadObject();
        }

        var raw = Convert.FromBase64String(key);
        return isPrivate ? new Ed25519PrivateKeyParameters(raw) : new Ed25519PublicKeyParameters(raw);
    }

    private static string Encode(byte[] bytes, SignatureEncoding encoding) => encoding switch
    {
        SignatureEncoding.HexUpper => Convert.ToHexString(bytes),
        SignatureEncoding.Base64 => Convert.ToBase64String(bytes),
        SignatureEncoding.Base64Url => Base64Url.EncodeToString(bytes),
        SignatureEncoding.Base64UrlPad => Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_'),
        _ => Convert.ToHexStringLower(bytes),
    };

    /// <summary>The bytes the text encodes; null when it does not decode.</summary>
    private static byte[]? Decode(string text, SignatureEncoding encoding)
    {
        try
        {
            return encoding switch
            {
                SignatureEncoding.Base64 => Convert.FromBase64String(text),
                SignatureEncoding.Base64Url or SignatureEncoding.Base64UrlPad => Base64Url.DecodeFromChars(text),
                _ => Convert.FromHexString(text),
            };
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
