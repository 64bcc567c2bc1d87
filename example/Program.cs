/*
 * Does the host's part: loads the plug-in, and turns each line read into what the game's network
 * and players would do, printing what came of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SeparateChest.Example
{
    /// <summary>
    /// Each input line is a command word and then integers: client id; chest id white blue gold x y
    /// z, with an optional eighth powerup id; remove id; open client id; pickup client id; round;
    /// unload. Run acts on the game's singletons, and Handle prints what a handled packet changed.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Three powerups a tier: white, blue, gold; the index is the powerup id.
        /// </summary>
        private static readonly string[] PowerupNames =
        {
            "Apple", "Bread", "Feather", "Boots", "Shield", "Magnet", "Crown", "Dragon Heart", "Comet"
        };

        /// <summary>
        /// Kept so that the unload command destroys the same instance Main added.
        /// </summary>
        private static Plugin _plugin;

        private static void Main()
        {
            ItemManager.Instance = new ItemManager();
            // Tier is id / 3, so ids 0 to 2 are white, 3 to 5 blue and 6 to 8 gold.
            for (int id = 0; id < PowerupNames.Length; id++)
                ItemManager.Instance.powerups.Add(new Powerup { id = id, name = PowerupNames[id], tier = id / 3 });
            PowerupInventory.Instance = new PowerupInventory();
            GameManager.instance = new GameManager();
            _plugin = new GameObject().AddComponent<Plugin>();
            // Adding a ResourceManager runs its Awake, which points ResourceManager.Instance at it
            // with an empty list; the round command does the same to empty the world.
            new GameObject().AddComponent<ResourceManager>();

            string line;
            // Reading stops at end of input, when ReadLine gives null.
            while ((line = Console.ReadLine()) != null)
            {
                // RemoveEmptyEntries makes runs of spaces act as one separator, so a blank or
                // all-space line gives no words and is skipped without an echo.
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                Console.WriteLine($"> {line}");
                bool done;
                try
                {
                    // Every word after the first must parse as an int. For example, "open 2 x"
                    // throws FormatException, a number beyond int range throws OverflowException,
                    // and an eighth chest argument past the powerup list throws
                    // ArgumentOutOfRangeException. All three count as a malformed command and do
                    // not end the loop.
                    done = Run(words[0], words.Skip(1).Select(int.Parse).ToArray());
                }
                catch (Exception e) when (e is FormatException || e is OverflowException
                    || e is ArgumentOutOfRangeException)
                {
                    done = false;
                }
                if (!done) Console.WriteLine($"unknown or malformed command: {line}");
            }
        }

        private static bool Run(string command, int[] args)
        {
            switch (command)
            {
                case "client" when args.Length == 1:
                    // A client id already present is replaced by a fresh player whose stats start
                    // at zero and who has one count slot for each powerup id.
                    Server.clients[args[0]] = new Client
                    {
                        player = new Player
                        {
                            stats = new Dictionary<string, int> { ["Chests"] = 0, ["Powerups"] = 0 },
                            powerups = new int[PowerupNames.Length]
                        }
                    };
                    // The first client to join becomes the host's own, since the instance is set
                    // only while it is null.
                    if (LocalClient.instance == null) LocalClient.instance = new LocalClient { myId = args[0] };
                    Console.WriteLine($"client {args[0]} joined{(LocalClient.instance.myId == args[0] ? ", the host's own" : "")}");
                    return true;
                // Seven numbers give a chest with no test powerup, and an eighth picks one by
                // index into ItemManager's list.
                case "chest" when args.Length == 7 || args.Length == 8:
                    // The loot sits on a child object, which GetComponentInChildren finds.
                    GameObject chest = new GameObject();
                    GameObject lid = new GameObject();
                    // The loot sits under the registered object, not on it, so opening has to
                    // search the children.
                    lid.transform.parent = chest.transform;
                    lid.transform.position = new Vector3(args[4], args[5], args[6]);
                    LootContainerInteract loot = lid.AddComponent<LootContainerInteract>();
                    loot.white = args[1];
                    loot.blue = args[2];
                    loot.gold = args[3];
                    loot.testPowerup = args.Length == 8;
                    loot.powerupToTest = args.Length == 8 ? ItemManager.Instance.powerups[args[7]] : null;
                    // Registering under an id already in use replaces the earlier chest.
                    ResourceManager.Instance.list[args[0]] = chest;
                    Console.WriteLine($"chest {args[0]} at {lid.transform.position}");
                    return true;
                case "remove" when args.Length == 1:
                    // Prints True if the id was registered and False otherwise; Remove does not
                    // throw on a missing id.
                    Console.WriteLine($"object {args[0]} left the world: {ResourceManager.Instance.list.Remove(args[0])}");
                    return true;
                case "open" when args.Length == 2:
                    LootContainerInteract opened = ResourceManager.Instance.list.TryGetValue(args[1], out GameObject found)
                        ? found.GetComponentInChildren<LootContainerInteract>()
                        : null;
                    // opened is reset first, so the message below prints only if this handler
                    // calls LocalExecute or AllExecute. An unregistered id, or an object with no
                    // loot component, leaves opened null and skips the message.
                    if (opened != null) opened.opened = false;
                    // args[0] is the client and args[1] the object id, the reverse of the order
                    // the chest command uses.
                    Handle(args[0], args[1], ServerHandle.ItemInteract);
                    if (opened != null && opened.opened) Console.WriteLine($"chest {args[1]} opened on the host");
                    return true;
                case "pickup" when args.Length == 2:
                    Handle(args[0], args[1], ServerHandle.ItemPickedUp);
                    return true;
                case "round" when args.Length == 0:
                    // The new manager's Awake replaces Instance with an empty list, so the earlier
                    // chests can no longer be reached through it.
                    new GameObject().AddComponent<ResourceManager>();
                    Console.WriteLine("new round, the world is empty");
                    return true;
                case "unload" when args.Length == 0:
                    // Destroy calls the plug-in's OnDestroy, if it has one, through
                    // Object.SendMessage; _plugin is kept, so unloading again calls it again.
                    UnityEngine.Object.Destroy(_plugin);
                    Console.WriteLine("plug-in destroyed");
                    return true;
                // An unknown word, or a known word with the wrong count of numbers, falls here,
                // since each case's when clause checks the count.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Hands the handler a packet holding the object id, as the server does.
        /// </summary>
        private static void Handle(int fromClient, int objectId, Action<int, Packet> handler)
        {
            // A snapshot taken before the handler runs, so the comparison after it can tell new
            // drops from pickups.
            HashSet<int> lying = new HashSet<int>(ItemManager.Instance.dropped.Keys);
            // The packet holds only the four bytes of the object id, in the same byte order
            // BitConverter uses for reading, so the handler's ReadInt gets the id back.
            using (Packet packet = new Packet(BitConverter.GetBytes(objectId)))
                handler(fromClient, packet);

            // A line here means the packet reached the game's own handler; clearing keeps each
            // command's output to its own calls.
            foreach (string handled in ServerHandle.Handled) Console.WriteLine($"game's handler ran: {handled}");
            ServerHandle.Handled.Clear();

            foreach (KeyValuePair<int, (int powerupId, Vector3 position)> item in ItemManager.Instance.dropped)
            {
                // Remove returns false for an id not in the snapshot, which marks a new drop, and
                // whatever stays in lying was taken away. For example, with {0, 1} before and {1,
                // 2} after, 2 prints as dropped, and 0 prints as picked up.
                if (!lying.Remove(item.Key))
                    Console.WriteLine($"dropped powerup {item.Value.powerupId} {PowerupNames[item.Value.powerupId]}"
                        + $" as object {item.Key} at {item.Value.position}");
            }
            foreach (int gone in lying) Console.WriteLine($"object {gone} picked up from the world");

            foreach (KeyValuePair<int, List<byte[]>> sent in ServerSend.Sent)
            {
                foreach (byte[] bytes in sent.Value)
                {
                    Packet packet = new Packet(bytes);
                    // Each sent packet is read as its type, two ints and, for a drop, a position.
                    ServerPackets id = (ServerPackets)packet.ReadInt();
                    string read = $"{id} {packet.ReadInt()}, {packet.ReadInt()}";
                    if (id == ServerPackets.ServerDropPowerupAtPosition) read += $" at {packet.ReadVector3()}";
                    Console.WriteLine($"sent to client {sent.Key}: {read}");
                }
            }
            // Clearing keeps each command's output to the packets sent during it.
            ServerSend.Sent.Clear();

            // A client that has not joined prints no stats line.
            if (Server.clients.TryGetValue(fromClient, out Client client))
                Console.WriteLine($"client {fromClient}: Chests {client.player.stats["Chests"]}, Powerups "
                    + $"{client.player.stats["Powerups"]}, counts by id [{string.Join(" ", client.player.powerups)}]");
            Console.WriteLine($"host's inventory: [{string.Join(", ", PowerupInventory.Instance.counts)}], "
                + $"powerups picked up: {GameManager.instance.powerupsPickedup}");
        }
    }
}
