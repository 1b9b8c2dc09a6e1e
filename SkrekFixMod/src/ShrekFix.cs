/*
 * A BepInEx plugin applies Harmony patches that put a custom enemy setup into the director's
 * difficulty-3 enemy list and keep that enemy's music and chase audio running. The replacement in
 * ShrekEnemyReplacer is triggered from three places: prefixes on EnemyDirector.AmountSetup and
 * PickEnemies, and a ten-attempt realtime coroutine that runs in place of
 * Animaciones.SpawnSpawnMod.Awake. Each replacement call loads the setup, points its first spawn
 * prefab reference at a loaded asset bundle, and overwrites slot zero of the list. Separately,
 * MusicEnemyNear.Logic gets a fresh camera and fallback CenterTransforms before it runs, and its
 * exceptions are swallowed. An EnemyHeadAnimationSystem.Update postfix drives one extra looping 2D
 * AudioSource per chasing enemy, tracked in a static dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SkrekFixMod
{
    [BepInPlugin("midnight.skrekfix", "SkrekFix", "1.0.0")]
    [BepInDependency("me.loaforc.soundapi", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("me.loaforc.soundapi.repo", BepInDependency.DependencyFlags.SoftDependency)]
    public class ShrekPatch : BaseUnityPlugin
    {
        /// <summary>
        /// Static so the static patch classes, which have no plugin instance, can log; it stays
        /// null until Awake runs, which is why every use goes through ?.
        /// </summary>
        internal static ManualLogSource ModLogger;

        private void Awake()
        {
            ModLogger = Logger;

            Logger.LogInfo("SkrekFix loaded!");

            var harmony = new Harmony("midnight.skrekfix");
            // PatchAll with no argument scans this assembly for [HarmonyPatch] classes, so every
            // patch class below is applied by this one call.
            harmony.PatchAll();

            Logger.LogInfo("SkrekFix patches applied!");
        }
    }

    // ============================================================
    // Skips Animaciones.SpawnSpawnMod.Awake and instead retries
    // the enemy replacement once per second for ten seconds.
    // ============================================================
    [HarmonyPatch]
    public static class SpawnSpawnModPatch
    {
        /// <summary>
        /// Resolving the target from a "Type:Method" string lets this patch compile without a
        /// reference to the assembly that defines Animaciones.SpawnSpawnMod.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(
                "Animaciones.SpawnSpawnMod:Awake"
            );
        }

        /// <summary>
        /// Returning false skips the original Awake entirely. The retry coroutine runs on the same
        /// MonoBehaviour, so it stops if that object is disabled or destroyed; an instance that is
        /// not a MonoBehaviour gets no retries, but its Awake is still skipped.
        /// </summary>
        private static bool Prefix(object __instance)
        {
            if (__instance is MonoBehaviour behaviour)
            {
                behaviour.StartCoroutine(ReplaceEnemyWhenReady());
            }

            return false;
        }

        /// <summary>
        /// The first attempt comes after one second and the tenth after about ten, labelled
        /// "attempt 1" to "attempt 10". WaitForSecondsRealtime ignores Time.timeScale, so paused or
        /// slowed game time does not delay the retries. No director is passed, so the replacer
        /// looks one up itself.
        /// </summary>
        private static IEnumerator ReplaceEnemyWhenReady()
        {
            for (int i = 0; i < 10; i++)
            {
                yield return new WaitForSecondsRealtime(1f);

                ShrekEnemyReplacer.ReplaceDifficulty3Enemy(
                    $"Delayed replacement attempt {i + 1}"
                );
            }
        }
    }


    // ============================================================
    // Replacement before AmountSetup.
    // ============================================================
    [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
    public static class EnemyDirectorAmountSetupPatch
    {
        /// <summary>
        /// Runs before AmountSetup so the original reads a list that already holds the replacement;
        /// passing __instance skips the director lookup.
        /// </summary>
        private static void Prefix(EnemyDirector __instance)
        {
            ShrekEnemyReplacer.ReplaceDifficulty3Enemy("AmountSetup patch", __instance);
        }
    }


    // ============================================================
    // Replacement before PickEnemies.
    // ============================================================
    [HarmonyPatch(typeof(EnemyDirector), "PickEnemies")]
    public static class EnemyDirectorPickEnemiesPatch
    {
        /// <summary>
        /// Same as the AmountSetup prefix, repeated here so the list is set again right before
        /// enemies are picked.
        /// </summary>
        private static void Prefix(EnemyDirector __instance)
        {
            ShrekEnemyReplacer.ReplaceDifficulty3Enemy("PickEnemies patch", __instance);
        }
    }


    // ============================================================
    // Guards MusicEnemyNear.Logic
    // Keeps camera reference fresh + ensures enemy centers exist
    // ============================================================
    [HarmonyPatch(typeof(MusicEnemyNear), "Logic")]
    public static class MusicEnemyNearLogicPatch
    {
        private static void Prefix(MusicEnemyNear __instance)
        {
            if (__instance == null)
                return;

            // 1) Keep Camera reference fresh
            if (Camera.main != null)
            {
                // The field is looked up by name on every call; if it does not exist, the lookup
                // gives null and ?. skips the write. Reassigning each call picks up a main camera
                // that changed since the last frame.
                var cameraField = AccessTools.Field(typeof(MusicEnemyNear), "Camera");
                cameraField?.SetValue(__instance, Camera.main);
            }

            // 2) Make sure every spawned EnemyParent has a CenterTransform
            FixAllEnemyCenterTransforms();
        }

        /// <summary>
        /// Returning null swallows any exception from Logic or from the prefix, so only the message
        /// is logged and the caller's update continues; returning __exception would rethrow it.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception != null)
            {
                ShrekPatch.ModLogger?.LogError("MusicEnemyNear.Logic error blocked: " + __exception.Message);
            }

            return null;
        }

        private static void FixAllEnemyCenterTransforms()
        {
            if (EnemyDirector.instance == null || EnemyDirector.instance.enemiesSpawned == null)
                return;

            foreach (EnemyParent enemyParent in EnemyDirector.instance.enemiesSpawned)
            {
                if (enemyParent == null)
                    continue;

                // The true argument makes the search include inactive objects.
                Enemy enemy = enemyParent.GetComponentInChildren<Enemy>(true);

                if (enemy == null)
                    enemy = enemyParent.GetComponent<Enemy>();

                if (enemy == null)
                    continue;

                // Enemies that already have a centre are left alone, so each enemy is fixed and
                // logged once unless its CenterTransform is cleared again.
                if (enemy.CenterTransform != null)
                    continue;

                // The fallback order is a child named "Vision", then one named "Animation System",
                // then the enemy's own transform, so the assigned centre is never null.
                // Transform.Find only searches by name under this transform.
                Transform center =
                    enemy.transform.Find("Vision") ??
                    enemy.transform.Find("Animation System") ??
                    enemy.transform;

                enemy.CenterTransform = center;

                ShrekPatch.ModLogger?.LogInfo(
                    "Fixed CenterTransform for " + enemyParent.name + ": " + center.name
                );
            }
        }
    }


    // ============================================================
    // Forces the chase loop sound while the enemy is chasing.
    // ============================================================
    [HarmonyPatch(typeof(EnemyHeadAnimationSystem), "Update")]
    public static class ShrekChaseLoopActivePatch
    {
        /// <summary>
        /// Shared by all enemies, so the diagnostic dump happens only on the first chasing frame of
        /// any enemy in the session.
        /// </summary>
        private static bool loggedOnce = false;

        /// <summary>
        /// One forced source per head animation system. Destroyed owners compare equal to null
        /// under Unity's overloaded ==, and FixChaseSound removes them before adding a new entry.
        /// </summary>
        private static readonly Dictionary<EnemyHeadAnimationSystem, AudioSource> forcedSources
            = new Dictionary<EnemyHeadAnimationSystem, AudioSource>();

        private static void Postfix(EnemyHeadAnimationSystem __instance)
        {
            if (__instance == null || __instance.Enemy == null)
                return;

            // Only Chase and ChaseSlow count as chasing; every other state stops the forced
            // source.
            bool isChasing =
                __instance.Enemy.CurrentState == EnemyState.Chase ||
                __instance.Enemy.CurrentState == EnemyState.ChaseSlow;

            // As a postfix, this overwrites whatever Update set on every frame.
            __instance.ChaseLoopActive = isChasing;

            if (!isChasing)
            {
                StopForcedSource(__instance);
                return;
            }

            // Only ChaseLoop is forced to play; ChaseLoop2 is only logged.
            FixChaseSound(__instance, __instance.ChaseLoop, "ChaseLoop");

            if (!loggedOnce)
            {
                DebugSound(__instance.ChaseLoop, "ChaseLoop");
                DebugSound(__instance.ChaseLoop2, "ChaseLoop2");
                loggedOnce = true;
            }
        }

        private static void FixChaseSound(EnemyHeadAnimationSystem owner, Sound sound, string label)
        {
            // Returns without creating anything until the sound has a source with a clip and a
            // main camera exists; the next frame tries again.
            if (owner == null || sound == null || sound.Source == null || sound.Source.clip == null || Camera.main == null)
                return;

            // Create one forced AudioSource for this specific enemy.
            if (!forcedSources.TryGetValue(owner, out AudioSource forcedSource) || forcedSource == null)
            {
                // Entries of enemies destroyed while chasing are dropped before a new one is added.
                foreach (EnemyHeadAnimationSystem stale in new List<EnemyHeadAnimationSystem>(forcedSources.Keys))
                {
                    // Keys are copied into a list first, because removing from a Dictionary while
                    // enumerating its Keys throws.
                    if (stale == null)
                        forcedSources.Remove(stale);
                }

                // Added to the owner's own GameObject, so it is destroyed along with the enemy.
                forcedSource = owner.gameObject.AddComponent<AudioSource>();

                forcedSource.loop = true;
                forcedSource.playOnAwake = false;

                // 0 = 2D: plays at the same level regardless of distance to the listener.
                forcedSource.spatialBlend = 0.0f;

                // The volume is set to a fixed level here and set again on every frame below, so
                // changes made elsewhere are undone each update.
                forcedSource.volume = 0.025f;
                forcedSource.mute = false;
                forcedSource.ignoreListenerVolume = false;
                forcedSource.ignoreListenerPause = false;

                // This also replaces an entry whose AudioSource had been destroyed while the owner
                // still lives.
                forcedSources[owner] = forcedSource;

                ShrekPatch.ModLogger?.LogInfo("Created\u00A0per-enemy\u00A0forced\u00A0camera\u00A0source\u00A0for\u00A0" + label + ".");
            }

            // If Sound.Source clip changes, copy clip into our forced source and restart it.
            if (forcedSource.clip != sound.Source.clip)
            {
                ShrekPatch.ModLogger?.LogInfo(
                    label + ":\u00A0Clip\u00A0changed\u00A0from\u00A0" +
                    (forcedSource.clip == null ? "NULL" : forcedSource.clip.name) +
                    "\u00A0to\u00A0" +
                    sound.Source.clip.name
                );

                // Stop, swap and rewind leave the source not playing, so the isPlaying check below
                // starts the new clip from the beginning on the same frame.
                forcedSource.Stop();
                forcedSource.clip = sound.Source.clip;
                forcedSource.time = 0f;
            }

            forcedSource.volume = 0.025f;
            forcedSource.mute = false;

            // Play is called only when the source is not already playing, so calling this every
            // frame does not restart the loop.
            if (!forcedSource.isPlaying)
            {
                forcedSource.Play();
            }
        }

        private static void StopForcedSource(EnemyHeadAnimationSystem owner)
        {
            if (owner == null)
                return;

            // The component is destroyed and the entry removed when the chase ends, so the next
            // chase creates a fresh source. An owner with no entry is ignored.
            if (forcedSources.TryGetValue(owner, out AudioSource forcedSource))
            {
                if (forcedSource != null)
                {
                    forcedSource.Stop();
                    forcedSource.clip = null;
                    UnityEngine.Object.Destroy(forcedSource);
                }

                forcedSources.Remove(owner);
            }
        }
        /// <summary>
        /// Logs whether the sound and its source exist, plus the clip name, playing state and
        /// volume; -1 stands for a missing source.
        /// </summary>
        private static void DebugSound(Sound sound, string label)
        {
            if (sound == null)
            {
                ShrekPatch.ModLogger?.LogError(label + ": Sound is NULL");
                return;
            }

            ShrekPatch.ModLogger?.LogInfo(
                label + ": Source = " + (sound.Source == null ? "NULL" : sound.Source.name)
            );

            ShrekPatch.ModLogger?.LogInfo(
                label + ": Source clip = " + (sound.Source?.clip == null ? "NULL" : sound.Source.clip.name)
            );

            ShrekPatch.ModLogger?.LogInfo(
                label + ": Source isPlaying = " +
                (sound.Source != null && sound.Source.isPlaying)
            );

            ShrekPatch.ModLogger?.LogInfo(
                label + ": Source volume = " +
                (sound.Source == null ? -1f : sound.Source.volume)
            );
        }
    }


    // ============================================================
    // EnemySetup replacer.
    // ============================================================
    public static class ShrekEnemyReplacer
    {
        /// <summary>
        /// Set only after a non-empty spawn list has been logged, so an empty list does not use up
        /// the single log.
        /// </summary>
        private static bool loggedSpawnObjectFields;

        public static void ReplaceDifficulty3Enemy(string source, EnemyDirector director = null)
        {
            // Resources.Load is tried first. If it finds nothing, the setup is read by reflection
            // from Animaciones.MiMod.enemySetupMod, either directly when that field is static or
            // through MiMod's static "instance" field.
            EnemySetup shrekEnemy = Resources.Load<EnemySetup>("EnemySetups/Enemy - Shrek");

            if (shrekEnemy == null)
            {
                Type miModType = AccessTools.TypeByName("Animaciones.MiMod");

                if (miModType != null)
                {
                    FieldInfo enemySetupModField = AccessTools.Field(miModType, "enemySetupMod");

                    if (enemySetupModField != null)
                    {
                        if (enemySetupModField.IsStatic)
                        {
                            shrekEnemy = enemySetupModField.GetValue(null) as EnemySetup;
                        }
                        else
                        {
                            FieldInfo instanceField = AccessTools.Field(miModType, "instance");
                            // GetValue(null) reads "instance" as a static field; if that field is
                            // missing, ?. leaves miMod null, shrekEnemy stays null, and the error
                            // below is logged.
                            object miMod = instanceField?.GetValue(null);

                            shrekEnemy =
                                miMod == null
                                    ? null
                                    : enemySetupModField.GetValue(miMod) as EnemySetup;
                        }
                    }
                }
            }

            if (shrekEnemy == null)
            {
                ShrekPatch.ModLogger?.LogError(source + ": EnemySetup is null.");
                return;
            }

            // The prefab fix and field logging run before the director lookup, so they happen even
            // when no director exists yet.
            FixShrekSpawnObjectPath(shrekEnemy, source);
            LogSpawnObjectFields(shrekEnemy, source);

            // The director is taken from the argument first, then EnemyDirector.instance, then a
            // scene search.
            if (director == null)
                director = EnemyDirector.instance;

            if (director == null)
                director = UnityEngine.Object.FindAnyObjectByType<EnemyDirector>();

            if (director == null || director.enemiesDifficulty3 == null)
                return;

            // Only slot zero changes. [A, B, C] becomes [setup, B, C], and an empty list becomes
            // [setup]. Repeated calls write the same object again, so the result does not change.
            if (director.enemiesDifficulty3.Count == 0)
            {
                director.enemiesDifficulty3.Add(shrekEnemy);
            }
            else
            {
                director.enemiesDifficulty3[0] = shrekEnemy;
            }

            ShrekPatch.ModLogger?.LogInfo(
                source + ": Replaced enemiesDifficulty3[0] with test enemy."
            );
        }

        private static void FixShrekSpawnObjectPath(EnemySetup shrekEnemy, string source)
        {
            if (
                shrekEnemy == null ||
                shrekEnemy.spawnObjects == null ||
                shrekEnemy.spawnObjects.Count == 0
            )
            {
                ShrekPatch.ModLogger?.LogError(source + ": No spawn objects found.");
                return;
            }

            // Only the first spawn object is pointed at the bundle prefab; any others are left as
            // they are.
            PrefabRef spawnPrefabRef = shrekEnemy.spawnObjects[0];

            if (spawnPrefabRef == null)
            {
                ShrekPatch.ModLogger?.LogError(source + ": PrefabRef is null.");
                return;
            }

            // Streamed scene bundles are skipped because their assets cannot be loaded with
            // LoadAsset. The suffix match ignores case, and the first path whose asset loads as a
            // GameObject wins, ending the method.
            foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (bundle.isStreamedSceneAssetBundle)
                    continue;

                foreach (string assetPath in bundle.GetAllAssetNames())
                {
                    if (!assetPath.EndsWith("/enemy - shrek.prefab", StringComparison.OrdinalIgnoreCase))
                        continue;

                    GameObject prefab = bundle.LoadAsset<GameObject>(assetPath);

                    if (prefab == null)
                        continue;

                    // The ResourcePath logged below shows what the reference holds after this
                    // call.
                    spawnPrefabRef.SetPrefab(bundle, assetPath);

                    ShrekPatch.ModLogger?.LogInfo(source + ": Bundle = " + bundle.name);
                    ShrekPatch.ModLogger?.LogInfo(source + ": Asset path = " + assetPath);
                    ShrekPatch.ModLogger?.LogInfo(source + ": ResourcePath = " + spawnPrefabRef.ResourcePath);
                    ShrekPatch.ModLogger?.LogInfo(source + ": Prefab loaded = " + prefab.name);
                    return;
                }
            }

            // Reached only when no loaded bundle has a matching prefab; the setup's spawn
            // reference is left unchanged.
            ShrekPatch.ModLogger?.LogError(
                source + ": Shrek prefab not found in loaded bundles."
            );
        }

        private static void LogSpawnObjectFields(EnemySetup shrekEnemy, string source)
        {
            // Logs the runtime types of the spawn objects once per session, even though this
            // method runs on every replacement attempt.
            if (loggedSpawnObjectFields)
                return;

            if (
                shrekEnemy.spawnObjects == null ||
                shrekEnemy.spawnObjects.Count == 0
            )
                return;

            foreach (PrefabRef spawnObject in shrekEnemy.spawnObjects)
            {
                ShrekPatch.ModLogger?.LogInfo(
                    source + ": SpawnObject type = " + spawnObject.GetType().FullName
                );
            }

            loggedSpawnObjectFields = true;
        }
    }
}
