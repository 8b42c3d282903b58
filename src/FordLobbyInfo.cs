using System;
using System.Collections.Concurrent;
using System.Net.Http;
using Actor;
using UnityEngine;
using UnityEngine.Networking;

namespace Actor.Presentation
{
    [Serializable]
    public sealed class FordLobbyInfo
    {
        public string code;
        public string name;
        public int players, capacity;
        public bool ready, started;
    }
}
