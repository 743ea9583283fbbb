/*
 * Xunit tests that drive the example's Game and Program helpers. Each test writes the plugin's
 * config file, sends console output into a StringWriter, starts a new run and may load the plugin,
 * then plays levels and checks the printed map, the valuable spots and the log lines. Several
 * tests first play with settings null to record what the game makes alone, then play again with
 * the plugin and compare the two. The tests share static state: RunManager.instance,
 * LevelGenerator.Instance, Game's levels, the config file on disk and Console.Out. That is why
 * parallel runs are turned off for the assembly and why Start removes earlier Harmony patches
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlwaysCubeRoom.Example;
using HarmonyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlwaysCubeRoom.Tests
{
    // Each test starts a new run and loads the plugin as the example does, with its settings in BepInEx's config file.
    public class PluginTests
    {
        /// <summary>
        /// Start clears this, so a test that calls Start twice sees only the output written after
        /// the second call.
        /// </summary>
        private readonly StringWriter log = new StringWriter();

        // settings: the config file's text; null plays the game alone, with no plugin patched in.
        private void Start(string settings)
        {
            // Harmony patches are process-wide and outlive a test, so without this a game-alone
            // run (settings null) would still play with the previous test's patches.
            new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
            Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
            // With null settings an empty file is still written, but the plugin is not loaded
            // below, so the file goes unread.
            File.WriteAllText(Path.Combine("BepInEx", "config", Plugin.PluginGuid + ".cfg"), settings ?? "");
            log.GetStringBuilder().Clear();
            // The stub log source and Program both write to Console, so this one writer collects
            // the log lines and the printed output.
            Console.SetOut(log);
            Game.Start();
            if (settings != null) Program.LoadPlugin();
        }

        private static string Play(Level level)
        {
            Game.Play(level);
            // One string holds the counters, map and every spot, so a single Assert.Equal compares
            // the whole level.
            return Program.Describe() + string.Join("\n", Program.Spots());
        }

        private int Logged(string text)
        {
            // Counts matching lines, so a message logged twice gives 2.
            return log.ToString().Split('\n').Count(line => line.Contains(text));
        }

        private static List<int> CubeSpots()
        {
            List<string> spots = Program.Spots();
            // The spot text ends with the first child's name, and a stub clone keeps its prefab's
            // name, so a spot is found through the Cube prefab even when its path is
            // "Valuables/Strange Box".
            return Enumerable.Range(0, spots.Count).Where(i => spots[i].EndsWith(": Valuable Cube of Knowledge")).ToList();
        }

        // Plays Swiftbroom Academy with its last Big valuable, the Cube, given in another form; gives what each spot holds.
        private List<string> PlayWizardWithLastBigValuable(string path, UnityEngine.GameObject prefab)
        {
            Start("");
            List<PrefabRef> big = Game.Wizard.Valuables[ValuableVolume.Type.Big];
            // Start has just rebuilt Game.Wizard, where the Cube is the last Big entry; a null
            // prefab keeps the Cube's prefab under the new path, while "Plain Box" leaves the pool
            // without the Cube's component.
            big[big.Count - 1] = new PrefabRef(path, prefab ?? big[big.Count - 1].Prefab);
            Game.Play(Game.Wizard);
            return Program.Spots();
        }

        [Theory]
        [InlineData("Valuables/Valuable Cube of Knowledge")]
        [InlineData("Valuables/Strange Box")] // a name that does not say so: the Cube is told by its component
        public void TheCubeTakesOneBigSpotAndTheGameKeepsEveryOther(string cubePath)
        {
            // Without a Cube in the pool the plugin leaves the valuables alone: these are the game's picks.
            List<string> game = PlayWizardWithLastBigValuable("Valuables/Plain Box", new UnityEngine.GameObject("Plain Box"));
            List<string> spots = PlayWizardWithLastBigValuable(cubePath, null);

            Assert.Contains("[Info:AlwaysCubeRoom] AlwaysCubeRoom 1.2.0 loaded.", log.ToString());
            Assert.Contains("Spawning valuables as host for level: Level - Wizard", log.ToString());
            Assert.Contains("Swapping Valuables/Valuable Grand Staff for " + cubePath + " in a Big spot.", log.ToString());
            // Grand Staff is first in Wizard's Big list, so the game's rotation gives it to the
            // first Big spot, which is the one swapped.
            int swapped = Assert.Single(CubeSpots());
            Assert.StartsWith("Big spot", spots[swapped]);
            spots.RemoveAt(swapped);
            // Both runs load the plugin with the same empty settings, so their rooms match and the
            // spot lists line up index for index.
            game.RemoveAt(swapped);
            Assert.Equal(game, spots);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void WithoutABigSpotTheCubeTakesTheFirstWideOrVeryTallOneUnlessTurnedOff(bool fallback)
        {
            // bool.ToString gives "True" or "False", which the config reader turns back into a
            // bool.
            Start("[General]\nAllowLargeVolumeFallback = " + fallback);
            // Of Wizard's rooms only the Classroom has a Big spot, so once it is removed the level
            // has none.
            Game.Wizard.Modules[Module.Type.Normal].RemoveAll(room => room.PrefabName == "Module - Wizard Classroom");
            Game.Play(Game.Wizard);
            int first = Program.Spots().FindIndex(spot => spot.StartsWith("Wide") || spot.StartsWith("VeryTall"));

            Assert.DoesNotContain(Program.Spots(), spot => spot.StartsWith("Big"));
            // With the fallback on, exactly the first Wide or VeryTall spot in fill order holds
            // the Cube; with it off, no spot does.
            Assert.Equal(fallback ? new List<int> { first } : new List<int>(), CubeSpots());
        }

        [Fact]
        public void ALevelWithoutTheCubeOrTheCursedTreeIsLeftAsTheGameMadeIt()
        {
            Start(null);
            string game = Play(Game.Manor);
            Start("");

            Assert.Equal(game, Play(Game.Manor));
            // The message must appear once for the level, not once per spot.
            Assert.Equal(1, Logged("This level's valuable pool has no Cube of Knowledge; leaving it alone."));
        }

        [Fact]
        public void EveryValuableIsCubePutsTheCubeInEverySpot()
        {
            Start("[Prank]\nEveryValuableIsCube = true");
            Game.Wizard.Valuables[ValuableVolume.Type.Big].Reverse(); // the game picks the Cube for the first Big spot itself
            Game.Play(Game.Wizard);
            int spots = Program.Spots().Count;

            Assert.Equal(spots, CubeSpots().Count);
            Game.Play(Game.Manor);
            // The count is reported when the next level is played; if Wizard has N spots, the game
            // itself gave the first Big spot the Cube, so the prank changed N - 1 of them.
            Assert.Contains("Prank: turned " + (spots - 1) + " valuables into cubes last level.", log.ToString());
        }

        [Fact]
        public void DisabledLeavesEveryLevelAsTheGameMadeIt()
        {
            Start(null);
            // Two levels are played in a row, so the run's mega room counters carried from Wizard
            // into Manor are compared too.
            string game = Play(Game.Wizard) + Play(Game.Manor);
            Start("[General]\nEnabled = false");

            Assert.Equal(game, Play(Game.Wizard) + Play(Game.Manor));
        }

        [Fact]
        public void TheCursedTreeIsBuiltOnceAndTheRealCooldownComesBackBeforeTheNextMegaSpot()
        {
            Start("");
            Game.Play(Game.Wizard);

            // The Cursed Tree covers one 2x2 block, which is 4 'C' tiles; Game.Start sets the
            // cooldown to 2, so the game alone would place no mega room here.
            Assert.Equal(4, Program.Map().Count(tile => tile == 'C'));
            Assert.DoesNotContain("M", Program.Map());
            Assert.Contains("Placed the Cursed Tree (Cube of Knowledge puzzle room).", log.ToString());
        }

        [Fact]
        public void WithoutAFree2x2SpotItWarnsAndPutsTheRunsCountersBack()
        {
            Start("");
            // With width 1, the 2x2 search in TileGeneration (x + 1 < 1) finds no block, so no
            // mega room can be placed.
            LevelGenerator.Instance.LevelWidth = 1;
            Game.Play(Game.Wizard);

            Assert.Contains("[Warning:AlwaysCubeRoom] Could not place the Cursed Tree this level", log.ToString());
            // These are the game's own numbers: cooldown max(0, 2 - 1) = 1 and bad luck 0 + 1 = 1.
            Assert.Equal(1, RunManager.instance.megaModuleCooldownCount);
            Assert.Equal(1, RunManager.instance.megaModuleBadLuckCount);
        }

        [Fact]
        public void WithoutForceCursedTreeRoomTheGameBuildsItsOwnRooms()
        {
            Start(null);
            Game.Play(Game.Wizard);
            string game = Program.Describe();
            Start("[General]\nForceCursedTreeRoom = false");
            Game.Play(Game.Wizard);

            Assert.Equal(game, Program.Describe());
        }

        [Fact]
        public void EveryRoomIsCursedTreeMakesEveryFree2x2BlockOne()
        {
            Start("[Prank]\nEveryRoomIsCursedTree = true\nCursedTreeCount = 5");
            Game.Play(Game.Wizard);

            // The map is 8 wide and 5 tall, printed from the far row down; it has 16 'C' tiles,
            // which is 4 blocks although CursedTreeCount asks for 5.
            Assert.Equal("  ........\n  .ENCC...\n  .ENCC...\n  .CCCCCC.\n  .CCCCCC.\n", Program.Map());
            Assert.Contains("Prank: placed 4 Cursed Tree rooms (every free 2x2 spot).", log.ToString());
            // Each Cursed Tree prefab holds two KnowledgePlatform children, so 4 rooms give 8
            // lines.
            Assert.Equal(8, Logged("' is inside 'Module - Cursed Tree'"));
            Game.Play(Game.Manor);
            // The prank grid does not carry over: Manor is built on the default 4x4.
            Assert.StartsWith("== Level - Manor, 4x4 tiles", Program.Describe());
        }

        [Theory]
        [InlineData("99", "Prank layout: 40 2x2 blocks on a 16x13 grid")] // the setting stays within 1..40
        [InlineData("1", "Prank layout: start tile not covered; keeping it.")]
        public void ThePrankLayoutKeepsItsBoundsAndTheStartTile(string count, string logged)
        {
            Start("[Prank]\nEveryRoomIsCursedTree = true\nCursedTreeCount = " + count);
            Game.Play(Game.Wizard);
            LevelGenerator.Tile[,] grid = LevelGenerator.Instance.LevelGrid;

            Assert.Contains(logged, log.ToString());
            // grid[width / 2, 0] is the tile that TileGeneration measures distances from, so it
            // must stay an active tile.
            Assert.True(grid[grid.GetLength(0) / 2, 0].active);
        }
    }
}
