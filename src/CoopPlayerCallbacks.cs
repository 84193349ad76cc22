using Bolt;

/// <summary>
/// The game's Bolt callbacks, created by Bolt when it starts. On the server a joining player is
/// listed in the lobby under the name in its connect token.
/// </summary>
[BoltGlobalBehaviour]
public class CoopPlayerCallbacks : GlobalEventListener
{
    public static bool WasDisconnectedFromServer;

    /// <summary>
    /// Empties the tree grid before a level loads.
    /// </summary>
    public static void ClearTrees()
    {
        CoopTreeGrid.Update(new BoltEntity[0]);
    }

    public override void Connected(BoltConnection connection)
    {
        if (BoltNetwork.isServer && CoopServerInfo.Instance)
        {
            var state = CoopServerInfo.Instance.state;
            state.PlayerNames[state.PlayerCount] = ((CoopConnectToken)connection.ConnectToken).PlayerName;
            state.PlayerCount += 1;
        }
    }
}
