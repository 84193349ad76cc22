using System.IO;
using UnityEngine;
using Xunit;

public class MenuTests : Driver
{
    [Fact]
    public void NameIsCutTo16AndKeptAndBackLeavesToLevel0()
    {
        // The name is cut to 16 characters and saved as PlayerName.
        Assert.Contains("[#1 ABCDEFGHIJKLMNOP]", Type("#1 ABCDEFGHIJKLMNOPQRST", null));
        Assert.Equal("ABCDEFGHIJKLMNOP", PlayerPrefs.GetString("PlayerName", null));

        Type("Back", null);
        Assert.False(Engine.alive);
    }

    [Theory]
    [InlineData("NO", "#2 1", "[#2 2]")]
    [InlineData("NO", "#2 300", "[#2 8]")]
    [InlineData("YES", "#2 300", "[#2 128]")]
    [InlineData("NO", "#2 abc", "[#2 5]")]
    [InlineData("NO", "#2", "[#2 ]")]
    public void MaxPlayersIsClampedAndBadTextKeepsTheOldValue(string highCount, string typed, string shown)
    {
        // 5 is the value that text which does not parse must leave in place.
        Type("Host game", "#2 5");
        if (highCount == "YES")
        {
            // Pressing the NO toggle raises the limit to 128 and shows the recommended range.
            Assert.Contains("The recommended player count is 2-8", Type("NO", null));
        }

        Assert.Contains("Max Players (2-" + (highCount == "YES" ? 128 : 8) + ")  " + shown, Type(typed, null));
    }

    [Fact]
    public void HostFormCutsTheGameNameAndBackReturnsToTheMenu()
    {
        Type("Host game");
        // The game name is cut to 16 characters, the length of "A Very Long Game".
        Assert.Contains("Game Name  [#1 A Very Long Game]", Type("#1 A Very Long Game Name", null));
        Assert.Equal("A Very Long Game", PlayerPrefs.GetString("ServerName", null));
        Assert.Contains("Multiplayer", Type("Back", null));
    }

    [Fact]
    public void JoinFormKeepsAddressAndPortAndBackReturnsToTheMenu()
    {
        Type("Join game", "#1 10.1.2.3", "#2 27015");
        Assert.Equal("10.1.2.3", PlayerPrefs.GetString("LastServerIp", null));
        Assert.Equal("27015", PlayerPrefs.GetString("LastServerPort", null));
        Assert.Contains("Multiplayer", Type("Back", null));
    }

    [Fact]
    public void ValuesTypedInOneStartAreThereInTheNext()
    {
        // Both processes use this folder, so the second one reads what the first one saved.
        var folder = Directory.CreateTempSubdirectory().FullName;
        using (var first = new Peer(folder, "#1 Remembered", "Join game", "#2 27123", "Back", "Back"))
        {
            // Back from the join form and then from the menu ends the first process.
            Assert.True(first.Ended);
        }

        using var second = new Peer(folder, "Join game");
        second.WaitFor("[#1 Remembered]");
        second.WaitFor("Server Port  [#2 27123]");
    }
}
