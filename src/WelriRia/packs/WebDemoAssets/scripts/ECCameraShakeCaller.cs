using UnityEngine;

namespace Hellmets.WelriRia.packs.WebDemoAssets.scripts
{
    public class ECCameraShakeCaller : MonoBehaviour {
        public float ProjectileShakeDuration = 0.08f;
        public float ProjectileShakeAmount = 0.10f;
        
        void Start()
        {
            // Starts one shake when this object starts. It overwrites any shake in progress
            // because the fields are static.
            ECCameraShake.shakeDuration = ProjectileShakeDuration;
            ECCameraShake.shakeAmount = ProjectileShakeAmount;
        }

        // Update is called once per frame
        void Update()
        {

        }
    }
}
