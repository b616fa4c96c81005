namespace Solsarel.Industrial.Bus.Utilities
{
    /// <summary>
    /// A container for continuously calculating a moving average of an inputted stream of data. 
    /// </summary>
    public struct MovingAverage
    {
        /// <summary>
        /// Running sum of the stored samples.
        /// </summary>
        double sum;

        /// <summary>
        /// The manner in which the sum of the samples is kept without being re-summed from scratch.
        /// </summary>
        public double Sum { readonly get => sum; set => sum = value; }


        /// <summary>
        /// The number of samples stored in the container.
        /// </summary>
        public int NumberOfSamples { get; }


        /// <summary>
        /// The samples stored in the container.
        /// </summary>
        /// <remarks>
        /// Make sure that Sum stays up to date.
        /// </remarks>
        public double[] Samples { get; }


        /// <summary>
        /// The average value of the samples.
        /// </summary>
        public double AverageValue => Sum / NumberOfSamples;


        int _sampleIndex;


        /// <summary>
        /// Initializes a container for a moving average of the preceding numberOfSamples.
        /// </summary>
        /// <param name="numberOfSamples">The number of samples to keep track of.</param>
        public MovingAverage(
            int numberOfSamples)
        {
            sum = 0.0;
            _sampleIndex = 0;

            // Rejected before anything is allocated. Zero would also make AverageValue and the
            // modulo in In divide by zero.
            if (numberOfSamples <= 0)
                throw new ArgumentOutOfRangeException(nameof(numberOfSamples));

            NumberOfSamples = numberOfSamples;
            Samples = new double[numberOfSamples];
        }


        /// <summary>
        /// Adds a new value into the container.
        /// </summary>
        /// <param name="value">The new value.</param>
        public void In(
            double value)
        {
            // Subtract the value being overwritten so Sum stays equal to the array total without
            // re-summing. Slots not yet written hold 0, so until the ring has wrapped once
            // AverageValue is diluted: with 4 slots and a single In(8), Sum is 8 and AverageValue
            // is 2.
            Sum -= Samples[_sampleIndex];
            Samples[_sampleIndex] = value;
            Sum += value;

            // Wraps to slot 0 after the last slot, so the oldest sample is always the next one
            // replaced.
            _sampleIndex = (_sampleIndex + 1) % NumberOfSamples;
        }
    }
}
