namespace Hellmets.Game.Utils
{
    /// <summary>
    /// A pooled one-shot view of an event (a shot, a hit): Init plays it, Reset returns it.
    /// </summary>
    public interface IEventObject<T>
    {
        void Init(T evt);

        void Reset();
    }
}
