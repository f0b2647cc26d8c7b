using UnityEngine;

namespace Hellmets.Game
{
    // ------------------------------------------------------------------
    // Scene-side theme holder
    //
    // Lives in the backdrop scene and hands out the MapTheme assigned to
    // it in the inspector.
    // ------------------------------------------------------------------

    public class MapThemeProvider : MonoBehaviour
    {
        /// <summary>
        /// May be left empty; MapRenderer.ApplyTheme returns early on a missing theme.
        /// </summary>
        [SerializeField] private MapTheme theme;

        public MapTheme Theme => theme;
    }
}
