namespace Hellmets.Services.Models.GameApi
{
    /// <summary>
    /// Balance after buying a skin, and the skin bought.
    /// </summary>
    public class PurchaseResultDto
    {
        public int Balance { get; set; }
        public string SkinName { get; set; }
    }
}
