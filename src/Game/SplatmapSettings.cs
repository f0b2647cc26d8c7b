using System;
using UnityEngine;

namespace Hellmets.Game
{
    /// <summary>
    /// Tuning of the generated terrain splatmap (MapRenderer.BuildSplatmap). The defaults are the
    /// MapRenderer's; a MapTheme may bring its own.
    /// </summary>
    [Serializable]
    public class SplatmapSettings
    {
        /// <summary>
        /// Distances and radii here are in map cells, not world units.
        /// </summary>
        [Tooltip("Wie viele Zellen weit Geroell von einer Kante ausstrahlt.")]
        public float debrisSpread = 3f;

        [Tooltip("Groesse der Rauschflecken in Zellen.")]
        public float noiseScale = 8f;

        [Tooltip("Staerke des Geroells an Kanten.")]
        public float debrisAtEdges = 1f;

        /// <summary>
        /// Debris on flat ground comes only from the noise, scaled by this amount.
        /// </summary>
        [Tooltip("0..1: wie viel Geroell das Rauschen auch auf flachen Boden streut.")]
        [Range(0f, 1f)]
        public float debrisSprinkle = 0.2f;

        [Tooltip("Wie stark das Rauschen Ringe und Geroell ausfranst.")]
        public float noiseStrength = 0.5f;

        [Tooltip("Radius des Eisenrings um jede Basis, in Zellen.")]
        public float baseRadius = 6f;

        [Tooltip("Breite des Uebergangs am Basisring, in Zellen. Nicht 0.")]
        public float baseFalloff = 4f;

        [Tooltip("Radius der Erdfarben um die Kartenmitte, in Zellen. 0 schaltet den Ring ab.")]
        public float centerRadius = 8f;

        [Tooltip("Breite des Uebergangs am Mittelring, in Zellen.")]
        public float centerFalloff = 6f;
    }
}
