namespace Hellmets.Game.Utils
{
    /// <summary>
    /// Conversions from the core's System.Numerics vectors to the engine's vectors.
    /// </summary>
    public static class VectorExtensions
    {
        /// <summary>
        /// Straight component copy; both use the same axes (y up, z forward).
        /// </summary>
        public static UnityEngine.Vector3 FromVec3(this System.Numerics.Vector3 vector)
        {
            return new UnityEngine.Vector3(vector.X, vector.Y, vector.Z);
        }
    }
}
