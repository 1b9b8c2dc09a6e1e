/*
 * Tests the MiMod plugin started through Host.Start: the loading of its "Insta" asset bundle and
 * three assets, and the errors when that bundle is missing or unreadable. They also cover the
 * helper that writes difficulty-3 slot 0 on a scene load and then removes itself, and the copying
 * of animator bools from Animation_System to Shrek. Results are read from the console lines in
 * Host.Log and from the scene, with time advanced only by Engine.Step.
 */
using System;
using System.IO;
using System.Linq;
using Animaciones;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class AnimacionesTests
{
    [Fact]
    public void MiMod_loads_the_bundle_and_its_three_assets()
    {
        Host.Start(typeof(MiMod));

        foreach (string asset in new[] { "GameObject inst", "enemySetupMod", "enemySetupOrigin" })
            Assert.Equal(1, Host.Count("[Info: Shrek] " + asset + " cargado."));
        Assert.Equal("Enemy - Shrek", MiMod.enemySetupMod.name);
        Assert.Equal("Enemy - Head", MiMod.enemySetupOrigin.name);
        Assert.NotNull(MiMod.instance.LoadAssetBundle("Insta"));
    }

    [Fact]
    public void A_missing_or_unreadable_bundle_is_logged_and_leaves_the_setups_null()
    {
        string bundle = Path.Combine(AppContext.BaseDirectory, "Insta");
        // Moving the bundle aside makes Start meet a missing file, and the text file then makes
        // the direct call meet an unreadable one. The finally block restores the bundle even when
        // an assert throws.
        File.Move(bundle, bundle + ".away");
        try
        {
            Host.Start(typeof(MiMod));
            File.WriteAllText(bundle, "not a bundle");
            Assert.Null(MiMod.instance.LoadAssetBundle("Insta"));
        }
        finally
        {
            File.Delete(bundle);
            File.Move(bundle + ".away", bundle);
        }

        Assert.Contains("[Error: Shrek] No se encontró el AssetBundle en " + bundle, Host.Log.ToString());
        Assert.Contains("[Error: Shrek] La carga del AssetBundle falló.", Host.Log.ToString());
        Assert.Contains("[Error: Shrek] No se pudo cargar el AssetBundle en " + bundle, Host.Log.ToString());
        // With no bundle loaded, both setups stay null.
        Assert.Null(MiMod.enemySetupMod);
        Assert.Null(MiMod.enemySetupOrigin);
    }

    [Fact]
    public void On_a_scene_load_the_helper_writes_slot_0_and_is_gone_a_second_later()
    {
        Host.Start(typeof(MiMod));
        EnemyDirector director = Host.Director(new EnemySetup());

        SceneManager.LoadScene("Level");
        // Slot 0 already holds MiMod's setup when LoadScene returns, before any frame runs.
        Assert.Same(MiMod.enemySetupMod, director.enemiesDifficulty3[0]);

        Engine.Step(0.5f);
        Engine.Step(0.5f);
        // After two steps (1.0 s) the helper is still present, and after three (1.5 s) it is gone.
        Assert.NotNull(GameObject.Find("Insta(Clone)"));
        Engine.Step(0.5f);
        Assert.Null(GameObject.Find("Insta(Clone)"));
    }

    [Fact]
    public void A_scene_without_a_director_such_as_the_menu_loads_without_an_error()
    {
        Host.Start(typeof(MiMod));

        SceneManager.LoadScene("Menu");
        Assert.DoesNotContain("[Error", Host.Log.ToString());
    }

    [Fact]
    public void Anims_mirrors_Animation_System_onto_Shrek_and_copies_nothing_when_one_is_missing()
    {
        Host.Start(typeof(MiMod));
        GameObject enemy = UnityEngine.Object.Instantiate(AssetBundle.GetAllLoadedAssetBundles().Single().LoadAsset<GameObject>("Assets/mod/Enemy - Shrek.prefab"));
        var origin = enemy.transform.Find("Animation_System").GetComponent<Animator>();
        var shrek = enemy.transform.Find("Shrek").GetComponent<Animator>();
        string[] names = { "Idle", "Chase", "ChaseBegin", "IdleTeeth", "IdleBite", "Despawn", "Spawn", "ChaseBite" };
        foreach (string name in names)
            origin.SetBool(name, true);

        Engine.Step(0.5f);
        // One step copies all eight bools, and clearing Chase on the source clears it on Shrek, so
        // false values are copied as well as true ones.
        Assert.All(names, name => Assert.True(shrek.GetBool(name), name));
        origin.SetBool("Chase", false);
        Engine.Step(0.5f);
        Assert.False(shrek.GetBool("Chase"));

        UnityEngine.Object.Destroy(origin.gameObject);
        Engine.Step(0.5f);
        Engine.Step(0.5f);
        // With the source animator destroyed, Shrek keeps its last values and no error is logged
        // over two steps.
        Assert.True(shrek.GetBool("Idle"));
        Assert.DoesNotContain("[Error", Host.Log.ToString());
    }
}
