/*
 * Tests the SkrekFix plugin (ShrekPatch), started with MiMod wherever it needs that plugin's
 * setups. The tests cover the Harmony patches it applies and the delayed and patched replacements
 * of difficulty-3 slot 0 with Shrek's setup, each failure of which is logged. They also cover the
 * guard around MusicEnemyNear.Logic, which refreshes the camera and fills missing enemy centers,
 * and a chase loop forced onto the enemy head. Time moves only through Engine.Step, and results
 * are read from Host.Log and the objects the patches touch.
 */
using System;
using System.Linq;
using Animaciones;
using HarmonyLib;
using SkrekFixMod;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class SkrekFixTests
{
    [Fact]
    public void SkrekFix_starts_and_applies_every_patch()
    {
        Host.Start(typeof(MiMod), typeof(ShrekPatch));

        Assert.Equal(1, Host.Count("[Info: SkrekFix] SkrekFix loaded!"));
        Assert.Equal(1, Host.Count("[Info: SkrekFix] SkrekFix patches applied!"));
        // The sorted list must equal these five names, so any extra or missing patch fails.
        Assert.Equal(
            new[] { "EnemyDirector.AmountSetup", "EnemyDirector.PickEnemies", "EnemyHeadAnimationSystem.Update", "MusicEnemyNear.Logic", "SpawnSpawnMod.Awake" },
            new Harmony("midnight.skrekfix").GetPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n));
    }

    [Fact]
    public void The_helper_Awake_is_skipped_and_ten_attempts_run_a_second_apart()
    {
        Host.Start(typeof(MiMod), typeof(ShrekPatch));
        var head = new EnemySetup();
        EnemyDirector director = Host.Director(head);

        SceneManager.LoadScene("Level");
        // Slot 0 still holds the original setup after the load, showing the helper's Awake did not
        // replace it.
        Assert.Same(head, director.enemiesDifficulty3[0]);

        for (int halfSeconds = 1; halfSeconds <= 24; halfSeconds++)
        {
            Engine.Step(0.5f);
            // Attempts come one per second and stop at ten. After seven half-steps (3.5 s), 7/2
            // gives 3 replacements, and from 10 s to 12 s the count stays at 10.
            Assert.Equal(Math.Min(halfSeconds / 2, 10), Host.Count(": Replaced enemiesDifficulty3[0] with test enemy."));
        }
        Assert.Equal(1, Host.Count("Delayed replacement attempt 10: Replaced"));
        Assert.Same(MiMod.enemySetupMod, director.enemiesDifficulty3[0]);
    }

    [Fact]
    public void The_replacement_runs_before_AmountSetup_and_PickEnemies()
    {
        Host.Start(typeof(MiMod), typeof(ShrekPatch));
        EnemyDirector director = Host.Director(new EnemySetup());

        director.AmountSetup();
        Assert.Same(MiMod.enemySetupMod, director.enemiesDifficulty3[0]);
        // Putting a new setup back into slot 0 checks that PickEnemies replaces it again before
        // picking, rather than relying on AmountSetup's change.
        director.enemiesDifficulty3[0] = new EnemySetup();
        director.PickEnemies();

        Assert.Same(MiMod.enemySetupMod, Assert.Single(director.enemyList));
        Assert.Equal(1, Host.Count("AmountSetup patch: Replaced enemiesDifficulty3[0] with test enemy."));
        Assert.Equal(1, Host.Count("PickEnemies patch: Replaced enemiesDifficulty3[0] with test enemy."));
    }

    [Fact]
    public void ReplaceDifficulty3Enemy_repoints_the_spawn_object_to_the_bundle_and_writes_slot_0()
    {
        Host.Start(typeof(MiMod), typeof(ShrekPatch));
        EnemyDirector director = Host.Director(new EnemySetup(), new EnemySetup());

        ShrekEnemyReplacer.ReplaceDifficulty3Enemy("Test");
        // Two calls leave the list at two entries, so slot 0 is overwritten rather than a setup
        // inserted, and the spawn-object type line is logged only once.
        ShrekEnemyReplacer.ReplaceDifficulty3Enemy("Test");

        PrefabRef spawn = MiMod.enemySetupMod.spawnObjects[0];
        // The resource path becomes the bundle's lowercased asset path, which resolves to a prefab
        // named "Enemy - Shrek".
        Assert.Equal("assets/mod/enemy - shrek.prefab", spawn.ResourcePath);
        Assert.Equal("Enemy - Shrek", spawn.Prefab.name);
        Assert.Same(MiMod.enemySetupMod, director.enemiesDifficulty3[0]);
        Assert.Equal(2, director.enemiesDifficulty3.Count);
        Assert.Equal(1, Host.Count("Test: SpawnObject type = PrefabRef"));
    }

    [Fact]
    public void The_Resources_setup_wins_over_MiMods_and_an_empty_list_gets_it_added()
    {
        Host.Start(typeof(MiMod), typeof(ShrekPatch));
        var fromResources = new EnemySetup();
        fromResources.spawnObjects.Add(new PrefabRef());
        Resources.Add("EnemySetups/Enemy - Shrek", fromResources);
        // The director has no setups, so the Resources setup is added instead of written into slot
        // 0.
        EnemyDirector director = Host.Director();

        ShrekEnemyReplacer.ReplaceDifficulty3Enemy("Test", director);

        Assert.Same(fromResources, Assert.Single(director.enemiesDifficulty3));
    }

    [Fact]
    public void Each_failure_of_the_replacement_is_logged()
    {
        // Without MiMod there is no fallback setup. The three calls meet no setup, then a setup
        // with no spawn objects, then one whose resource path no loaded bundle holds, and that
        // path stays unchanged.
        Host.Start(typeof(ShrekPatch));
        Host.Director(new EnemySetup());

        ShrekEnemyReplacer.ReplaceDifficulty3Enemy("NoSetup");
        Resources.Add("EnemySetups/Enemy - Shrek", new EnemySetup());
        ShrekEnemyReplacer.ReplaceDifficulty3Enemy("NoSpawnObjects");
        var unbundled = new EnemySetup();
        unbundled.spawnObjects.Add(new PrefabRef { ResourcePath = "Enemies/Enemy - Shrek" });
        Resources.Add("EnemySetups/Enemy - Shrek", unbundled);
        ShrekEnemyReplacer.ReplaceDifficulty3Enemy("NoBundle");

        Assert.Equal(1, Host.Count("[Error: SkrekFix] NoSetup: EnemySetup is null."));
        Assert.Equal(1, Host.Count("[Error: SkrekFix] NoSpawnObjects: No spawn objects found."));
        Assert.Equal(1, Host.Count("[Error: SkrekFix] NoBundle: Shrek prefab not found in loaded bundles."));
        Assert.Equal("Enemies/Enemy - Shrek", unbundled.spawnObjects[0].ResourcePath);
    }

    [Fact]
    public void The_Logic_guard_refreshes_the_camera_and_gives_the_spawned_enemy_a_center()
    {
        EnemyParent shrek = Host.SpawnShrek();
        var camera = new GameObject("Main Camera").AddComponent<Camera>();
        var music = new GameObject("Music").AddComponent<MusicEnemyNear>();

        // After two steps the guard has pointed MusicEnemyNear at the camera and set the enemy's
        // center to its own transform, as the log line names the clone itself.
        Engine.Step(0.5f);
        Engine.Step(0.5f);

        Assert.Same(camera, music.Camera);
        Assert.Same(shrek.transform, shrek.GetComponent<Enemy>().CenterTransform);
        Assert.Equal(1, Host.Count("Fixed CenterTransform for Enemy - Shrek(Clone): Enemy - Shrek(Clone)"));
        Assert.DoesNotContain("[Error", Host.Log.ToString());
    }

    [Fact]
    public void A_missing_center_is_Vision_else_Animation_System()
    {
        Host.Start(typeof(ShrekPatch));
        EnemyDirector director = Host.Director();
        new GameObject("Main Camera").AddComponent<Camera>();
        new GameObject("Music").AddComponent<MusicEnemyNear>();
        Enemy EnemyWith(params string[] children)
        {
            var enemy = new GameObject("Enemy " + children.Length).AddComponent<Enemy>();
            foreach (string child in children)
                new GameObject(child).transform.SetParent(enemy.transform);
            director.enemiesSpawned.Add(enemy.gameObject.AddComponent<EnemyParent>());
            return enemy;
        }
        Enemy both = EnemyWith("Animation System", "Vision");
        Enemy animationOnly = EnemyWith("Animation System");

        Engine.Step(0.5f);

        // Vision is chosen over Animation System when both exist.
        Assert.Equal("Vision", both.CenterTransform.name);
        Assert.Equal("Animation System", animationOnly.CenterTransform.name);
    }

    [Fact]
    public void An_exception_in_Logic_is_blocked_and_logged_once()
    {
        Host.SpawnShrek();
        // Unlike the test before, no camera is made here. The plugin logs the Logic exception
        // once, and no Unity error line appears.
        new GameObject("Music").AddComponent<MusicEnemyNear>();

        Engine.Step(0.5f);

        Assert.Equal(1, Host.Count("[Error: SkrekFix] MusicEnemyNear.Logic error blocked: "));
        Assert.DoesNotContain("[Error: Unity]", Host.Log.ToString());
    }

    /// <summary>
    /// Spawns Shrek, gives its head a ChaseLoop with the clip "loop", sets ChaseSlow and steps
    /// once, so the forced source already exists when this returns.
    /// </summary>
    private static (EnemyHeadAnimationSystem head, AudioSource source) Chase()
    {
        EnemyParent shrek = Host.SpawnShrek();
        new GameObject("Main Camera").AddComponent<Camera>();
        var head = shrek.GetComponentInChildren<EnemyHeadAnimationSystem>(true);
        var source = new GameObject("Chase Loop").AddComponent<AudioSource>();
        source.clip = new AudioClip { name = "loop" };
        head.ChaseLoop = new Sound { Source = source };
        head.Enemy.CurrentState = EnemyState.ChaseSlow;
        Engine.Step(0.5f);
        return (head, source);
    }

    [Fact]
    public void A_chasing_enemy_plays_a_forced_chase_loop_until_the_chase_ends()
    {
        var (head, source) = Chase();
        Engine.Step(0.5f);

        AudioSource forced = head.GetComponent<AudioSource>();
        Assert.True(head.ChaseLoopActive);
        Assert.True(forced.isPlaying && forced.loop);
        Assert.Same(source.clip, forced.clip);
        // The forced source loops the same clip at volume 0.025 with spatialBlend 0 (fully 2D),
        // and the clip line is logged once over two steps.
        Assert.Equal(0.025f, forced.volume);
        Assert.Equal(0f, forced.spatialBlend);
        Assert.Equal(1, Host.Count("ChaseLoop: Source clip = loop"));

        head.Enemy.CurrentState = EnemyState.Idle;
        Engine.Step(0.5f);

        // Going Idle stops the source and removes the component from the head.
        Assert.False(head.ChaseLoopActive);
        Assert.False(forced.isPlaying);
        Assert.Null(head.GetComponent<AudioSource>());
    }

    [Fact]
    public void A_changed_clip_restarts_the_forced_source()
    {
        var (head, source) = Chase();
        AudioSource forced = head.GetComponent<AudioSource>();
        forced.time = 3f;

        source.clip = new AudioClip { name = "other" };
        Engine.Step(0.5f);

        Assert.Same(source.clip, forced.clip);
        // A new clip on the ChaseLoop source is taken up by the forced source, which restarts from
        // time 0, down from the 3 s set above.
        Assert.Equal(0f, forced.time);
        Assert.True(forced.isPlaying);
        Assert.Equal(1, Host.Count("ChaseLoop:\u00A0Clip\u00A0changed\u00A0from\u00A0loop\u00A0to\u00A0other"));
    }
}
