using Example;
using MultiplayerARPG;
using UnityEngine;
using Xunit;

public class BubbleAndPortalTests
{
    private static bool Shown(TextWrapper slot) => slot.transform.parent.gameObject.activeSelf;

    [Fact]
    public void TheChatBubbleKeepsTheTwoLinesBeforeTheNewest()
    {
        Scene scene = Scene.Build();
        scene.Npc.BroadcastChatMessage("one");
        GameUIChatMessage bubble = (GameUIChatMessage)scene.Npc.UIChatBubble;
        Assert.Equal("one", bubble.uiTextMessageOnly.text);
        Assert.False(Shown(bubble.uiTextMessageOnly2));
        Assert.False(Shown(bubble.uiTextMessageOnly3));

        scene.Npc.BroadcastChatMessage("two");
        scene.Npc.BroadcastChatMessage("three");
        Assert.True(bubble == null);
        bubble = (GameUIChatMessage)scene.Npc.UIChatBubble;
        Assert.Equal(new[] { "three", "two", "one" }, new[] { bubble.uiTextMessageOnly.text, bubble.uiTextMessageOnly2.text, bubble.uiTextMessageOnly3.text });
        Assert.True(Shown(bubble.uiTextMessageOnly2) && Shown(bubble.uiTextMessageOnly3));

        Engine.Step(Scene.BubbleTime - 0.2f);
        Assert.True(scene.Npc.UIChatBubble != null);
        Engine.Step(0.4f);
        Assert.True(scene.Npc.UIChatBubble == null);
    }

    [Fact]
    public void TheIntroPortalListensToPlayersInItsTriggerOnlyWithFilteredChatHandlers()
    {
        Scene scene = Scene.Build();
        scene.Walk("portal");
        Assert.Same(scene.Player, FilteredServerChatHandlers.PortalChattingPlayerCharactersByName["Hero"]);
        scene.Walk("away");
        Assert.Empty(FilteredServerChatHandlers.PortalChattingPlayerCharactersByName);

        GameInstance.ServerChatHandlers = new DefaultServerChatHandlers();
        scene.Walk("portal");
        Assert.Empty(FilteredServerChatHandlers.PortalChattingPlayerCharactersByName);
    }

    [Fact]
    public void TheNpcsPortalIsShownForItsActiveDuration()
    {
        Scene scene = Scene.Build();
        GameObject portal = scene.Npc.portal;
        Assert.False(portal.activeSelf);
        scene.Npc.ActivatePortal();
        Assert.True(portal.activeSelf);
        float activeDuration = portal.GetComponent<TimedWarpPortalEntity>().activeDuration;
        Engine.Step(activeDuration - 0.2f);
        Assert.True(portal.activeSelf);
        Engine.Step(0.4f);
        Assert.False(portal.activeSelf);
    }
}
