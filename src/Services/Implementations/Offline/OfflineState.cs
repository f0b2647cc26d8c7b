/*
 * Holds the mutable offline profile: the name, balance, owned skins and the skin being worn. The
 * offline clients that receive it in their constructors read and change it.
 */
using System.Collections.Generic;
using Hellmets.Services.Models.GameApi;

namespace Hellmets.Services.Implementations.Offline
{
    public class OfflineState
    {
        public string PlayerName = "Offline";
        public int Balance = 5000;
        public readonly HashSet<string> OwnedSkins = new HashSet<string> { "Hellmet", "Prototype" };
        public SkinDataDto CurrentSkin = new SkinDataDto
        {
            Helmet = "Hellmet", Face = "Hellmet", Body = "Hellmet", Legs = "Hellmet", Platform = "Hellmet"
        };
    }
}
