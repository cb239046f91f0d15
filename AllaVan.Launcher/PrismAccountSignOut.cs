/*
 * Signs Prism out of its Microsoft accounts by rewriting accounts.json without its "MSA" entries
 * and keeping everything else. SignOutAsync holds an exclusive lock file for the whole run and
 * requires the game and Prism to be closed. It reads the file within a size cap, hashes it, and
 * builds the new bytes with RemoveMicrosoftAccounts. Before writing, it checks again that both
 * processes are closed and that the file's SHA-256 still matches the first read, then moves a
 * temporary file into place. The read bytes, the new bytes and the hashes are zeroed after use.
 */
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using AllaVan.Contracts;

namespace AllaVan.Launcher;

/// <summary>
/// Removes only Prism's Microsoft account sessions. Mojang/offline entries are
/// preserved, and the single launcher lock plus compare-before-write check keeps
/// a concurrent Prism write from being overwritten blindly.
/// </summary>
public sealed partial class PrismAccountSignOut(LauncherPaths paths, IManagedProcessProbe? processes = null)
{
    /// <summary>
    /// The 2 MiB cap (2 × 1,048,576 bytes) applies to the read and the recheck here, and to
    /// PrismAccountSnapshot.Read.
    /// </summary>
    internal const int MaximumAccountBytes = 2_097_152;
    /// <summary>
    /// When no probe is injected, a GameProcessGuard built from the same paths is used.
    /// </summary>
    private readonly IManagedProcessProbe processProbe = processes ?? new GameProcessGuard(paths);

    /// <summary>
    /// Returns how many Microsoft accounts were removed, or 0 when the file is missing or holds
    /// none. It throws on malformed content, a running process, a held lock or a changed file.
    /// </summary>
    public async Task<int> SignOutAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        paths.EnsureSafe();
        // The lock stays held until the method returns, so a second operation using the same lock
        // file fails at once instead of interleaving with this one.
        await using var operation = AcquireOperationLock();
        await RequireClosedAsync(cancellationToken);
        var accountPath = Path.Combine(paths.PrismRoot, "accounts.json");
        if (!SafeFileExists(accountPath))
            return 0;

        byte[] currentBytes;
        // FileShare.None keeps writers out only while this read runs. The hash taken next is what
        // later detects a change made after this stream closes.
        using (var account = new FileStream(
            accountPath, FileMode.Open, FileAccess.Read, FileShare.None, 4096,
            FileOptions.SequentialScan | FileOptions.Asynchronous))
            currentBytes = await ReadBoundedAsync(account, cancellationToken);
        var originalHash = SHA256.HashData(currentBytes);
        byte[] sanitizedBytes;
        int removed;
        bool changed;
        try
        {
            (sanitizedBytes, removed) = RemoveMicrosoftAccounts(currentBytes);
            // With no MSA entry, RemoveMicrosoftAccounts returns an equal copy, so changed is
            // false and nothing is written.
            changed = !currentBytes.AsSpan().SequenceEqual(sanitizedBytes);
        }
        catch
        {
            // The hash is cleared here only on failure; on success the finally at the end of the
            // method clears it.
            CryptographicOperations.ZeroMemory(originalHash);
            throw;
        }
        finally
        {
            // The raw read is wiped whether or not parsing succeeded. The sanitized result is a
            // separate array and is unaffected.
            CryptographicOperations.ZeroMemory(currentBytes);
        }

