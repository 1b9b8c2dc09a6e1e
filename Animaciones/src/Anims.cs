/*
 * Each frame, finds two scene objects by name and, when both have an Animator, copies the first
 * one's animation state onto the second: the Idle, Chase and ChaseBegin bools are copied directly,
 * and any other listed bool that is true on the source fires the trigger of the same name on the
 * target.
 */
using UnityEngine;

namespace Animaciones
{
    public class Anims : MonoBehaviour
    {    
        [SerializeField] private Animator animOrigin = null;
        [SerializeField] private Animator animMod = null;
        private void Update()
        {
            // The lookup runs on every Update, so objects that appear later are picked up, and any
            // Animators assigned in the Inspector are overwritten each frame.
            GameObject originObject = GameObject.Find("Animation_System");
            GameObject modObject = GameObject.Find("Shrek");
            animOrigin = originObject != null ? originObject.GetComponent<Animator>() : null;
            animMod = modObject != null ? modObject.GetComponent<Animator>() : null;
            if (animOrigin != null && animMod != null)
            {
				animMod.SetBool("Idle", animOrigin.GetBool("Idle"));
				// A trigger is set again on every frame while the source bool stays true.
				if(animOrigin.GetBool("IdleTeeth") == true)
				{
					animMod.SetTrigger("IdleTeeth");
				}
				if(animOrigin.GetBool("IdleBite") == true)
				{
					animMod.SetTrigger("IdleBite");
				}
				animMod.SetBool("Chase", animOrigin.GetBool("Chase"));
				animMod.SetBool("ChaseBegin", animOrigin.GetBool("ChaseBegin"));
				if(animOrigin.GetBool("Despawn") == true)
				{
					animMod.SetTrigger("Despawn");
				}
				if(animOrigin.GetBool("Spawn") == true)
				{
					animMod.SetTrigger("Spawn");
				}
				if(animOrigin.GetBool("ChaseBite") == true)
				{
					animMod.SetTrigger("ChaseBite");
				}      
            }       
        }
    }
}
