// Stand-in for the game's own types that the two plugins use, not the game: their fields and
// methods, doing the game's part plainly.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

public class PrefabRef
{
    public string ResourcePath;
    private AssetBundle bundle;

    /// <summary>
    /// From the game's resources, or from the bundle that SetPrefab named.
    /// </summary>
    public GameObject Prefab =>
        bundle != null ? bundle.LoadAsset<GameObject>(ResourcePath) : Resources.Load<GameObject>(ResourcePath);

    public void SetPrefab(AssetBundle bundle, string path)
    {
        this.bundle = bundle;
        ResourcePath = path;
    }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemySetup> enemyList = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public int amountDifficulty3;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// A level here has one enemy of difficulty 3, when there is one.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        amountDifficulty3 = System.Math.Min(1, enemiesDifficulty3.Count);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickEnemies()
    {
        enemyList = enemiesDifficulty3.Take(amountDifficulty3).ToList();
    }
}

public class EnemyParent : MonoBehaviour { }

public enum EnemyState
{
    Idle,
    Chase,
    ChaseSlow
}

public class Enemy : MonoBehaviour
{
    public Transform CenterTransform;
    public EnemyState CurrentState;

    /// <summary>
    /// Stands in for the prefab's saved link from its animation system to this enemy.
    /// </summary>
    private void Awake()
    {
        EnemyHeadAnimationSystem head = GetComponentInChildren<EnemyHeadAnimationSystem>(true);
        if (head != null)
            head.Enemy = this;
    }
}

public class Sound
{
    public AudioSource Source;
}

public class EnemyHeadAnimationSystem : MonoBehaviour
{
    public Enemy Enemy;
    public bool ChaseLoopActive;
    public Sound ChaseLoop = new Sound();
    public Sound ChaseLoop2 = new Sound();

    /// <summary>
    /// The game's own animation and sound work is not rebuilt here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class MusicEnemyNear : MonoBehaviour
{
    public Camera Camera;

    private void Update()
    {
        Logic();
    }

    /// <summary>
    /// The game measures each spawned enemy's center from the camera; with no positions here it
    /// only reads both, and so fails as the game does when one is missing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Logic()
    {
        _ = Camera.transform;
        foreach (EnemyParent enemyParent in EnemyDirector.instance.enemiesSpawned)
            _ = enemyParent.GetComponentInChildren<Enemy>(true).CenterTransform.gameObject;
    }
}
