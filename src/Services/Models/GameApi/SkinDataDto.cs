namespace Hellmets.Services.Models.GameApi
{
    /// <summary>
    /// Skin name per body part; "Hellmet" is the default for every part.
    /// </summary>
    public class SkinDataDto
    {
        public string Helmet { get; set; }
        public string Face { get; set; }
        public string Body { get; set; }
        public string Legs { get; set; }
        public string Platform { get; set; }
    }
}
