using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace SYRENO.Providers.Universal.Configuration;

internal static class DefinitionBase
{
    /// <summary>The key naming the definition that a provider definition copies.</summary>
    public const string Key = "Base";

    /// <summary>The key listing paths of the base that a copy leaves out.</summary>
    public const string DropKey = "Drop";

    /// <summary>Prefix of a secret reference in a configuration value.</summary>
    private const string SecretPrefix = "$secret:";

    /// <summary>
    /// Resolves a definition that names a base: the base's entries are merged under the
    /// definition's own, minus what the definition drops, into a section at the definition's path.
    /// A definition without a base is returned as it is.
    ///
    /// Every way of being wrong about "Base" is reported here and not below it.
    /// </summary>
    public static bool TryResolve(
        IConfigurationSection definition,
        IConfiguration providers,
        out IConfigurationSection resolved,
        out string? problem)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(providers);

        resolved = definition;
        problem = null;

        string? baseName = definition[Key]?.Trim();
        // A Base that has children is a section, not a name, and this is checked before the null
        // test because such a key reads as null.
        if (definition.GetSection(Key).GetChildren().Any())
        {
            problem = definition.Path + ":" + Key + " must be the section name of one definition.";
            return false;
        }

        if (baseName is null)
        {
            if (definition.GetSection(DropKey).Exists())
            {
                problem =
                    definition.Path + ":" + DropKey + " needs " + Key + ": there is nothing to drop from.";
                return false;
            }

            return true;
        }

        string at = definition.Path + ":" + Key;

        if (baseName.Length == 0)
        {
            problem = at + " is empty: name the definition this one is a copy of, or drop the key.";
            return false;
        }

        if (baseName.Equals(definition.Key, StringComparison.OrdinalIgnoreCase))
        {
            problem = at + " '" + baseName + "' names the definition itself.";
            return false;
        }

        IConfigurationSection source = providers.GetSection(baseName);
        // A section with no Code is treated as not being a provider definition, and this also
        // covers a name that is missing entirely.
        if (string.IsNullOrWhiteSpace(source["Code"]))
        {
            problem = at + " '" + baseName + "' is not a provider definition.";
            return false;
        }

        // A base must be a plain definition, so chains deeper than one level and two-name cycles
        // are refused.
        string? above = source[Key]?.Trim();
        if (above is not null || source.GetSection(Key).GetChildren().Any())
        {
            problem = above is not null && above.Equals(definition.Key, StringComparison.OrdinalIgnoreCase)
                ? at + " '" + baseName + "' is a copy of " + definition.Key + " itself: the two names make a cycle."
                : at + " '" + baseName + "' is itself a copy of '" + above + "': a base is a plain definition, one level only.";
            return false;
        }

        if (!TryReadDrops(definition, source, out HashSet<string> drops, out problem))
            return false;

        var entries = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var rewrite = new Rewrite(baseName, definition.Key);
        Merge(source, definition, Schema, definition.Path, entries, rewrite, drops, top: true);

