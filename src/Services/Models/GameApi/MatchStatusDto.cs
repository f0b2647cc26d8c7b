namespace Hellmets.Services.Models.GameApi
{
    /// <summary>
    /// Allocation state of a match; Ip, Port and JoinTicket are set once it is Ready.
    /// </summary>
    public class MatchStatusDto
    {
        public MatchState State { get; set; }
        public string FailureReason { get; set; }
        public string Ip { get; set; }
        public int? Port { get; set; }
        public string JoinTicket { get; set; }
    }
}
