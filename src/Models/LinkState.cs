namespace FenteRia.Models;

/// <summary>CID 서버 연결 상태.</summary>
public enum LinkState
{
    Disconnected,
    Connecting,
    Connected,
}
