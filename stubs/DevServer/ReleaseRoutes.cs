// Stand-in for the team's release server (stubs/): builds, signs and serves each channel's release.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LotR.Releases.Hashing;
using LotR.Releases.Model;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace LotR.DevServer
{
    /// <summary>
    /// Releases from the data folder: <c>releases/&lt;channel&gt;/&lt;ModuleFolder&gt;/…</c> holds each
    /// module's files and the optional <c>releases/&lt;channel&gt;/release.json</c> describes them (see
    /// <see cref="ReleaseInfo"/>). The manifest is built by hashing those files, signed with the dev key
    /// and rebuilt whenever a file changes. <c>piece-slots.txt</c> in the data folder caps the piece
    /// downloads served at once (default 32); the others are told to wait (429 with Retry-After).
    /// </summary>
    public static class ReleaseRoutes
    {
        /// <summary>Piece downloads served at once when the data folder does not say.</summary>
        public const int DefaultSlots = 32;

        /// <summary>Maps the manifest, its signature and the pieces of every channel.</summary>
        public static void MapReleases(this WebApplication app, DevData data)
        {
            var store = new ReleaseStore(data);
            var ep = data.Layout;
            foreach (var channel in new[] { "stable", "beta" })
            {
                app.MapGet(DevData.Route(ep.Manifest(channel)), () => store.Get(channel) is Built b ? Results.Bytes(b.Manifest, "application/json") : Results.NotFound());
                app.MapGet(DevData.Route(ep.ManifestSignature(channel)), () => store.Get(channel) is Built b ? Results.Text(b.Signature) : Results.NotFound());
            }
            app.MapGet(DevData.Route(ep.Piece("{sha}")), (HttpContext ctx, string sha) => store.ServePiece(ctx, sha));
        }

        /// <summary>release.json: everything is optional.</summary>
        public sealed class ReleaseInfo
        {
            /// <summary>The release id; by default the time of the newest file, "yyyy.MM.dd-HHmmss".</summary>
            [JsonProperty("releaseId")] public string ReleaseId { get; set; }

            /// <summary>Release notes by language.</summary>
            [JsonProperty("notes")] public Dictionary<string, string> Notes { get; set; }

            /// <summary>The piece size in bytes (default 1 MiB; tests use less to get files of several pieces).</summary>
            [JsonProperty("pieceSize")] public int PieceSize { get; set; } = 1 << 20;

            /// <summary>The modules in release order; a folder not listed comes after them, named after its folder.</summary>
            [JsonProperty("modules")] public List<ManifestModule> Modules { get; set; } = new List<ManifestModule>();
        }

        private sealed class Built
        {
            public string Fingerprint;
            public byte[] Manifest;
            public string Signature;
            // Each piece's hash → the file and range that hold it.
            public Dictionary<string, (string File, long Offset, int Size, long Length, DateTime Stamp)> Pieces;
        }

        private sealed class ReleaseStore
        {
            private readonly DevData _data;
            private readonly Dictionary<string, Built> _built = new Dictionary<string, Built>();
            private int _busy;

            public ReleaseStore(DevData data) { _data = data; }

            private string Dir(string channel) => Path.Combine(_data.Dir, "releases", channel);

            /// <summary>The channel's release, rebuilt when any of its files changed; null when it has none.</summary>
            public Built Get(string channel)
            {
                var dir = Dir(channel);
                if (!Directory.Exists(dir)) return null;
                var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToList();
                // Size and time tell a changed module file; release.json is small enough to compare whole.
                var info = Path.Combine(dir, "release.json");
                var fp = string.Join("\n", files.Select(f => { var i = new FileInfo(f); return f + "|" + i.Length + "|" + i.LastWriteTimeUtc.Ticks; }))
                       + (File.Exists(info) ? File.ReadAllText(info) : "");
                lock (_built)
                {
                    if (_built.TryGetValue(channel, out var b) && b.Fingerprint == fp) return b;
                    b = Build(dir, files);
                    if (b != null) b.Fingerprint = fp;
                    _built[channel] = b;
                    return b;
                }
            }

            private Built Build(string dir, List<string> files)
            {
                var infoFile = Path.Combine(dir, "release.json");
                var info = File.Exists(infoFile) ? JsonConvert.DeserializeObject<ReleaseInfo>(File.ReadAllText(infoFile)) : new ReleaseInfo();
                var folders = Directory.GetDirectories(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToList();
                // Module folders with no file yet make no release.
                if (folders.Count == 0 || files.Count == 0) return null;
                var newest = files.Max(f => File.GetLastWriteTimeUtc(f));
                var m = new ReleaseManifest
                {
                    ReleaseId = info.ReleaseId ?? newest.ToString("yyyy.MM.dd-HHmmss", CultureInfo.InvariantCulture),
                    Notes = info.Notes ?? new Dictionary<string, string>(),
                };
                var listed = info.Modules.Where(x => folders.Contains(x.Folder ?? x.Id)).ToList();
                var rest = folders.Where(f => !listed.Any(x => (x.Folder ?? x.Id) == f)).Select(f => new ManifestModule { Folder = f });
                var pieces = new Dictionary<string, (string, long, int, long, DateTime)>();
                foreach (var x in listed.Concat(rest))
                {
                    var folder = x.Folder ?? x.Id;
                    var mod = new ManifestModule { Folder = folder, Id = x.Id ?? folder, Name = x.Name ?? folder, Version = x.Version ?? "v1.0.0", Role = x.Role ?? "event" };
                    var root = Path.Combine(dir, folder);
                    foreach (var f in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                        mod.Files.Add(Describe(root, f, info.PieceSize, pieces));
                    m.Modules.Add(mod);
                }
                var bytes = Encoding.UTF8.GetBytes(m.ToJson());
                return new Built { Manifest = bytes, Signature = _data.Keys.Sign(bytes), Pieces = pieces };
            }

            private static ManifestFile Describe(string root, string file, int pieceSize, Dictionary<string, (string, long, int, long, DateTime)> pieces)
            {
                var mf = new ManifestFile { Path = Path.GetRelativePath(root, file).Replace('\\', '/') };
                var stamp = File.GetLastWriteTimeUtc(file);
                using (var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                using (var f = File.OpenRead(file))
                {
                    // Read piece by piece so a large module file is never held in memory whole.
                    var buf = new byte[pieceSize];
                    int n;
                    while ((n = f.ReadAtLeast(buf, pieceSize, false)) > 0)
                    {
                        var piece = buf.AsSpan(0, n).ToArray();
                        var sha = Sha256Util.Of(piece);
                        mf.Pieces.Add(new ManifestPiece { Offset = mf.Size, Size = n, Sha256 = sha });
                        pieces[sha] = (file, mf.Size, n, f.Length, stamp);
                        whole.AppendData(piece);
                        mf.Size += n;
                    }
                    mf.Sha256 = Sha256Util.Hex(whole.GetHashAndReset());
                }
                return mf;
            }

            /// <summary>A piece by its hash, or 429 while every download slot is taken.</summary>
            public async Task ServePiece(HttpContext ctx, string sha)
            {
                var slotsFile = Path.Combine(_data.Dir, "piece-slots.txt");
                int slots = File.Exists(slotsFile) && int.TryParse(File.ReadAllText(slotsFile).Trim(), out var s) ? s : DefaultSlots;
                if (Interlocked.Increment(ref _busy) > slots)
                {
                    Interlocked.Decrement(ref _busy);
                    ctx.Response.StatusCode = 429;
                    ctx.Response.Headers.RetryAfter = "1";
                    return;
                }
                try
                {
                    var bytes = ReadPiece(sha);
                    if (bytes == null) { ctx.Response.StatusCode = 404; return; }
                    ctx.Response.ContentType = "application/octet-stream";
                    await ctx.Response.Body.WriteAsync(bytes);
                }
                finally { Interlocked.Decrement(ref _busy); }
            }

            private byte[] ReadPiece(string sha)
            {
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    foreach (var channel in new[] { "stable", "beta" })
                    {
                        Built b;
                        // The first pass uses what is built; a piece missing or changed on disk triggers a rebuild.
                        if (attempt == 0) lock (_built) _built.TryGetValue(channel, out b);
                        else b = Get(channel);
                        if (b == null || !b.Pieces.TryGetValue(sha, out var p)) continue;
                        var fi = new FileInfo(p.File);
                        if (!fi.Exists || fi.Length != p.Length || fi.LastWriteTimeUtc != p.Stamp) continue;
                        var buf = new byte[p.Size];
                        using (var f = File.OpenRead(p.File)) { f.Position = p.Offset; f.ReadExactly(buf); }
                        return buf;
                    }
                }
                return null;
            }
        }
    }
}
