// Drives the plugins as example/ does: an empty engine, the chosen plugins on one manager object,
// and the game's objects that a test needs.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Animaciones;
using HarmonyLib;
using SkrekFixMod;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    public static StringWriter Log { get; private set; }

    /// <summary>
    /// SkrekFix's patches are in force only when it is among the plugins.
    /// </summary>
    public static void Start(params Type[] plugins)
    {
        Engine.Reset();
        new Harmony("midnight.skrekfix").UnpatchAll("midnight.skrekfix");
        EnemyDirector.instance = null;
        MiMod.enemySetupMod = MiMod.enemySetupOrigin = null;
        AccessTools.Field(typeof(ShrekChaseLoopActivePatch), "loggedOnce").SetValue(null, false);
        AccessTools.Field(typeof(ShrekEnemyReplacer), "loggedSpawnObjectFields").SetValue(null, false);
        ((IDictionary)AccessTools.Field(typeof(ShrekChaseLoopActivePatch), "forcedSources").GetValue(null)).Clear();
        Console.SetOut(Log = new StringWriter());
        var manager = new GameObject("BepInEx_Manager");
        foreach (Type plugin in plugins)
            manager.AddComponent(plugin);
    }

    public static int Count(string text) => Log.ToString().Split('\n').Count(line => line.Contains(text));

    public static EnemyDirector Director(params EnemySetup[] difficulty3)
    {
        var director = new GameObject("Enemy Director").AddComponent<EnemyDirector>();
        director.enemiesDifficulty3.AddRange(difficulty3);
        return director;
    }

    /// <summary>
    /// Both plugins, and the enemy of slot 0 after AmountSetup spawned as the game spawns it.
    /// </summary>
    public static EnemyParent SpawnShrek()
    {
        Start(typeof(MiMod), typeof(ShrekPatch));
        EnemyDirector director = Director(new EnemySetup());
        director.AmountSetup();
        var enemy = UnityEngine.Object.Instantiate(director.enemiesDifficulty3[0].spawnObjects[0].Prefab).GetComponent<EnemyParent>();
        director.enemiesSpawned.Add(enemy);
        return enemy;
    }
}
