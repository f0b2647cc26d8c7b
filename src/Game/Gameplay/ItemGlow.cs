/*
 * Builds a glow around an item at runtime from one assigned material. On the first Apply it
 * creates a quad parented to the item at glowHeight and, if showGroundSpot is set, an unparented
 * quad for a spot on the ground. Apply colors both through one reused MaterialPropertyBlock by
 * item type, with a pulse phase from the item id and an orientation value of 0 for the item quad
 * and 1 for the ground spot. LateUpdate keeps the spot under the item and flat each frame. Hide
 * disables both renderers, and OnDestroy removes the spot because it is not a child. The quad mesh
 * is a static, built once and shared by every instance.
 */
using Hellmets.Core.ECS.Entities;
using Hellmets.Core.ECS.Types;
using UnityEngine;
using UnityEngine.Rendering;

namespace Hellmets.Game.Gameplay
{
    /// <summary>
    /// Setzt den Schein um ein Item zusammen, rein zur Laufzeit -- kein Prefab, nur das im Inspektor
    /// zugewiesene Material. Alle Items teilen sich dieselbe Quad-Mesh-Instanz.
    /// </summary>
    [RequireComponent(typeof(Item))]
    public class ItemGlow : MonoBehaviour
    {
        // IDs einmalig statt Shader.PropertyToID je Item und Bildwechsel.
        static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// Cached property IDs, as for _Color above.
        /// </summary>
        static readonly int IntensityId = Shader.PropertyToID("_Intensity");
        static readonly int OrientationId = Shader.PropertyToID("_Orientation");
        static readonly int PulsePhaseId = Shader.PropertyToID("_PulsePhase");

        [Header("Schein am Item")]
        [Tooltip("Material mit dem Shader Hellmets/ItemGlow.")]
        [SerializeField] Material glowMaterial;
        /// <summary>
        /// Uniform scale of the item quad. The mesh is 1 unit wide, so this is its width in the
        /// item's local space.
        /// </summary>
        [SerializeField] float glowSize = 1.6f;
        [Tooltip("Hoehe ueber dem Item-Ursprung, auf der die Scheibe sitzt.")]
        [SerializeField] float glowHeight = 0.5f;

        [Header("Lichtfleck am Boden")]
        [SerializeField] bool showGroundSpot = true;
        [SerializeField] float groundSpotSize = 2.2f;
        [Tooltip("Knapp ueber dem Boden, sonst streitet der Fleck mit dem Terrain um die Tiefe und flackert.")]
        [SerializeField] float groundSpotOffset = 0.05f;
        [Range(0f, 1f)]
        [SerializeField] float groundSpotStrength = 0.5f;

        [Header("Farben je Item-Typ")]
        [SerializeField] Color ammoColor = new Color(1f, 0.75f, 0.2f);
        [SerializeField] Color healthColor = new Color(0.3f, 1f, 0.45f);
        [SerializeField] Color bigHeartColor = new Color(1f, 0.3f, 0.45f);
        [SerializeField] Color pistolColor = new Color(0.7f, 0.85f, 1f);
        [SerializeField] Color bazookaColor = new Color(1f, 0.45f, 0.15f);
        [SerializeField] Color granadeColor = new Color(0.65f, 1f, 0.3f);
        [SerializeField] Color minigunColor = new Color(1f, 0.95f, 0.35f);
        [SerializeField] Color mortarColor = new Color(0.75f, 0.4f, 1f);
        [SerializeField] Color shotgunColor = new Color(1f, 0.55f, 0.55f);

        /// <summary>
        /// Lazily built quad mesh shared across all ItemGlow instances; see GetQuadMesh.
        /// </summary>
        static Mesh s_quad;

        /// <summary>
        /// Null until EnsureBuilt succeeds. It doubles as the "already built" flag.
        /// </summary>
        MeshRenderer _glowRenderer;
        MeshRenderer _groundRenderer;
        /// <summary>
        /// One block, cleared and refilled for each renderer in Apply.
        /// </summary>
        MaterialPropertyBlock _properties;
        Transform _groundTransform;

        /// <summary>
        /// Does nothing visible without a material: EnsureBuilt leaves _glowRenderer null, so the
        /// method returns early.
        /// </summary>
        public void Apply(ItemType itemType, byte itemId)
        {
            EnsureBuilt();
            if (!_glowRenderer)
            {
                return;
            }

            Color itemColor = GetColor(itemType);

            // Je Item eine eigene Phase, sonst blinken ein Dutzend Scheine exakt im selben Takt.
            float phase = itemId * 0.7f;

            // Clearing matters because the block is reused. The item quad sets no _Intensity, so
            // it uses the material's own value.
            _properties.Clear();
            _properties.SetColor(ColorId, itemColor);
            _properties.SetFloat(OrientationId, 0f);
            _properties.SetFloat(PulsePhaseId, phase);
            _glowRenderer.SetPropertyBlock(_properties);
            _glowRenderer.enabled = true;

            if (!_groundRenderer)
            {
                return;
            }

            _properties.Clear();
            _properties.SetColor(ColorId, itemColor);
            _properties.SetFloat(OrientationId, 1f);
            _properties.SetFloat(PulsePhaseId, phase);
            // E.g. material intensity 2 with strength 0.5 gives 1. The 1.5 fallback in
            // GetBaseIntensity is not reached here, since this path needs a material.
            _properties.SetFloat(IntensityId, GetBaseIntensity() * groundSpotStrength);
            _groundRenderer.SetPropertyBlock(_properties);
            // Enabled by the current showGroundSpot value. The spot only exists if the flag was
            // set when EnsureBuilt ran.
            _groundRenderer.enabled = showGroundSpot;
        }

