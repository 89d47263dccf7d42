/*
 * Player flight, hold-drop and drill settings, filled by deserialization through the private
 * setters that JsonProperty allows. Validate enforces each SettingAttribute range before these
 * objects are built, and ConfigurationValidation adds rules that span fields.
 */
using Newtonsoft.Json;
using UnityEngine;

namespace FactoryPrototype {
    public sealed class ExpeditionPlayerFlightSettings {
        [JsonProperty]
        [Setting("Base unladen flight speed.", "tiles/s", 0.01, 30)]
        public float Speed { get; private set; }
        [JsonProperty]
        [Setting("Speed increase per unit of pack strength.", "ratio", 0, 10)]
        public float PackSpeedCoefficient { get; private set; }
        [JsonProperty]
        [Setting("Time to accelerate to base unladen speed.", "seconds", 0.01, 10)]
        public float ResponseSeconds { get; private set; }
        /// <summary>
        /// The 0.49 ceiling keeps the body under one tile wide, at most 0.98. The spawn check tests
        /// the ship position widened by this radius against the clearing.
        /// </summary>
        [JsonProperty]
        [Setting("Player collision half-width/half-height.", "tiles", 0.01, 0.49)]
        public float BodyRadius { get; private set; }
    }

    public sealed class ExpeditionPlayerDropSettings {
        [JsonProperty]
        [Setting("Tap grace interval after the immediate first drop.", "seconds", 0, 10)]
        public double GraceSeconds { get; private set; }
        /// <summary>
        /// Across fields, the configuration check requires this to be strictly greater than
        /// GraceSeconds.
        /// </summary>
        [JsonProperty]
        [Setting("Total hold duration to release the initial load.", "seconds", 0.01, 30)]
        public double DurationSeconds { get; private set; }
        [JsonProperty]
        [Setting("Acceleration exponent of hold-drop progress.", "exponent", 1, 8)]
        public double Exponent { get; private set; }
    }

    public sealed class ExpeditionPlayerDrillSettings {
        [JsonProperty]
        [Setting("Minimum interval between drill hits.", "seconds", 0.01, 10)]
        public float Seconds { get; private set; }
        [JsonProperty]
        [Setting("Fuel spent per hit.", "fluid units", 0.001, 100)]
        public float Fuel { get; private set; }
    }
}
