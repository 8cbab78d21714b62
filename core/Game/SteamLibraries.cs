using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Lotr.Updater.Core.Model;

namespace Lotr.Updater.Core.Game
{
    /// <summary>Reads Steam's library list and app manifests (Valve's text KeyValues format).</summary>
    internal static class SteamLibraries
    {
        /// <summary>Bannerlord's Steam app id.</summary>
        internal const string AppId = "261550";

        /// <summary>The game's default folder name under <c>steamapps\common</c>.</summary>
        internal const string DefaultInstallDir = "Mount & Blade II Bannerlord";

        /// <summary>
        /// Every library of the Steam install at <paramref name="steamFolder"/>: the install itself and each
        /// <c>path</c> in <c>steamapps\libraryfolders.vdf</c>. Missing or unreadable files give just the install.
        /// </summary>
        internal static List<string> LibrariesOf(string steamFolder)
        {
            var libs = new List<string> { steamFolder };
            var vdf = Path.Combine(steamFolder, "steamapps", "libraryfolders.vdf");
            KvNode root;
            try { root = File.Exists(vdf) ? KvNode.Parse(File.ReadAllText(vdf)) : null; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException) { root = null; }
            var folders = root?.Child("libraryfolders");
            if (folders == null) return libs;
            foreach (var entry in folders.Children)
            {
                // Current Steam writes { "path" "D:\\SteamLibrary" ... }; older versions wrote "1" "D:\\SteamLibrary".
                var path = entry.Value ?? entry.Child("path")?.Value;
                if (string.IsNullOrWhiteSpace(path)) continue;
                if (!libs.Exists(l => UpdaterPaths.SamePath(l, path))) libs.Add(path);
            }
            return libs;
        }

        /// <summary>The folder Bannerlord would be in inside <paramref name="library"/>, from its app manifest when present.</summary>
        internal static string GameFolderIn(string library)
        {
            var steamapps = Path.Combine(library, "steamapps");
            var dir = DefaultInstallDir;
            var acf = Path.Combine(steamapps, "appmanifest_" + AppId + ".acf");
            try
            {
                var installDir = File.Exists(acf) ? KvNode.Parse(File.ReadAllText(acf)).Child("AppState")?.Child("installdir")?.Value : null;
                if (!string.IsNullOrWhiteSpace(installDir)) dir = installDir;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is FormatException)
            {
                // An unreadable manifest leaves the usual folder name.
            }
            return Path.Combine(steamapps, "common", dir);
        }

        /// <summary>The library's Bannerlord Workshop folder, or null when it does not exist.</summary>
        internal static string WorkshopIn(string library)
        {
            var dir = Path.Combine(library, "steamapps", "workshop", "content", AppId);
            return Directory.Exists(dir) ? dir : null;
        }

        /// <summary>
        /// The library holding <paramref name="gameRoot"/> when it lies in <c>&lt;library&gt;\steamapps\common\</c>, else null.
        /// </summary>
        internal static string LibraryOf(string gameRoot)
        {
            var common = Directory.GetParent(gameRoot.TrimEnd('\\', '/'));
            var steamapps = common?.Parent;
            if (common == null || steamapps == null || steamapps.Parent == null) return null;
            return string.Equals(common.Name, "common", StringComparison.OrdinalIgnoreCase)
                   && string.Equals(steamapps.Name, "steamapps", StringComparison.OrdinalIgnoreCase)
                ? steamapps.Parent.FullName : null;
        }

        /// <summary>One key of a KeyValues file: a string value or a block of children.</summary>
        internal sealed class KvNode
        {
            internal string Key;
            internal string Value;
            internal readonly List<KvNode> Children = new List<KvNode>();

            internal KvNode Child(string key) =>
                Children.Find(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));

            /// <summary>Parses the text; throws <see cref="FormatException"/> when it is not KeyValues.</summary>
            internal static KvNode Parse(string text)
            {
                var root = new KvNode();
                var stack = new Stack<KvNode>();
                stack.Push(root);
                string pendingKey = null;
                int i = 0;
                while (true)
                {
                    var token = Next(text, ref i, out var quoted);
                    if (token == null) break;
                    if (!quoted && token == "{")
                    {
                        if (pendingKey == null) throw new FormatException("A block without a key.");
                        var block = new KvNode { Key = pendingKey };
                        stack.Peek().Children.Add(block);
                        stack.Push(block);
                        pendingKey = null;
                    }
                    else if (!quoted && token == "}")
                    {
                        if (pendingKey != null || stack.Count == 1) throw new FormatException("Unbalanced braces.");
                        stack.Pop();
                    }
                    else if (pendingKey == null) pendingKey = token;
                    else
                    {
                        stack.Peek().Children.Add(new KvNode { Key = pendingKey, Value = token });
                        pendingKey = null;
                    }
                }
                if (pendingKey != null || stack.Count != 1) throw new FormatException("The file ends inside a block.");
                return root;
            }

            // The next token: a quoted string (with \\ and \" escapes), a brace, or a bare word; null at the end.
            private static string Next(string s, ref int i, out bool quoted)
            {
                quoted = false;
                while (i < s.Length)
                {
                    if (char.IsWhiteSpace(s[i])) { i++; continue; }
                    if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '/')
                    {
                        while (i < s.Length && s[i] != '\n') i++;
                        continue;
                    }
                    break;
                }
                if (i >= s.Length) return null;
                if (s[i] == '{' || s[i] == '}') return s[i++].ToString();
                var sb = new StringBuilder();
                if (s[i] == '"')
                {
                    quoted = true;
                    i++;
                    while (i < s.Length && s[i] != '"')
                    {
                        if (s[i] == '\\' && i + 1 < s.Length)
                        {
                            i++;
                            sb.Append(s[i] == 'n' ? '\n' : s[i] == 't' ? '\t' : s[i]);
                        }
                        else sb.Append(s[i]);
                        i++;
                    }
                    if (i >= s.Length) throw new FormatException("A string is not closed.");
                    i++;
                    return sb.ToString();
                }
                while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '{' && s[i] != '}' && s[i] != '"') sb.Append(s[i++]);
                return sb.ToString();
            }
        }
    }
}
