/*
 * One test a job, then the rules they rest on, through Plugin as its host loads it. Harmony's
 * patches and the plug-in's maps are shared by the process, so the tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SeparateChest;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit makes a fresh instance for each test, so the constructor resets the shared static state,
/// loads the plug-in and adds chest 100 before every test, and Dispose destroys the plug-in after
/// it.
/// </summary>
public class PluginTests : IDisposable
{
    private readonly StringWriter _log = new StringWriter();
    private readonly Plugin _plugin;
    private readonly LootContainerInteract _loot;

    public PluginTests()
    {
        Server.clients.Clear();
        ServerSend.Sent.Clear();
        ServerHandle.Handled.Clear();
        ItemManager.Instance = new ItemManager();
        // The only powerup is id 0 with the default tier 0, so every white roll gives it.
        ItemManager.Instance.powerups.Add(new Powerup { id = 0, name = "Apple" });
        PowerupInventory.Instance = new PowerupInventory();
        GameManager.instance = new GameManager();
        // Client 1 is the host's own, and clients 2 and 3 are others; each has one count slot, for
        // powerup id 0.
        LocalClient.instance = new LocalClient { myId = 1 };
        for (int id = 1; id <= 3; id++)
        {
            Server.clients[id] = new Client { player = new Player
            {
                stats = new Dictionary<string, int> { ["Chests"] = 0, ["Powerups"] = 0 },
                powerups = new int[1]
            } };
        }
        // Output is captured before the plug-in is added, so its load message lands in _log.
        Console.SetOut(_log);
        _plugin = new GameObject().AddComponent<Plugin>();
        // Added after the plug-in, so ResourceManager.Instance points at this manager's empty list
        // when AddChest registers the chest.
        new GameObject().AddComponent<ResourceManager>();
        _loot = AddChest(100, null);
    }

    public void Dispose() => UnityEngine.Object.Destroy(_plugin);

    private static LootContainerInteract AddChest(int id, Powerup test)
    {
        GameObject chest = new GameObject();
        chest.transform.position = new Vector3(5, 0, 7);
        LootContainerInteract loot = chest.AddComponent<LootContainerInteract>();
        // With white at 1 and blue and gold at 0, the roll is always below 1, so the tier is white
        // and the powerup is id 0.
        loot.white = 1;
        loot.testPowerup = test != null;
        loot.powerupToTest = test;
        ResourceManager.Instance.list[id] = chest;
        return loot;
    }

    /// <summary>
    /// Calls the game's handler the way the server would; whether the game's own body ran shows in
    /// ServerHandle.Handled.
    /// </summary>
    private static void Open(int client, int id) => ServerHandle.ItemInteract(client, new Packet(BitConverter.GetBytes(id)));

    private static void Pickup(int client, int id) => ServerHandle.ItemPickedUp(client, new Packet(BitConverter.GetBytes(id)));

    /// <summary>
    /// The packet at this index in the order sent to client 2; throws if nothing was sent to that
    /// client.
    /// </summary>
    private static Packet SentToClient2(int index) => new Packet(ServerSend.Sent[2][index]);

    private static Player PlayerOf(int client) => Server.clients[client].player;

    /// <summary>
    /// The packet type, then two ints.
    /// </summary>
    private static int[] Ints(Packet packet) => new[] { packet.ReadInt(), packet.ReadInt(), packet.ReadInt() };

    [Fact]
    public void LoadingTakesOverTheOpenUntilThePluginIsDestroyed()
    {
        Assert.Contains("[Info: Separate Chest] Separate Chest v1.0.1 loaded.", _log.ToString());
        Open(1, 100);
        Assert.Empty(ServerHandle.Handled);
        UnityEngine.Object.Destroy(_plugin);
        Open(2, 100);
        Assert.Equal(new[] { "ItemInteract(2, 100)" }, ServerHandle.Handled);
    }

    [Fact]
    public void TheHostOpensLocallyAndAnotherClientGetsTwoPacketsAlone()
    {
        Open(1, 100);
        Assert.True(_loot.opened);
        // Object ids come from GetNextId starting at 0, so the first drop is object 0, at the
        // chest's position.
        Assert.Equal((0, new Vector3(5, 0, 7)), ItemManager.Instance.dropped[0]);
        Assert.Empty(ServerSend.Sent);
        _loot.opened = false;
        Open(2, 100);
        Assert.False(_loot.opened);
        Assert.Single(ItemManager.Instance.dropped);
        // The second open takes object id 1, but dropped still holds only object 0, so client 2's
        // drop exists only in the packet sent to it.
        Assert.Equal(new[] { 2 }, ServerSend.Sent.Keys);
        Assert.Equal(2, ServerSend.Sent[2].Count);
        Assert.Equal(new[] { (int)ServerPackets.ServerItemInteract, 2, 100 }, Ints(SentToClient2(0)));
        Packet drop = SentToClient2(1);
        Assert.Equal(new[] { (int)ServerPackets.ServerDropPowerupAtPosition, 0, 1 }, Ints(drop));
        Assert.Equal(new Vector3(5, 0, 7), drop.ReadVector3());
    }

    [Fact]
    public void TheOwnersPickupIsLocalForTheHostAndAPacketForAnother()
    {
        Open(1, 100);
        Open(2, 100);
        ServerSend.Sent.Clear();
        Pickup(1, 0);
        Assert.Equal(1, PlayerOf(1).powerups[0]);
        Assert.Equal(1, PlayerOf(1).stats["Powerups"]);
        Assert.True(GameManager.instance.powerupsPickedup);
        Assert.Equal(1, PowerupInventory.Instance.counts["Apple"]);
        Assert.Empty(ItemManager.Instance.dropped);
        Pickup(2, 1);
        Assert.Equal(1, PlayerOf(2).powerups[0]);
        // Client 2's pickup of object 1 goes out as a packet and leaves the host's own inventory
        // at 1.
        Assert.Equal(new[] { (int)ServerPackets.ServerItemPickedup, 2, 1 }, Ints(SentToClient2(0)));
        Assert.Equal(1, PowerupInventory.Instance.counts["Apple"]);
    }

    [Fact]
    public void ANewRoundLetsAClientOpenTheChestAgain()
    {
        Open(2, 100);
        new GameObject().AddComponent<ResourceManager>();
        AddChest(100, null);
        Open(2, 100);
        // Two packets for each of the two opens, and client 2's chest count reaches 2.
        Assert.Equal(4, ServerSend.Sent[2].Count);
        Assert.Equal(2, PlayerOf(2).stats["Chests"]);
    }

    [Fact]
    public void ARepeatOpenRollsNothingAndLaterOpenersGetTheFirstOpensRecord()
    {
        Open(1, 100);
        Open(1, 100);
        Assert.Single(ItemManager.Instance.dropped);
        Assert.Equal(1, PlayerOf(1).stats["Chests"]);
        LootContainerInteract tested = AddChest(101, new Powerup { id = 1, name = "Shield" });
        // Client 2's open drops object 1. After chest 101 leaves the world list, client 1's open
        // still records object 2 with test powerup 1 at the chest's position, and does not mark
        // the removed chest opened.
        Open(2, 101);
        ResourceManager.Instance.list.Remove(101);
        Open(1, 101);
        Assert.False(tested.opened);
        Assert.Equal((1, new Vector3(5, 0, 7)), ItemManager.Instance.dropped[2]);
    }

    [Fact]
    public void WhatIsNoClientsChestOrPrivateRollGoesToTheGamesHandlerUnread()
    {
        // Object 200 has no loot component, 300 is not registered, and 9 is not a client.
        ResourceManager.Instance.list[200] = new GameObject();
        Open(9, 100);
        Open(1, 200);
        Open(1, 300);
        Open(2, 100);
        Pickup(9, 0);
        Pickup(2, 0);
        Pickup(2, 0);
        Pickup(2, 77);
        // Open(2, 100) is missing because the plug-in took it. Only the first Pickup(2, 0) was
        // taken by the plug-in; the repeat, like id 77, which was never dropped, reaches the
        // game's handler.
        Assert.Equal(new[] { "ItemInteract(9, 100)", "ItemInteract(1, 200)", "ItemInteract(1, 300)",
            "ItemPickedUp(9, 0)", "ItemPickedUp(2, 0)", "ItemPickedUp(2, 77)" }, ServerHandle.Handled);
        Assert.Equal(1, PlayerOf(2).powerups[0]);
    }

    [Fact]
    public void ANonOwnerIsRefusedAndTheOwnerGetsEvenAnIdOutsideItsCounts()
    {
        // Powerup id 50 lies outside the players' one-slot count arrays.
        AddChest(101, new Powerup { id = 50, name = "Comet" });
        Open(1, 101);
        // Client 2 did not open chest 101, so nothing is counted, sent or removed.
        Pickup(2, 0);
        Assert.Equal(0, PlayerOf(2).stats["Powerups"]);
        Assert.Empty(ServerSend.Sent);
        Assert.True(ItemManager.Instance.dropped.ContainsKey(0));
        Pickup(1, 0);
        Assert.Equal(1, PlayerOf(1).stats["Powerups"]);
        Assert.Equal(1, PowerupInventory.Instance.counts["Comet"]);
        Assert.Empty(ItemManager.Instance.dropped);
        // The refused pickup did not reach the game's handler either.
        Assert.Empty(ServerHandle.Handled);
    }
}
