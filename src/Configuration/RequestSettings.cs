/*
 * Extends the inherited call settings with a read-only list of strings.
 */
namespace SYRENO.Providers.Universal.Configuration
{
    public sealed record RequestSettings : CallSettings
    {
        public IReadOnlyList<string> Stringify { get; init; }

        /// <summary>
        /// Starts Stringify empty rather than null when no initializer sets it.
        /// </summary>
        public RequestSettings() => Stringify = [];
    }
}
