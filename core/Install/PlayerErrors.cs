using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using Lotr.Updater.Core.Net;

namespace Lotr.Updater.Core.Install
{
    /// <summary>What kind of trouble stopped an install, a verify or an upload.</summary>
    public enum ProblemKind
    {
        /// <summary>Anything not recognised below.</summary>
        Other,
        /// <summary>Windows refused to let the updater write (read-only folder, protected location, antivirus).</summary>
        AccessDenied,
        /// <summary>The disk is full.</summary>
        DiskFull,
        /// <summary>Another program holds a file open.</summary>
        FileInUse,
        /// <summary>The server could not be reached or answered with an error.</summary>
        Network,
        /// <summary>A download did not match its hash, or a release did not match its signature.</summary>
        Corrupt,
        /// <summary>An install failed and the old files could not all be put back.</summary>
        RollbackIncomplete,
    }

    /// <summary>A problem as the player reads it, with the technical detail beside it.</summary>
    public sealed class Problem
    {
        /// <summary>Its kind.</summary>
        public ProblemKind Kind { get; set; }

        /// <summary>The player-facing sentence: what happened and what to do.</summary>
        public string Message { get; set; }

        /// <summary>One technical line for the log and a support ticket.</summary>
        public string Detail { get; set; }
    }

    /// <summary>An install stopped and some replaced files could not be restored.</summary>
    public sealed class RollbackIncompleteException : Exception
    {
        /// <summary>A failed rollback after <paramref name="inner"/> stopped the install.</summary>
        public RollbackIncompleteException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>A file the install must replace is held open by another program.</summary>
    public sealed class FileInUseException : IOException
    {
        /// <summary>A locked file, with the names of the programs holding it (may be empty).</summary>
        public FileInUseException(string path, string[] holders, Exception inner)
            : base(path + " is in use" + (holders.Length > 0 ? " by " + string.Join(", ", holders) : "") + ".", inner)
        {
            Holders = holders;
        }

        /// <summary>The programs holding it, when Windows could name them.</summary>
        public string[] Holders { get; }
    }

    /// <summary>Turns exceptions into the messages the window shows.</summary>
    public static class PlayerErrors
    {
        private const int ErrorSharingViolation = 32, ErrorLockViolation = 33, ErrorHandleDiskFull = 39, ErrorDiskFull = 112;

        /// <summary>The kind of an exception (its inner exceptions included).</summary>
        public static ProblemKind Classify(Exception e)
        {
            for (var x = e; x != null; x = x.InnerException)
            {
                if (x is RollbackIncompleteException) return ProblemKind.RollbackIncomplete;
                if (x is UnauthorizedAccessException) return ProblemKind.AccessDenied;
                if (x is FileInUseException) return ProblemKind.FileInUse;
                if (x is HttpFetchException || x is HttpRequestException) return ProblemKind.Network;
                if (x is InvalidDataException || x is CryptographicException) return ProblemKind.Corrupt;
                if (x is IOException)
                {
                    // The Win32 error code is the low word of the HRESULT.
                    int code = x.HResult & 0xFFFF;
                    if (code == ErrorDiskFull || code == ErrorHandleDiskFull) return ProblemKind.DiskFull;
                    if (code == ErrorSharingViolation || code == ErrorLockViolation) return ProblemKind.FileInUse;
                }
            }
            return ProblemKind.Other;
        }

        /// <summary>An install or repair that failed.</summary>
        public static Problem ForInstall(Exception e)
        {
            var kind = Classify(e);
            string msg;
            switch (kind)
            {
                case ProblemKind.RollbackIncomplete: msg = "The update stopped and some of the old files could not be put back. Run Verify, then Repair; if that fails too, send a support log."; break;
                case ProblemKind.AccessDenied: msg = "Windows did not let the updater write in the game folder. Nothing was changed: check that the folder is not read-only and that your antivirus allows the updater, then try again."; break;
                case ProblemKind.DiskFull: msg = "The disk is full. Nothing was changed: free some space and try again."; break;
                case ProblemKind.FileInUse: msg = "A mod file is in use by another program" + Holders(e) + ". Nothing was changed: close it (and Bannerlord) and try again."; break;
                case ProblemKind.Network: msg = "The download did not complete. Nothing was changed, and what was downloaded is kept: try again in a moment."; break;
                case ProblemKind.Corrupt: msg = "A downloaded file did not match the release. Nothing was changed: try again; if it happens again, send a support log."; break;
                // The engine says in words why it would not start (Bannerlord is running).
                default: msg = e is InvalidOperationException ? e.Message : "The update did not complete and your game folder was put back as it was. Try again, or send a support log."; break;
            }
            return new Problem { Kind = kind, Message = msg, Detail = Technical(e) };
        }

        /// <summary>A verify that could not finish.</summary>
        public static Problem ForVerify(Exception e)
        {
            var kind = Classify(e);
            string msg;
            switch (kind)
            {
                case ProblemKind.AccessDenied: msg = "Windows did not let the updater read the mod files: check that the folder is not read-only and that your antivirus allows the updater."; break;
                case ProblemKind.FileInUse: msg = "A mod file is in use by another program" + Holders(e) + ": close it (and Bannerlord) and verify again."; break;
                case ProblemKind.Network: msg = "The release could not be fetched to compare with: check your connection and verify again."; break;
                // The service says in words what is missing (no game, nothing installed yet).
                default: msg = e is InvalidOperationException ? e.Message : "Verify could not finish. Try again, or send a support log."; break;
            }
            return new Problem { Kind = kind, Message = msg, Detail = Technical(e) };
        }

        /// <summary>A support upload that failed.</summary>
        public static Problem ForSupport(Exception e)
        {
            var kind = Classify(e);
            var msg = kind == ProblemKind.Network
                ? "The log could not be sent (the server did not answer). Copy it and paste it in your Discord ticket instead."
                : "The log could not be sent. Copy it and paste it in your Discord ticket instead.";
            return new Problem { Kind = kind, Message = msg, Detail = Technical(e) };
        }

        /// <summary>One line: each exception's type and message, outermost first.</summary>
        public static string Technical(Exception e)
        {
            var parts = Enumerable.Empty<string>();
            for (var x = e; x != null; x = x.InnerException)
                parts = parts.Append(x.GetType().Name + ": " + x.Message.Replace('\r', ' ').Replace('\n', ' '));
            return string.Join(" -> ", parts);
        }

        private static string Holders(Exception e)
        {
            for (var x = e; x != null; x = x.InnerException)
                if (x is FileInUseException f && f.Holders.Length > 0) return " (" + string.Join(", ", f.Holders) + ")";
            return "";
        }
    }
}
