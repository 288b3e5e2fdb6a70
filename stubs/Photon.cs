// Stand-in for Photon PUN, the networking library: this process is the only one, so an RPC
// reaches this process's copy of the view when its target includes it, and no other.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public sealed class Player
    {
        public int ActorNumber { get; set; } = 1;
        public bool IsMasterClient { get; set; } = true;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    [AttributeUsage(AttributeTargets.Method)] public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Player Sender { get; }
        public PhotonMessageInfo(Player sender) => Sender = sender;
    }

    public static class PhotonNetwork
    {
        public static Player LocalPlayer { get; set; } = new Player();
        // Every RPC sent, in order, whoever it reached.
        public static readonly List<(string method, RpcTarget target, object[] parameters)> Sent = new List<(string, RpcTarget, object[])>();
    }

    public class PhotonView : MonoBehaviour
    {
        // A [PunRPC] method of that name on this object's scripts, given a PhotonMessageInfo whose
        // sender is the local player when it asks for one.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.Sent.Add((methodName, target, parameters));
            bool here = target == RpcTarget.All || (target == RpcTarget.MasterClient && PhotonNetwork.LocalPlayer.IsMasterClient);
            if (!here) return;
            foreach (MonoBehaviour script in GetComponents<MonoBehaviour>())
            {
                MethodInfo method = script.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.GetCustomAttribute<PunRPC>() != null);
                if (method == null) continue;
                object[] args = parameters;
                ParameterInfo[] wanted = method.GetParameters();
                if (wanted.Length == parameters.Length + 1 && wanted[^1].ParameterType == typeof(PhotonMessageInfo))
                    args = parameters.Append(new PhotonMessageInfo(PhotonNetwork.LocalPlayer)).ToArray();
                method.Invoke(script, args);
            }
        }
    }
}
