// Stand-in for the game's network layer: peers, networked objects (ZDO) with an owner peer, and
// per-object views (ZNetView) with RPCs. Everything runs inside one process: an RPC addressed to
// the running peer runs at once; one addressed to another peer waits until the host delivers it
// (ZNet.DeliverPending), and then runs as the peer it is addressed to.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process and run (FNV-1a over the UTF-16 units).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>Keys of the networked values the game itself writes.</summary>
public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_ammo = "ammo".GetStableHashCode();
    public static readonly int s_ammoType = "ammoType".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
}

/// <summary>A networked object's data: typed values by key hash, an owner peer and a revision.</summary>
public class ZDO
{
    private static uint nextId;
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    private long owner;

    public ZDO(long owner)
    {
        this.owner = owner;
        m_uid = new ZDOID(owner, ++nextId);
    }

    public ZDOID m_uid;
    public uint DataRevision { get; private set; }

    public long GetOwner() => owner;
    public bool HasOwner() => owner != 0;
    public bool IsOwner() => owner == ZNet.GetUID();
    public void SetOwner(long peer) => owner = peer;

    public void Set(int hash, object value)
    {
        values[hash] = value;
        DataRevision++;
    }

    public void Set(string name, object value) => Set(name.GetStableHashCode(), value);

    private T Get<T>(int hash, T defaultValue) => values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
}

/// <summary>The network: which peer the code runs as, and RPCs on their way to other peers.</summary>
public class ZNet : MonoBehaviour
{
    /// <summary>The peer id of this machine's own player.</summary>
    public const long LocalPeer = 1001;

    private static readonly Queue<Action> Pending = new Queue<Action>();
    private static long runningAs = LocalPeer;

    /// <summary>The peer the code currently runs as.</summary>
    public static long GetUID() => runningAs;

    /// <summary>Host side: runs an action as another peer, as that peer's copy of the game would.</summary>
    public static void RunAs(long peer, Action action)
    {
        long previous = runningAs;
        runningAs = peer;
        try
        {
            action();
        }
        finally
        {
            runningAs = previous;
        }
    }

    internal static void Send(long target, Action delivery)
    {
        if (target == 0 || target == runningAs)
        {
            delivery();
            return;
        }
        Pending.Enqueue(() => RunAs(target, delivery));
    }

    /// <summary>Host side: delivers every RPC sent to another peer, including those they send on.</summary>
    public static int DeliverPending()
    {
        int delivered = 0;
        while (Pending.Count > 0)
        {
            Pending.Dequeue()();
            delivered++;
        }
        return delivered;
    }

    /// <summary>Host side: drops undelivered RPCs and runs as the local peer again.</summary>
    public static void Reset()
    {
        Pending.Clear();
        runningAs = LocalPeer;
    }
}

/// <summary>An object's view of its networked data, and the RPCs registered on it.</summary>
public class ZNetView : MonoBehaviour
{
    private readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();
    internal ZDO m_zdo;

    public void Awake()
    {
        // A new object is owned by the peer that creates it.
        m_zdo = new ZDO(ZNet.GetUID());
    }

    public void OnDestroy() => m_zdo = null;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZNet.GetUID());

    public void Register(string name, Action<long> handler) => handlers[name] = handler;
    public void Register<T>(string name, Action<long, T> handler) => handlers[name] = handler;
    public void Register<T, U>(string name, Action<long, T, U> handler) => handlers[name] = handler;
    public void Register<T, U, V>(string name, Action<long, T, U, V> handler) => handlers[name] = handler;
    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> handler) => handlers[name] = handler;

    /// <summary>Sends an RPC to the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters) =>
        InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : 0, method, parameters);

    /// <summary>Sends an RPC to one peer.</summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        long sender = ZNet.GetUID();
        ZNet.Send(target, () =>
        {
            if (this == null || !handlers.TryGetValue(method, out Delegate handler))
            {
                return;
            }
            object[] args = new object[parameters.Length + 1];
            args[0] = sender;
            parameters.CopyTo(args, 1);
            try
            {
                handler.DynamicInvoke(args);
            }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        });
    }
}
