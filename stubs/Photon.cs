/*
 * Stand-in for Photon (PUN), the game's network layer: only the two flags the plugin reads. The
 * driver plays offline.
 */
public static class PhotonNetwork
{
    public static bool offlineMode;
    public static bool inRoom;
}
