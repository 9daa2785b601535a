/*
 * Checks BodyMasker. A body is masked by the field names given to Create. Field values nested
 * inside string fields are masked too. A body that holds none of the named fields comes back
 * unchanged.
 */
using System.Text.Json.Nodes;
using SYRENO.Providers.Universal.Diagnostics;

namespace SYRENO.Providers.Universal.Tests.Rules;

public sealed class BodyMaskerTests
{
    /// <summary>
    /// First list: partial masking. Second list: full masking. Third list: fields whose string
    /// value holds JSON that is masked in turn.
    /// </summary>
    private static readonly BodyMasker Masker = BodyMasker.Create(["card", "pin"], ["cvv", "card2"], ["inner"]);

    [Fact]
    public void Partial_keeps_four_full_keeps_none_and_a_wrapped_body_is_masked_inside()
    {
        string masked = Masker.Mask("""
            { "Card": "4111111111111111", "pin": "1234", "cvv": 123, "card2": { "n": 1 }, "id": "5555666677778888",
              "inner": "{\"card\":\"5555444433332222\",\"cvv\":\"999\"}" }
            """);

        JsonNode node = JsonNode.Parse(masked)!;
        // "Card" matches "card" regardless of case and keeps its last four digits. The
        // four-character pin comes out as ***. The object under card2 becomes the string ***. The
        // id field is not named and stays as sent.
        Assert.Equal(["***1111", "***", "***", "***", "5555666677778888"],
            new[] { "Card", "pin", "cvv", "card2", "id" }.Select(name => node[name]!.GetValue<string>()));
        // The inner string is parsed, masked by the same lists, and written back compactly.
        Assert.Equal("""{"card":"***2222","cvv":"***"}""", node["inner"]!.GetValue<string>());
    }

    [Fact]
    public void A_body_without_named_fields_is_kept_byte_for_byte()
    {
        // The whitespace and key order must survive, so a body with nothing to mask is returned as
        // the same text. None passes even non-JSON through.
        const string body = "{ \"id\" : \"x\",\n \"inner\": 5 }";
        Assert.Equal(body, Masker.Mask(body));
        Assert.Equal("not json", BodyMasker.None.Mask("not json"));
    }
}
