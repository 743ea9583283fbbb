using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace AlwaysCubeRoom
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "bravitix.AlwaysCubeRoom";
        public const string PluginName = "AlwaysCubeRoom";
        public const string PluginVersion = "1.2.0";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> AllowLargeVolumeFallback;
        internal static ConfigEntry<bool> ForceRoom;
        internal static ConfigEntry<bool> PrankRooms;
        internal static ConfigEntry<bool> PrankCubes;
        internal static ConfigEntry<int> PrankRoomCount;

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true,
                "Force the Cube of Knowledge to spawn on every level whose valuable pool contains it (Swiftbroom Academy).");
            ForceRoom = Config.Bind("General", "ForceCursedTreeRoom", true,
                "Force the Cursed Tree room (where the Knowledge Platforms for the cube puzzle are) to generate.");
            AllowLargeVolumeFallback = Config.Bind("General", "AllowLargeVolumeFallback", true,
                "If a level has no Big valuable spots, put the cube in a Wide / Very Tall spot instead.");
            PrankRooms = Config.Bind("Prank", "EveryRoomIsCursedTree", false,
                "Rebuild Swiftbroom Academy's layout as a grid of 2x2 blocks and make every block the Cursed Tree. Only the truck and the extraction rooms (needed to finish the level) stay normal.");
            PrankRoomCount = Config.Bind("Prank", "CursedTreeCount", 12,
                new ConfigDescription("How many Cursed Tree rooms to build per level when EveryRoomIsCursedTree is on.",
                    new AcceptableValueRange<int>(1, 40)));
            PrankCubes = Config.Bind("Prank", "EveryValuableIsCube", false,
                "Replace every valuable on Swiftbroom Academy with the Cube of Knowledge, whatever the spot size.");

            new Harmony(PluginGuid).PatchAll(typeof(Patches));
            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }
    }

    internal static class Cube
    {
        private static readonly Dictionary<string, bool> Cache = new Dictionary<string, bool>();
        internal static bool PlacedThisLevel;
        internal static bool LoggedMissingThisLevel;
        internal static int PrankSwaps;

        private static readonly FieldInfo BigValuablesField =
            AccessTools.Field(typeof(ValuableDirector), "bigValuables");
        private static readonly FieldInfo BigVolumesField =
            AccessTools.Field(typeof(ValuableDirector), "bigVolumes");

        internal static string Key(PrefabRef r)
        {
            if (r == null) return null;
            string k = null;
            try { k = r.ResourcePath; } catch (Exception) { }
            if (string.IsNullOrEmpty(k)) { try { k = r.PrefabName; } catch (Exception) { } }
            return k;
        }

        internal static bool IsCube(PrefabRef r)
        {
            string key = Key(r);
            if (key == null) return false;

            bool found;
            if (Cache.TryGetValue(key, out found)) return found;

            found = key.IndexOf("Cube of Knowledge", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!found)
            {
                try
                {
                    GameObject pf = r.Prefab;
                    found = pf != null && pf.GetComponentInChildren<ValuableCubeOfKnowledge>(true) != null;
                }
                catch (Exception) { }
            }
            Cache[key] = found;
            return found;
        }

        internal static PrefabRef FindIn(List<PrefabRef> list)
        {
            if (list == null) return null;
            for (int i = 0; i < list.Count; i++)
                if (IsCube(list[i])) return list[i];
            return null;
        }

        internal static List<PrefabRef> BigValuablesOf(ValuableDirector d)
        {
            try { return (List<PrefabRef>)BigValuablesField.GetValue(d); }
            catch (Exception) { return null; }
        }

        internal static int BigVolumeCount(ValuableDirector d)
        {
            try { List<ValuableVolume> v = (List<ValuableVolume>)BigVolumesField.GetValue(d);
                  return v == null ? 0 : v.Count; }
            catch (Exception) { return 0; }
        }
    }

    internal static class Room
    {
        private static readonly Dictionary<string, bool> Cache = new Dictionary<string, bool>();
        private static readonly FieldInfo CooldownField =
            AccessTools.Field(typeof(RunManager), "megaModuleCooldownCount");
        private static readonly FieldInfo BadLuckField =
            AccessTools.Field(typeof(RunManager), "megaModuleBadLuckCount");

        internal static bool Boosted;
        internal static bool Placed;
        internal static bool Pending;
        internal static int PlacedCount;
        private static int savedCooldown;
        private static int savedBadLuck;

        internal static void Reset()
        {
            if (Boosted) Restore();
            Placed = false;
            Pending = false;
            PlacedCount = 0;
        }

        internal static void Release() { Boosted = false; }

        internal static void Boost()
        {
            RunManager rm = RunManager.instance;
            if (rm == null || CooldownField == null || BadLuckField == null) return;
            savedCooldown = (int)CooldownField.GetValue(rm);
            savedBadLuck = (int)BadLuckField.GetValue(rm);
            CooldownField.SetValue(rm, 0);
            BadLuckField.SetValue(rm, 1000);
            Boosted = true;
            Plugin.Log.LogInfo("Level can have the Cursed Tree; forcing a mega room (real cooldown " +
                savedCooldown + ", bad luck " + savedBadLuck + ").");
        }

        internal static void Restore()
        {
            if (!Boosted) return;
            Boosted = false;
            RunManager rm = RunManager.instance;
            if (rm == null) return;
            CooldownField.SetValue(rm, savedCooldown);
            BadLuckField.SetValue(rm, savedBadLuck);
        }

        internal static bool IsRoom(PrefabRef r)
        {
            string key = Cube.Key(r);
            if (key == null) return false;

            bool found;
            if (Cache.TryGetValue(key, out found)) return found;

            found = key.IndexOf("Cursed Tree", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!found)
            {
                try
                {
                    GameObject pf = r.Prefab;
                    found = pf != null && pf.GetComponentInChildren<KnowledgePlatform>(true) != null;
                }
                catch (Exception) { }
            }
            Cache[key] = found;
            return found;
        }

        internal static PrefabRef FindIn(List<PrefabRef> list)
        {
            if (list == null) return null;
            for (int i = 0; i < list.Count; i++)
                if (IsRoom(list[i])) return list[i];
            return null;
        }
    }

    internal static class Layout
    {
        private static readonly FieldInfo GridField = AccessTools.Field(typeof(LevelGenerator), "LevelGrid");
        private static readonly FieldInfo MegaTilesField = AccessTools.Field(typeof(LevelGenerator), "MegaTiles");
        private static readonly FieldInfo DeadEndField = AccessTools.Field(typeof(LevelGenerator), "DeadEndAmount");
        private static readonly FieldInfo SpecialField = AccessTools.Field(typeof(LevelGenerator), "SpecialAmount");
        private static readonly FieldInfo ExtractionField = AccessTools.Field(typeof(LevelGenerator), "ExtractionAmount");

        internal static bool Applied;
        internal static int Blocks;     // 2x2 rooms on the map; every free one becomes a cursed tree
        internal static int BlocksWide; // columns of blocks on the planned grid
        private static LevelGenerator resizedGen;
        private static int origWidth;
        private static int origHeight;

        internal static bool Wanted(LevelGenerator gen)
        {
            if (!Plugin.Enabled.Value || !Plugin.ForceRoom.Value || !Plugin.PrankRooms.Value) return false;
            if (gen == null || gen.Level == null || !SemiFunc.RunIsLevel()) return false;
            Level lvl = gen.Level;
            return Room.FindIn(lvl.ModulesMega1) != null || Room.FindIn(lvl.ModulesMega2) != null ||
                   Room.FindIn(lvl.ModulesMega3) != null;
        }

        internal static void Unsize(LevelGenerator gen)
        {
            if (gen == null || gen != resizedGen) return;
            gen.LevelWidth = origWidth;
            gen.LevelHeight = origHeight;
            resizedGen = null;
        }

        internal static void Size(LevelGenerator gen)
        {
            Applied = false;
            if (resizedGen != gen)
            {
                resizedGen = gen;
                origWidth = gen.LevelWidth;
                origHeight = gen.LevelHeight;
            }
            Blocks = Math.Max(1, Plugin.PrankRoomCount.Value);
            BlocksWide = Math.Max(2, (int)Math.Ceiling(Math.Sqrt(Blocks)));
            int blocksHigh = (Blocks + BlocksWide - 1) / BlocksWide;
            gen.LevelWidth = 2 * BlocksWide + 2;
            gen.LevelHeight = 2 * blocksHigh + 1;
        }

        internal static void Apply(LevelGenerator gen)
        {
            LevelGenerator.Tile[,] t = GridField.GetValue(gen) as LevelGenerator.Tile[,];
            if (t == null) return;
            int w = t.GetLength(0);
            int h = t.GetLength(1);
            int blocksHigh = (Blocks + BlocksWide - 1) / BlocksWide;
            if (w < 2 * BlocksWide + 2 || h < 2 * blocksHigh + 1)
            {
                Plugin.Log.LogWarning("Prank layout skipped: grid is " + w + "x" + h + ", smaller than planned.");
                return;
            }

            for (int i = 0; i < w; i++)
                for (int j = 0; j < h; j++)
                    t[i, j].active = false;

            for (int k = 0; k < Blocks; k++)
            {
                int startX = 1 + 2 * (k % BlocksWide);
                int startZ = 2 * (k / BlocksWide);
                t[startX, startZ].active = true;
                t[startX + 1, startZ].active = true;
                t[startX, startZ + 1].active = true;
                t[startX + 1, startZ + 1].active = true;
            }

            if (!t[w / 2, 0].active)
            {
                Plugin.Log.LogWarning("Prank layout: start tile not covered; keeping it.");
                t[w / 2, 0].active = true;
            }

            DeadEndField.SetValue(gen, 0);
            SpecialField.SetValue(gen, 0);
            if ((int)ExtractionField.GetValue(gen) < 1) {
                ExtractionField.SetValue(gen, 1);
            }

            Applied = true;
            Plugin.Log.LogInfo("Prank layout: " + Blocks + " 2x2 blocks on a " + w + "x" + h +
                " grid, extraction rooms: " + ExtractionField.GetValue(gen) + ".");
        }

        internal static void SetMegaTiles(LevelGenerator gen)
        {
            if (!Applied) return;
            LevelGenerator.Tile[,] t = GridField.GetValue(gen) as LevelGenerator.Tile[,];
            if (t == null) return;
            List<LevelGenerator.MegaTile> megaTiles = new List<LevelGenerator.MegaTile>();
            for (int k = 0; k < Blocks; k++)
            {
                int startX = 1 + 2 * (k % BlocksWide);
                int startZ = 2 * (k / BlocksWide);
                LevelGenerator.Tile[] wanted = new LevelGenerator.Tile[4] {
                    t[startX, startZ + 1], t[startX, startZ], t[startX + 1, startZ + 1], t[startX + 1, startZ]
                };
                bool anyUsed = false;
                foreach (LevelGenerator.Tile wt in wanted)
                    if (!wt.active || wt.type != Module.Type.Normal) anyUsed = true;
                if (anyUsed) continue;
                LevelGenerator.MegaTile mega = new LevelGenerator.MegaTile();
                mega.tiles = wanted;
                megaTiles.Add(mega);
            }
            MegaTilesField.SetValue(gen, megaTiles);
            Plugin.Log.LogInfo("Prank layout: offering " + megaTiles.Count + " mega spots.");
        }

        internal static IEnumerator Wrap(IEnumerator inner, LevelGenerator gen)
        {
            bool pending = true;
            while (inner.MoveNext())
            {
                if (pending)
                {
                    pending = false;
                    try { Apply(gen); }
                    catch (Exception e) { Plugin.Log.LogError("Prank layout failed: " + e); }
                }
                yield return inner.Current;
            }
        }
    }

    internal static class Patches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(LevelGenerator), "TileGeneration")]
        private static void TileGenerationPrefix(LevelGenerator __instance)
        {
            Layout.Applied = false;
            if (Layout.Wanted(__instance)) Layout.Size(__instance);
            else Layout.Unsize(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(LevelGenerator), "TileGeneration")]
        private static void TileGenerationPostfix(LevelGenerator __instance, ref IEnumerator __result)
        {
            if (Layout.Wanted(__instance)) __result = Layout.Wrap(__result, __instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ValuableDirector), "SetupHost")]
        private static void SetupHostPrefix()
        {
            if (Cube.PrankSwaps > 0)
                Plugin.Log.LogInfo("Prank: turned " + Cube.PrankSwaps + " valuables into cubes last level.");
            Cube.PlacedThisLevel = false;
            Cube.LoggedMissingThisLevel = false;
            Cube.PrankSwaps = 0;
            string levelName = LevelGenerator.Instance != null && LevelGenerator.Instance.Level != null
                ? LevelGenerator.Instance.Level.name : "?";
            Plugin.Log.LogInfo("Spawning valuables as host for level: " + levelName);
        }

        [HarmonyPatch(typeof(ValuableDirector), "SpawnValuable")]
        [HarmonyPrefix]
        private static void SpawnValuablePrefix(ValuableDirector __instance, ref PrefabRef __0, ValuableVolume __1)
        {
            if (!Plugin.Enabled.Value) return;
            if (__1 == null) return;

            if (Cube.PlacedThisLevel && !Plugin.PrankCubes.Value) return;

            PrefabRef cube = Cube.FindIn(Cube.BigValuablesOf(__instance));
            if (cube != null && Plugin.PrankCubes.Value)
            {
                if (Cube.PrankSwaps == 0) Plugin.Log.LogInfo("Prank: every valuable on this level becomes the Cube of Knowledge.");
                if (!Cube.IsCube(__0)) Cube.PrankSwaps++;
                __0 = cube;
                Cube.PlacedThisLevel = true;
                return;
            }
            if (cube == null)
            {
                if (!Cube.LoggedMissingThisLevel)
                {
                    Cube.LoggedMissingThisLevel = true;
                    Plugin.Log.LogInfo("This level's valuable pool has no Cube of Knowledge; leaving it alone.");
                }
                return;
            }

            ValuableVolume.Type vt = __1.VolumeType;
            bool bestTier = vt == ValuableVolume.Type.Big;
            if (!bestTier && Plugin.AllowLargeVolumeFallback.Value && Cube.BigVolumeCount(__instance) == 0)
                bestTier = vt == ValuableVolume.Type.Wide || vt == ValuableVolume.Type.VeryTall;
            if (!bestTier) return;

            if (Cube.IsCube(__0))
                Plugin.Log.LogInfo("The game picked the Cube of Knowledge on its own this time.");
            else
                Plugin.Log.LogInfo("Swapping " + Cube.Key(__0) + " for " + Cube.Key(cube) +
                    " in a " + vt + " spot.");
            __0 = cube;
            Cube.PlacedThisLevel = true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(LevelGenerator), "ModuleGeneration")]
        private static void ModuleGenerationPrefix(LevelGenerator __instance)
        {
            Room.Reset();
            if (!Plugin.Enabled.Value || !Plugin.ForceRoom.Value) return;
            Level lvl = __instance.Level;
            if (lvl == null) return;
            if (Room.FindIn(lvl.ModulesMega1) == null && Room.FindIn(lvl.ModulesMega2) == null &&
                Room.FindIn(lvl.ModulesMega3) == null) return;
            try { Layout.SetMegaTiles(__instance); }
            catch (Exception e) { Plugin.Log.LogError("Prank mega spots failed: " + e); }
            Room.Boost();
        }

        [HarmonyPatch(typeof(LevelGenerator), "PickModule")]
        [HarmonyPrefix]
        private static bool PickModulePrefix(List<PrefabRef> __0, List<PrefabRef> __1, List<PrefabRef> __2,
            ref PrefabRef __result)
        {
            if (!Room.Boosted) return true;
            if (Room.Placed && !Plugin.PrankRooms.Value) return true;
            PrefabRef r = Room.FindIn(__0);
            if (r == null) r = Room.FindIn(__1);
            if (r == null) r = Room.FindIn(__2);
            if (r == null) return true;
            Room.Pending = true;
            __result = r;
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(LevelGenerator), "PlanModule")]
        private static void PlanModulePostfix(Module.Type _type, bool __result)
        {
            if (!Room.Boosted) return;
            if (_type == Module.Type.Large)
            {
                if (!Room.Pending) return;
                Room.Pending = false;
                if (__result)
                {
                    Room.Placed = true;
                    Room.PlacedCount++;
                    if (Plugin.PrankRooms.Value) return;
                    Plugin.Log.LogInfo("Placed the Cursed Tree (Cube of Knowledge puzzle room).");
                    Room.Restore();
                }
                return;
            }
            if (!Room.Placed)
                Plugin.Log.LogWarning("Could not place the Cursed Tree this level (the layout had no free 2x2 spot for a mega room).");
            else if (Plugin.PrankRooms.Value)
            {
                Plugin.Log.LogInfo("Prank: placed " + Room.PlacedCount + " Cursed Tree rooms (every free 2x2 spot).");
                Room.Release();
                return;
            }
            Room.Restore();
        }

        [HarmonyPatch(typeof(KnowledgePlatform), "Awake")]
        [HarmonyPostfix]
        private static void KnowledgePlatformAwakePostfix(KnowledgePlatform __instance)
        {
            Transform root = __instance.transform.root;
            Plugin.Log.LogInfo("Knowledge Platform '" + __instance.name + "' is inside '" +
                (root != null ? root.name : "?") + "'");
        }
    }
}
