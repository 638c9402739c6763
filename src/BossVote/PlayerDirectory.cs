using System.Collections.Generic;
using UnityEngine;

namespace PeldeBex.BossVote
{
    /// <summary>
    /// Who is online and where, keyed by peer id.
    ///
    /// A remote player's position comes from their character's ZDO when there
    /// is one, otherwise from the peer's reference position.
    /// </summary>
    internal static class PlayerDirectory
    {
        /// <summary>Every ready remote peer, plus the local player when this
        /// peer is not headless.</summary>
        public static List<PlayerPoint> Snapshot()
        {
            var result = new List<PlayerPoint>();

            ZNet net = ZNet.instance;
            // Without a ZNet the list is empty, not null.
            if (net == null) return result;

            // The local player, when there is one to ask about.
            if (!BossVoteControl.Headless)
            {
                // With no local Player, Alive is false and the name falls back to the profile,
                // then to "Host".
                Player local = Player.m_localPlayer;
                var host = new PlayerPoint
                {
                    Id = ZNet.GetUID(),
                    Name = LocalName(local),
                    Alive = local != null && !local.IsDead(),
                };
                // Without a Player, the ZNet reference position stands in, so the local entry
                // always has a position.
                Fill(ref host, local != null ? local.transform.position : net.GetReferencePosition());
                result.Add(host);
            }

            foreach (ZNetPeer peer in net.GetPeers())
            {
                // Peers not yet ready are left out, so a joining player is not asked.
                if (!peer.IsReady()) continue;

                // Alive here means the peer has a character id.
                var point = new PlayerPoint { Id = peer.m_uid, Name = peer.m_playerName ?? "", Alive = !peer.m_characterID.IsNone() };

                ZDO character = point.Alive && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                // Falls back to m_refPos only when it is not zero. A zero vector counts as unknown
                // and leaves HasPosition false, so Nearby leaves that player out.
                if (character != null) Fill(ref point, character.GetPosition());
                else if (peer.m_refPos != Vector3.zero) Fill(ref point, peer.m_refPos);
                result.Add(point);
            }

            return result;
        }

        private static void Fill(ref PlayerPoint point, Vector3 position)
        {
            point.HasPosition = true;
            point.X = position.x;
            point.Y = position.y;
            point.Z = position.z;
        }

        private static string LocalName(Player local)
        {
            if (local != null) return local.GetPlayerName();
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            return profile == null ? "Host" : profile.GetName();
        }
    }
}
