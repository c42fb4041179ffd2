/*
 * Holds server-logging settings read from JSON by Newtonsoft.Json. The raw probability is kept
 * private and is exposed only through a clamped read-only property. Enabled defaults to true and
 * AdminEnabled to false.
 */
using Newtonsoft.Json;

namespace JalvaRo.Configuration
{
    internal class ServerLogConfig
    {
        internal static int ProbabilityDefault = 50;
        internal static int ProbabilityLB = 0;
        internal static int ProbabilityUB = 100;

        [JsonProperty(PropertyName = "enabled")]
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Private, but Newtonsoft.Json still fills it because of the attribute. It is nullable so
        /// that a missing key can be told apart from zero.
        /// </summary>
        [JsonProperty(PropertyName = "probability")]
        private int? ProbabilityInternal { get; set; }

        [JsonProperty(PropertyName = "adminEnabled")]
        public bool AdminEnabled { get; set; }

        [JsonConstructor]
        internal ServerLogConfig() { }

        public int Probability
        {
            // Clamps to the range ProbabilityLB to ProbabilityUB and uses ProbabilityDefault when
            // the JSON gave no value: null gives 50, 150 gives 100 and -5 gives 0.
            get => System.Math.Max(
                ProbabilityLB, System.Math.Min(
                    ProbabilityUB, ProbabilityInternal ?? ProbabilityDefault
                )
            );
        }
    }
}
