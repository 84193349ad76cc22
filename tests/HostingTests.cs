/*
 * Hosts a lobby by typing the same lines a player would, then checks the screens and the network.
 * The tests cover the lobby listing and player limit, the router countdown and looked-up address,
 * the level load and hand-off, and shutting down and hosting again. Each test first sets Reply,
 * the UPnP router list or the save flags, then runs frames with Until until the expected text
 * appears. Driver's constructor shuts down the previous server and objects and makes a fresh
 * lobby, so each test starts from the same scene.
 */
using System.Linq;
using Bolt.Utils;
using UdpKit;
using UnityEngine;
using Xunit;

public class HostingTests : Driver
{
    /// <summary>Hosts on the port typed in the join form.</summary>
    string Host(string maxPlayers, string port = "27000")
    {
        return Type("Join game", "#2 " + port, "Back", "#1 Hoster", "Host game", "#1 My Game", maxPlayers, "Start");
    }

    [Fact]
    public void StartShowsTheLobbyAndTheCountdownThenTheLookedUpAddress()
    {
        // The answer carries markup after the address, but the ready screen must show only the
        // dotted address.
        Reply = "Your IP: 203.0.113.7<br>";
        // Even with "bad" typed as the port, the ready screen reports port 27000.
        Host("#2 4", "bad");
        var lobbyScreen = Until("Players: 1 / 4");
        Assert.Contains("Lobby: My Game", lobbyScreen);
        Assert.Contains("Hoster (Host)", lobbyScreen);
        // The host takes one of the 4 places, so the server accepts 4 - 1 = 3 connections.
        Assert.Equal(3, BoltNetwork.maxConnections);

        var ready = Until("[Start Game]");
        // The countdown is gone by the ready screen, so it is looked for in every screen drawn so
        // far.
        Assert.Contains("Waiting for automatic router configuration ... 5", seen.ToString());
        Assert.Contains("Your external ip address is 203.0.113.7 and the game is running on port number 27000", ready);
        Assert.Contains("You need to manually go into your router", ready);
    }

    [Fact]
    public void ALookupWithoutAnAddressIsNotResolved()
    {
        Reply = "no address here";
        Host("#2");
        // With no number typed, the lobby shows a limit of 8.
        Assert.Contains("Players: 1 / 8", Until("Could not resolve your public ip address"));
    }

    [Theory]
    [InlineData("192.168.0.1", true)]
    [InlineData("198.51.100.2", false)]
    public void ARouterBehindAnotherOrWithTheMappedPortDecidesTheWarning(string publicAddress, bool warned)
    {
        Reply = "203.0.113.7";
        var router = new NatDevice { PublicAddress = UdpIPv4Address.Parse(publicAddress) };
        router.Ports.Add(new NatPortMapping { Status = NatPortMappingStatus.Mapped, External = 27000 });
        BoltNetwork.NatDevicesUPnP.Add(router);
        Host("#2 4");
        Until("[Start Game]");
        var ready = Frame(null);
        Assert.Contains("Your external ip address is 203.0.113.7", ready);
        Assert.Equal(warned, ready.Contains("You need to manually go into your router"));
    }

    [Fact]
    public void StartGameLoadsTheLevelAndHandsOff()
    {
        var make = Application.levels[1];
        Application.levels[1] = () =>
        {
            make();
            // Two scene entities carry serializer ids that the server attaches and one carries
            // none; the asserts below expect the first two attached and the third left detached.
            foreach (var id in new[] { BoltInternal.StateSerializerTypeIds.IFireState, BoltInternal.StateSerializerTypeIds.IBuildingState, null })
            {
                new GameObject("Scene " + id?.Name).AddComponent<BoltEntity>().ModifySettings().serializerId = id;
            }
        };
        Host("#2 4");
        Until("[Start Game]");
        Type("Start Game");
        Assert.True(CoopServerInfo.Instance.state.Started);
        Until("Loading: ");
        UntilHandedOff();

        var entities = Object.FindObjectsOfType<BoltEntity>();
        Assert.Equal(new[] { "CoopBuildMission", "CoopWeatherProxy", "Hoster", "Scene IBuildingState", "Scene IFireState" },
            entities.Where(e => e.IsAttached() && e.gameObject.name != "CoopServerInfo").Select(e => e.gameObject.name).OrderBy(n => n));
        Assert.Contains(entities, e => e.gameObject.name == "Scene " && !e.IsAttached());
        // The tree grid takes every entity that no prefab made, attached or not, so all three
        // scene objects count.
        Assert.Equal(3, CoopTreeGrid.Trees.Length);
        // A new game puts the next animal update 15 to 20 seconds ahead of now; a continued one,
        // tested below, puts it 25 to 30 seconds ahead.
        Assert.InRange(AnimalSpawnController.lastUpdate - Time.realtimeSinceStartup, 15, 20);
    }

    [Fact]
    public void ContinueWithoutASaveIsANewGame()
    {
        TitleScreen.StartGameSetup.Type = TitleScreen.GameSetup.InitType.Continue;
        Host("#2 4");
        Until("Players: 1 / 4");
        // CanResume is false here, so the continued setup falls back to New.
        Assert.Equal(TitleScreen.GameSetup.InitType.New, TitleScreen.StartGameSetup.Type);
    }

    [Fact]
    public void AContinuedGameDelaysAnimalsAndWaitsForTheSave()
    {
        TitleScreen.StartGameSetup.Type = TitleScreen.GameSetup.InitType.Continue;
        LevelSerializer.CanResume = LevelSerializer.IsDeserializing = true;
        Host("#2 4");
        Until("[Start Game]");
        Type("Start Game");
        Assert.InRange(AnimalSpawnController.lastUpdate - Time.realtimeSinceStartup, 25, 30);

        Until("Loading: ");
        // While IsDeserializing stays true, the lobby object must survive 20 frames; it hands off
        // only after the flag clears.
        for (var i = 0; i < 20; i++) Frame(null);
        Assert.True(lobby);
        LevelSerializer.IsDeserializing = false;
        UntilHandedOff();
    }

    [Fact]
    public void BackFromTheLobbyShutsTheServerDownAndHostingAgainWorks()
    {
        Host("#2 4");
        Until("Players: 1 / 4");
        Assert.Contains("Multiplayer", Type("Back", null));
        Assert.False(BoltNetwork.isRunning);
        // Shutdown detaches the server info entity, whose Detached clears Instance.
        Assert.False(CoopServerInfo.Instance);

        Type("Host game", "Start");
        Until("Players: 1 / 4");
        Assert.True(BoltNetwork.isServer);
    }
}
