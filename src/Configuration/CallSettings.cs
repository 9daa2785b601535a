/*
 * Base settings for one outbound call: path, verb, content type and the header, query and body
 * maps. The parameterless constructor gives defaults, and the copy constructor backs `with`
 * expressions on derived records.
 */
using SYRENO.Providers.Universal.@internal;

namespace SYRENO.Providers.Universal.Configuration;

public abstract record CallSettings
{
    public string Path { get; init; }

    public string Verb { get; init; }

    public string ContentType { get; init; }

    public IReadOnlyDictionary<string, string> Headers { get; init; }

    public IReadOnlyDictionary<string, string> Query { get; init; }

    public IReadOnlyDictionary<string, string> Body { get; init; }

    /// <summary>
    /// Copies each property by reference, so a copy shares the same dictionary instances as the
    /// original.
    /// </summary>
    protected CallSettings(CallSettings original)
    {
        Path = original.Path;
        Verb = original.Verb;
        ContentType = original.ContentType;
        Headers = original.Headers;
        Query = original.Query;
        Body = original.Body;
    }
    /// <summary>
    /// Defaults are an empty path, "POST", "Json" and the shared empty map for all three
    /// dictionaries.
    /// </summary>
    protected CallSettings()
    {
        Path = string.Empty;
        Verb = "POST";
        ContentType = "Json";
        Headers = Empty.Strings;
        Query = Empty.Strings;
        Body = Empty.Strings;
    }
}
