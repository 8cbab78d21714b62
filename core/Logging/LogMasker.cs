using System;
using System.Text.RegularExpressions;

namespace Lotr.Updater.Core.Logging
{
    /// <summary>
    /// Takes out what a crash report or a support log must not carry about the player: the Windows
    /// user name (in profile paths and on its own), the PC's name, e-mail addresses and IP addresses.
    /// </summary>
    public static class LogMasker
    {
        private static readonly Regex ProfilePath = new Regex(@"(?<=[\\/](Users|home|Documents and Settings)[\\/])[^\\/\r\n""']+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex Email = new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}", RegexOptions.Compiled);
        private static readonly Regex IPv4 = new Regex(@"\b(?!127\.)(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})\b", RegexOptions.Compiled);

        /// <summary>The text with those details replaced by placeholders in angle brackets.</summary>
        public static string Mask(string text) => Mask(text, Environment.UserName, Environment.MachineName);

        /// <summary>The same, for a given user and PC name.</summary>
        public static string Mask(string text, string userName, string machineName)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var s = text;
            // The names go first: a user called "User" would otherwise be found again inside "<user>".
            // Names shorter than three letters would blank out ordinary words.
            if (!string.IsNullOrEmpty(userName) && userName.Length >= 3)
                s = Regex.Replace(s, @"\b" + Regex.Escape(userName) + @"\b", "<user>", RegexOptions.IgnoreCase);
            if (!string.IsNullOrEmpty(machineName) && machineName.Length >= 3)
                s = Regex.Replace(s, @"\b" + Regex.Escape(machineName) + @"\b", "<pc>", RegexOptions.IgnoreCase);
            s = ProfilePath.Replace(s, "<user>");
            s = Email.Replace(s, "<email>");
            return IPv4.Replace(s, "<ip>");
        }
    }
}
