/*
 * Tests QueryCanon's two jobs: reading a "pipe" modifier that may name a credential after a plus
 * sign, and building the canonical "name=value|…" string from a query.
 */
using SYRENO.Providers.Universal.Expressions;

namespace SYRENO.Providers.Universal.Tests.Rules;

public sealed class QueryCanonTests
{
    [Theory]
    [InlineData("pipe", true, null)]
    [InlineData("pipe+api_Key1", true, "api_Key1")]
    [InlineData("pipe+", false, null)]
    [InlineData("pipe+a-b", false, null)]
    [InlineData("Pipe", false, null)]
    public void Parses_pipe_and_pipe_with_a_credential(string modifier, bool ok, string? credential)
    {
        Assert.Equal(ok, QueryCanon.TryParse(modifier, out string? read));
        Assert.Equal(credential, read);
    }

    [Fact]
    public void Builds_sorted_pairs_without_empties_the_omitted_key_or_a_carried_credential()
    {
        var query = new Dictionary<string, string> { ["b"] = "2", ["a"] = "1", ["B"] = "0", ["e"] = "", ["SIGN"] = "x", ["key"] = "forged" };
        // Pairs sort ordinally, so "B" comes before "a"; the empty "e" is dropped, "SIGN" is left
        // out although the omitted key is given as "sign", and the carried "key" is replaced by
        // the secret.
        Assert.Equal("B=0|a=1|b=2|key=secret", QueryCanon.Build(query, "sign", "key", "secret"));
        Assert.Equal("B=0|a=1|b=2|key=forged", QueryCanon.Build(query, "sign", null, null));
        // A null query yields an empty string, and an empty secret adds no pair.
        Assert.Equal("", QueryCanon.Build(null, null, "key", ""));
    }
}
