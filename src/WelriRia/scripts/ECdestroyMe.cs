using UnityEngine;


namespace Hellmets.WelriRia.scripts
{
    public class ECdestroyMe : MonoBehaviour {
        public float deathtimer = 10f;
        private float timer;

        void Start()
        {

        }

        // Update is called once per frame
        void Update()
        {
            // Counts scaled time, so the object is destroyed deathtimer seconds after its first
            // update.
            timer += Time.deltaTime;
            if (timer >= deathtimer)
                Destroy(gameObject);

        }
    }
}