        // The merged entries are rebuilt under the same path, so callers read the resolved section
        // just like the original.
        resolved = new ConfigurationBuilder()
            .AddInMemoryCollection(entries)
            .Build()
            .GetSection(definition.Path);
        return true;
    }

    /// <summary>
    /// Reads the drop list: each entry is a path of the base that the copy leaves out.
    ///
    /// A typo must not look like the copy works, and a path the base never had says so instead of
    /// vanishing without effect.
    /// </summary>
    private static bool TryReadDrops(
        IConfigurationSection definition,
        IConfigurationSection source,
        out HashSet<string> drops,
        out string? problem)
    {
        drops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        problem = null;

        string at = definition.Path + ":" + DropKey;
        IConfigurationSection section = definition.GetSection(DropKey);
        if (section.Value is not null)
        {
            problem = at + " must be a list of paths of the base.";
            return false;
        }

        foreach (IConfigurationSection option in section.GetChildren())
        {
            string? value = option.Value?.Trim();
            if (option.GetChildren().Any() || string.IsNullOrEmpty(value))
            {
                problem = at + ":" + option.Key + " must be a path of the base, such as Payin:Callback:StatusMap.";
                return false;
            }

            string[] segments = value.Split(':');
            if (segments.Any(string.IsNullOrWhiteSpace))
            {
                problem = at + ":" + option.Key + " '" + value + "' has an empty segment.";
                return false;
            }

            if (Own.Contains(segments[0]))
            {
                problem = at + ":" + option.Key + " '" + value + "' is under " + segments[0]
                    + ", which a copy never takes from its base.";
                return false;
            }

            Shape shape = Schema;
            // Only the parent segments are checked. The last segment may name a whole value or
            // list, but nothing may point inside one.
            foreach (string segment in segments[..^1])
            {
                shape = shape.Child(segment);
                if (shape.Replaces)
                {
                    problem = at + ":" + option.Key + " '" + value
                        + "' goes inside a value or a list: a list is dropped or written whole.";
                    return false;
                }
            }

            // A drop is checked against the base, so a misspelt path fails here instead of doing
            // nothing.
            if (!source.GetSection(value).Exists())
            {
                problem = at + ":" + option.Key + " '" + value + "' is not in the base " + source.Key
                    + ": nothing to drop.";
                return false;
            }

            // The drop is stored under the definition's path because Merge and Copy compare it
            // against target paths.
            drops.Add(definition.Path + ":" + value);
        }

        return true;
    }

    /// <summary>
    /// Writes the definition's own entries over the inherited ones. A node the definition holds is
    /// merged child by child only where the shape allows it; otherwise the definition's node is
    /// taken whole. Inherited nodes the definition lacks are copied with their secret references
    /// rewritten.
    /// </summary>
    private static void Merge(
        IConfigurationSection? inherited,
        IConfigurationSection own,
        Shape shape,
        string target,
        Dictionary<string, string?> entries,
        Rewrite secrets,
        HashSet<string> drops,
        bool top)
    {
        // Dropped children of the base are removed here, so neither the merge nor the copy can
        // bring them back.
        Dictionary<string, IConfigurationSection> below = inherited?
            .GetChildren()
            .Where(child => !drops.Contains(target + ":" + child.Key))
            .ToDictionary(child => child.Key, StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, IConfigurationSection>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, IConfigurationSection> mine = own
            .GetChildren()
            .ToDictionary(child => child.Key, StringComparer.OrdinalIgnoreCase);

        foreach ((string key, IConfigurationSection section) in mine)
        {
            string at = target + ":" + key;
            Shape child = shape.Child(key);
            // Top-level own keys, keys the base lacks, scalar values and lists are written whole
            // without any rewrite. Only a shape that merges and is present on both sides is walked
            // further.
            if (top && Own.Contains(key)
                || !below.TryGetValue(key, out IConfigurationSection? under)
                || section.Value is not null
                || child.Replaces
                || !child.Merges(under, section))
            {
                // A node the definition holds is its own text, so it gets no secret rewrite and no
                // drops.
                Copy(section, at, entries, null, null);
            }
            else
            {
                Merge(under, section, child, at, entries, secrets, drops, top: false);
            }
        }

        // Inherited nodes that the definition lacks are copied with their secret references
        // rewritten. Top-level keys in Own are never inherited.
        foreach ((string key, IConfigurationSection section) in below)
        {
            if (mine.ContainsKey(key)) continue;
            if (top && Own.Contains(key)) continue;

            Copy(section, target + ":" + key, entries, secrets, drops);
        }

        // An intermediate node left with no children on either side is still written as a null
        // entry, so the section at this path still exists after the rebuild.
        if (!top && below.Count == 0 && mine.Count == 0)
            entries[target] = null;
    }

    private static void Copy(
        IConfigurationSection node,
        string target,
        Dictionary<string, string?> entries,
        Rewrite? rewrite,
        HashSet<string>? drops)
    {
        var children = node
            .GetChildren()
            .Where(child => drops is null || !drops.Contains(target + ":" + child.Key))
            .ToList();

        if (children.Count == 0)
        {
            entries[target] = rewrite is null || node.Value is null ? node.Value : rewrite.Apply(node.Value);
            return;
        }

        foreach (IConfigurationSection child in children)
            Copy(child, target + ":" + child.Key, entries, rewrite, drops);
    }

    /// <summary>Top-level keys a copy never takes from its base.</summary>
    private static readonly HashSet<string> Own = new(StringComparer.OrdinalIgnoreCase)
    {
        "Base",
        "Drop",
        "Code",
        "DisplayName",
        "Enabled",
        "Firms",
        "Firm",
        "PaymentMethods",
        "MethodGroups",
        "BankCodes",
        "BankNames",
        "MobileOperators",
    };

    private static readonly Shape Schema = Shape.Of(typeof(ProviderSettings));

    /// <summary>
    /// Prefix-local rewrites of secret references while copying a base into a definition.
    ///
    /// The Ngenius base calls its key "Ngenius:ApiKey" and Adyen calls it "Adyen:ApiKey". Copying a
    /// reference such as "$secret:Ngenius:ApiKey" verbatim would then read the wrong environment
    /// variable. The rewrite belongs to this copy, not to either provider: only the two definitions
    /// that are named here change their prefix, and a value that does not start with the base's own
    /// prefix is local and left alone.
    /// </summary>
    private sealed class Rewrite
    {
        private readonly string _from;
        private readonly string _to;

        public Rewrite(string from, string to)
        {
            _from = SecretPrefix + from + ":";
            _to = SecretPrefix + to + ":";
        }

        /// <summary>
        /// Only a value that begins with the base's own prefix is rewritten. With base Ngenius and
        /// copy Adyen, "$secret:ngenius:ApiKey" becomes "$secret:Adyen:ApiKey" and
        /// "$secret:Other:X" stays as it is.
        /// </summary>
        public string Apply(string value)
        {
            return value.StartsWith(_from, StringComparison.OrdinalIgnoreCase)
                ? _to + value[_from.Length..]
                : value;
        }
    }

    /// <summary>
    /// The shape of provider settings, read once from the model.
    ///
    /// Merging needs to know what a node IS once its key is decided to be the definition's own: a
    /// mapping can be merged child by child, a value is replaced by a present one, and a list is
    /// never merged, because inventing an element from a base's would invent a fan-out that was
    /// never asked for.
    ///
    /// An unknown node is a loose mapping.
    /// </summary>
    private sealed class Shape
    {
        private static readonly Shape Value = new Shape(ShapeKind.Value);
        private static readonly Shape List = new Shape(ShapeKind.List);
        private static readonly Shape Loose = new Shape(ShapeKind.Loose);

        private static readonly Dictionary<Type, Shape> Known = new();

        private readonly ShapeKind _kind;
        private Dictionary<string, Shape>? _fields;
        private Shape? _values;

        private Shape(ShapeKind kind)
        {
            _kind = kind;
        }

        /// <summary>What the binder takes whole instead of combining with the base.</summary>
        public bool Replaces => _kind is ShapeKind.Value or ShapeKind.List;

        public static Shape Of(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;

            if (type == typeof(string) || type.IsPrimitive || type.IsEnum || type == typeof(decimal))
                return Value;

            // A map or record is registered before its children are read, so a type that refers to
            // itself ends at the cached shape and does not recurse forever.
            if (Known.TryGetValue(type, out Shape? known))
                return known;

            Type? valueType = DictionaryValueType(type);
            if (valueType is not null)
            {
                var map = new Shape(ShapeKind.Map);
                Known[type] = map;
                map._values = Of(valueType);
                return map;
            }

            // This test runs after the dictionary check because a string-keyed dictionary is also
            // IEnumerable and must be treated as a map.
            if (typeof(System.Collections.IEnumerable).IsAssignableFrom(type))
                return List;

            var record = new Shape(ShapeKind.Record) { _fields = new Dictionary<string, Shape>(StringComparer.OrdinalIgnoreCase) };
            Known[type] = record;
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
                record._fields[property.Name] = Of(property.PropertyType);
            return record;
        }

        public Shape Child(string key)
        {
            return _kind switch
            {
                ShapeKind.Map => _values!,
                ShapeKind.Record => _fields!.GetValueOrDefault(key, Loose),
                _ => Loose,
            };
        }

        /// <summary>Whether a node that is in both sections is combined rather than replaced.</summary>
        /// <remarks>
        /// A loose mapping is combined only when it holds children in both sections. A record or a
        /// map is combined whenever the node is in both.
        /// </remarks>
        public bool Merges(IConfigurationSection below, IConfigurationSection own)
        {
            // A loose node is combined only when both sides have children; if either side is a
            // plain value, the definition's node replaces it.
            return _kind != ShapeKind.Loose || below.GetChildren().Any() && own.GetChildren().Any();
        }

        private static Type? DictionaryValueType(Type type)
        {
            // An interface type does not list itself among its interfaces, so it is added to the
            // candidates.
            IEnumerable<Type> candidates = type.IsInterface
                ? type.GetInterfaces().Append(type)
                : type.GetInterfaces();
            foreach (Type candidate in candidates)
            {
                if (candidate.IsGenericType
                    && candidate.GetGenericTypeDefinition() == typeof(IReadOnlyDictionary<,>)
                    && candidate.GetGenericArguments()[0] == typeof(string))
                {
                    return candidate.GetGenericArguments()[1];
                }
            }

            return null;
        }
    }

    private enum ShapeKind
    {
        Value,
        List,
        Map,
        Record,
        Loose
    }
}
