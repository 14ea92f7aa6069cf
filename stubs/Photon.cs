// Stand-in for Photon PUN (Photon.Pun), the game's networking: views with ids and RPCs by method
// name. An RPC for All runs at once on the view's object; every call meant for other clients is
// kept in PhotonView.Sent, and Receive applies such a call on a client's copy. Not the real Photon.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        /// <summary>Whether the call came from the master client.</summary>
        public bool FromMasterClient;
    }

    /// <summary>A call kept for the other clients: the view it was sent on, the method and its arguments.</summary>
    public sealed class SentRpc
    {
        public PhotonView View;
        public string Method;
        public RpcTarget Target;
        public object[] Args;
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        private static int nextViewID = 1000;
        public static readonly List<SentRpc> Sent = new List<SentRpc>();

        public int ViewID;

        private void Awake()
        {
            if (ViewID == 0) ViewID = ++nextViewID;
            views[ViewID] = this;
        }

        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out PhotonView v) && v ? v : null;

        internal static void Clear()
        {
            views.Clear();
            Sent.Clear();
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Sent.Add(new SentRpc { View = this, Method = methodName, Target = target, Args = parameters });
            if (target == RpcTarget.All)
                Receive(methodName, parameters, GameManager.masterClient);
        }

        /// <summary>Runs the named [PunRPC] method on this view's object, as a call from the master or not.</summary>
        public void Receive(string methodName, object[] parameters, bool fromMasterClient)
        {
            foreach (Component c in gameObject.GetComponents<Component>())
                for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public |
                                                          BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != methodName || m.GetCustomAttribute<PunRPC>() == null) continue;
                        ParameterInfo[] ps = m.GetParameters();
                        object[] args = new object[ps.Length];
                        Array.Copy(parameters, args, Math.Min(parameters.Length, ps.Length));
                        if (ps.Length > parameters.Length && ps[^1].ParameterType == typeof(PhotonMessageInfo))
                            args[^1] = new PhotonMessageInfo { FromMasterClient = fromMasterClient };
                        m.Invoke(c, args);
                        return;
                    }
        }
    }
}
