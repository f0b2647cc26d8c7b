using Hellmets.Services.Interfaces;

namespace Hellmets.Services.Implementations
{
    /// <summary>
    /// Skin assets from the Resources folder; nothing asks for them yet.
    /// </summary>
    public class ResourcesSkinProvider : ISkinProvider
    {
    }
}
