// Stand-in for R.E.P.O.'s scene and level assets: the run's managers and the two levels that the example and the tests play.
using System.Collections.Generic;
using UnityEngine;

public static class Game
{
    public static Level Wizard;
    public static Level Manor;

    // A new run on its first level, with the mega room cooldown still running.
    public static void Start()
    {
        GameObject managers = new GameObject("Game Managers");
        RunManager run = managers.AddComponent<RunManager>();
        managers.AddComponent<LevelGenerator>();
        managers.AddComponent<ValuableDirector>();
        run.megaModuleCooldownCount = 2;

        PrefabRef cube = Valuable("Valuable Cube of Knowledge");
        cube.Prefab.AddComponent<ValuableCubeOfKnowledge>();
        PrefabRef cursedTree = Room("Module - Cursed Tree", ValuableVolume.Type.Small);
        Child(cursedTree.Prefab, "Knowledge Platform 1").AddComponent<KnowledgePlatform>();
        Child(cursedTree.Prefab, "Knowledge Platform 2").AddComponent<KnowledgePlatform>();

        Wizard = new Level { name = "Level - Wizard" };
        Wizard.ModulesMega1.Add(Room("Module - Wizard Great Hall", ValuableVolume.Type.Small, ValuableVolume.Type.VeryTall));
        Wizard.ModulesMega2.Add(cursedTree);
        Wizard.Modules[Module.Type.Normal] = new List<PrefabRef> {
            Room("Module - Wizard Hallway", ValuableVolume.Type.Small),
            Room("Module - Wizard Classroom", ValuableVolume.Type.Small, ValuableVolume.Type.Big),
            Room("Module - Wizard Stairwell", ValuableVolume.Type.Wide, ValuableVolume.Type.VeryTall),
            Room("Module - Wizard Library", ValuableVolume.Type.Small, ValuableVolume.Type.Wide) };
        Wizard.Modules[Module.Type.Extraction] = new List<PrefabRef> { Room("Module - Wizard Extraction", ValuableVolume.Type.Small) };
        Wizard.Modules[Module.Type.DeadEnd] = new List<PrefabRef> { Room("Module - Wizard Closet", ValuableVolume.Type.Small) };
        Wizard.Valuables[ValuableVolume.Type.Small] = new List<PrefabRef> { Valuable("Valuable Crystal Ball"), Valuable("Valuable Spell Book") };
        Wizard.Valuables[ValuableVolume.Type.Big] = new List<PrefabRef> { Valuable("Valuable Grand Staff"), Valuable("Valuable Wizard Statue"), Valuable("Valuable Crystal Globe"), Valuable("Valuable Magic Mirror"), cube };
        Wizard.Valuables[ValuableVolume.Type.Wide] = new List<PrefabRef> { Valuable("Valuable Broom") };
        Wizard.Valuables[ValuableVolume.Type.VeryTall] = new List<PrefabRef> { Valuable("Valuable Tall Candle") };

        Manor = new Level { name = "Level - Manor" };
        Manor.ModulesMega1.Add(Room("Module - Manor Ballroom", ValuableVolume.Type.Big));
        Manor.Modules[Module.Type.Normal] = new List<PrefabRef> {
            Room("Module - Manor Corridor", ValuableVolume.Type.Small),
            Room("Module - Manor Parlour", ValuableVolume.Type.Small, ValuableVolume.Type.Big) };
        Manor.Modules[Module.Type.Extraction] = new List<PrefabRef> { Room("Module - Manor Extraction", ValuableVolume.Type.Small) };
        Manor.Modules[Module.Type.DeadEnd] = new List<PrefabRef> { Room("Module - Manor Pantry", ValuableVolume.Type.Small) };
        Manor.Valuables[ValuableVolume.Type.Small] = new List<PrefabRef> { Valuable("Valuable Vase") };
        Manor.Valuables[ValuableVolume.Type.Big] = new List<PrefabRef> { Valuable("Valuable Grandfather Clock"), Valuable("Valuable Piano") };

        run.levels.Add(Wizard);
        run.levels.Add(Manor);
    }

    public static void Play(Level level)
    {
        RunManager.instance.levelCurrent = level;
        LevelGenerator.Instance.Generate();
    }

    private static PrefabRef Valuable(string name)
    {
        return new PrefabRef("Valuables/" + name, new GameObject(name));
    }

    private static PrefabRef Room(string name, params ValuableVolume.Type[] spots)
    {
        GameObject prefab = new GameObject(name);
        prefab.AddComponent<Module>();
        foreach (ValuableVolume.Type size in spots)
            Child(prefab, size + " Volume").AddComponent<ValuableVolume>().VolumeType = size;
        return new PrefabRef("Modules/" + name, prefab);
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }
}
