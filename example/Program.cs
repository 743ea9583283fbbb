using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlwaysCubeRoom.Example
{
    // Does the host's part: builds the game's objects, loads the plugin as BepInEx does, and plays levels.
    public static class Program
    {
        public static void Main()
        {
            Game.Start();
            LoadPlugin();
            Console.WriteLine("Maps: C Cursed Tree, M other mega room, E extraction, D dead end, N normal room, . no room");
            // Wizard comes again after Manor because the mega room counters live on RunManager and
            // carry across levels, so the second Wizard need not match the first.
            foreach (Level level in new Level[] { Game.Wizard, Game.Manor, Game.Wizard })
            {
                Game.Play(level);
                Console.Write(Describe());
                foreach (string spot in Spots())
                    Console.WriteLine("  " + spot);
            }
        }

        // As BepInEx does: the plugin is a component on a GameObject, and adding it wakes it.
        public static void LoadPlugin()
        {
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        // The level's grid size, its map, and the run's mega room counters after it.
        public static string Describe()
        {
            LevelGenerator generator = LevelGenerator.Instance;
            // GetLength(0) is the width along x and GetLength(1) the depth along z, so the default
            // grid reads "4x4".
            return "== " + generator.Level.name + ", " + generator.LevelGrid.GetLength(0) + "x" +
                generator.LevelGrid.GetLength(1) + " tiles:\n" + Map() + "  run's mega room cooldown " +
                RunManager.instance.megaModuleCooldownCount + ", bad luck " + RunManager.instance.megaModuleBadLuckCount + "\n";
        }

        // The grid from its far end down to the start row.
        public static string Map()
        {
            LevelGenerator.Tile[,] grid = LevelGenerator.Instance.LevelGrid;
            string map = "";
            for (int z = grid.GetLength(1) - 1; z >= 0; z--)
            {
                map += "  ";
                for (int x = 0; x < grid.GetLength(0); x++)
                    map += Symbol(grid[x, z]);
                map += "\n";
            }
            return map;
        }

        // Each valuable spot, in the order the game fills them, with what it holds.
        public static List<string> Spots()
        {
            List<string> spots = new List<string>();
            foreach (GameObject room in LevelGenerator.Instance.Rooms)
                foreach (ValuableVolume volume in room.GetComponentsInChildren<ValuableVolume>(true))
                    spots.Add(volume.VolumeType + " spot in " + room.name + ": " + volume.transform.GetChild(0).name);
            return spots;
        }

        private static char Symbol(LevelGenerator.Tile tile)
        {
            if (!tile.active) return '.';
            // The type's first letter matches the legend: Normal gives N, Extraction E, DeadEnd D.
            if (tile.type != Module.Type.Large) return tile.type.ToString()[0];
            // Every tile of a 2x2 mega room prints its own letter, so one Cursed Tree shows as
            // four Cs.
            return tile.room.GetComponentInChildren<KnowledgePlatform>(true) != null ? 'C' : 'M';
        }
    }
}
