// The example's start: the host's stand-in, reading one command a line from standard input.
using System;
using System.Globalization;
using System.Linq;
using Example;
using MultiplayerARPG;
using UnityEngine;

const string Commands = "Commands: walk npc|portal|arena|away, say <text>, kill, wait <seconds>, look";
Scene scene = Scene.Build();
// Registered after the handler the Scene constructor adds for the same id. The network layer calls
// a message id's handlers in registration order, so the scene's handler has already seen each
// packet when this one prints it.
scene.Manager.RegisterClientMessage(102, packet =>
{
    ChatMessage chatMessage = (ChatMessage)packet;
    Console.WriteLine($"[chat] {chatMessage.senderName}: {chatMessage.message.Replace("\n", " / ")}");
    if (chatMessage.senderName == scene.Npc.name && scene.Npc.UIChatBubble is GameUIChatMessage bubble)
    {
        // Only slots whose parent object is active are printed. HideAllBubbles deactivates those
        // parents, so the old text of a hidden slot stays out of the output.
        foreach (TextWrapper slot in new[] { bubble.uiTextMessageOnly, bubble.uiTextMessageOnly2, bubble.uiTextMessageOnly3 }.Where(x => x.transform.parent.gameObject.activeSelf))
            Console.WriteLine("[bubble] " + slot.text.Replace("\n", " / "));
    }
});
Console.WriteLine(Commands);
for (string line; (line = Console.ReadLine()) != null;)
{
    // The first word is the command and the rest, spaces kept, is the argument: "say hello there"
    // gives "say" and "hello there". An empty line gives one empty word and ends in the command
    // list.
    string[] words = line.Trim().Split(' ', 2);
    string argument = words.Length > 1 ? words[1] : "";
    PlayerCharacterEntity player = scene.Player;
    // Walk reads Places with the indexer, so an unknown place must fall through to the command
    // list instead of reaching it.
    if (words[0] == "walk" && Scene.Places.ContainsKey(argument))
    {
        scene.Walk(argument);
        Console.WriteLine($"You walk to the {argument}, {player.transform.position}.");
    }
    else if (words[0] == "say")
    {
        scene.Say(argument);
        // Blocks for up to five seconds of real time. If the NPC stays silent, the false result is
        // dropped and the loop reads the next line.
        scene.WaitForNpc();
    }
    else if (words[0] == "kill")
        Console.WriteLine($"You kill {scene.Kill()} monsters.");
    else if (words[0] == "wait" && float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
    {
        Engine.Step(seconds);
        Console.WriteLine($"It is {Time.time:0.#} s; {scene.Monsters().Count} monsters are out.");
    }
    else if (words[0] == "look")
    {
        Console.WriteLine($"Gold: {player.Gold}; items: {string.Join(", ", player.NonEquipItems.Select(x => $"{x.Key.Title} x{x.Value}"))}");
        Console.WriteLine("Quests: " + string.Join(", ", player.Quests.Select(x => x.GetQuest().DefaultTitle + (x.isComplete ? " (done)" : ""))));
        // Monsters() leaves out exactly the monsters with the Follower's title, so the difference
        // is how many of those are in the scene.
        int followers = UnityEngine.Object.FindObjectsOfType<MonsterCharacterEntity>().Length - scene.Monsters().Count;
        Console.WriteLine($"{scene.Npc.name} is at {scene.Npc.transform.position}, with {followers} followers out; {scene.Npc.portal.name} is {(scene.Npc.portal.activeSelf ? "open" : "hidden")}.");
        Console.WriteLine($"{scene.IntroPortal.name} is at {scene.IntroPortal.transform.position}; {scene.Arena.portal.name} is at {scene.Arena.portal.transform.position}.");
        foreach (MonsterCharacterEntity monster in scene.Monsters())
            Console.WriteLine($"{monster.EntityTitle} level {monster.Level} is at {monster.transform.position}.");
    }
    else
        Console.WriteLine(Commands);
}
