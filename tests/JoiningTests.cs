using UnityEngine;
using Xunit;

public class JoiningTests : Driver
{
    Peer host;

    /// <summary>A host of max players 2 on port 27000, as another process.</summary>
    void Host()
    {
        // Max players 2 leaves a single place for a joiner.
        host = new Peer(null, "#1 Hoster", "Host game", "#1 Hosted", "#2 2", "Start");
        host.WaitFor("Players: 1 / 2");
    }

    string Join(string address, string port)
    {
        return Type("#1 Joiner", "Join game", "#1 " + address, "#2 " + port, "Connect");
    }

    public override void Dispose()
    {
        host?.Dispose();
        base.Dispose();
    }

    [Fact]
    public void AJoiningPlayerSeesTheLobbyThenLoadsWithTheHost()
    {
        Host();
        Join("127.0.0.1", "27000");
        var lobbyScreen = Until("Players: 2 / 2");
        // The connecting line has been replaced by the lobby, so it is looked for in everything
        // shown so far.
        Assert.Contains("Connecting to 127.0.0.1:27000 ... ", seen.ToString());
        Assert.Contains("Lobby: Hosted", lobbyScreen);
        Assert.Contains("Hoster (Host)\nJoiner\n", lobbyScreen);
        Assert.Contains("Waiting for host to start ... ", lobbyScreen);
        host.WaitFor("Hoster (Host)\nJoiner\n");

        host.WaitFor("[Start Game]");
        host.Type("Start Game");
        Until("Loading: ");
        UntilHandedOff();
        Assert.Contains(Object.FindObjectsOfType<BoltEntity>(), e => e.gameObject.name == "Joiner" && e.isOwner && e.IsAttached());
    }

    [Fact]
    public void BackFromTheClientLobbyShutsBoltDownAndConnectingAgainWorks()
    {
        Host();
        Join("127.0.0.1", "27000");
        Until("Lobby: Hosted");
        Assert.Contains("Multiplayer", Type("Back", null));
        Assert.False(BoltNetwork.isRunning);

        Type("Join game", "Connect");
        Until("Lobby: Hosted");
    }

    [Fact]
    public void AFullHostRefusesNobodyAnsweringFailsAndAMalformedAddressMakesNoAttempt()
    {
        Host();
        // This second process takes the only free place, so the next join is refused.
        using (var occupant = new Peer(null, "Join game", "Connect"))
        {
            host.WaitFor("Players: 2 / 2");
            Join("127.0.0.1", "27000");
            var refused = Until("Connection to 127.0.0.1:27000 ... REFUSED");
            // After a refusal, the address is still shown without a Connect button, and Bolt is
            // shut down.
            Assert.Contains("~[#1 127.0.0.1]", refused);
            Assert.DoesNotContain("[Connect]", refused);
            Assert.False(BoltNetwork.isRunning);
        }

        // Nothing listens on 27999, so the attempt ends with FAILED after the connect timeout.
        Type("Back", "Join game", "#2 27999", "Connect");
        Until("Connection to 127.0.0.1:27999 ... FAILED");
        Assert.False(BoltNetwork.isRunning);

        // "1.2.3" is not an address. It fails without any connect attempt, and Bolt never starts.
        Type("Back", "Join game", "#1 1.2.3", "Connect");
        Until("Connection to 1.2.3:27999 ... FAILED");
        Assert.DoesNotContain("Connecting to 1.2.3", seen.ToString());
        Assert.DoesNotContain("Initializing", Type(null, "Back", null));
        Assert.False(BoltNetwork.isRunning);
    }
}
