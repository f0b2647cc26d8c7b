/*
 * Holds one map's look as an asset that MapRenderer.ApplyTheme reads from: the terrain material,
 * splatmap settings and detail layers. Each override is guarded by a flag, and the Splatmap and
 * DetailLayers getters return null while their flag is off, so callers can tell "keep the
 * defaults" from an actual value. Music, ambient colours and the post-processing switch are plain
 * read-only values.
 */
using UnityEngine;

namespace Hellmets.Game
{
    // ------------------------------------------------------------------
    // Themed map content
    //
    // A theme is an asset holding a map's look: the terrain material for
    // the generated mesh, the music, optional splatmap and detail layer
    // overrides, ambient light and post-processing.
    //
    // Default values are neutral: a missing terrain material changes
    // nothing, a missing music clip means MapMusic stays as configured in
    // the GameScene.
    // ------------------------------------------------------------------

    [CreateAssetMenu(menuName = "Hellmets/Map Theme", fileName = "MapTheme")]
    public class MapTheme : ScriptableObject
    {
        /// <summary>
        /// MapRenderer assigns this only when it is set and its own applyThemeMaterial flag is on;
        /// if the material then lacks _Control while splatmap generation is on, it logs a warning
        /// and skips pushing the splatmap.
        /// </summary>
        [Tooltip("Material fuer das Terrain-Mesh. Sollte Hellmets/TerrainSplat" +
                 " verwenden -- ein Shader ohne _Control-Property ignoriert die" +
                 " Splatmap stillschweigend.")]
        [SerializeField] private Material terrainMaterial;

        [Tooltip("Musik dieser Karte. Leer -> es bleibt bei dem Stueck, das" +
                 " in der GameScene an MapMusic haengt. Nur fuer die eine," +
                 " nicht-positionale Partiemusik -- ortsgebundene" +
                 " Kulissengeraeusche (Wasserfall, Generator) gehoeren als" +
                 " AudioSource in die Kulissenszene, mit zugewiesener Mixer-Gruppe.")]
        [SerializeField] private AudioClip music;

        [Header("Splatmap")]
        [Tooltip("An: diese Karte nutzt die Regler hier statt der Standardwerte" +
                 " am MapRenderer in der GameScene.")]
        [SerializeField] private bool overrideSplatmap;

        /// <summary>
        /// With this on and an empty array, the getter hands out that empty array rather than null,
        /// which is what separates "scatter nothing" from "no override".
        /// </summary>
        [Header("Streuung")]
        [Tooltip("An: ersetzt die Streu-Layer am MapRenderer (Gras, Geroell ...)" +
                 " fuer diese Karte. Eine leere Liste streut gar nichts.")]
        [SerializeField] private bool overrideDetailLayers;

        [Header("Umgebungslicht")]
        [Tooltip("An: ersetzt das Umgebungslicht der GameScene fuer diese Karte" +
                 " (Trilight). Das ist die Grundhelligkeit, die bleibt, wenn Sonne" +
                 " und Spots gerade wegdrehen -- ohne sie saufen dunkle Boeden dann" +
                 " komplett ab.")]
        [SerializeField] private bool overrideAmbient;

        [Header("Post-Processing")]
        [Tooltip("An: schaltet fuer diese Karte Post-Processing an der Spielkamera" +
                 " ein. Das Grading selbst kommt aus einem globalen Volume in der" +
                 " Kulissenszene. Aus: die Kamera bleibt so, wie sie in der GameScene" +
                 " eingestellt ist.")]
        [SerializeField] private bool enablePostProcessing;

        /// <summary>
        /// Both values are serialized whatever the flags say, so switching an override off and on
        /// again keeps the tuned values.
        /// </summary>
        [SerializeField] private SplatmapSettings                 splatmap     = new SplatmapSettings();
        [SerializeField] private TerrainDetailScatter.DetailLayer[] detailLayers = new TerrainDetailScatter.DetailLayer[0];

        /// <summary>
        /// ColorUsage(false, true) hides alpha and allows HDR, so components may go above 1 to
        /// brighten the scene.
        /// </summary>
        [Tooltip("Licht von oben -- trifft vor allem den Boden.")]
        [ColorUsage(false, true)]
        [SerializeField] private Color ambientSky     = new Color(0.9f, 0.6f, 0.48f);

        [Tooltip("Licht von der Seite -- trifft Waende und Figuren.")]
        [ColorUsage(false, true)]
        [SerializeField] private Color ambientEquator = new Color(0.68f, 0.42f, 0.32f);

        [Tooltip("Licht von unten -- der Widerschein der Lava.")]
        [ColorUsage(false, true)]
        [SerializeField] private Color ambientGround  = new Color(0.95f, 0.42f, 0.16f);

        public Material TerrainMaterial => terrainMaterial;
        public AudioClip Music          => music;

        /// <summary>
        /// Null unless this theme brings its own splatmap values.
        /// </summary>
        public SplatmapSettings Splatmap
        {
            // MapRenderer stores this as its theme splatmap, where null falls back to its own
            // defaults through ActiveSplatmap; it also discards its cached texture so the next
            // build repaints.
            get => overrideSplatmap ? splatmap : null;
        }

        /// <summary>
        /// Null unless this theme brings its own detail layers.
        /// </summary>
        public TerrainDetailScatter.DetailLayer[] DetailLayers
        {
            // Passed to the detail scatter's SetThemeLayers by MapRenderer; null there means no
            // theme layers for this map.
            get => overrideDetailLayers ? detailLayers : null;
        }

        public bool EnablePostProcessing => enablePostProcessing;
        public bool OverrideAmbient      => overrideAmbient;
        public Color AmbientSky          => ambientSky;
        public Color AmbientEquator      => ambientEquator;
        public Color AmbientGround       => ambientGround;
    }
}
