using Bolt;

/// <summary>
/// The state of the CoopServerInfo entity; a property callback fires on every peer when its value
/// changes.
/// </summary>
public interface ICoopServerInfo : IState
{
    string ServerName { get; set; }
    int MaxPlayers { get; set; }
    int PlayerCount { get; set; }
    string PlanePosition { get; set; }
    bool Started { get; set; }
    string[] PlayerNames { get; }
}

/// <summary>
/// The state class behind ICoopServerInfo, with room for 128 player names.
/// </summary>
public class CoopServerInfoState : State, ICoopServerInfo
{
    public string ServerName { get; set; }
    public int MaxPlayers { get; set; }
    public int PlayerCount { get; set; }
    public string PlanePosition { get; set; }
    public bool Started { get; set; }
    public string[] PlayerNames { get; set; } = new string[128];
}
