/*
 * Stand-in for the game itself, which cannot be had here: its server, players, packets, chests
 * and items, as far as the plug-in and its start use them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player
{
    public Dictionary<string, int> stats;

    /// <summary>
    /// A count for each powerup id.
    /// </summary>
    public int[] powerups;
}

public class Client
{
    public Player player;
}

public static class Server
{
    public static readonly Dictionary<int, Client> clients = new Dictionary<int, Client>();
}

public class LocalClient
{
    public static LocalClient instance;

    /// <summary>
    /// The id of the host's own client.
    /// </summary>
    public int myId;
}

public class GameManager
{
    public static GameManager instance;

    public bool powerupsPickedup;
}

public enum ServerPackets
{
    ServerItemInteract,
    ServerDropPowerupAtPosition,
    ServerItemPickedup
}

public class Packet : IDisposable
{
    private readonly List<byte> _buffer = new List<byte>();
    private int _readPos;

    public Packet(int id)
    {
        Write(id);
    }

    public Packet(byte[] data)
    {
        _buffer.AddRange(data);
    }

    public void Write(int value) => _buffer.AddRange(BitConverter.GetBytes(value));

    public void Write(Vector3 value)
    {
        _buffer.AddRange(BitConverter.GetBytes(value.x));
        _buffer.AddRange(BitConverter.GetBytes(value.y));
        _buffer.AddRange(BitConverter.GetBytes(value.z));
    }

    /// <summary>
    /// Reads an int at the read position, which moves past it unless moveReadPos is false.
    /// </summary>
    public int ReadInt(bool moveReadPos = true)
    {
        int value = BitConverter.ToInt32(NextFour(), 0);
        if (moveReadPos) _readPos += 4;
        return value;
    }

    public Vector3 ReadVector3() => new Vector3(ReadFloat(), ReadFloat(), ReadFloat());

    public byte[] ToArray() => _buffer.ToArray();

    public void Dispose() => _buffer.Clear();

    private float ReadFloat()
    {
        float value = BitConverter.ToSingle(NextFour(), 0);
        _readPos += 4;
        return value;
    }

    /// <summary>
    /// The four bytes at the read position; throws when fewer are left.
    /// </summary>
    private byte[] NextFour() => _buffer.GetRange(_readPos, 4).ToArray();
}

public static class ServerSend
{
    /// <summary>
    /// A copy of the bytes of each packet sent, by the client it was sent to, in order.
    /// </summary>
    public static readonly Dictionary<int, List<byte[]>> Sent = new Dictionary<int, List<byte[]>>();

    private static void SendTCPData(int toClient, Packet packet)
    {
        if (!Sent.TryGetValue(toClient, out List<byte[]> sent))
        {
            sent = new List<byte[]>();
            Sent[toClient] = sent;
        }
        sent.Add(packet.ToArray());
    }
}

/// <summary>
/// The game's own handlers: each reads the object id and records that it ran.
/// </summary>
public static class ServerHandle
{
    public static readonly List<string> Handled = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ItemInteract(int fromClient, Packet packet)
    {
        Handled.Add($"ItemInteract({fromClient}, {packet.ReadInt()})");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ItemPickedUp(int fromClient, Packet packet)
    {
        Handled.Add($"ItemPickedUp({fromClient}, {packet.ReadInt()})");
    }
}

public class ResourceManager : MonoBehaviour
{
    public static ResourceManager Instance;

    public Dictionary<int, GameObject> list;

    private void Awake()
    {
        Instance = this;
        list = new Dictionary<int, GameObject>();
    }
}

public class LootContainerInteract : MonoBehaviour
{
    public float white;
    public float blue;
    public float gold;
    public bool testPowerup;
    public Powerup powerupToTest;

    public bool opened;

    public void LocalExecute() => opened = true;

    public void AllExecute() => opened = true;
}

public class Powerup : ScriptableObject
{
    public int id;

    /// <summary>
    /// 0 for white, 1 for blue, 2 for gold.
    /// </summary>
    public int tier;
}

public class ItemManager
{
    public static ItemManager Instance;

    public readonly List<Powerup> powerups = new List<Powerup>();

    /// <summary>
    /// The items lying in the world, by object id.
    /// </summary>
    public readonly Dictionary<int, (int powerupId, Vector3 position)> dropped =
        new Dictionary<int, (int powerupId, Vector3 position)>();

    private readonly System.Random _random = new System.Random();
    private int _nextId;

    /// <summary>
    /// Picks a tier with chances in proportion to the weights, then one powerup of that tier.
    /// </summary>
    public Powerup GetRandomPowerup(float white, float blue, float gold)
    {
        double roll = _random.NextDouble() * (white + blue + gold);
        int tier = roll < white ? 0 : roll < white + blue ? 1 : 2;
        List<Powerup> ofTier = powerups.FindAll(p => p.tier == tier);
        return ofTier[_random.Next(ofTier.Count)];
    }

    public int GetNextId() => _nextId++;

    public void DropPowerupAtPosition(int powerupId, Vector3 position, int objectId)
    {
        dropped[objectId] = (powerupId, position);
    }

    public void PickupItem(int objectId)
    {
        dropped.Remove(objectId);
    }
}

public class PowerupInventory
{
    public static PowerupInventory Instance;

    /// <summary>
    /// What the host's own player holds, by powerup name.
    /// </summary>
    public readonly Dictionary<string, int> counts = new Dictionary<string, int>();

    public void AddPowerup(string name, int id, int objectId)
    {
        counts.TryGetValue(name, out int count);
        counts[name] = count + 1;
    }
}
