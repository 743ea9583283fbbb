// Stand-in for R.E.P.O.'s own types that the plugin patches and reads: the run, the level generator and the
// valuable director, plain and deterministic, doing only what the plugin's two flows (rooms, valuables) need.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PrefabRef
{
    public PrefabRef(string resourcePath, GameObject prefab)
    {
        ResourcePath = resourcePath;
        PrefabName = prefab.name;
        Prefab = prefab;
    }

    public string ResourcePath { get; }

    public string PrefabName { get; }

    public GameObject Prefab { get; }
}

public class Level : UnityEngine.Object
{
    public List<PrefabRef> ModulesMega1 = new List<PrefabRef>();
    public List<PrefabRef> ModulesMega2 = new List<PrefabRef>();
    public List<PrefabRef> ModulesMega3 = new List<PrefabRef>();
    public Dictionary<Module.Type, List<PrefabRef>> Modules = new Dictionary<Module.Type, List<PrefabRef>>();
    public Dictionary<ValuableVolume.Type, List<PrefabRef>> Valuables = new Dictionary<ValuableVolume.Type, List<PrefabRef>>();
}

public class Module : MonoBehaviour
{
    public enum Type { Normal, Large, Extraction, DeadEnd }
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Small, Big, Wide, VeryTall }

    public Type VolumeType;
}

public class ValuableCubeOfKnowledge : MonoBehaviour
{
}

public class KnowledgePlatform : MonoBehaviour
{
    // The puzzle's own setup is the game's; here it is only the Awake that the plugin patches.
    private void Awake()
    {
    }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public List<Level> levels = new List<Level>();
    public Level levelCurrent;
    public int megaModuleCooldownCount;
    public int megaModuleBadLuckCount;

    private void Awake()
    {
        instance = this;
    }
}

public static class SemiFunc
{
    // The run's playable levels; the lobby and the shop are not among them.
    public static bool RunIsLevel()
    {
        return RunManager.instance.levels.Contains(RunManager.instance.levelCurrent);
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public Level Level;
    public int LevelWidth = 4;
    public int LevelHeight = 4;
    public Tile[,] LevelGrid;
    public List<MegaTile> MegaTiles;
    public int ExtractionAmount;
    public int DeadEndAmount;
    public int SpecialAmount;
    public List<GameObject> Rooms = new List<GameObject>();
    private int picks;

    public class Tile
    {
        public int x;
        public int z;
        public bool active;
        public Module.Type type;
        public GameObject room;
    }

    public class MegaTile
    {
        public Tile[] tiles;
    }

    private void Awake()
    {
        Instance = this;
    }

    public void Generate()
    {
        Level = RunManager.instance.levelCurrent;
        IEnumerator tiles = TileGeneration();
        while (tiles.MoveNext())
        {
        }
        ModuleGeneration();
        ValuableDirector.instance.SetupHost();
    }

    private IEnumerator TileGeneration()
    {
        LevelGrid = new Tile[LevelWidth, LevelHeight];
        for (int x = 0; x < LevelWidth; x++)
            for (int z = 0; z < LevelHeight; z++)
                LevelGrid[x, z] = new Tile { x = x, z = z, active = true };
        ExtractionAmount = 1 + LevelWidth * LevelHeight / 30;
        DeadEndAmount = 1;
        yield return null;

        List<Tile> farthestFirst = LevelGrid.Cast<Tile>().Where(tile => tile.active)
            .OrderByDescending(tile => Math.Abs(tile.x - LevelWidth / 2) + tile.z).ToList();
        for (int i = 0; i < farthestFirst.Count && i < ExtractionAmount + DeadEndAmount; i++)
            farthestFirst[i].type = i < ExtractionAmount ? Module.Type.Extraction : Module.Type.DeadEnd;

        MegaTiles = new List<MegaTile>();
        for (int x = 0; x + 1 < LevelWidth; x += 2)
            for (int z = 0; z + 1 < LevelHeight; z += 2)
            {
                Tile[] block = { LevelGrid[x, z], LevelGrid[x + 1, z], LevelGrid[x, z + 1], LevelGrid[x + 1, z + 1] };
                if (block.All(tile => tile.active && tile.type == Module.Type.Normal))
                    MegaTiles.Add(new MegaTile { tiles = block });
            }
    }

    private void ModuleGeneration()
    {
        RunManager run = RunManager.instance;
        Rooms.Clear();
        bool megaPlaced = false;
        foreach (MegaTile megaTile in MegaTiles)
            if (run.megaModuleCooldownCount == 0 && PlanModule(megaTile.tiles, Module.Type.Large,
                    PickModule(Level.ModulesMega1, Level.ModulesMega2, Level.ModulesMega3)))
                megaPlaced = true;
        foreach (Tile tile in LevelGrid)
            if (tile.active && tile.room == null)
                PlanModule(new Tile[] { tile }, tile.type, PickModule(Level.Modules[tile.type], null, null));

        if (megaPlaced)
        {
            run.megaModuleCooldownCount = 3;
            run.megaModuleBadLuckCount = 0;
        }
        else
        {
            run.megaModuleCooldownCount = Math.Max(0, run.megaModuleCooldownCount - 1);
            run.megaModuleBadLuckCount++;
        }
    }

    // The game's own pick: the three lists' rooms in turn, one count for the whole run, so runs repeat.
    private PrefabRef PickModule(List<PrefabRef> list1, List<PrefabRef> list2, List<PrefabRef> list3)
    {
        List<PrefabRef> all = new List<PrefabRef>[] { list1, list2, list3 }.Where(list => list != null)
            .SelectMany(list => list).ToList();
        return all[picks++ % all.Count];
    }

    private bool PlanModule(Tile[] tiles, Module.Type _type, PrefabRef module)
    {
        if (tiles.Any(tile => tile.room != null)) return false;
        GameObject room = Instantiate(module.Prefab, null);
        foreach (Tile tile in tiles)
        {
            tile.room = room;
            tile.type = _type;
        }
        Rooms.Add(room);
        return true;
    }
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    private List<PrefabRef> bigValuables;
    private List<ValuableVolume> bigVolumes;

    private void Awake()
    {
        instance = this;
    }

    // For each spot in the built rooms, the game's own pick for its size: that size's valuables in turn.
    public void SetupHost()
    {
        Level level = LevelGenerator.Instance.Level;
        bigValuables = level.Valuables[ValuableVolume.Type.Big];
        List<ValuableVolume> volumes = LevelGenerator.Instance.Rooms
            .SelectMany(room => room.GetComponentsInChildren<ValuableVolume>(true)).ToList();
        bigVolumes = volumes.FindAll(volume => volume.VolumeType == ValuableVolume.Type.Big);
        Dictionary<ValuableVolume.Type, int> picks = new Dictionary<ValuableVolume.Type, int>();
        foreach (ValuableVolume volume in volumes)
        {
            List<PrefabRef> pool = level.Valuables[volume.VolumeType];
            int pick;
            picks.TryGetValue(volume.VolumeType, out pick);
            picks[volume.VolumeType] = pick + 1;
            SpawnValuable(pool[pick % pool.Count], volume);
        }
    }

    private void SpawnValuable(PrefabRef _valuable, ValuableVolume _volume)
    {
        Instantiate(_valuable.Prefab, _volume.transform);
    }
}
