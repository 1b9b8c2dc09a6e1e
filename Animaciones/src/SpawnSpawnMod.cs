using UnityEngine;

namespace Animaciones
{
    public class SpawnSpawnMod : MonoBehaviour
    {
		public EnemyDirector director;
		public EnemySetup enemySetupOrigin;
		public EnemySetup enemySetupMod;
		public GameObject PrefMod = null;
		private void Awake()
		{
			enemySetupOrigin = MiMod.enemySetupOrigin;
            enemySetupMod = MiMod.enemySetupMod;

			director = Object.FindAnyObjectByType<EnemyDirector>();
			// Replaces the first hardest-difficulty entry; scenes without an EnemyDirector, such as
			// the menu, are left alone. The list must not be empty.
			if (director != null)
				director.enemiesDifficulty3[0] = enemySetupMod;
		}	

		void Start()
		{
			// The helper removes itself one second after its swap.
			Destroy(this.gameObject, 1f);
		}		
    }
}
