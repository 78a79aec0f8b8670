/*
 * When Photon reports that a player left, this clears ClassModNetwork's per-player cache for that
 * player's actor number.
 */
using Photon.Pun;
using Photon.Realtime;
using PeakClassMod.Utils;

namespace PeakClassMod.Handlers
{
    /// <summary>
    /// Handles Photon Unity Networking events to clean up cached player data when a player leaves.
    /// </summary>
    public class PeakClassModCallbacks : MonoBehaviourPunCallbacks
    {
        public override void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
        {
            ClassModNetwork.ClearPlayerCache(otherPlayer.ActorNumber);
        }
    }
}
