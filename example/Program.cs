// The start: the host's part (stubs/Host.cs) loads the plug-in as the loader does, lets the game load
// its items, then plays with them as a player would, printing what happens.
using System;
using System.Linq;
using GameHost;
using MonsterDisguise;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

// Host.Boot creates the plug-in components before the game's StatsManager fills itemDictionary, so
// the shop listing below shows whatever the plug-in has added by then.
Host.Boot(typeof(Plugin).Assembly);
Console.WriteLine("Shop:");
// The host's own items are named "Item Crate", "Item Gun Stun" and so on, so none of them pass
// this filter.
foreach (var pair in StatsManager.instance.itemDictionary.Where(p => p.Key.StartsWith("Item Disguise ")))
{
    // This reads prefab.Prefab directly; the host's game items keep only a resource path there,
    // while an item added through RegisterItem holds its object.
    Console.WriteLine($"  {pair.Key} | {pair.Value.itemName} | price {pair.Value.prefab.Prefab.GetComponent<ItemAttributes>().value}");
}

Console.WriteLine("\nOffline, in a level with a live Duck; the player takes a Duck disguise and switches it on:");
// Enemies are placed 4 apart along x, so the first kind named, the Duck, stands at (0, 0, 8).
GameObject liveDuck = Host.EnterLevel("Duck")[0].gameObject;
ItemAttributes duckItem = Host.GiveItem("Item Disguise Duck");
Host.Toggle(duckItem, true);
Host.Look(30f);
// At 0.02 s a frame, one second is 50 frames.
Host.Run(1f);
Show("after 1 s");
// Walk moves the body 2 × 0.02 = 0.04 per frame for 50 frames, so it ends 2 forward.
Host.Walk(new Vector3(0f, 0f, 2f), 1f);
Show("walking 1 s forward");
// The body goes from y 1 to y 4; the ground test casts only 1.1 down, so it no longer finds the
// floor.
Host.MoveBody(Host.Body.transform.position + Vector3.up * 3f);
Host.Frame();
Show("in the air");
Host.MoveBody(Host.Body.transform.position - Vector3.up * 3f);
Host.Frame();
Show("landed");
Host.Toggle(duckItem, false);
Host.Frame();
Show("switched off");

Console.WriteLine("\nNo live Spider here: the host spawns one; the disguise runs on its battery:");
ItemAttributes spiderItem = Host.GiveItem("Item Disguise Spider");
ItemBattery battery = spiderItem.GetComponent<ItemBattery>();
Host.Toggle(spiderItem, true);
float started = Time.time;
Host.Frame();
for (int frame = 1; DisguiseBehavior.Instance.IsDisguised; frame++)
{
    Host.Frame();
    if (frame % 500 == 0)
    {
        Console.WriteLine($"  {Time.time - started,5:F1} s: battery {battery.batteryLife:F1}");
    }
}
// FindObjectsOfType(true) also finds the Spider if it has been deactivated; the prefab under the
// asset root has a parent, so only the spawned copy matches, and Single throws if none or several
// do.
EnemyParent spawned = Object.FindObjectsOfType<EnemyParent>(true).Single(p => p.transform.parent == null && p.name.Contains("Spider"));
Console.WriteLine($"  ended by its battery after {Time.time - started:F1} s; item on: {spiderItem.GetComponent<ItemToggle>().toggleState}; spawned Spider still in the level: {spawned.Spawned}");
Host.PlaceInCharger(spiderItem);
Host.Run(2f);
Console.WriteLine($"  2 s in a charger: battery {battery.batteryLife:F1}");
// This switches to the shop, runs one frame, then unloads the scene.
Host.LeaveLevel();

Console.WriteLine("\nIn a room as master client (actor 1), in a level with a Duck and a Spider; actor 2 joins:");
// The local actor and the master are both 1, so this client is the master.
PhotonNetwork.JoinRoom(1, 1);
Host.EnterLevel("Duck", "Spider");
PlayerAvatar other = Host.AddAvatar(2, new Vector3(3f, 1f, 0f));
Host.Frame();
ItemAttributes mine = Host.GiveItem("Item Disguise Spider");
Host.Toggle(mine, true);
Host.Frame();
Host.Toggle(mine, false);
Host.Frame();
// Sent records events only while in a room, so only this section's events are listed.
foreach (var sent in PhotonNetwork.Sent)
{
    Console.WriteLine($"  sent event {sent.Code}: [{string.Join(", ", (int[])sent.CustomData)}]");
}
// The Duck's setup is added first during Boot, so this index is 0.
int duck = REPOLib.Modules.Enemies.AllEnemies.ToList().FindIndex(s => s.name == "Enemy - Duck");
Host.Receive(2, 81, new[] { 81, 2, duck, 1 });
Host.Frame();
Console.WriteLine($"  actor 2 on:  puppet on its avatar: {Puppet(other.transform) != null}, its visuals shown: {other.playerAvatarVisuals.gameObject.activeSelf}");
// The same payload with 0 as its last value, as opposed to 1 before the "on" line.
Host.Receive(2, 81, new[] { 81, 2, duck, 0 });
Host.Frame();
Console.WriteLine($"  actor 2 off: puppet on its avatar: {Puppet(other.transform) != null}, its visuals shown: {other.playerAvatarVisuals.gameObject.activeSelf}");
Host.LeaveLevel();

// Searches inactive children too; gives null when no child has that name.
static Transform Puppet(Transform body) => body.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "DisguisePuppet");

void Show(string when)
{
    Transform puppet = Puppet(Host.Body.transform);
    string state = puppet == null
        ? "no puppet"
        : $"puppet under {puppet.parent.name} at {puppet.position}, facing {puppet.eulerAngles.y:F0}, moving {puppet.GetComponentInChildren<Animator>().GetBool("Moving")}";
    var beam = Host.Avatar.physGrabber.physGrabBeam;
    Console.WriteLine($"  {when}: body at {Host.Body.transform.position}; {state}; visuals shown {Host.Avatar.playerAvatarVisuals.gameObject.activeSelf}, "
        + $"beam shown {beam.activeSelf}, unseen by enemies {EnemyDirector.instance.debugNoVision.Contains(Host.Avatar.steamID)}, live Duck shown {liveDuck.activeSelf}");
}
