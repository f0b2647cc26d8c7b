namespace Hellmets.Services.Interfaces
{
    /// <summary>
    /// Source of the skin assets.
    /// </summary>
    public interface ISkinProvider
    {
    }
}
