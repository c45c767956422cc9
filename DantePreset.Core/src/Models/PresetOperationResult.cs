namespace DantePreset.Core.Models
{
    /// <summary>
    /// Represents the result of a preset operation.
    /// </summary>
    /// <param name="Status">The status.</param>
    /// <param name="Message">A short message.</param>
    public sealed record PresetOperationResult(
        PresetOperationStatus Status,
        string Message)
    {
        /// <summary>
        /// Gets a value indicating whether the status represents a skip.
        /// </summary>
        public bool IsSkipped => Status == PresetOperationStatus.Skip;

        /// <summary>
        /// Gets a value indicating whether the status represents a success.
        /// </summary>
        public bool IsSuccess => Status == PresetOperationStatus.Success;

        /// <summary>
        /// Gets a value indicating whether the status represents a failure.
        /// </summary>
        public bool IsFailure => Status == PresetOperationStatus.Failure;

        /// <summary>
        /// A factory method for a skip result.
        /// </summary>
        public static PresetOperationResult Skip(string message)
        {
            // Each factory makes exactly one of IsSkipped, IsSuccess and IsFailure true. The
            // public constructor accepts any status value, and a value outside these three leaves
            // all three flags false.
            return new PresetOperationResult(PresetOperationStatus.Skip, message);
        }

        /// <summary>
        /// A factory method for a success result.
        /// </summary>
        public static PresetOperationResult Success(string message)
        {
            // The message is stored as given, with no null or empty check.
            return new PresetOperationResult(PresetOperationStatus.Success, message);
        }

        /// <summary>
        /// A factory method for a failure result.
        /// </summary>
        public static PresetOperationResult Failure(string message)
        {
            return new PresetOperationResult(PresetOperationStatus.Failure, message);
        }
    }
}
