/*
 * Tests Signatures: HMAC computation under each output encoding and key encoding, RSA and Ed25519
 * signing with verification, and the two comparison helpers. The RSA and Ed25519 cases generate
 * fresh key pairs. Each one signs with the private key and checks that verification succeeds only
 * for the same data and algorithm.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using SYRENO.Providers.Universal.Execution;
using SYRENO.Providers.Universal.Runtime;

namespace SYRENO.Providers.Universal.Tests.Rules;

public sealed class SignatureTests
{
    private const string Data = "what do ya want for nothing?";
    /// <summary>
    /// The expected lower-case hex HMAC-SHA256 digest of Data under the key used below.
    /// </summary>
    private const string Rfc4231 = "5bdcc146bf60754e6a042426089575c75a003f089d2739839dec58b964ec3843";

    [Fact]
    public void Hmac_sha256_matches_the_published_value_for_either_key_encoding()
    {
        Assert.Equal(Rfc4231, Signatures.Compute(SignatureAlgorithm.HmacSha256, SignatureEncoding.HexLower, Data, "Jefe", SigningKeyEncoding.Utf8));
        // The hex key here and the UTF-8 key above are the same bytes, so both give the same
        // digest, only upper-cased.
        Assert.Equal(Rfc4231.ToUpperInvariant(), Signatures.Compute(SignatureAlgorithm.HmacSha256, SignatureEncoding.HexUpper, Data, "4a656665", SigningKeyEncoding.Hex));
        Assert.Equal(Convert.ToBase64String(Convert.FromHexString(Rfc4231)), Signatures.Compute(SignatureAlgorithm.HmacSha256, SignatureEncoding.Base64, Data, "Jefe", SigningKeyEncoding.Utf8));
        // The Static algorithm returns the key text itself as the signature, with no encoding
        // applied.
        Assert.Equal("key", Signatures.Compute(SignatureAlgorithm.Static, SignatureEncoding.HexLower, Data, "key", SigningKeyEncoding.Utf8));
    }

    [Fact]
    public void Rsa_signs_with_the_private_pem_and_verifies_with_the_public_one()
    {
        using var rsa = RSA.Create(2048);
        // The private key is passed as PKCS#8 PEM text, and SigningKeyEncoding.Utf8 is used to
        // read it.
        string signature = Signatures.Compute(SignatureAlgorithm.RsaSha256, SignatureEncoding.Base64, Data, rsa.ExportPkcs8PrivateKeyPem(), SigningKeyEncoding.Utf8);
        string publicKey = rsa.ExportSubjectPublicKeyInfoPem();

        Assert.True(Signatures.Verify(SignatureAlgorithm.RsaSha256, SignatureEncoding.Base64, Data, publicKey, signature));
        Assert.False(Signatures.Verify(SignatureAlgorithm.RsaSha256, SignatureEncoding.Base64, Data + "!", publicKey, signature));
        // A signature made under RsaSha256 does not verify when checked as RsaPkcs1.
        Assert.False(Signatures.Verify(SignatureAlgorithm.RsaPkcs1, SignatureEncoding.Base64, Data, publicKey, signature));
    }

    [Fact]
    public void Ed25519_signs_and_verifies_with_raw_base64_keys()
    {
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        // Both Ed25519 keys are passed as plain Base64 of their raw encoded bytes, not as PEM.
        string publicKey = Convert.ToBase64String(key.GeneratePublicKey().GetEncoded());
        string signature = Signatures.Compute(SignatureAlgorithm.Ed25519, SignatureEncoding.Base64Url, Data, Convert.ToBase64String(key.GetEncoded()), SigningKeyEncoding.Utf8);

        Assert.True(Signatures.Verify(SignatureAlgorithm.Ed25519, SignatureEncoding.Base64Url, Data, publicKey, signature));
        Assert.False(Signatures.Verify(SignatureAlgorithm.Ed25519, SignatureEncoding.Base64Url, "tampered", publicKey, signature));
    }

    /// <summary>
    /// Hex compares case-insensitively, and text that is not valid hex yields false rather than
    /// throwing. Base64 rejects the URL alphabet, and Base64UrlPad accepts a padded produced value
    /// against an unpadded carried one.
    /// </summary>
    [Theory]
    [InlineData(nameof(SignatureEncoding.HexLower), "0aff", "0AFF", true)]
    [InlineData(nameof(SignatureEncoding.HexLower), "0aff", "0afe", false)]
    [InlineData(nameof(SignatureEncoding.HexLower), "0aff", "zz", false)]
    [InlineData(nameof(SignatureEncoding.Base64), "+/8=", "+/8=", true)]
    [InlineData(nameof(SignatureEncoding.Base64), "+/8=", "-_8", false)]
    [InlineData(nameof(SignatureEncoding.Base64Url), "-_8", "-_8", true)]
    [InlineData(nameof(SignatureEncoding.Base64UrlPad), "-_8=", "-_8", true)]
    public void Matches_compares_decoded_bytes_per_encoding(string encoding, string produced, string carried, bool expected)
        => Assert.Equal(expected, Signatures.Matches(Enum.Parse<SignatureEncoding>(encoding), produced, carried));

    [Fact]
    public void Matches_exactly_never_accepts_a_missing_expectation()
    {
        Assert.True(Signatures.MatchesExactly("key", "key"));
        Assert.False(Signatures.MatchesExactly("key", "KEY"));
        // A null expectation never matches, not even an empty carried value; non-null values must
        // match exactly, case included.
        Assert.False(Signatures.MatchesExactly(null, ""));
    }
}
