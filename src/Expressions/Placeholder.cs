namespace SYRENO.Providers.Universal.Expressions;

/// <summary>
/// One <c>{name}</c> or <c>{name:modifier}</c> reference inside a template
/// field.
/// </summary>
internal readonly record struct Placeholder(string Name, string Modifier)
{
	/// <summary>The placeholder spelled back in template syntax.</summary>
	public override string ToString()
		=> Modifier is not null ? $"{{{Name}:{Modifier}}}" : "{" + Name + "}";
}
