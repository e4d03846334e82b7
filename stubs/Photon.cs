// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime): one client in one room, no network. The host
// enters the room as its master or as a client; an RPC runs at once on this client for every target.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(string nickName, int actorNumber, string userId)
        {
            NickName = nickName;
            ActorNumber = actorNumber;
            UserId = userId;
        }

        public string NickName { get; }
        public int ActorNumber { get; }
        public string UserId { get; }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All
    }

    public static class PhotonNetwork
    {
        public static bool InRoom { get; private set; }
        public static bool IsMasterClient { get; private set; }

        public static void EnterRoom(bool asMaster)
        {
            InRoom = true;
            IsMasterClient = asMaster;
        }

        public static void LeaveRoom()
        {
            InRoom = false;
            IsMasterClient = false;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private static int _lastViewId;

        public int ViewID { get; } = ++_lastViewId;
        public Photon.Realtime.Player Owner { get; set; }

        /// <summary>Calls the method of that name, taking that many arguments, on each component of this object.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            foreach (Component component in gameObject.components.ToArray())
            {
                MethodInfo method = component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == parameters.Length);
                method?.Invoke(component, parameters);
            }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}
