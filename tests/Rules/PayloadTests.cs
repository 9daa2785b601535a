/*
 * Checks PayloadBuilder, which builds JSON and form bodies from field templates and values, and
 * BodyShapes, which reshapes a received body under a modifier or reads one top-level field from
 * it.
 */
using System.Text.Json.Nodes;
using SYRENO.Providers.Universal.Expressions;

namespace SYRENO.Providers.Universal.Tests.Rules;

public sealed class PayloadTests
{
    [Fact]
    public void Json_body_places_dotted_paths_keeps_raw_null_and_drops_other_empties()
    {
        // Dotted keys nest objects. The number: prefix writes a JSON number. raw:null writes a
        // JSON null, while a plain "null" stays text. Both an empty {empty} and raw:{empty} drop
        // their field.
        var fields = new Dictionary<string, string>
        {
            ["order.id"] = "{id}",
            ["order.amount"] = "number:{sum}",
            ["meta"] = "raw:{meta}",
            ["note"] = "raw:null",
            ["gone"] = "{empty}",
            ["goneRaw"] = "raw:{empty}",
            ["text"] = "null",
        }.ToDictionary(pair => pair.Key, pair => FieldTemplate.Parse(pair.Value));
        var values = new Values(("id", "A1"), ("sum", "5.5"), ("meta", """{"k":1}"""), ("empty", ""));

        // The third argument lists paths, and a listed path such as missing.path that no field
        // fills is passed over. With meta in that list, its raw JSON arrives as a string value,
        // which the check below reads back.
        string json = PayloadBuilder.BuildJson(fields, values, ["meta", "order.id", "missing.path"]);

        Assert.Equal("""{"order":{"id":"A1","amount":5.5},"meta":"{\u0022k\u0022:1}","note":null,"text":"null"}""", json);
        Assert.Equal("""{"k":1}""", JsonNode.Parse(json)!["meta"]!.GetValue<string>());
    }

    [Fact]
    public void Query_and_form_encode_pairs_in_order_and_drop_empties()
    {
        var fields = new Dictionary<string, FieldTemplate> { ["b"] = FieldTemplate.Parse("x y&z"), ["a"] = FieldTemplate.Parse("{empty}"), ["c"] = FieldTemplate.Parse("1") };
        // Pairs keep the dictionary's order b, a, c. The empty a is dropped, and the space and &
        // are percent-encoded as %20 and %26.
        Assert.Equal("b=x%20y%26z&c=1", PayloadBuilder.BuildForm(fields, new Values(("empty", ""))));
    }

    private const string Json = """{ "b": 2, "a": "x y", "c": "", "o": { "k": 1 } }""";

    /// <summary>
    /// A null modifier returns the body as is, flat64 gives Base64 of the bytes, and sha256 gives
    /// the lowercase hex digest. kv sorts keys, skips empty values and writes objects as compact
    /// JSON. values joins the sorted values. query keeps the original order and the empty c. A form
    /// body fed to kv is decoded first: + becomes a space, %21 becomes !, and the empty e is
    /// dropped.
    /// </summary>
    [Theory]
    [InlineData(Json, null, Json)]
    [InlineData("abc", "flat64", "YWJj")]
    [InlineData("abc", "sha256", "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad")]
    [InlineData(Json, "kv", """a=x y&b=2&o={"k":1}""")]
    [InlineData(Json, "values", """x y2{"k":1}""")]
    [InlineData(Json, "query", "b=2&a=x%20y&c=&o=%7B%22k%22%3A1%7D")]
    [InlineData("z=1&a=b+c%21&e=", "kv", "a=b c!&z=1")]
    public void Body_takes_the_shape_its_modifier_names(string body, string? modifier, string expected)
        => Assert.Equal(expected, BodyShapes.Shape(body, modifier));

    /// <summary>
    /// An object comes back as compact JSON and a number as its text. A form value is decoded. An
    /// absent field gives an empty string.
    /// </summary>
    [Theory]
    [InlineData(Json, "o", """{"k":1}""")]
    [InlineData(Json, "b", "2")]
    [InlineData("a=1&b=x+y%21", "b", "x y!")]
    [InlineData(Json, "none", "")]
    public void Field_reads_one_top_level_value_of_json_or_form(string body, string field, string expected)
        => Assert.Equal(expected, BodyShapes.Field(body, field));
}
