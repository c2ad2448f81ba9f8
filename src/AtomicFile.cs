/*
 * Writes bytes to a uniquely named temporary file beside the target, forces them to disk, then
 * swaps that file into place. One lock keeps writes from this process from interleaving. WriteText
 * encodes text as UTF-8 without a byte-order mark and goes through Write.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZentaTra
{
    /// <summary>
    /// Persists a file by atomically replacing it, so an interrupted write cannot leave a
    /// truncated file behind.
    /// </summary>
    internal static class AtomicFile
    {
        private static readonly object Sync = new object();

        public static void Write(string path, byte[] contents)
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // A new GUID per call keeps staged names distinct, and CreateNew fails rather than
                // overwrite an existing file.
                string staged = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var stream = new FileStream(staged, FileMode.CreateNew, FileAccess.Write,
                        FileShare.None))
                    {
                        stream.Write(contents, 0, contents.Length);
                        // Flush(true) pushes the bytes to disk before the swap.
                        stream.Flush(true);
                    }
                    // Replace needs an existing target, so a first write moves the file instead.
                    if (File.Exists(path))
                        File.Replace(staged, path, null);
                    else
                        File.Move(staged, path);
                }
                finally
                {
                    // After a successful swap the staged file is gone, and after any failure this
                    // removes the leftover.
                    if (File.Exists(staged)) File.Delete(staged);
                }
            }
        }

        public static void WriteText(string path, string text)
        {
            Write(path, new UTF8Encoding(false).GetBytes(text));
        }
    }
}
