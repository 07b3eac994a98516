namespace ALRALOR.Shared.Network;

/// <summary>
/// Версия позиционного proto2-контракта. Старые и новые
/// версии получают фиксированные причины отказа в ConnectResponse.
/// </summary>
public static class ProtocolVersion
{
	public const uint Current = 31u;

	/// <summary>
	/// Пустая причина означает совпадение версий. Иначе стабильно
	/// возвращает "protocol_too_old" или "protocol_too_new".
	/// </summary>
	public static string ResolveMismatchReason(uint clientProtocolVersion)
	{
		// Any mismatch is refused; there is no range of compatible older or newer versions.
		if (clientProtocolVersion < Current) return "protocol_too_old";
		if (clientProtocolVersion > Current) return "protocol_too_new";
		return string.Empty;
	}

}
