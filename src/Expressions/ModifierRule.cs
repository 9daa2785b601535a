namespace SYRENO.Providers.Universal.Expressions;

/// <summary>
/// The shape of one modifier: the names it covers and how its value is captured.
/// </summary>
/// <param name="names">
/// Names this modifier materializes.
/// </param>
/// <param name="isTime">
/// Capture a date-time instead of a date.
/// </param>
/// <param name="isQueryCanon">
/// Canonicalize the query value.
/// </param>
internal sealed class ModifierRule(
	IReadOnlyList<string> names, bool isTime = false, bool isQueryCanon = false)
{
	/// <summary>
	/// The names this rule covers, in the order given.
	/// </summary>
	public IReadOnlyList<string> Names { get; } = names;

	public bool IsTime { get; } = isTime;

	public bool IsQueryCanon { get; } = isQueryCanon;

	/// <summary>This rule with extra names appended.</summary>
	public ModifierRule With(params string[] names)
		=> new([.. Names, .. names], IsTime, IsQueryCanon);
}
