using System;
using Newtonsoft.Json;

namespace Lotr.Updater.Core.Schedule
{
    /// <summary>A battle date the event's site announces (the "musters" of the site hub).</summary>
    public sealed class Muster
    {
        /// <summary>When the battle starts (UTC).</summary>
        [JsonProperty("startUtc")] public DateTime StartUtc { get; set; }

        /// <summary>How long it lasts in minutes; null or 0 means the regular length (<see cref="EventSchedule"/>).</summary>
        [JsonProperty("durationMinutes")] public int? DurationMinutes { get; set; }
    }

    /// <summary>The battle <see cref="EventSchedule.Next"/> picked: one under way or the next to come.</summary>
    public sealed class UpcomingBattle
    {
        /// <summary>A battle starting at <paramref name="startUtc"/> and ending at <paramref name="endUtc"/>.</summary>
        public UpcomingBattle(DateTime startUtc, DateTime endUtc)
        {
            StartUtc = startUtc;
            EndUtc = endUtc;
        }

        /// <summary>When it starts (UTC); in the past while it is under way.</summary>
        public DateTime StartUtc { get; }

        /// <summary>When it ends (UTC).</summary>
        public DateTime EndUtc { get; }
    }
}
