namespace Solsarel.Industrial.Bus.Serial
{
        /// <summary>
        /// Configuration profile for simulated communication behavior.
        /// </summary>
        public class SimulationProfile
        {
            /// <summary>Minimum response delay in milliseconds</summary>
            public int MinResponseDelayMs { get; set; } = 5;

            /// <summary>Maximum response delay in milliseconds</summary>
            public int MaxResponseDelayMs { get; set; } = 50;

            /// <summary>Probability of no response (0.0 to 1.0)</summary>
            public double TimeoutProbability { get; set; } = 0.0;

            /// <summary>Probability of returning corrupted checksum (0.0 to 1.0)</summary>
            public double ChecksumErrorProbability { get; set; } = 0.0;

            /// <summary>Probability of late response beyond timeout window (0.0 to 1.0)</summary>
            public double LateResponseProbability { get; set; } = 0.0;

            /// <summary>
            /// Late response delay in milliseconds (when LateResponseProbability triggers)
            /// </summary>
            public int LateResponseDelayMs { get; set; } = 500;

            /// <summary>
            /// Whether to inject random noise bytes on the wire
            /// </summary>
            public bool InjectNoise { get; set; } = false;

            /// <summary>
            /// Mean number of noise bytes when injected
            /// </summary>
            public int NoiseBytesMean { get; set; } = 10;

            /// <summary>
            /// Preset for reliable simulation with auto-response
            /// </summary>
            public static SimulationProfile Reliable => new()
            {
                MinResponseDelayMs = 5,
                MaxResponseDelayMs = 20,
                TimeoutProbability = 0.0,
                ChecksumErrorProbability = 0.0,
                LateResponseProbability = 0.0,
                InjectNoise = false
            };

            /// <summary>
            /// Preset for stress testing with failure scenarios
            /// </summary>
            public static SimulationProfile StressTest => new()
            {
                MinResponseDelayMs = 10,
                MaxResponseDelayMs = 100,
                TimeoutProbability = 0.05,
                ChecksumErrorProbability = 0.02,
                LateResponseProbability = 0.03,
                LateResponseDelayMs = 500,
                InjectNoise = true,
                NoiseBytesMean = 20
            };

            /// <summary>
            /// Preset for chaos testing with aggressive failures
            /// </summary>
            public static SimulationProfile Chaos => new()
            {
                MinResponseDelayMs = 1,
                MaxResponseDelayMs = 200,
                TimeoutProbability = 0.15,
                ChecksumErrorProbability = 0.10,
                LateResponseProbability = 0.10,
                LateResponseDelayMs = 1000,
                InjectNoise = true,
                NoiseBytesMean = 50
            };
        
    }
}
