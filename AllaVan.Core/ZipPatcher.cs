using AllaVan.Contracts;
using System.IO.Compression;
using System.Text;

namespace AllaVan.Core;

public static class ZipPatcher
{
    public static void Patch(string source, string output, IReadOnlyList<ZipReplacement> replacements)
    {
        if (Path.GetFullPath(source).Equals(Path.GetFullPath(output), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The source archive cannot be changed in place.");

        var changes = new Dictionary<string, ZipReplacement>(StringComparer.Ordinal);
        foreach (var change in replacements)
        {
            PackPaths.Validate(change.Path, false);
            if (change.Path.EndsWith(".class", StringComparison.OrdinalIgnoreCase))
            {
                // Class entries may only be edited in place, never replaced wholesale, so content
                // must be empty when edits are given.
                if (change.Edits is null || change.Edits.Count == 0 || change.ContentBase64.Length != 0)
                    throw new InvalidDataException("Class patches require explicit checked equal-length edits.");
            }
            else if (change.Edits?.Count > 0)
            {
                throw new InvalidDataException("Binary edits are only supported for existing class entries.");
            }
            if (!changes.TryAdd(change.Path, change))
                throw new InvalidDataException("Duplicate archive replacement.");
        }

        using var input = ZipFile.OpenRead(source);
        if (input.Entries.Count > 100_000)
            throw new InvalidDataException("The source archive has too many entries.");

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        foreach (var entry in input.Entries)
        {
            var name = entry.FullName;
            // Directory entries end in a slash, which is stripped only for path validation; the
            // duplicate check still uses the full name.
            var logical = name.EndsWith('/') ? name[..^1] : name;
            PackPaths.Validate(logical, false);
            if (!names.Add(name)) throw new InvalidDataException("Duplicate or ambiguous archive entry.");
            // Sizes come from the entry headers, so this sum bounds the declared expanded size at
            // 4 GiB; checked arithmetic turns overflow into an exception.
            expanded = checked(expanded + entry.Length);
            if (expanded > 4_294_967_296L) throw new InvalidDataException("Expanded archive is too large.");
            // The high 16 bits of the external attributes hold Unix mode bits, and file type
            // 0xA000 marks a symbolic link.
            if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                throw new InvalidDataException("Source archives cannot contain symbolic links.");
            if (name.StartsWith("META-INF/", StringComparison.OrdinalIgnoreCase) &&
                (name.EndsWith(".SF", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".RSA", StringComparison.OrdinalIgnoreCase) ||
                 name.EndsWith(".DSA", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".EC", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Signed archives cannot be patched.");
        }
        if (changes.Values.Any(change => change.Edits is { Count: > 0 } &&
            !input.Entries.Any(item => item.FullName == change.Path)))
            throw new InvalidDataException("Class patch target does not exist.");
        // A new name must not differ only by case from an existing entry or another new name;
        // names already in the source are skipped so plain replacements pass.
        foreach (var name in changes.Keys) if (!input.Entries.Any(item => item.FullName == name) && !names.Add(name))
                throw new InvalidDataException("New archive entry has an ambiguous case.");

        // CreateNew fails if the output already exists, so an existing file is never overwritten.
        using var destination = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var archive = new ZipArchive(destination, ZipArchiveMode.Create, true, Encoding.UTF8);
        // Names are merged once each and sorted ordinally, so the same inputs always yield the
        // same entry order; entries also get no compression, a fixed 1980 timestamp and cleared
        // attributes.
        foreach (var entryName in input.Entries.Select(item => item.FullName).Concat(changes.Keys).Distinct(StringComparer.Ordinal).OrderBy(name => name, StringComparer.Ordinal))
        {
            var original = input.GetEntry(entryName);
            var entry = archive.CreateEntry(entryName, CompressionLevel.NoCompression);
            entry.LastWriteTime = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
            entry.ExternalAttributes = 0;
            using var stream = entry.Open();
            if (changes.TryGetValue(entryName, out var change))
            {
                if (change.Edits is { Count: > 0 } edits)
                {
                    using var oldContent = new MemoryStream();
                    using (var oldStream = original!.Open()) oldStream.CopyTo(oldContent);
                    var buffer = oldContent.ToArray(); var ranges = new HashSet<int>(); var budget = 0;
                    foreach (var edit in change.Edits)
                    {
                        var expected = Convert.FromBase64String(edit.ExpectedBase64);
                        var replacement = Convert.FromBase64String(edit.ReplacementBase64);
                        // The budget adds up expected lengths over all edits of one class entry,
                        // capping the edited bytes at 4096 in total; the long cast keeps offset
                        // plus length from overflowing int.
                        if (expected.Length == 0 || expected.Length != replacement.Length || edit.Offset < 0 ||
                            (long)edit.Offset + expected.Length > buffer.Length || (budget += expected.Length) > 4096)
                            throw new InvalidDataException("Invalid checked binary edit.");
                        // Each edit is checked against the buffer as earlier edits left it, so
                        // expected bytes describe the original only where no earlier edit
                        // overlaps, and overlaps are rejected just below.
                        if (!buffer.AsSpan(edit.Offset, expected.Length).SequenceEqual(expected))
                            throw new InvalidDataException("Original class bytes do not match the approved patch.");
                        // Every byte offset touched is recorded across all edits of one entry, so
                        // any two edits sharing a byte are rejected, even if they would write the
                        // same value.
                        for (var i = edit.Offset; i < edit.Offset + expected.Length; i++) if (!ranges.Add(i))
                                throw new InvalidDataException("Overlapping binary edits.");
                        replacement.CopyTo(buffer, edit.Offset);
                    }
                    stream.Write(buffer);
                }
                else stream.Write(Convert.FromBase64String(change.ContentBase64));
            }
            else
            {
                using var oldStream = original!.Open();
                oldStream.CopyTo(stream);
            }
        }
    }
}