        /// <summary>
        /// Only disables the renderers; the quads stay built for the next Apply.
        /// </summary>
        public void Hide()
        {
            if (_glowRenderer)
            {
                _glowRenderer.enabled = false;
            }

            if (_groundRenderer)
            {
                _groundRenderer.enabled = false;
            }
        }

        void LateUpdate()
        {
            // Skips the update when no spot was built or the spot is hidden.
            if (!_groundTransform || !_groundRenderer || !_groundRenderer.enabled)
            {
                return;
            }

            // Ohne Parent: Position vom Item-Ursprung plus Offset nachziehen, Rotation flach auf den Boden.
            _groundTransform.position = new Vector3(
                transform.position.x,
                transform.position.y + groundSpotOffset,
                transform.position.z
            );
            // A fixed 90 degree X rotation lays the XY-plane quad flat, independent of the item's
            // spin.
            _groundTransform.rotation = Quaternion.Euler(90f, 0f, 0f);
        }

        /// <summary>
        /// Reads the material's _Intensity, or 1.5 when no material is assigned.
        /// </summary>
        float GetBaseIntensity()
        {
            if (!glowMaterial)
            {
                return 1.5f;
            }

            return glowMaterial.GetFloat(IntensityId);
        }

        Color GetColor(ItemType itemType)
        {
            switch (itemType)
            {
                case ItemType.Ammo: return ammoColor;
                case ItemType.Health: return healthColor;
                case ItemType.BigHeart: return bigHeartColor;
                case ItemType.Pistol: return pistolColor;
                case ItemType.BazookaRocket: return bazookaColor;
                case ItemType.Granade: return granadeColor;
                // The Rifle type uses the color field named minigunColor.
                case ItemType.Rifle: return minigunColor;
                case ItemType.MortarShell: return mortarColor;
                case ItemType.Shotgun: return shotgunColor;
                // Any other type glows white.
                default: return Color.white;
            }
        }

        /// <summary>
        /// Builds at most once per component. Without a material, nothing is built and the warning
        /// repeats on every Apply.
        /// </summary>
        void EnsureBuilt()
        {
            if (_glowRenderer)
            {
                return;
            }

            if (!glowMaterial)
            {
                Debug.LogWarning(
                    $"[ItemGlow] Kein Material zugewiesen auf {name} -- es wird kein Schein dargestellt.",
                    this
                );
                return;
            }

            _properties = new MaterialPropertyBlock();
            _glowRenderer = BuildQuad("ItemGlow", transform, Vector3.up * glowHeight, glowSize);

            // With showGroundSpot off at build time, this component never gets a spot, and the
            // ground renderer stays null.
            if (!showGroundSpot)
            {
                return;
            }

            // Ohne Parent: Der Fleck wird nicht vom Item bewegt (Item schwebt!), siehe LateUpdate.
            _groundRenderer = BuildQuad("ItemGroundSpot", null, Vector3.zero, groundSpotSize);
            _groundTransform = _groundRenderer.transform;
        }

        /// <summary>
        /// Creates a quad object with the glow material. Passing false to SetParent makes the
        /// offset and size local to the parent, or world values when the parent is null.
        /// </summary>
        MeshRenderer BuildQuad(string objectName, Transform parent, Vector3 localOffset, float size)
        {
            var instance = new GameObject(objectName)
            {
                hideFlags = HideFlags.DontSave
            };

            instance.transform.SetParent(parent, false);
            instance.transform.localPosition = localOffset;
            instance.transform.localScale = Vector3.one * size;

            // sharedMesh assigns the one static quad, so no per-item mesh is created.
            instance.AddComponent<MeshFilter>().sharedMesh = GetQuadMesh();

            var mr = instance.AddComponent<MeshRenderer>();
            mr.sharedMaterial = glowMaterial;
            // Shadows, light probes and reflection probes are all off, so the quad is only drawn
            // with its own material.
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return mr;
        }

        void OnDestroy()
        {
            // Der Fleck haengt nicht unterm Item und wird deshalb nicht mit ihm zerstoert -- sonst bliebe
            // er als verwaister DontSave-Quad in der Szene.
            if (_groundTransform)
            {
                Destroy(_groundTransform.gameObject);
            }
        }

        /// <summary>
        /// Returns the cached quad, or builds it: a unit square centered on the origin in the XY
        /// plane, with UVs from 0 to 1 across it and two triangles.
        /// </summary>
        static Mesh GetQuadMesh()
        {
            if (s_quad)
            {
                return s_quad;
            }

            s_quad = new Mesh
            {
                name = "ItemGlowQuad",
                hideFlags = HideFlags.DontSave,
                vertices = new[]
                {
                    new Vector3(-0.5f, -0.5f, 0f),
                    new Vector3(0.5f, -0.5f, 0f),
                    new Vector3(-0.5f, 0.5f, 0f),
                    new Vector3(0.5f, 0.5f, 0f)
                },
                uv = new[]
                {
                    new Vector2(0f, 0f),
                    new Vector2(1f, 0f),
                    new Vector2(0f, 1f),
                    new Vector2(1f, 1f)
                },
                triangles = new[] {0, 2, 1, 2, 3, 1}
            };
            s_quad.RecalculateNormals();
            s_quad.RecalculateBounds();
            return s_quad;
        }
    }
}
