// Stands in for Photon PUN, the game's network. Not rebuilt: this process is the master client, so
// an RPC to All or to the MasterClient is called here and one to Others goes nowhere.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public class PhotonView : MonoBehaviour
    {
        static int lastId;
        public int ViewID;

        void Awake() => ViewID = ++lastId;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others) return;
            foreach (var c in gameObject.components.OfType<MonoBehaviour>().ToList())
                c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.GetCustomAttribute<PunRPC>() != null)?.Invoke(c, parameters);
        }
    }
}
