using Bolt;

/// <summary>
/// Sent with a connect request; the server lists the player under this name.
/// </summary>
public class CoopConnectToken : IProtocolToken
{
    public string PlayerName;
}
