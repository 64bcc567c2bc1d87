/*
 * Gives each client a private loot roll from a shared chest by taking over two host-side packet
 * handlers. A Harmony prefix on ServerHandle.ItemInteract does the work for a chest open. It
 * records the chest's rarity weights and position on first open and lets each client open a chest
 * once. It rolls a powerup for the opener and then either opens and drops it locally for the
 * host's own client or sends the open and drop packets to that client alone. A prefix on
 * ItemPickedUp grants a rolled powerup only to the client recorded as its owner. The three static
 * maps are shared by both prefixes and cleared when ResourceManager wakes; a false return from a
 * prefix skips the game's own handler.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SeparateChest
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.separatechest.muck";
        public const string PluginName = "Separate Chest";
        public const string PluginVersion = "1.0.1";

        private Harmony _harmony;

        internal static ManualLogSource LogSource { get; private set; }

        /// <summary>
        /// LogSource is assigned before PatchAll so that patch code logging through
        /// Plugin.LogSource finds a logger; PatchAll applies every [HarmonyPatch] class in this
        /// assembly.
        /// </summary>
        private void Awake()
        {
            LogSource = Logger;
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();
            LogSource.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }

        private void OnDestroy()
        {
            // The null-conditional covers a destroy that happens without Awake having created the
            // Harmony instance.
            _harmony?.UnpatchSelf();
        }
    }

    namespace Patches
    {
        [HarmonyPatch]
        internal static class SeparateChestPatches
        {
            /// <summary>
            /// Copies the chest's values at its first open, so later openers roll with the same
            /// weights and position even when the chest object can no longer be found in
            /// ResourceManager.list.
            /// </summary>
            private readonly struct ChestSnapshot
            {
                public readonly float White;
                public readonly float Blue;
                public readonly float Gold;
                public readonly bool TestPowerup;
                public readonly Powerup PowerupToTest;
                public readonly Vector3 Position;

                public ChestSnapshot(LootContainerInteract loot)
                {
                    White = loot.white;
                    Blue = loot.blue;
                    Gold = loot.gold;
                    TestPowerup = loot.testPowerup;
                    PowerupToTest = loot.powerupToTest;
                    Position = loot.transform.position;
                }
            }

            /// <summary>
            /// Binds a rolled powerup to the client id that opened the chest; PrivatePowerups
            /// stores it under the dropped powerup's object id.
            /// </summary>
            private readonly struct PrivatePowerup
            {
                public readonly int OwnerClientId;
                public readonly Powerup Powerup;

                public PrivatePowerup(int ownerClientId, Powerup powerup)
                {
                    OwnerClientId = ownerClientId;
                    Powerup = powerup;
                }
            }

            /// <summary>
            /// Keyed by the chest's object id.
            /// </summary>
            private static readonly Dictionary<int, ChestSnapshot> ChestSnapshots =
                new Dictionary<int, ChestSnapshot>();

            /// <summary>
            /// Chest object id mapped to the ids of the clients that have opened it.
            /// </summary>
            private static readonly Dictionary<int, HashSet<int>> OpenedByClient =
                new Dictionary<int, HashSet<int>>();

            /// <summary>
            /// Powerup object id mapped to its owner, removed when the owner picks it up.
            /// </summary>
            private static readonly Dictionary<int, PrivatePowerup> PrivatePowerups =
                new Dictionary<int, PrivatePowerup>();

            private static readonly Action<int, Packet> SendTcpDataDelegate =
                CreateSendTcpDataDelegate();

            /// <summary>
            /// Finds ServerSend.SendTCPData by reflection once and binds it to a typed delegate; if
            /// it is not found, this logs an error and the delegate stays null.
            /// </summary>
            private static Action<int, Packet> CreateSendTcpDataDelegate()
            {
                MethodInfo method = AccessTools.Method(
                    typeof(ServerSend),
                    "SendTCPData",
                    new[] { typeof(int), typeof(Packet) });

                if (method == null)
                {
                    Plugin.LogSource?.LogError("Failed to locate ServerSend.SendTCPData(int, Packet).");
                    return null;
                }

                return (Action<int, Packet>)Delegate.CreateDelegate(typeof(Action<int, Packet>), method);
            }

            /// <summary>
            /// Creates a packet with the given id, lets the caller write the payload, sends it to
            /// one client and disposes the packet; nothing is sent if the delegate could not be
            /// bound.
            /// </summary>
            private static void SendPacketToClient(int clientId, ServerPackets packetId,
                Action<Packet> writePayload)
            {
                if (SendTcpDataDelegate == null) return;

                using (Packet packet = new Packet((int)packetId))
                {
                    writePayload(packet);
                    SendTcpDataDelegate(clientId, packet);
                }
            }

            [HarmonyPatch(typeof(ResourceManager), "Awake")]
            [HarmonyPostfix]
            private static void OnResourceManagerAwake()
            {
                // Snapshots reference the old match's objects; drop them on every new round.
                ChestSnapshots.Clear();
                OpenedByClient.Clear();
                PrivatePowerups.Clear();
            }

            [HarmonyPatch(typeof(ServerHandle), nameof(ServerHandle.ItemInteract))]
            [HarmonyPrefix]
            private static bool OnServerItemInteract(int fromClient, Packet packet)
            {
                // An unknown client, or one without a player, is left to the game's handler.
                if (!Server.clients.TryGetValue(fromClient, out Client client) || client?.player == null)
                    return true;

                // The false argument appears to leave the read position in place, so on a true
                // return the original handler can still read the id; the ReadInt() further down
                // consumes it once this prefix handles the request.
                int objectId = packet.ReadInt(false);

                bool isChest = ChestSnapshots.TryGetValue(objectId, out ChestSnapshot snapshot);
                LootContainerInteract loot = null;
                if (ResourceManager.Instance != null
                    && ResourceManager.Instance.list.TryGetValue(objectId, out GameObject resource)
                    && resource != null)
                {
                    loot = resource.GetComponentInChildren<LootContainerInteract>();
                }

                // The object is neither a recorded chest nor a LootContainerInteract, so it is not
                // a chest and the game handles it.
                if (!isChest && loot == null) return true;

                packet.ReadInt();

                // Only the first opener's request stores a snapshot; every later opener reuses it.
                if (!isChest)
                {
                    snapshot = new ChestSnapshot(loot);
                    ChestSnapshots[objectId] = snapshot;
                }

                if (!OpenedByClient.TryGetValue(objectId, out HashSet<int> openedBy))
                {
                    openedBy = new HashSet<int>();
                    OpenedByClient[objectId] = openedBy;
                }

                // A second click on the same chest must not roll another powerup.
                if (!openedBy.Add(fromClient)) return false;

                // The stat is incremented once for each client that opens the chest, not once per
                // chest.
                if (client.player.stats != null && client.player.stats.ContainsKey("Chests"))
                    client.player.stats["Chests"]++;

                // Roll the powerup without counting it; the count is added when it is picked up.
                Powerup powerup = ItemManager.Instance.GetRandomPowerup(
                    snapshot.White, snapshot.Blue, snapshot.Gold);

                // A chest set to test a powerup overrides the random roll with that powerup.
                if (snapshot.TestPowerup && snapshot.PowerupToTest != null)
                    powerup = snapshot.PowerupToTest;

                // The owner is recorded under the new object id before the drop, so the pickup
                // prefix can check ownership.
                int powerupObjectId = ItemManager.Instance.GetNextId();
                PrivatePowerups[powerupObjectId] = new PrivatePowerup(fromClient, powerup);

                // For the host's own client, the open effects run only if the chest object was
                // found; the drop still happens at the recorded position.
                if (fromClient == LocalClient.instance.myId)
                {
                    if (loot != null)
                    {
                        loot.LocalExecute();
                        loot.AllExecute();
                    }
                    ItemManager.Instance.DropPowerupAtPosition(
                        powerup.id, snapshot.Position, powerupObjectId);
                }
                else
                {
                    // Both packets go only to the opener, so other clients see neither the opened
                    // chest nor the powerup.
                    SendPacketToClient(fromClient, ServerPackets.ServerItemInteract,
                        p =>
                        {
                            p.Write(fromClient);
                            p.Write(objectId);
                        });

                    SendPacketToClient(fromClient, ServerPackets.ServerDropPowerupAtPosition,
                        p =>
                        {
                            p.Write(powerup.id);
                            p.Write(powerupObjectId);
                            p.Write(snapshot.Position);
                        });
                }

                // Skips the game's ItemInteract so it does not handle this open as well.
                return false;
            }

            [HarmonyPatch(typeof(ServerHandle), nameof(ServerHandle.ItemPickedUp))]
            [HarmonyPrefix]
            private static bool OnServerItemPickedUp(int fromClient, Packet packet)
            {
                if (!Server.clients.TryGetValue(fromClient, out Client client) || client?.player == null)
                    return true;

                int objectId = packet.ReadInt(false);

                // An object id with no private roll is an ordinary item and goes to the game's
                // handler.
                if (!PrivatePowerups.TryGetValue(objectId, out PrivatePowerup grant))
                    return true;

                packet.ReadInt();

                // Only the roll's owner may take it; leave it for that client.
                if (grant.OwnerClientId != fromClient) return false;

                // After removal, a repeated pickup request with this id is no longer found here
                // and goes to the game's handler.
                PrivatePowerups.Remove(objectId);

                // An id outside the powerups array is not counted, but the pickup still completes.
                if (client.player.powerups != null
                    && grant.Powerup.id >= 0
                    && grant.Powerup.id < client.player.powerups.Length)
                {
                    client.player.powerups[grant.Powerup.id]++;
                }

                if (GameManager.instance != null)
                    GameManager.instance.powerupsPickedup = true;

                if (client.player.stats != null && client.player.stats.ContainsKey("Powerups"))
                    client.player.stats["Powerups"]++;

                // The host's own client gets the powerup added and the item removed locally; any
                // other owner gets ServerItemPickedup sent to it alone.
                if (fromClient == LocalClient.instance.myId)
                {
                    PowerupInventory.Instance.AddPowerup(
                        grant.Powerup.name, grant.Powerup.id, objectId);
                    ItemManager.Instance.PickupItem(objectId);
                }
                else
                {
                    SendPacketToClient(fromClient, ServerPackets.ServerItemPickedup,
                        p =>
                        {
                            p.Write(fromClient);
                            p.Write(objectId);
                        });
                }

                // Returning false keeps the game's ItemPickedUp from processing this pickup again.
                return false;
            }
        }
    }
}
