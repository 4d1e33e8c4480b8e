using System.IO;
using System.Linq;
using Example;
using MultiplayerARPG;
using Newtonsoft.Json.Linq;
using Xunit;

public class NpcChatTests
{
    [Fact]
    public void AListeningPlayersLineIsAnsweredByTheModelService()
    {
        Scene scene = Scene.Build();
        scene.Walk("npc");
        scene.Say("Hello there");
        Assert.True(scene.WaitForNpc());
        ChatMessage answer = scene.Received.Last();
        Assert.Equal(scene.Npc.name, answer.senderName);
        Assert.Equal("Hero: Hello there", answer.message);
        JToken prompt = Scene.Service.LastRequest["messages"][0];
        Assert.Equal("system", (string)prompt["role"]);
        Assert.Equal(File.ReadAllText(scene.Npc.PromptFileLocation), (string)prompt["content"]);
    }

    [Fact]
    public void AFunctionCalledByTheModelRunsAndItsResultIsAnswered()
    {
        Scene scene = Scene.Build();
        scene.Walk("npc");
        scene.Say("I would like to start a quest");
        Assert.True(scene.WaitForNpc());
        Assert.Equal(scene.Quest.DataId, Assert.Single(scene.Player.Quests).dataId);
        JToken result = Scene.Service.LastRequest["messages"].Last;
        Assert.Equal("tool", (string)result["role"]);
        Assert.Equal(scene.Npc.StartQuest("Hero"), (string)result["content"]);
        Assert.StartsWith("{quest: \"Pelts for the \n", scene.Received.Last().message);
    }

    [Fact]
    public void APlayerWhoLeftTheTriggerGetsNoAnswer()
    {
        Scene scene = Scene.Build();
        JObject lastRequest = Scene.Service.LastRequest;
        scene.Walk("npc");
        scene.Walk("away");
        scene.Say("Hello?");
        Assert.False(scene.WaitForNpc(1f));
        Assert.Same(lastRequest, Scene.Service.LastRequest);
        Assert.Equal("Hello?", Assert.Single(scene.Received).message);
    }

    [Fact]
    public void BroadcastWrapsOnlyMessagesOver30Characters()
    {
        Scene scene = Scene.Build();
        scene.Npc.BroadcastChatMessage("aaaaaaaaaa bbbbbbbbbbbbbbbbbbbb");
        scene.Npc.BroadcastChatMessage("aaaaaaaaaa bbbbbbbbbbbbbbbbbbb");
        Assert.Equal(new[] { "aaaaaaaaaa \nbbbbbbbbbbbbbbbbbbbb ", "aaaaaaaaaa bbbbbbbbbbbbbbbbbbb" }, scene.Received.Select(x => x.message));
    }
}
