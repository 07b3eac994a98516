namespace ALRALOR.Network
{
    /// <summary>
    /// Вид клиентского запроса так, как сервер называет его в ClientErrorProto.RequestKind: номер
    /// варианта ClientMessageProto.MessageOneofCase.
    /// </summary>
    public enum ClientRequestKind : uint
    {
        AcceptContract = 5,
        AbandonContract = 6,
        DeliverContract = 7,
        CloseContract = 16,
    }
}
