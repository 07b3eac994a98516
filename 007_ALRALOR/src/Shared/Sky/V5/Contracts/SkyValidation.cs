using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ALRALOR.Shared.Sky.V5.Contracts
{
    /// <summary>
    /// Machine-readable validation failure. Callers can compare <see cref="Code"/> in tests and
    /// build logs while the message remains useful for a human author.
    /// </summary>
    public readonly struct SkyValidationError
    {
        public string Code { get; }
        public string Path { get; }
        public string Message { get; }

        public SkyValidationError(string code, string path, string message)
        {
            Code = code;
            Path = path;
            Message = message;
        }

        public override string ToString()
        {
            return $"{Code} at {Path}: {Message}";
        }
    }

    /// <summary>
    /// Copies the incoming list, so later changes to the caller's list do not change the result. An
    /// empty list means valid.
    /// </summary>
    public sealed class SkyValidationResult
    {
        public bool IsValid => Errors.Count == 0;
        public IReadOnlyList<SkyValidationError> Errors { get; }

        public SkyValidationResult(IList<SkyValidationError> errors)
        {
            Errors = new ReadOnlyCollection<SkyValidationError>(new List<SkyValidationError>(errors));
        }
    }
}
