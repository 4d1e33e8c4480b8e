using System.Linq;
using Example;
using MultiplayerARPG;
using UnityEngine;
using Xunit;

// The scene, the engine's time and the framework's instance are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SpawnAreaTests
{
    private static int[] Levels(Scene scene) => scene.Monsters().Select(x => x.Level).OrderBy(x => x).ToArray();

    [Fact]
    public void WavesAdvanceAndTheLastOneOpensThePortal()
    {
        Scene scene = Scene.Build();
        ProgressiveMonsterSpawnArea arena = scene.Arena;
        Transform portal = arena.portal.transform;
        Engine.Step(1.9f);
        Assert.Equal(0f, portal.position.y);
        Engine.Step(0.2f);
        Assert.Equal(488f, portal.position.y);

        scene.Walk("arena");
        Engine.Step(3f);
        Assert.Equal(new[] { 1, 1 }, Levels(scene));
        Engine.Step(arena.levelAdvanceTime + 1f);
        Assert.Equal(2, scene.Kill());
        Engine.Step(arena.levelAdvanceTime - 0.3f);
        Assert.Empty(scene.Monsters());
        Engine.Step(0.5f);
        Assert.Equal(new[] { 2 + 1, 3 + 1 }, Levels(scene));

        scene.Kill();
        Engine.Step(arena.levelAdvanceTime + 0.2f);
        Assert.Equal(0f, portal.position.y);
        Engine.Step(arena.activationTime - 0.3f);
        Assert.Equal(0f, portal.position.y);
        Engine.Step(0.4f);
        Assert.Equal(488f, portal.position.y);
        Engine.Step(5f);
        Assert.Equal(new[] { 1, 1 }, Levels(scene));
        scene.Kill();
        Engine.Step(arena.levelAdvanceTime + 0.5f);
        Assert.Equal(new[] { 2 + 1, 3 + 1 }, Levels(scene));
    }

    [Fact]
    public void MonstersSpawnOnlyWhereGroundIsWithin100Units()
    {
        Scene scene = Scene.Build();
        MonsterCharacterEntity wolf = (MonsterCharacterEntity)scene.Arena.difficultyLevels[0].monsters[0].prefab;
        scene.Arena.transform.position = new Vector3(100f, 101f, 0f);
        scene.Arena.SpawnByAmount(wolf, 1, 1);
        Assert.Empty(Object.FindObjectsOfType<MonsterCharacterEntity>());

        scene.Arena.transform.position = new Vector3(100f, 99f, 0f);
        scene.Arena.SpawnByAmount(wolf, 1, 1);
        Assert.Equal(0f, Assert.Single(scene.Monsters()).transform.position.y);
    }

    [Fact]
    public void NoPlayerForTheInactivityTimeClearsTheMonstersAndGoesBackToWaveZero()
    {
        Scene scene = Scene.Build();
        scene.Walk("arena");
        Engine.Step(5.5f);
        Assert.Equal(new[] { 1, 1 }, Levels(scene));
        scene.Walk("away");
        Engine.Step(scene.Arena.inactivityResetTime - 0.5f);
        Assert.Equal(2, scene.Monsters().Count);
        Engine.Step(1f);
        Assert.Empty(scene.Monsters());

        scene.Walk("arena");
        Engine.Step(scene.Arena.levelAdvanceTime + 0.5f);
        Assert.Equal(new[] { 1, 1 }, Levels(scene));
    }
}
