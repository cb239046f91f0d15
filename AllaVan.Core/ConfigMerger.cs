/*
 * Performs a three-way merge of one configuration file from a baseline, a local and a published
 * copy, picking JSON, TOML or Java-style properties handling by extension, and can also check that
 * a single file parses. Each key follows one rule: if the local value still equals the baseline
 * the published one wins, if only the local side changed or both sides agree the local one wins,
 * and any other conflict keeps the published value. Absence counts as a value, so a deletion on
 * one side carries over like an edit. For JSON and TOML, objects or tables changed on both sides
 * are merged key by key recursively. Output keeps the published file's layout where the format
 * allows: JSON is re-serialized, TOML is merged into the published table and verified by
 * reparsing, and properties lines are rewritten only where the chosen value differs.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Tomlyn;
using Tomlyn.Model;
using Tomlyn.Parsing;
using Tomlyn.Syntax;
using Tomlyn.Serialization;

namespace AllaVan.Core;

public static class ConfigMerger
{
    /// <summary>
    /// Decoding with this instance throws on invalid byte sequences instead of substituting
    /// replacement characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// Only the extension of the path matters, compared case-insensitively; any other extension
    /// throws InvalidDataException.
    /// </summary>
    public static byte[] Merge(string path, byte[] baseline, byte[] local, byte[] published)
    {
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".toml":
                return MergeToml(baseline, local, published);
            case ".json":
            {
                // All three inputs are parsed before the byte shortcut, so malformed input throws
                // even when the bytes alone would let one side pass through unchanged.
                JsonNode before = ParseJson(baseline), ours = ParseJson(local), theirs = ParseJson(published);
                var unchanged = Unchanged(baseline, local, published);
                if (unchanged is not null) return unchanged;
                // A merged result is re-serialized with indentation, so comments and trailing
                // commas tolerated on input do not survive; a final newline is added.
                return Utf8.GetBytes(MergeNode(before, ours, theirs).ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");
            }
            case ".properties":
            {
                Document before = ParseProperties(baseline), ours = ParseProperties(local), theirs = ParseProperties(published);
                var unchanged = Unchanged(baseline, local, published);
                if (unchanged is not null) return unchanged;
                // Holds every key seen in any input, with null meaning the key is removed from the
                // output.
                var selected = new Dictionary<string, Value?>(StringComparer.Ordinal);
                foreach (var key in before.Values.Keys.Concat(ours.Values.Keys).Concat(theirs.Values.Keys).Distinct(StringComparer.Ordinal))
                {
                    before.Values.TryGetValue(key, out var baseValue);
                    ours.Values.TryGetValue(key, out var ourValue);
                    theirs.Values.TryGetValue(key, out var theirValue);
                    // Example: baseline a=1, local a=2, published a=1 gives 2; baseline a=1, local
                    // a=2, published a=3 is a conflict and gives 3; a key in baseline and
                    // published but deleted locally gives null.
                    selected[key] = Equal(ourValue, baseValue) ? theirValue : Equal(theirValue, baseValue) || Equal(ourValue, theirValue) ? ourValue : theirValue;
                }
                // The published document supplies line order, comments and blank lines for the
                // output.
                return Utf8.GetBytes(RenderProperties(theirs, selected));
            }
            default:
                throw new InvalidDataException("Only JSON, TOML and properties configuration files can be merged.");
        }
    }

    /// <summary>
    /// Parse results are discarded; malformed contents throw InvalidDataException, while invalid
    /// UTF-8 surfaces as the decoder's own exception.
    /// </summary>
    public static void Validate(string path, byte[] contents)
    {
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".json": ParseJson(contents); break;
            case ".toml": ParseToml(contents, new() { MaxDepth = 128, DuplicateKeyHandling = TomlDuplicateKeyHandling.Error }); break;
            case ".properties": ParseProperties(contents); break;
            default: throw new InvalidDataException("Unsupported merge configuration format.");
        }
    }

    /// <summary>
    /// Byte-for-byte shortcut: local equal to baseline returns the published bytes, published equal
    /// to baseline returns the local bytes, identical sides return either; null means a real merge
    /// is needed, and a null baseline skips the first two checks.
    /// </summary>
    private static byte[]? Unchanged(byte[]? baseline, byte[] local, byte[] published)
    {
        if (baseline is not null && local.AsSpan().SequenceEqual(baseline)) return published;
        if (baseline is not null && published.AsSpan().SequenceEqual(baseline)) return local;
        return local.AsSpan().SequenceEqual(published) ? published : null;
    }

    /// <summary>
    /// A null input becomes an empty object, so a missing baseline merges as if every key were
    /// newly added.
    /// </summary>
    private static JsonNode ParseJson(byte[]? data)
    {
        if (data is null) return new JsonObject();
        string text = Text(data);
        var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip, MaxDepth = 128 };
        // A document that is just the literal null parses to a null node and is rejected here.
        return JsonNode.Parse(text, new JsonNodeOptions(), options) ?? throw new InvalidDataException("Configuration must contain a JSON object or value.");
    }

    /// <summary>
    /// Builds a new tree: a System.Text.Json node can have only one parent, so every value taken
    /// from an input is deep-cloned before being attached.
    /// </summary>
    private static JsonNode MergeNode(JsonNode? baseline, JsonNode ours, JsonNode theirs)
    {
        if (ours is JsonObject left && theirs is JsonObject right && (baseline is null || baseline is JsonObject))
        {
            var bases = baseline as JsonObject; var target = new JsonObject();
            // Keys are visited in baseline order, then keys new locally, then keys new upstream,
            // which fixes their order in the output.
            foreach (var key in (bases?.Select(pair => pair.Key) ?? []).Concat(left.Select(pair => pair.Key)).Concat(right.Select(pair => pair.Key)).Distinct(StringComparer.Ordinal))
            {
                // Example: baseline {a:1,b:2}, local {a:5,b:2}, published {a:1,b:3,c:4} yields
                // {a:5,b:3,c:4}: a changed only locally, b only upstream, c is new upstream.
                bool hasBase = bases?.ContainsKey(key) == true, hasOurs = left.ContainsKey(key), hasTheirs = right.ContainsKey(key);
                JsonNode? before = hasBase ? bases![key] : null, ourValue = hasOurs ? left[key] : null, theirValue = hasTheirs ? right[key] : null;
                // Later branches apply the local value when only it changed or both agree, recurse
                // when both sides hold objects over an object or absent baseline, and otherwise
                // keep the published value, leaving the key out if published deleted it.
                if (EqualJson(hasOurs, ourValue, hasBase, before)) { if (hasTheirs) target[key] = theirValue?.DeepClone(); }
                else if (EqualJson(hasTheirs, theirValue, hasBase, before) || EqualJson(hasOurs, ourValue, hasTheirs, theirValue)) { if (hasOurs) target[key] = ourValue?.DeepClone(); }
                else if (ourValue is JsonObject && theirValue is JsonObject && (before is null || before is JsonObject)) target[key] = MergeNode(before, ourValue, theirValue);
                else if (hasTheirs) target[key] = theirValue?.DeepClone();
            }
            return target;
        }
        // Non-object values, or a change between object and other types, are chosen whole by the
        // same rule, the published value winning a conflict.
        return (JsonNode.DeepEquals(ours, baseline) ? theirs : JsonNode.DeepEquals(theirs, baseline) || JsonNode.DeepEquals(ours, theirs) ? ours : theirs)?.DeepClone()
            ?? JsonValue.Create((string?)null)!;
    }

    /// <summary>
    /// Two missing values are equal; a present and a missing value never are, even when the present
    /// one is JSON null.
    /// </summary>
    private static bool EqualJson(bool leftExists, JsonNode? left, bool rightExists, JsonNode? right) =>
        leftExists == rightExists && (!leftExists || JsonNode.DeepEquals(left, right));

    /// <summary>
    /// Compares decoded values, so different escapes or line continuations of the same text count
    /// as equal; null stands for an absent key.
    /// </summary>
    private static bool Equal(Value? left, Value? right) => left is null ? right is null : right is not null && left.Semantic == right.Semantic;

    private static byte[] MergeToml(byte[]? baseline, byte[] local, byte[] published)
    {
        // One metadata store collects presentation details from all three parses and is consulted
        // when the merged table is serialized.
        var options = new TomlSerializerOptions { MaxDepth = 128, MetadataStore = new TomlMetadataStore(), DuplicateKeyHandling = TomlDuplicateKeyHandling.Error };
        TomlTable before = baseline is null ? new() : ParseToml(baseline, options);
        TomlTable ours = ParseToml(local, options), theirs = ParseToml(published, options);
        var unchanged = Unchanged(baseline, local, published);
        if (unchanged is not null) return unchanged;
        // The published table is modified in place and becomes the result, so its key order and
        // metadata carry through.
        MergeTable(before, ours, theirs, options);
        theirs = NormalizeMergedTables(theirs, options);
        string text = TomlSerializer.Serialize(theirs, options);
        var data = Utf8.GetBytes(text);
        // The output is reparsed with fresh options and compared value by value; any change
        // introduced by serialization throws instead of returning altered data.
        var reparsed = ParseToml(data, new() { MaxDepth = 128, DuplicateKeyHandling = TomlDuplicateKeyHandling.Error });
        if (!EqualToml(true, theirs, true, reparsed))
            throw new InvalidDataException("TOML configuration could not be serialized without changing values.");
        return data;
    }

    private static TomlTable NormalizeMergedTables(TomlTable table, TomlSerializerOptions options)
    {
        // Children are normalized first because nested tables may be replaced by new instances
        // that must be stored back.
        foreach (var key in table.Keys.ToArray()) table[key] = NormalizeTomlValue(table[key], options);
        // TOML trims a newline directly after a multi-line string's opening delimiter, so a string
        // starting with a line break kept in that style would lose it; such keys fall back to the
        // default display.
        if (options.MetadataStore.TryGetProperties(table, out var metadata) && metadata is not null)
            foreach (var pair in table)
                if (pair.Value is string text && (text.StartsWith('\n') || text.StartsWith('\r')) &&
                    metadata.TryGetProperty(pair.Key, out var property) && property is not null)
                    (property.DisplayKind, property.StringStyle) = (TomlPropertyDisplayKind.Default, null);
        // Only standard, non-inline tables holding a table array somewhere below are rebuilt; all
        // others are returned as they are.
        if (table.Kind != ObjectKind.Table || !ContainsTableArray(table)) return table;

        // The copy holds the same entries in the same order and the original table's metadata, and
        // callers store it in place of the old instance.
        var normalized = new TomlTable();
        foreach (var pair in table) normalized.Add(pair.Key, pair.Value);
        if (metadata is not null) options.MetadataStore.SetProperties(normalized, metadata);
        return normalized;
    }

    /// <summary>
    /// Arrays and table arrays are updated in place; tables may come back as new instances, which
    /// is why each slot is reassigned.
    /// </summary>
    private static object NormalizeTomlValue(object value, TomlSerializerOptions options)
    {
        if (value is TomlTable table) return NormalizeMergedTables(table, options);
        if (value is TomlTableArray tables)
            for (int index = 0; index < tables.Count; index++) tables[index] = NormalizeMergedTables(tables[index], options);
        else if (value is TomlArray array)
            for (int index = 0; index < array.Count; index++) array[index] = NormalizeTomlValue(array[index], options);
        return value;
    }

    /// <summary>
    /// Searches nested tables only; table arrays held inside plain arrays are not seen.
    /// </summary>
    private static bool ContainsTableArray(TomlTable table) => table.Values.Any(value =>
        value is TomlTableArray || value is TomlTable nested && ContainsTableArray(nested));

    private static TomlTable ParseToml(byte[] contents, TomlSerializerOptions options)
    {
        // A strict syntax pass runs before deserialization and its result is discarded; Tomlyn
        // exceptions from either pass become InvalidDataException.
        try
        {
            string text = Text(contents);
            SyntaxParser.ParseStrict(text, options, null, true);
            return TomlSerializer.Deserialize<TomlTable>(text, options) ?? throw new InvalidDataException("Empty TOML configuration.");
        }
        catch (TomlException error) { throw new InvalidDataException("TOML configuration could not be safely parsed.", error); }
    }

    /// <summary>
    /// Writes the merge into next, the published table; values from ours are placed there by
    /// reference rather than copied.
    /// </summary>
    private static void MergeTable(TomlTable before, TomlTable ours, TomlTable next, TomlSerializerOptions options)
    {
        // Keys are snapshotted with ToArray because next is modified inside the loop.
        foreach (var key in before.Keys.Concat(ours.Keys).Concat(next.Keys).Distinct(StringComparer.Ordinal).ToArray())
        {
            bool hasBase = before.TryGetValue(key, out var baseValue), hasOurs = ours.TryGetValue(key, out var ourValue), hasTheirs = next.TryGetValue(key, out var theirValue);
            // Local side unchanged: whatever next holds, including absence, stays.
            if (EqualToml(hasOurs, ourValue, hasBase, baseValue)) continue;
            // Applies the local side when only it changed or both agree; otherwise tables on both
            // sides over a table or absent baseline merge recursively into the published subtable,
            // and any other conflict leaves the published value.
            if (EqualToml(hasTheirs, theirValue, hasBase, baseValue) || EqualToml(hasOurs, ourValue, hasTheirs, theirValue))
            {
                if (!hasOurs) next.Remove(key);
                else
                {
                    next[key] = ourValue;
                    // Retain TOML presentation metadata for a key inserted by us.
                    if (!hasTheirs && options.MetadataStore.TryGetProperties(ours, out var sourceMetadata) &&
                        sourceMetadata is not null && sourceMetadata.TryGetProperty(key, out var sourceProperty) &&
                        sourceProperty is not null)
                    {
                        // The target table gets a metadata entry created on demand when it has
                        // none yet.
                        if (!options.MetadataStore.TryGetProperties(next, out var targetMetadata) || targetMetadata is null)
                        {
                            targetMetadata = new();
                            options.MetadataStore.SetProperties(next, targetMetadata);
                        }
                        targetMetadata.SetProperty(key, sourceProperty);
                    }
                }
            }
            else if (ourValue is TomlTable ourTable && theirValue is TomlTable theirTable && (!hasBase || baseValue is TomlTable))
                MergeTable(baseValue as TomlTable ?? new TomlTable(), ourTable, theirTable, options);
        }
    }

    /// <summary>
    /// Tables compare by key set regardless of order, arrays element by element in order, and
    /// scalars by exact runtime type, so integer 1 and float 1.0 differ.
    /// </summary>
    private static bool EqualToml(bool leftExists, object? left, bool rightExists, object? right)
    {
        if (leftExists != rightExists) return false;
        if (!leftExists || ReferenceEquals(left, right)) return true;
        if (left is null || right is null) return false;
        if (left is TomlTable leftTable && right is TomlTable rightTable)
            return leftTable.Count == rightTable.Count && leftTable.All(pair => rightTable.TryGetValue(pair.Key, out var other) && EqualToml(true, pair.Value, true, other));
        if (ArrayValues(left) is { } leftValues && ArrayValues(right) is { } rightValues)
            return leftValues.Length == rightValues.Length && Enumerable.Range(0, leftValues.Length).All(index => EqualToml(true, leftValues[index], true, rightValues[index]));
        // Date-times match when their DateTime values are equal and their kinds match, a Z suffix
        // and a numeric offset counting as the same kind.
        return left is TomlDateTime leftTime && right is TomlDateTime rightTime ?
            (leftTime.Kind == rightTime.Kind || IsOffset(leftTime.Kind) && IsOffset(rightTime.Kind)) && leftTime.DateTime == rightTime.DateTime :
            left.GetType() == right.GetType() && left.Equals(right);
    }

    /// <summary>
    /// Plain arrays and table arrays both flatten to object arrays, so the element comparison
    /// treats them alike.
    /// </summary>
    private static object[]? ArrayValues(object value) => value is TomlArray array ? array.ToArray() : value is TomlTableArray tables ? tables.Select(table => (object)table).ToArray() : null;
    private static bool IsOffset(TomlDateTimeKind kind) => kind is TomlDateTimeKind.OffsetDateTimeByZ or TomlDateTimeKind.OffsetDateTimeByNumber;

    /// <summary>
    /// Removes one leading byte-order mark after strict decoding.
    /// </summary>
    private static string Text(byte[] data)
    {
        string text = Utf8.GetString(data);
        return text.StartsWith('\uFEFF') ? text[1..] : text;
    }

    /// <summary>
    /// Key and Semantic are decoded; Prefix is the raw key plus '=' for rewritten lines; RawValue
    /// keeps escapes with continuations joined; FullText is the original logical line plus a
    /// newline.
    /// </summary>
    private sealed record Value(string Key, string Prefix, string RawValue, string Semantic, string FullText);
    /// <summary>
    /// Text is the verbatim source of one comment or blank line, or of one logical property; Key
    /// links a property chunk to Document.Values.
    /// </summary>
    private sealed record Chunk(string Text, string? Key = null);
    private sealed class Document
    {
        public List<Chunk> Chunks { get; } = [];
        public Dictionary<string, Value> Values { get; } = new(StringComparer.Ordinal);
    }

    private static Document ParseProperties(byte[] data)
    {
        var document = new Document();
        if (data is null) return document;
        // Line endings are normalized to \n, so any output uses \n throughout.
        var lines = Text(data).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        // The empty piece left after a trailing newline is skipped so it does not become an extra
        // blank line.
        for (int lineIndex = 0; lineIndex < lines.Length && !(lineIndex == lines.Length - 1 && lines[lineIndex].Length == 0); lineIndex++)
        {
            string line = lines[lineIndex], trimmed = line.TrimStart();
            // Only the first physical line is tested, so a continuation line starting with # is
            // still value text.
            if (trimmed.Length == 0 || trimmed.StartsWith('#') || trimmed.StartsWith('!')) document.Chunks.Add(new(line + "\n"));
            else
            {
                string logical = line;
                // An odd run of trailing backslashes on the last physical line joins the next one;
                // a file ending mid-continuation throws.
                while (HasContinuation(logical.Split('\n')[^1]))
                {
                    if (++lineIndex >= lines.Length) throw new InvalidDataException("Unclosed properties continuation.");
                    logical += "\n" + lines[lineIndex];
                }
                // Removes each unescaped backslash-newline plus the next line's leading spaces,
                // tabs and form feeds, keeping any even run of backslashes before it; a line a=b\
                // followed by "   c" becomes a=bc.
                string text = Regex.Replace(logical, @"(?<!\\)(?:\\\\)*\\\n[ \t\f]*", match => match.Value.TrimEnd([' ', '\t', '\f'])[..^2]);
                int delimiter = PropertyDelimiter(text);
                // With no delimiter, the whole line is the key and the value is empty.
                string rawKey = delimiter < 0 ? text.TrimStart() : text[..delimiter].TrimStart();
                int valueStart = delimiter < 0 ? text.Length : delimiter;
                while (valueStart < text.Length && char.IsWhiteSpace(text[valueStart])) valueStart++;
                // Example: "key : value" splits at the space, skips to ':', consumes it and yields
                // "value"; "key value" splits on whitespace alone.
                bool stop = valueStart < text.Length && text[valueStart] is ':' or '=';
                if (stop) valueStart++;
                while (valueStart < text.Length && char.IsWhiteSpace(text[valueStart])) valueStart++;
                string rawValue = text[valueStart..];
                string key = DecodeProperty(rawKey);
                if (key.Length == 0) throw new InvalidDataException("Empty property key.");
                var value = new Value(key, rawKey + "=", rawValue, DecodeProperty(rawValue), logical + "\n");
                // Duplicate decoded keys are rejected, even when spelled with different escapes.
                if (!document.Values.TryAdd(value.Key, value)) throw new InvalidDataException("Duplicate configuration key.");
                document.Chunks.Add(new(logical + "\n", value.Key));
            }
        }
        return document;
    }

    private static string RenderProperties(Document published, Dictionary<string, Value?> selected)
    {
        var output = new StringBuilder();
        foreach (var chunk in published.Chunks)
        {
            // Comment and blank chunks pass through; a keyed chunk whose selected value is null is
            // dropped, which removes the key.
            if (chunk.Key is null) output.Append(chunk.Text);
            else if (selected[chunk.Key] is { } value)
            {
                var original = published.Values[chunk.Key];
                // A value that decodes like the published one keeps its original text; otherwise
                // the line becomes raw key, '=', and chosen raw value, losing indentation and the
                // original separator.
                if (value.Semantic == original.Semantic) output.Append(chunk.Text);
                else output.Append(original.Prefix).Append(value.RawValue).Append('\n');
            }
        }
        // Keys absent from the published file are appended after its last line, using their
        // original text from the local file.
        foreach (var added in selected.Where(pair => pair.Value is not null && !published.Values.ContainsKey(pair.Key)).Select(pair => pair.Value!))
            output.Append(added.FullText);
        return output.ToString();
    }

    /// <summary>
    /// Example: a line ending in one backslash continues; one ending in two holds an escaped
    /// backslash and does not.
    /// </summary>
    private static bool HasContinuation(string line) => line.Reverse().TakeWhile(c => c == '\\').Count() % 2 == 1;

    private static int PropertyDelimiter(string source)
    {
        bool escaped = false;
        // Leading whitespace is skipped, so an indented line splits like an unindented one.
        int start = source.Length - source.TrimStart().Length;
        for (int index = start; index < source.Length; index++)
        {
            // The character after a backslash is skipped, including a second backslash.
            if (escaped) { escaped = false; continue; }
            if (source[index] == '\\') { escaped = true; continue; }
            // The key's first character is never a delimiter, so a line such as "=x" has key "=x".
            // Escaped characters never split the key.
            if (index > start && (source[index] is ':' or '=' || char.IsWhiteSpace(source[index]))) return index;
        }
        return -1;
    }

    private static string DecodeProperty(string source)
    {
        var output = new StringBuilder();
        for (int index = 0; index < source.Length; index++)
        {
            if (source[index] != '\\') { output.Append(source[index]); continue; }
            if (++index == source.Length) throw new InvalidDataException("Trailing property escape.");
            char escaped = source[index];
            switch (escaped)
            {
                case 't': output.Append('\t'); break;
                case 'n': output.Append('\n'); break;
                case 'r': output.Append('\r'); break;
                case 'f': output.Append('\f'); break;
                case 'u':
                    // Needs four characters after 'u', read as one UTF-16 code unit, so a
                    // surrogate pair arrives as two separate escapes.
                    if (index + 4 >= source.Length || !ushort.TryParse(source.AsSpan(index + 1, 4), NumberStyles.HexNumber, null, out var codeUnit))
                        throw new InvalidDataException("Invalid property Unicode escape.");
                    output.Append((char)codeUnit); index += 4; break;
                // Any other escaped character stands for itself, so a backslash before a colon
                // gives a colon and a doubled backslash gives one.
                default: output.Append(escaped); break;
            }
        }
        return output.ToString();
    }
}
