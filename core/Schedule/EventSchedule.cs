using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Lotr.Updater.Core.Schedule
{
    /// <summary>
    /// When the event's next battle is. The site's battle dates (<see cref="Muster"/>) come first;
    /// without any still to come, the regular rule applies: <b>every Saturday at 20:30 Paris time,
    /// for three hours</b>. The rule is worked out on the Paris wall clock, so a daylight-saving
    /// change keeps the battle at 20:30 in Paris (and moves it by an hour in UTC).
    /// </summary>
    public static class EventSchedule
    {
        // The regular battle, in one place.
        private const DayOfWeek RegularDay = DayOfWeek.Saturday;
        private static readonly TimeSpan RegularStart = new TimeSpan(20, 30, 0);
        private static readonly TimeSpan RegularLength = TimeSpan.FromHours(3);

        private static readonly Lazy<TimeZoneInfo> ParisZone = new Lazy<TimeZoneInfo>(FindParis);

        /// <summary>The event's time zone: Paris (Europe/Paris on Linux, Romance Standard Time on Windows).</summary>
        public static TimeZoneInfo Paris => ParisZone.Value;

        /// <summary>
        /// The battle under way at <paramref name="nowUtc"/>, else the next one: the earliest site date
        /// not yet over, or the regular weekly battle when <paramref name="musters"/> is null or has
        /// none left.
        /// </summary>
        public static UpcomingBattle Next(DateTime nowUtc, List<Muster> musters)
        {
            nowUtc = AsUtc(nowUtc);
            var site = (musters ?? new List<Muster>())
                .Where(m => m != null)
                .Select(m => new UpcomingBattle(AsUtc(m.StartUtc), AsUtc(m.StartUtc) + Length(m)))
                .Where(b => b.EndUtc > nowUtc)
                .OrderBy(b => b.StartUtc)
                .FirstOrDefault();
            return site ?? Regular(nowUtc);
        }

        /// <summary>The time left before the next battle: "2 d 3 h", "3 h 12 min", "12 min", or "now" while one is under way.</summary>
        public static string Countdown(DateTime nowUtc, List<Muster> musters)
        {
            var left = Next(nowUtc, musters).StartUtc - AsUtc(nowUtc);
            if (left <= TimeSpan.Zero) return "now";
            // Rounded up, so the last seconds read "1 min" rather than "0 min".
            long minutes = (long)Math.Ceiling(left.TotalMinutes);
            long d = minutes / (24 * 60), h = minutes % (24 * 60) / 60, min = minutes % 60;
            var ci = CultureInfo.InvariantCulture;
            if (d > 0) return d.ToString(ci) + " d " + h.ToString(ci) + " h";
            if (h > 0) return h.ToString(ci) + " h " + min.ToString(ci) + " min";
            return min.ToString(ci) + " min";
        }

        private static UpcomingBattle Regular(DateTime nowUtc)
        {
            var parisNow = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, Paris);
            // Start from this week's battle day (today included), on the Paris calendar.
            var day = parisNow.Date.AddDays(-(((int)parisNow.DayOfWeek - (int)RegularDay + 7) % 7));
            while (true)
            {
                // Adding whole days to the Paris date, then converting, keeps 20:30 on the Paris clock
                // across a daylight-saving change. 20:30 is never inside the night-time gap.
                var start = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(day + RegularStart, DateTimeKind.Unspecified), Paris);
                if (start + RegularLength > nowUtc) return new UpcomingBattle(start, start + RegularLength);
                day = day.AddDays(7);
            }
        }

        private static TimeSpan Length(Muster m)
            => m.DurationMinutes.HasValue && m.DurationMinutes.Value > 0 ? TimeSpan.FromMinutes(m.DurationMinutes.Value) : RegularLength;

        private static DateTime AsUtc(DateTime t)
            => t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);

        private static TimeZoneInfo FindParis()
        {
            // .NET Framework on Windows knows only Windows ids; .NET on Linux knows IANA ids (and
            // maps Windows ones when ICU is present). Try both.
            try { return TimeZoneInfo.FindSystemTimeZoneById("Europe/Paris"); }
            catch (TimeZoneNotFoundException) { return TimeZoneInfo.FindSystemTimeZoneById("Romance Standard Time"); }
        }
    }
}
