// Stand-ins for the Il2Cpp runtime's collections, which hand on to the BCL's, and for Steam, which does
// not run here.
using System;

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> { }
}

namespace Il2CppSteamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => throw new InvalidOperationException("Steam is not running.");
    }
}
