using Hellmets.Core.ECS.Entities;

namespace Hellmets.Game.Utils
{
    /// <summary>
    /// A pooled view of one entity kind: Init on spawn, SetState on every applied world, Reset
    /// when the entity is gone and the view goes back to the pool.
    /// </summary>
    public interface IPoolObject<T>
    {
        void Init(T state, World world);

        void SetState(T state);

        void Reset();
    }
}
