/*
 * Plain serializable record of one lobby's code, name, occupancy and status flags.
 */
using System;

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
