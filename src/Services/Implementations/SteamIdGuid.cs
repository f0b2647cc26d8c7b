using System;

namespace Hellmets.Services.Implementations
{
    /// <summary>
    /// Maps a 64-bit Steam id into the first eight bytes of a Guid and back without loss; id 0 is
    /// Guid.Empty.
    /// </summary>
    public static class SteamIdGuid
    {
        public static Guid ToGuid(ulong steamId)
        {
            byte[] bytes = new byte[16];
            BitConverter.GetBytes(steamId).CopyTo(bytes, 0);
            return new Guid(bytes);
        }

        public static ulong FromGuid(Guid guid)
        {
            return BitConverter.ToUInt64(guid.ToByteArray(), 0);
        }
    }
}
