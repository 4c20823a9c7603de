// Stand-in for the game's network: ZNetView and ZDO. Neither the game nor its server can be had
// here. This is the whole network, one process and one world: every copy of an object shares its
// ZDO, and an RPC runs at once on the copies it is sent to.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    /// <summary>
    /// Set by the host before it builds another player's copy of an object already placed; the
    /// next view to wake takes this ZDO instead of a new one.
    /// </summary>
    public static ZDO ZdoForNextCopy;

    private static long lastPeerId;
    private readonly Dictionary<string, Action<long>> rpcHandlers = new Dictionary<string, Action<long>>();
    private long peerId;
    private ZDO zdo;
    public bool m_persistent;
    public bool m_syncInitialScale;

    private void Awake()
    {
        peerId = ++lastPeerId;
        zdo = ZdoForNextCopy ?? new ZDO(this);
        ZdoForNextCopy = null;
        zdo.Views.Add(this);
    }

    private void OnDestroy()
    {
        zdo.Views.Remove(this);
    }

    public bool IsValid()
    {
        return zdo != null;
    }

    public ZDO GetZDO()
    {
        return zdo;
    }

    public void Register(string name, Action<long> handler)
    {
        rpcHandlers[name] = handler;
    }

    /// <summary>
    /// Runs the handler on every copy of the object, this one included.
    /// </summary>
    public void InvokeRPC(long targetPeerId, string method)
    {
        foreach (ZNetView view in zdo.Views.ToArray())
        {
            view.HandleRpc(method, peerId);
        }
    }

    /// <summary>
    /// Runs the handler on the owner's copy, the one the ZDO was made for.
    /// </summary>
    public void InvokeRPC(string method)
    {
        zdo.Owner.HandleRpc(method, peerId);
    }

    private void HandleRpc(string method, long sender)
    {
        Action<long> handler;
        if (rpcHandlers.TryGetValue(method, out handler))
        {
            handler(sender);
        }
    }
}

public class ZDO
{
    private readonly Dictionary<string, int> ints = new Dictionary<string, int>();

    internal ZDO(ZNetView owner)
    {
        Owner = owner;
    }

    public uint DataRevision { get; private set; }

    public IReadOnlyDictionary<string, int> Ints
    {
        get { return ints; }
    }

    internal ZNetView Owner { get; }

    internal List<ZNetView> Views { get; } = new List<ZNetView>();

    public int GetInt(string name, int defaultValue)
    {
        int value;
        return ints.TryGetValue(name, out value) ? value : defaultValue;
    }

    /// <summary>
    /// Each change raises DataRevision, which is how other copies notice it.
    /// </summary>
    public void Set(string name, int value)
    {
        ints[name] = value;
        DataRevision++;
    }
}
