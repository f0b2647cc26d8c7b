using UnityEngine;


namespace Hellmets.DALVAREX.common.Scripts
{
    /// <summary>
    /// Single-button variant: the primary mouse button shakes the camera and steps forward through
    /// the children.
    /// </summary>
    public class ExplosionSwitchAndroid : MonoBehaviour {

        public CameraShake cameraShake;
        public int selectedExplosion = 0;

        // Use this for initialization
        void Start () {

            SelectExplosion ();

        }

        // Update is called once per frame
        void Update ()
        {
            if (Input.GetMouseButtonDown (0))
            { 
                StartCoroutine (cameraShake.Shake (0.1f, 0.2f));
            }
            int previousSelectedExplosion = selectedExplosion;
            if (Input.GetMouseButtonDown (0))
            { 
                // Wraps back to the first child after the last one.
                if (selectedExplosion >= transform.childCount - 1)
                    selectedExplosion = 0;
                else
                    selectedExplosion++;

            }
            if (previousSelectedExplosion != selectedExplosion) {
                SelectExplosion ();

            }
        }



        /// <summary>
        /// Only the child at selectedExplosion stays active; the rest are deactivated.
        /// </summary>
        private void SelectExplosion () {

            int i = 0;

            foreach (Transform explosion in transform) {

                if (i == selectedExplosion)
                    explosion.gameObject.SetActive (true);
				else
                    explosion.gameObject.SetActive (false);

                i++;

            }

        }

    }


}
