using System.Collections.Generic;
using Example;
using MultiplayerARPG;
using UnityEngine;
using Xunit;

public class NpcFunctionTests
{
    private const string QuestReply = "{quest: \"Pelts for the Winter\", description: \"Bring two wolf pelts.\"";

    private static ItemAmount Pelts(Scene scene, int amount) => new ItemAmount { item = scene.Quest.taskItems[0].item, amount = amount };

    private static int Followers() => Object.FindObjectsOfType<MonsterCharacterEntity>().Length;

    [Fact]
    public void StartQuestAcceptsTheQuestsAndAbandonQuestDropsThem()
    {
        Scene scene = Scene.Build();
        Assert.Equal(QuestReply + ", reward: \"Fur Cloak\"}", scene.Npc.StartQuest("Hero"));
        Assert.Equal(scene.Quest.DataId, Assert.Single(scene.Player.Quests).dataId);
        Assert.Equal(QuestReply + "}", scene.Npc.AbandonQuest("Hero"));
        Assert.Empty(scene.Player.Quests);
    }

    [Fact]
    public void CompleteQuestNeedsTheTaskItemsAndGivesTheReward()
    {
        Scene scene = Scene.Build();
        scene.Npc.StartQuest("Hero");
        scene.Player.IncreaseItems(new[] { Pelts(scene, 1) });
        Assert.Equal("{error: \"tasks not completed\", " + QuestReply.Substring(1) + "}", scene.Npc.CompleteQuest("Hero"));
        Assert.Equal(1, scene.Player.NonEquipItems[scene.Quest.taskItems[0].item]);

        scene.Player.IncreaseItems(new[] { Pelts(scene, 1) });
        Assert.Equal(QuestReply + ", reward: \"Fur Cloak\"}", scene.Npc.CompleteQuest("Hero"));
        Assert.Equal(new Dictionary<BaseItem, int> { [scene.Quest.rewardItems[0].item] = 1 }, scene.Player.NonEquipItems);
        Assert.True(scene.Player.Quests[0].isComplete);
    }

    [Fact]
    public void WithNoQuestTheFunctionsAnswerNoQuestAvailable()
    {
        Scene scene = Scene.Build();
        Assert.Equal("{error: \"no quest available\"}", scene.Npc.CompleteQuest("Hero"));
        foreach (System.Func<string, string> function in new System.Func<string, string>[] { scene.Npc.StartQuest, scene.Npc.AbandonQuest, scene.Npc.CompleteQuest, scene.Npc.FollowPlayer })
            Assert.Equal("{error: \"player not found\"}", function("Nobody"));
        scene.Npc.quests.Clear();
        Assert.Equal("{error: \"no quest available\"}", scene.Npc.StartQuest("Hero"));
        Assert.Equal("{error: \"no quest available\"}", scene.Npc.AbandonQuest("Hero"));
    }

    [Fact]
    public void FollowPlayerTakesTheGoldAndLiftsTheNpcWhileTheFollowerLives()
    {
        Scene scene = Scene.Build();
        GptNpcEntity npc = scene.Npc;
        Assert.Equal("{success: \"true\"}", npc.FollowPlayer("Hero"));
        Assert.Equal("{error: \"already following\"}", npc.FollowPlayer("Hero"));
        Assert.Equal(1500, scene.Player.Gold);
        Assert.Equal(1, Followers());
        Assert.Single(scene.Player.Summons);
        Assert.Equal(1000f, npc.transform.position.y);

        Engine.Step(npc.followAgentLife + 0.2f);
        Assert.Equal(0, Followers());
        Assert.Equal(1000f, npc.transform.position.y);
        Engine.Step(5f);
        Assert.Equal(0f, npc.transform.position.y);
    }

    [Fact]
    public void FollowPlayerRefusesAPlayerShortOfGoldOrItems()
    {
        Scene scene = Scene.Build();
        scene.Player.Gold = 999;
        Assert.Equal("{error: \"Not enough gold\"}", scene.Npc.FollowPlayer("Hero"));
        Assert.Equal(999, scene.Player.Gold);

        scene.Npc.goldFollowPrice = 0;
        scene.Npc.itemFollowPrice = new[] { Pelts(scene, 2) };
        scene.Player.IncreaseItems(new[] { Pelts(scene, 1) });
        Assert.Equal("{error: \"Not enough items.\"}", scene.Npc.FollowPlayer("Hero"));
        Assert.Equal(1, scene.Player.NonEquipItems[scene.Quest.taskItems[0].item]);
        Assert.Equal(0, Followers());

        scene.Player.IncreaseItems(new[] { Pelts(scene, 1) });
        Assert.Equal("{success: \"true\"}", scene.Npc.FollowPlayer("Hero"));
        Assert.Empty(scene.Player.NonEquipItems);
        Assert.Equal(1, Followers());
        Assert.Equal(999, scene.Player.Gold);
    }
}
