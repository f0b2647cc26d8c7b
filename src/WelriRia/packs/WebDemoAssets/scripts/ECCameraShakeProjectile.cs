using UnityEngine;

namespace Hellmets.WelriRia.packs.WebDemoAssets.scripts
{
    public class ECCameraShakeProjectile : MonoBehaviour {

        public Animator CamerShakeAnimator;
    

        void Start () {
        
        }
    
        // Update is called once per frame
        void Update () {
        
        }

        public void ShakeCamera() {
            // The trigger name must match a parameter in the assigned Animator's controller.
            CamerShakeAnimator.SetTrigger("CameraShakeTrigger");
        }
    }
}
