using System.Text.Json;
using System.Text.Json.Nodes;

namespace SYRENO.Providers.Universal.Expressions;

/// <summary>
/// The body builders: fields bound to their templates over one placeholder
/// source become a query string, a form body or a JSON body.
/// </summary>
internal static class PayloadBuilder
{
	/// <summary>
	/// Percent-encoded <c>key=value</c> pairs joined by <c>&amp;</c> in the
	/// configured field order; <see langword="null"/>-rendered fields are
	/// omitted.
	/// </summary>
	public static string BuildQuery(
		IReadOnlyDictionary<string, FieldTemplate> fields, IPlaceholderSource source)
	{
		ArgumentNullException.ThrowIfNull(fields);

		List<string> pairs = new(fields.Count);
		foreach ((string name, FieldTemplate template) in fields)
		{
			// Fields rendering null drop out entirely, so an all-null field set yields an empty
			// string.
			string? rendered = template.RenderText(source);
			if (rendered is not null)
				pairs.Add(
					Uri.EscapeDataString(name) + "=" +
					Uri.EscapeDataString(rendered));
		}
		return string.Join('&', pairs);
	}

	/// <summary>
	/// The <c>application/x-www-form-urlencoded</c> body — the same encoding
	/// as <see cref="BuildQuery"/>.
	/// </summary>
	public static string BuildForm(
		IReadOnlyDictionary<string, FieldTemplate> fields, IPlaceholderSource source)
		=> BuildQuery(fields, source);

	/// <summary>
	/// The JSON body: each configured field, at its configured (possibly
	/// dotted) path, rendered by its <see cref="FieldTemplate"/>. A raw field
	/// rendering the text <c>null</c> is placed as a JSON null; any other
	/// <see langword="null"/> render is left absent.
	/// </summary>
	/// <param name="fields">field name (or dotted path) to template, in order.</param>
	/// <param name="source">the placeholders a template reads.</param>
	/// <param name="stringify">
	/// Dotted paths whose finished JSON object/array value is replaced by a
	/// JSON string holding that value's text. String, bool and number values
	/// are left unchanged.
	/// </param>
	public static string BuildJson(
		IReadOnlyDictionary<string, FieldTemplate> fields, IPlaceholderSource source,
		IReadOnlyList<string>? stringify = null)
	{
		ArgumentNullException.ThrowIfNull(fields);

		JsonObject root = new();
		foreach ((string name, FieldTemplate template) in fields)
		{
			// A raw field whose text is exactly "null" becomes an explicit JSON null, so the key
			// is still present; every other null render leaves the key out.
			if (template.Kind == FieldKind.Raw &&
				string.Equals(template.RenderText(source), "null", StringComparison.Ordinal))
				Place(root, name, null);
			else
			{
				JsonNode? node = template.RenderNode(name, source);
				if (node is not null) Place(root, name, node);
			}
		}
		// Stringify runs only after all fields are placed, so a cast path sees the finished
		// object, including parts added by later dotted fields.
		foreach (string cast in stringify ?? [])
			Stringify(root, cast);
		return root.ToJsonString(BodyOptions);
	}

	/// <summary>
	/// Re-cast the node at the dotted path as its own JSON text,
	/// as a STRING node. Already-string and bool/number nodes are left as
	/// they are.
	/// </summary>
	private static void Stringify(JsonObject root, string name)
	{
		int dot = name.IndexOf('.', StringComparison.Ordinal);
		if (dot < 0)
		{
			JsonNode? node = root[name];
			// Only objects and arrays are recast; a missing node or a scalar value is left as is.
			if (node is not null and not JsonValue)
				root[name] = JsonValue.Create(node.ToJsonString(BodyOptions));
			return;
		}

		// A missing or non-object segment ends the walk without error, so an unmatched cast path
		// is ignored.
		if (root[name[..dot]] is JsonObject child)
			Stringify(child, name[(dot + 1)..]);
	}

	/// <summary>
	/// Web defaults with no indenting give compact camel-case output for both the body and each
	/// stringified part.
	/// </summary>
	private static readonly JsonSerializerOptions BodyOptions = new(JsonSerializerDefaults.Web)
	{
		WriteIndented = false
	};

	/// <summary>
	/// Put (or replace) the value at the dotted path, reusing an object
	/// another field already opened.
	/// </summary>
	private static void Place(JsonObject root, string name, JsonNode? value)
	{
		int dot = name.IndexOf('.', StringComparison.Ordinal);
		if (dot < 0)
		{
			root[name] = value;
			return;
		}

		string head = name[..dot], rest = name[(dot + 1)..];
		// A scalar already at the head is overwritten by a new object, so the later field in order
		// wins over the earlier one.
		if (root[head] is not JsonObject child)
			root[head] = child = new JsonObject();
		Place(child, rest, value);
	}
}
