// Stands in for Unity.Netcode: a networked object and its behaviours, spawned and owned as the host sets them.
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour { }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsSpawned { get; set; }
        public bool IsOwner { get; set; }
    }
}
