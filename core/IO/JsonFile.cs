using System;
using System.IO;
using Newtonsoft.Json;

namespace Lotr.Updater.Core.IO
{
    /// <summary>The updater's own small JSON files: settings, tickets, records.</summary>
    public static class JsonFile
    {
        /// <summary>
        /// The file's content, or null when it is missing or cannot be read: a damaged record of the
        /// updater's own must never stop it, so each caller falls back to its default.
        /// </summary>
        public static T Read<T>(string path) where T : class
        {
            try { return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : null; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException) { return null; }
        }

        /// <summary>Writes <paramref name="value"/> as indented JSON, atomically; throws <see cref="IOException"/> or <see cref="UnauthorizedAccessException"/>.</summary>
        public static void Write(string path, object value) => AtomicFile.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
    }
}
