using UnityEngine;


namespace Hellmets.DALVAREX.common.Scripts
{
    public class Quit : MonoBehaviour
    {
        private void Start()
        {
        }

        public void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape quits. Application.Quit has no effect in the Editor.
                Application.Quit();
            }
        }
    }
}
