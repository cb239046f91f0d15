/*
 * Replaces a file's bytes by writing a uniquely named temporary file beside it, flushing it to
 * disk, then moving it over the target; unchanged contents skip the write.
 */
using System.IO;

namespace AllaVan.Launcher;

public static class AtomicFile
{
    public static void Write(string path, string content) => Write(path, System.Text.Encoding.UTF8.GetBytes(content));
    public static void Write(string path, byte[] bytes)
    {
        if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes)) return;
        var temp = path + ".allavan-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { stream.Write(bytes); stream.Flush(flushToDisk: true); }
            // After a successful move the temporary file is gone, so the finally block deletes it
            // only when writing or moving failed.
            File.Move(temp, path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
