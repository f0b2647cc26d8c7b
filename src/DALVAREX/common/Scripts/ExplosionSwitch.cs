using UnityEngine;


namespace Hellmets.DALVAREX.common.Scripts
{
    /// <summary>
    /// Shows one child at a time. E steps forward and Q steps back, wrapping at both ends, and each
    /// press also shakes the camera.
    /// </summary>
    public class ExplosionSwitch : MonoBehaviour {

        public CameraShake cameraShake;
        public int selectedExplosion = 0;

        // Use this for initialization
        void Start () {

            SelectExplosion ();

        }

        // Update is called once per frame
        void Update () {

            if (Input.GetKeyDown (KeyCode.E)) { 
                StartCoroutine (cameraShake.Shake (0.1f, 0.2f));

            } if (Input.GetKeyDown (KeyCode.Q)) { 
                StartCoroutine (cameraShake.Shake (0.1f, 0.2f));
           
            }


            // Re-select only when the index changed. With a single child the index stays 0 and
            // nothing is re-run.
            int previousSelectedExplosion = selectedExplosion;

            if (Input.GetKeyDown (KeyCode.E)) { 
          
                if (selectedExplosion >= transform.childCount - 1)
                    selectedExplosion = 0;
                else
                    selectedExplosion++;
         
            }
            if (Input.GetKeyDown (KeyCode.Q)) { 
            
                if (selectedExplosion <= 0)
                    selectedExplosion = transform.childCount - 1;
                else
                    selectedExplosion--;

                
            };
        

            

            if (previousSelectedExplosion != selectedExplosion) {
                SelectExplosion ();

            }
        }



        /// <summary>
        /// Activates only the child whose index equals selectedExplosion. An out-of-range index
        /// leaves every child inactive.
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
