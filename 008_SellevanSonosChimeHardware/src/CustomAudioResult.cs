namespace Sellevan.SonosChime.Hardware
{
    /// <summary>
    /// The outcome of storing or reading one custom-audio object.
    /// </summary>
    public class CustomAudioResult<T>
    {
        /// <summary>
        /// Private so that only Ok and Fail can build a result, keeping Success consistent with
        /// which of Value and Message is set.
        /// </summary>
        private CustomAudioResult(bool success, T value, string message)
        {
            Success = success;
            Value = value;
            Message = message;
        }

        /// <summary>
        /// True when the store or read accepted and returned the object.
        /// </summary>
        public bool Success
        {
            get;
            private set;
        }

        /// <summary>
        /// The object produced by the store or read. Present when Success is true.
        /// </summary>
        public T Value
        {
            get;
            private set;
        }

        /// <summary>
        /// Human-readable detail of a failure. Present when Success is false.
        /// </summary>
        public string Message
        {
            get;
            private set;
        }

        /// <summary>
        /// Wraps a successful outcome.
        /// </summary>
        public static CustomAudioResult<T> Ok(T value)
        {
            // A null value is accepted, so Success true does not itself guarantee a non-null
            // Value.
            return new CustomAudioResult<T>(true, value, null);
        }

        /// <summary>
        /// Wraps a failed outcome and the reason why.
        /// </summary>
        public static CustomAudioResult<T> Fail(string message)
        {
            // Value is left at the type's default, so for a value type a failure reads as zero,
            // not null.
            return new CustomAudioResult<T>(false, default(T), message);
        }
    }
}
