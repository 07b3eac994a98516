/*
 * Carries a ship service confirmation request and the result sent back for it; both types are
 * immutable after initialization.
 */
namespace ALRALOR.Server.Network;

using System.Collections.Generic;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Proto;

public sealed class ShipServiceConfirm
{
	public ulong RequestId { get; init; }
	public ulong OperationNumber { get; init; }
	public F2ServiceKind Kind { get; init; }
	public ControlContextProto? Context { get; init; }
	public string QuoteDigest { get; init; } = string.Empty;
	/// <summary>
	/// Defaults to an empty array, so the list is never null when a caller leaves it out.
	/// </summary>
	public IReadOnlyList<string> RepairItems { get; init; } = System.Array.Empty<string>();
}

public sealed class ShipServiceResult
{
	public ulong RequestId { get; init; }
	public ulong OperationNumber { get; init; }
	public ShipServiceStatus Status { get; init; }
	public F2ServiceReceiptV1? Receipt { get; init; }
	public long CreditsAfter { get; init; }
	public F2ServiceQuote? FreshQuote { get; init; }
	public string Reason { get; init; } = string.Empty;
}
