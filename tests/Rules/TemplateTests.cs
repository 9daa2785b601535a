/*
 * Tests the expression types. ValueTemplate fills {name:modifier} placeholders from a source.
 * ValueSelector reads paths from a MessageContext's JSON body, headers, query, method facts and
 * path. MessageTemplate is either one selector or a braced text. FieldTemplate renders a JSON node
 * of the kind its prefix names. Valid input is checked for the expected output, and malformed
 * input for a TemplateFormatException.
 */
using System.Text.Json.Nodes;
using SYRENO.Providers.Universal.Expressions;

namespace SYRENO.Providers.Universal.Tests.Rules;

public sealed class TemplateTests
{
    private const string Body = """{ "data": { "items": [ { "id": "a" }, { "id": 7, "ok": true } ], "sum": 12.50 }, "top": [ [ "x", "y" ] ] }""";

    /// <summary>
    /// The context holds the parsed body and its raw text, one header, one query value, a path and
    /// the method facts.
    /// </summary>
    private static MessageContext Message() => new(JsonNode.Parse(Body), Body,
        new Dictionary<string, string> { ["X-Trace"] = "t-1" }, new Dictionary<string, string> { ["ref"] = "r-9" }, "/cb/1",
        method: new MethodFacts("CODE", "card", "RUB", "Card", "main"));

    [Fact]
    public void Value_template_fills_placeholders_and_keeps_literal_braces()
    {
        // A doubled brace is a literal, and each placeholder keeps the modifier after its colon,
        // in template order.
        var template = ValueTemplate.Parse("{{id}}={id:upper}/{time:unix+1h}");
        Assert.Equal([new Placeholder("id", "upper"), new Placeholder("time", "unix+1h")], template.Placeholders);
        Assert.Equal("{id}=A1/T", template.Render(new Values(("id", "A1"), ("time", "T"))));
        Assert.Equal("plain", ValueTemplate.Parse("plain").Render(new Values()));
    }

    [Fact]
    public void Value_template_render_names_the_placeholder_it_lacks()
    {
        // The exception message names the placeholder as it was written, modifier included.
        var error = Assert.Throws<InvalidOperationException>(() => ValueTemplate.Parse("a{id}{sum:minor}").Render(new Values(("id", "1"))));
        Assert.Contains("{sum:minor}", error.Message);
    }

    /// <summary>
    /// The cases are a stray closing brace, an unclosed one, a nested opening brace and a blank
    /// name.
    /// </summary>
    [Theory]
    [InlineData("a}b")]
    [InlineData("{a")]
    [InlineData("{a{b}")]
    [InlineData("x{ }")]
    public void Value_template_refuses_unbalanced_braces(string text)
        => Assert.Throws<TemplateFormatException>(() => ValueTemplate.Parse(text));

    /// <summary>
    /// Numbers keep their raw text ("12.50", not 12.5) and objects come back as compact JSON. An
    /// index past the end, or a step into a number, gives null. Header names match
    /// case-insensitively, and method facts are read by property name.
    /// </summary>
    [Theory]
    [InlineData("data.items[1].id", "7")]
    [InlineData("data.sum", "12.50")]
    [InlineData("data.items[0]", """{"id":"a"}""")]
    [InlineData("top[0][1]", "y")]
    [InlineData("data.items[5].id", null)]
    [InlineData("data.sum.x", null)]
    [InlineData("header.x-trace", "t-1")]
    [InlineData("query.ref", "r-9")]
    [InlineData("method.DetailsType", "Card")]
    [InlineData("path", "/cb/1")]
    public void Selector_reads_each_part_of_a_message(string selector, string? expected)
        => Assert.Equal(expected, ValueSelector.Parse(selector).Read(Message()));

    [Theory]
    [InlineData(" ")]
    [InlineData("a..b")]
    [InlineData("a[x]")]
    [InlineData("a[0]b")]
    [InlineData("a]")]
    [InlineData("header.")]
    [InlineData("method.Nope")]
    public void Selector_refuses_a_bad_path(string text)
        => Assert.Throws<TemplateFormatException>(() => ValueSelector.Parse(text));

    [Fact]
    public void Message_template_is_one_selector_without_braces_and_a_text_with_them()
    {
        // Without braces a missing path gives null; inside a braced text the same miss renders as
        // empty, as in "7-t-1-".
        Assert.Equal("a", MessageTemplate.Parse("data.items[0].id").Render(Message()));
        Assert.Null(MessageTemplate.Parse("data.none").Render(Message()));
        Assert.Equal("7-t-1-", MessageTemplate.Parse("{data.items[1].id}-{header.X-Trace}-{data.none}").Render(Message()));
    }

    [Fact]
    public void Field_template_writes_the_kind_its_prefix_names()
    {
        var values = new Values(("sum", "12.50"), ("flag", "true"), ("json", """{"k":[1]}"""), ("empty", ""));
        // "number:" and "bool:" write JSON literals, "raw:" parses the text as JSON, and no prefix
        // writes a string. An empty value gives no node. A value that does not fit its kind
        // throws, and the message names the field in quotes.
        JsonNode? Node(string text) => FieldTemplate.Parse(text).RenderNode("f", values);

        Assert.Equal("12.50", Node("number:{sum}")!.ToJsonString());
        Assert.Equal("true", Node("bool:{flag}")!.ToJsonString());
        Assert.Equal("""{"k":[1]}""", Node("raw:{json}")!.ToJsonString());
        Assert.Equal("\"12.50\"", Node("{sum}")!.ToJsonString());
        Assert.Null(Node("number:{empty}"));
        Assert.Contains("'f'", Assert.Throws<InvalidOperationException>(() => Node("number:{flag}")).Message);
        Assert.Throws<InvalidOperationException>(() => Node("bool:{sum}"));
        Assert.Throws<InvalidOperationException>(() => Node("raw:{sum}x"));
    }
}
