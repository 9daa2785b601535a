/*
 * Checks Predicate.Parse and Matches against a MessageContext built from a JSON body, its raw
 * text, the path /p and an HTTP status. Terms cover status classes, comparisons, containment,
 * lists and presence, joined by and. Text that is not a condition is refused when it is parsed.
 */
using System.Text.Json.Nodes;
using SYRENO.Providers.Universal.Expressions;

namespace SYRENO.Providers.Universal.Tests.Rules;

public sealed class PredicateTests
{
    /// <summary>
    /// The defaults are a body whose code is the text "10.0" and status 200, so most rows vary only
    /// the condition.
    /// </summary>
    private static bool Holds(string when, string body = """{ "code": "10.0", "state": "Paid", "tags": "a,b" }""", int? status = 200)
        => Predicate.Parse(when).Matches(new MessageContext(JsonNode.Parse(body), body, null, null, "/p", status));

    /// <summary>
    /// A status class like 2xx matches any 200-299 status. code == '10.00' holds because both sides
    /// are compared as numbers. Text comparison ignores case, so PAID matches Paid. List items may
    /// be quoted or not. An empty condition always holds.
    /// </summary>
    [Theory]
    [InlineData("http:2xx", true)]
    [InlineData("http:4XX", false)]
    [InlineData("http:200", true)]
    [InlineData("code == '10.00'", true)]   // numeric on both sides
    [InlineData("state == PAID", true)]       // text, ignoring case
    [InlineData("state != failed", true)]
    [InlineData("state contains AI", true)]
    [InlineData("state in [new, 'paid']", true)]
    [InlineData("state in [new, failed]", false)]
    [InlineData("state exists", true)]
    [InlineData("reason exists", false)]
    [InlineData("reason missing", true)]
    [InlineData("http:2xx and state == paid and reason missing", true)]
    [InlineData("http:2xx and state == failed", false)]
    [InlineData("", true)]
    public void Matches_by_its_terms(string when, bool expected) => Assert.Equal(expected, Holds(when));

    [Fact]
    public void Status_terms_never_match_a_message_without_a_status()
    {
        // With a null status, a status term is false rather than an error.
        Assert.False(Holds("http:4xx", status: null));
        Assert.True(Holds("http:4xx", status: 404));
    }

    /// <summary>
    /// Rows: a class with two digits missing, a non-numeric status, in without brackets, an empty
    /// list, the unknown operator is, and a path with an empty segment.
    /// </summary>
    [Theory]
    [InlineData("http:4x")]
    [InlineData("http:abc")]
    [InlineData("state in new")]
    [InlineData("state in []")]
    [InlineData("state is paid")]
    [InlineData("a..b exists")]
    public void Refuses_what_is_not_a_condition(string when)
        => Assert.Throws<TemplateFormatException>(() => Predicate.Parse(when));
}
