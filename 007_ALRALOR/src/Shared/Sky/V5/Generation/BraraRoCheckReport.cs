using System.Collections.Generic;

namespace ALRALOR.Shared.Sky.V5.Generation;

/// <summary>The outcome of a brararo check: rest and per-speed errors, per-channel errors and the failures found.</summary>
public sealed class BraraRoCheckReport {
	public double RestErrorWeighted { get; }
	public double RestErrorMean { get; }
	/// <summary>
	/// Pairs in the order the check supplies them; the report does not name the two values.
	/// </summary>
	public IReadOnlyList<(double, double)> SpeedErrors { get; }
	public IReadOnlyList<double> ChannelErrors { get; }
	public IReadOnlyList<string> Failures { get; }

	/// <summary>
	/// Passing depends only on the failure list, not on the error values.
	/// </summary>
	public bool Passed => Failures.Count == 0;

	public BraraRoCheckReport(double restWeighted, double restMean, IReadOnlyList<(double, double)> speed, IReadOnlyList<double> channels, IReadOnlyList<string> failures) {
		RestErrorWeighted = restWeighted;
		RestErrorMean = restMean;
		SpeedErrors = speed;
		ChannelErrors = channels;
		Failures = failures;
	}
}
