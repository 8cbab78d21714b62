using System;
using System.IO;
using System.Text;

namespace Lotr.Updater.Core.IO
{
    /// <summary>Writes a file so a crash or a power loss leaves either the old or the new text, never half.</summary>
    public static class AtomicFile
    {
        /// <summary>Writes <paramref name="text"/> as UTF-8 (no byte-order mark) through a temporary file beside it.</summary>
        public static void WriteAllText(string path, string text)
        {
            WriteAllBytes(path, new UTF8Encoding(false).GetBytes(text));
        }

        /// <summary>Writes <paramref name="data"/> through a temporary file beside it, then moves it over.</summary>
        public static void WriteAllBytes(string path, byte[] data)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            // A name of its own, so two threads saving the same file do not collide on the temporary one.
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    f.Write(data, 0, data.Length);
                    f.Flush(true);
                }
                // File.Replace needs an existing target; a first write is a plain move.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            finally
            {
                if (File.Exists(tmp)) File.Delete(tmp);
            }
        }
    }
}
