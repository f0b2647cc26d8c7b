namespace Hellmets.Services.Models.GameApi
{
    /// <summary>
    /// A playable map: the name the server loads and the name shown.
    /// </summary>
    public class MapInfoDto
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }
}
