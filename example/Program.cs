// The start: the host's part and no more. BepInEx's: the [BepInPlugin] classes of the DLLs beside
// this program, each added to one manager object (only the GUIDs given as arguments, when given).
// The game's: a level, its enemies picked and spawned, one chase, about eleven seconds of frames.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

var manager = new GameObject("BepInEx_Manager");
// Directory.GetFiles gives files in no set order, so sorting by path attaches the plugins in the
// same order on every run.
foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").OrderBy(f => f))
{
    foreach (Type type in Assembly.LoadFrom(file).GetTypes())
        if (type.GetCustomAttribute<BepInPlugin>() is BepInPlugin plugin && (args.Length == 0 || args.Contains(plugin.GUID)))
            manager.AddComponent(type);
}

new GameObject("Main Camera").AddComponent<Camera>();
new GameObject("Music").AddComponent<MusicEnemyNear>();
var director = new GameObject("Enemy Director").AddComponent<EnemyDirector>();
// The difficulty-3 list starts with this one setup, whose single spawn object names a resource
// path; slot 0 is what a plugin may overwrite, and the final report prints whichever setup holds
// it.
var headSetup = new EnemySetup { name = "Enemy - Head" };
headSetup.spawnObjects.Add(new PrefabRef { ResourcePath = "Enemies/Enemy - Head" });
director.enemiesDifficulty3.Add(headSetup);

// The scene loads before AmountSetup and PickEnemies, so anything hooked to the scene load has
// already run when the director picks from enemiesDifficulty3.
SceneManager.LoadScene("Level");
director.AmountSetup();
director.PickEnemies();
foreach (EnemySetup setup in director.enemyList)
{
    // Only the first spawn object is used, and a null Prefab leaves that setup unspawned.
    GameObject prefab = setup.spawnObjects[0].Prefab;
    if (prefab != null)
        director.enemiesSpawned.Add(Object.Instantiate(prefab).GetComponent<EnemyParent>());
}
Console.WriteLine("Game: spawned enemies: " + string.Join(", ", director.enemiesSpawned.Select(e => e.name).DefaultIfEmpty("none")));

// What the game's animation system and enemy AI would do: spawn, chase, and back to idle.
void Act(bool spawn, bool chase)
{
    // Every spawned enemy's head gets the same state. A chase call also gives each head a new
    // ChaseLoop whose source has a placeholder clip, while a non-chase call keeps the ChaseLoop it
    // had.
    foreach (EnemyParent spawned in director.enemiesSpawned)
    {
        var head = spawned.GetComponentInChildren<EnemyHeadAnimationSystem>(true);
        head.Enemy.CurrentState = chase ? EnemyState.Chase : EnemyState.Idle;
        Animator animator = head.GetComponent<Animator>();
        animator.SetBool("Spawn", spawn);
        animator.SetBool("Idle", !chase);
        animator.SetBool("Chase", chase);
        animator.SetBool("ChaseBegin", chase);
        if (!chase)
            continue;
        var source = new GameObject("Chase Loop").AddComponent<AudioSource>();
        source.clip = new AudioClip { name = "chase loop (placeholder)" };
        head.ChaseLoop = new Sound { Source = source };
    }
}

void ReportCamera() =>
    Console.WriteLine("Game: MusicEnemyNear.Camera = " + (Object.FindAnyObjectByType<MusicEnemyNear>().Camera?.name ?? "none"));

void Report(string when)
{
    foreach (EnemyParent spawned in director.enemiesSpawned)
    {
        Animator shrek = spawned.transform.Find("Shrek").GetComponent<Animator>();
        Console.WriteLine($"Game ({when}): Shrek animator " + string.Join(", ", new[] { "Idle", "Chase", "ChaseBegin", "Spawn" }.Select(p => $"{p}={shrek.GetBool(p)}")));
        // A forced chase-loop source sits on the head's own object; null means none was added, or
        // it was removed when the chase ended.
        var forced = spawned.GetComponentInChildren<EnemyHeadAnimationSystem>(true).GetComponent<AudioSource>();
        Console.WriteLine($"Game ({when}): " + (forced == null ? "no forced chase-loop source"
            : $"forced chase-loop source: {forced.clip.name}, playing {forced.isPlaying}, volume {forced.volume}, spatialBlend {forced.spatialBlend}"));
    }
}

ReportCamera();
Act(spawn: true, chase: false);
// 22 frames of 0.5 s make 11 s. Chase starts before frame 2's step and idle before frame 21's, so
// the reports after frames 1, 2 and 22 show spawning, one step of chase and one step after it.
for (int frame = 1; frame <= 22; frame++)
{
    if (frame == 2)
        Act(spawn: false, chase: true);
    if (frame == 21)
        Act(spawn: false, chase: false);
    Engine.Step(0.5f);
    if (frame == 1 || frame == 2 || frame == 22)
        Report(frame == 1 ? "spawned" : frame == 2 ? "chasing" : "after the chase");
}

Console.WriteLine("Game: enemiesDifficulty3[0] = " + director.enemiesDifficulty3[0].name);
// The helper is the "Insta" object that MiMod instantiates on a scene load, and "gone" means it
// removed itself within the run.
Console.WriteLine("Game: helper " + (GameObject.Find("Insta(Clone)") == null ? "gone" : "still in the scene"));
ReportCamera();