        try
        {
            // Even with nothing to remove, the process and hash checks run again, so a return of 0
            // means the file was seen unchanged at the end.
            if (!changed)
            {
                await RequireClosedAsync(cancellationToken);
                await RequireUnchangedAsync(accountPath, originalHash, cancellationToken);
                return 0;
            }
            // For example, two MSA entries and one offline entry return 2, and the file keeps one
            // entry.
            await ReplaceWithoutBackupAsync(accountPath, sanitizedBytes, originalHash, cancellationToken);
            return removed;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sanitizedBytes);
            CryptographicOperations.ZeroMemory(originalHash);
        }
    }

    /// <summary>
    /// Opening the file with FileShare.None acts as the mutex. An IOException from the open is
    /// reported as another operation in progress. Disposing the stream closes the file and does not
    /// delete it.
    /// </summary>
    private FileStream AcquireOperationLock()
    {
        Directory.CreateDirectory(paths.Root);
        var path = Path.Combine(paths.Root, "launcher-operation.lock");
        // The result is ignored; the call is made only so that it throws when the lock path is a
        // folder or a link.
        SafeFileExists(path);
        try
        {
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            throw new IOException(
                "Another AllaVan operation is in progress. Wait for it to finish, then sign out again.");
        }
    }

    /// <summary>
    /// A GameProcessGuard reads both states in one call, and any other probe is asked twice. Game
    /// is tested first, so when both are running the game message is shown.
    /// </summary>
    private async Task RequireClosedAsync(CancellationToken cancellationToken)
    {
        (bool Game, bool Prism) status = processProbe is GameProcessGuard guard
            ? await guard.ReadStatusAsync(cancellationToken)
            : (Game: await processProbe.IsGameRunningAsync(cancellationToken),
               Prism: await processProbe.IsPrismRunningAsync(cancellationToken));
        if (status.Game)
            throw new IOException("Close AllaVan Minecraft before signing out.");
        if (status.Prism)
            throw new IOException("Close the AllaVan Microsoft sign-in window before signing out.");
    }

    /// <summary>
    /// Returns false only when the file or its parent folder is absent. A folder or reparse point
    /// throws instead, which stops the operation. Other errors from GetAttributes propagate.
    /// </summary>
    private static bool SafeFileExists(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("An AllaVan account or operation file is a link or folder. Sign-out was stopped.");
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    /// <summary>
    /// Length is checked before reading and again while reading, so a file that grows past the cap
    /// during the read is still rejected.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(FileStream stream, CancellationToken cancellationToken)
    {
        // The caller clears the returned copy after hashing and parsing.
        if (stream.Length > MaximumAccountBytes)
            throw InvalidAccounts();
        using var data = new MemoryStream();
        var buffer = new byte[4096];
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                // For example, with 2,095,000 bytes already buffered, a 4,096-byte chunk would
                // reach 2,099,096, which is over 2,097,152, so this throws.
                if (data.Length + read > MaximumAccountBytes)
                    throw InvalidAccounts();
                data.Write(buffer, 0, read);
            }
            // ToArray copies the data, so the finally can wipe the scratch buffer and the stream's
            // internal buffer without touching the returned array.
            return data.ToArray();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buffer);
            // TryGetBuffer exposes the whole internal buffer, including spare capacity beyond the
            // written length, so all of it is wiped.
            if (data.TryGetBuffer(out var captured))
                CryptographicOperations.ZeroMemory(captured);
        }
    }

    /// <summary>
    /// Drops the Microsoft accounts and keeps every other account and property as it was.
    /// </summary>
    public static (byte[] Bytes, int Removed) RemoveMicrosoftAccounts(byte[] accountBytes)
    {
        // A JSON parse failure produces the same InvalidDataException as a structural failure.
        JsonDocument document;
        try { document = JsonDocument.Parse(accountBytes); }
        catch (JsonException) { throw InvalidAccounts(); }
        using (document)
        {
            var accounts = ValidateAccountStorage(document.RootElement);
            // Entries match only on an exact, case-sensitive type of "MSA". Validation has already
            // ensured that every entry has a string type.
            var removed = accounts.EnumerateArray().Count(account => account.GetProperty("type").GetString() == "MSA");
            if (removed == 0)
                return (accountBytes.ToArray(), 0);
            using var output = new MemoryStream();
            using (var writer = new Utf8JsonWriter(output, new JsonWriterOptions { Indented = true }))
            {
                // Top-level properties are written back in their original order, and only the
                // accounts array is filtered. The writer indents the output, so whitespace can
                // differ from the original file.
                writer.WriteStartObject();
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    if (property.Name != "accounts")
                    {
                        property.WriteTo(writer);
                        continue;
                    }
                    writer.WriteStartArray("accounts");
                    foreach (var account in accounts.EnumerateArray())
                        if (account.GetProperty("type").GetString() != "MSA")
                            account.WriteTo(writer);
                    writer.WriteEndArray();
                }
                writer.WriteEndObject();
            }
            return (output.ToArray(), removed);
        }
    }

    /// <summary>
    /// Accepts only an object with unique property names at every depth, an integer formatVersion
    /// of 3, and an accounts array of at most 256 entries. Each entry must be an object with a
    /// non-blank string type and, when present, a boolean active. Anything else throws before any
    /// rewriting.
    /// </summary>
    private static JsonElement ValidateAccountStorage(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !UniqueProperties(root)
            || !root.TryGetProperty("formatVersion", out var format)
            || !format.TryGetInt32(out var version) || version != 3
            || !root.TryGetProperty("accounts", out var accountsProperty)
            || accountsProperty.ValueKind != JsonValueKind.Array || accountsProperty.GetArrayLength() > 256)
            throw InvalidAccounts();
        foreach (var account in accountsProperty.EnumerateArray())
        {
            if (account.ValueKind != JsonValueKind.Object
                || !account.TryGetProperty("type", out var type)
                || type.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(type.GetString()))
                throw InvalidAccounts();
            if (account.TryGetProperty("active", out var active)
                && active.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw InvalidAccounts();
        }
        return accountsProperty;
    }

    /// <summary>
    /// Recurses through every nested object and array. Names are compared ordinally, so "Type" and
    /// "type" count as different names.
    /// </summary>
    private static bool UniqueProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
                if (!names.Add(property.Name) || !UniqueProperties(property.Value)) return false;
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var child in element.EnumerateArray())
                if (!UniqueProperties(child)) return false;
        return true;
    }

    /// <summary>
    /// Throws ChangedAccounts when the file has disappeared, is over the cap, or hashes differently
    /// from the first read.
    /// </summary>
    private async Task RequireUnchangedAsync(string path, byte[] originalHash, CancellationToken cancellationToken)
    {
        paths.EnsureSafe();
        if (!SafeFileExists(path))
            throw ChangedAccounts();
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.None, 4096,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        if (stream.Length > MaximumAccountBytes)
            throw ChangedAccounts();
        var currentHash = await SHA256.HashDataAsync(stream, cancellationToken);
        try
        {
            if (!CryptographicOperations.FixedTimeEquals(originalHash, currentHash))
                throw ChangedAccounts();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(currentHash);
        }
    }

    /// <summary>
    /// The new content is written and flushed to disk in a uniquely named sibling file before the
    /// final checks, so the last step is a single move over the original.
    /// </summary>
    private async Task ReplaceWithoutBackupAsync(
        string path,
        byte[] sanitized,
        byte[] originalHash,
        CancellationToken cancellationToken)
    {
        // The GUID suffix keeps temporary names from colliding, and CreateNew refuses to open a
        // name that already exists.
        var temporary = path + ".allavan-signout-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(sanitized, cancellationToken);
                await stream.FlushAsync(cancellationToken);
                // Flush(true) also asks the operating system to flush its buffers to disk, beyond
                // the stream-level FlushAsync.
                stream.Flush(true);
            }

            // The checks run again after the write so that a Prism start or a Prism write during
            // it is caught before the file is replaced.
            await RequireClosedAsync(cancellationToken);
            await RequireUnchangedAsync(path, originalHash, cancellationToken);
            // Cancellation is honored only before the file is replaced.
            cancellationToken.ThrowIfCancellationRequested();
            // With overwrite set to true, accounts.json is replaced in one move, and no backup of
            // the old content is kept.
            File.Move(temporary, path, true);
        }
        finally
        {
            // If anything fails, the temporary file is removed here; after a successful move it no
            // longer exists at this path.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    private static InvalidDataException InvalidAccounts()
        => new("The saved Prism account file is malformed or uses an unsupported format. Sign-out was stopped without changing it.");

    private static IOException ChangedAccounts()
        => new("The saved account file changed. Try signing out again.");
}
