// Stand-in for Photon PUN 2, with no server: an RPC runs on this client's own copy of the view's
// object, and a console line for each RPC sent stands in for the network.
using System;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public string NickName;

        public Player(string nickName) { NickName = nickName; }
    }
}

namespace Photon.Pun
{
    // The host sets both for this client.
    public static class PhotonNetwork
    {
        public static bool IsMasterClient;
        public static Player LocalPlayer;
    }

    public struct PhotonMessageInfo
    {
        public Player Sender;

        public PhotonMessageInfo(Player sender) { Sender = sender; }
    }

    public enum RpcTarget { All }

    public class PhotonView : MonoBehaviour
    {
        public Player Controller;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Console.WriteLine("[Photon] " + Controller?.NickName + ": " + methodName + "(" + string.Join(", ", parameters) + ") to " + target);
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var types = parameters.Select(p => p.GetType()).ToArray();
            foreach (var component in gameObject.components)
            {
                // The overload with a trailing PhotonMessageInfo wins, as PUN's does.
                var method = component.GetType().GetMethod(methodName, flags, null, types.Append(typeof(PhotonMessageInfo)).ToArray(), null);
                if (method != null)
                {
                    method.Invoke(component, parameters.Append(new PhotonMessageInfo(PhotonNetwork.LocalPlayer)).ToArray());
                    return;
                }
                method = component.GetType().GetMethod(methodName, flags, null, types, null);
                if (method != null)
                {
                    method.Invoke(component, parameters);
                    return;
                }
            }
        }
    }
}
