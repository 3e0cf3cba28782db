/*
 * Drives the chat command through World.Chat, which returns the command's reply or null for a line
 * handed on to the crew. A known event name activates that event. An unknown or missing name, or a
 * ship that has not landed, gives a reason and changes nothing. A running effect that holds the
 * player also blocks jumping.
 */
using System.Linq;
using Xunit;

namespace SchizoLC.Tests;

public class CommandTests
{
    /// <summary>
    /// Both spellings are accepted, and the reply echoes the name exactly as typed.
    /// </summary>
    [Theory]
    [InlineData("LightsOff")]
    [InlineData("Lights Off")]
    public void EventCommandActivatesTheNamedEvent(string name)
    {
        using var world = new World();
        var said = world.Watch();
        Assert.Equal($"Activated {name}.", world.Chat($"/event {name}"));
        // A handled command is not also passed on to the crew chat.
        Assert.DoesNotContain("[chat]", said());
        Assert.All(RoundManager.Instance.allPoweredLightsAnimators, a => Assert.False(a.GetBool("on")));
    }

    [Theory]
    [InlineData(true, "/event Nope")]
    [InlineData(true, "/event")]
    [InlineData(false, "/event LightsOff")]
    public void EventCommandRefusesWithAReason(bool land, string line)
    {
        using var world = new World(null, land);
        var reply = world.Chat(line);
        if (!land)
            Assert.Equal("The ship must be landed on a moon to trigger an event.", reply);
        else
        {
            Assert.StartsWith("Unknown event. Available events: AlmostHere, Blood, ", reply);
            // The text after the colon must split on commas into 27 event names.
            Assert.Equal(27, reply.Split(':')[1].Split(',').Length);
        }
        Assert.True(RoundManager.Instance.allPoweredLightsAnimators.All(a => a.GetBool("on")));
    }

    /// <summary>
    /// "/events" is not read as the command, so it goes to the crew like any other chat line.
    /// </summary>
    [Theory]
    [InlineData("hello")]
    [InlineData("/events")]
    public void OtherChatGoesToTheCrew(string line)
    {
        using var world = new World();
        var said = world.Watch();
        Assert.Null(world.Chat(line));
        Assert.Contains($"[chat] Alex: {line}", said());
    }

    [Theory]
    [InlineData("AlmostHere")]
    [InlineData("Height")]
    public void JumpIsRefusedWhileARunHoldsThePlayer(string name)
    {
        using var world = new World();
        var jumps = 0;
        world.Round.PlayerJumpEvent.AddListener(_ => jumps++);
        // The first jump proves that jumping works beforehand; after activation a second jump must
        // neither start nor raise the jump event, so the count stays at 1.
        world.Player.Jump_performed(default);
        Assert.True(world.Player.isJumping);
        Assert.Equal(1, jumps);
        world.Run(.1f);

        Assert.Equal($"Activated {name}.", world.Chat($"/event {name}"));
        world.Player.Jump_performed(default);
        Assert.False(world.Player.isJumping);
        Assert.Equal(1, jumps);
    }
}
