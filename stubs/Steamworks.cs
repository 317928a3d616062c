// Stand-in for Steamworks.NET (the Steam client): this host is no Steam Deck and not in Big Picture.
namespace Steamworks
{
    public static class SteamUtils
    {
        public static bool IsSteamRunningOnSteamDeck() => false;
        public static bool IsSteamInBigPictureMode() => false;
    }
}
