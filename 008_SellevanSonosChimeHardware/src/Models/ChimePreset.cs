/*
 * Holds one saved chime setup: the target household and players, which chime to play, the volume,
 * the repeat settings and an enabled flag.
 */
using System.Collections.Generic;

namespace Sellevan.SonosChime.Hardware.Models
{
    public class ChimePreset
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string HouseholdId { get; set; }

        public string HouseholdName { get; set; }

        /// <summary>
        /// Both lists start empty rather than null, so IsPlayable can read Count safely unless a
        /// caller assigns null.
        /// </summary>
        public List<string> PlayerIds { get; set; } = new List<string>();

        public List<string> PlayerNames { get; set; } = new List<string>();

        public string Chime { get; set; }

        public string ChimeDescription { get; set; }

        public int? Volume { get; set; }

        public bool RepeatEnabled { get; set; }

        public int RepeatCount { get; set; }

        public int RepeatDelaySeconds { get; set; }

        public bool Enabled { get; set; }

        /// <summary>
        /// Playable only when enabled, a chime is set and at least one player id is listed;
        /// PlayerNames is not checked.
        /// </summary>
        public bool IsPlayable => Enabled && !string.IsNullOrEmpty(Chime) && PlayerIds.Count > 0;
    }
}
