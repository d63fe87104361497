// Stand-in for the game's network session (ZNet, ZNetPeer, ISocket), its byte packages (ZPackage) and its
// remote calls (ZRpc, ZRoutedRpc): a local, closed server (a solo world) with no peers. ZNet loads the ZDOs
// and the world time from the world's .db file when it starts and writes them back on Save. RPCs are
// delivered in this process, their arguments packed into a ZPackage and read back as the wire would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;

    public void Write(byte data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public byte ReadByte() => m_reader.ReadByte();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new(ReadByteArray());
    public Vector3 ReadVector3() => new(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new(ReadLong(), ReadUInt());

    // RPC arguments: each is written by its own type and read back by the type the handler takes.
    internal void WriteObject(object value)
    {
        switch (value)
        {
            case byte b: Write(b); break;
            case ushort u16: Write(u16); break;
            case int i: Write(i); break;
            case uint u: Write(u); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case double d: Write(d); break;
            case bool flag: Write(flag); break;
            case string s: Write(s); break;
            case byte[] bytes: Write(bytes); break;
            case ZPackage pkg: Write(pkg); break;
            case Vector3 v: Write(v); break;
            case Quaternion q: Write(q); break;
            case ZDOID id: Write(id); break;
            default: throw new NotSupportedException("ZPackage cannot write " + value?.GetType());
        }
    }

    internal object ReadObject(Type type)
    {
        if (type == typeof(byte)) return ReadByte();
        if (type == typeof(ushort)) return ReadUShort();
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(double)) return ReadDouble();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(Quaternion)) return ReadQuaternion();
        if (type == typeof(ZDOID)) return ReadZDOID();
        throw new NotSupportedException("ZPackage cannot read " + type);
    }
}

// A connection's remote calls. With no remote end in a local process, an Invoke reaches the handlers
// registered on this same connection.
public class ZRpc
{
    private readonly Dictionary<int, Delegate> m_functions = new();

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = f;

    public void Invoke(string method, params object[] parameters)
    {
        ZPackage pkg = new();
        foreach (object parameter in parameters) pkg.WriteObject(parameter);
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) Dispatch(f, this, new ZPackage(pkg.GetArray()));
    }

    // Calls f with first and then the arguments read from pkg in the types f takes.
    internal static void Dispatch(Delegate f, object first, ZPackage pkg)
    {
        var types = f.GetType().GetMethod("Invoke").GetParameters();
        object[] args = new object[types.Length];
        args[0] = first;
        for (int i = 1; i < types.Length; i++) args[i] = pkg.ReadObject(types[i].ParameterType);
        f.DynamicInvoke(args);
    }
}

public class ZRoutedRpc
{
    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    private long m_rpcMsgID = 1;
    public static ZRoutedRpc instance { get; private set; }

    internal ZRoutedRpc() => instance = this;
    internal static void Release() => instance = null;

    // A local host is the only peer, so a call for everybody or for this session is handled here.
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        RoutedRPCData data = new()
        {
            m_msgID = m_rpcMsgID++,
            m_senderPeerID = ZNet.GetUID(),
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode()
        };
        foreach (object parameter in parameters) data.m_parameters.WriteObject(parameter);
        // Calls aimed at any other peer are dropped here without being sent. In the game, such
        // calls go out over the network to be delivered elsewhere.
        if (targetPeerID != ZNetView.Everybody && targetPeerID != ZNet.GetUID()) return;
        ZPackage pkg = new();
        data.Serialize(pkg);
        RoutedRPCData received = new();
        received.Deserialize(new ZPackage(pkg.GetArray()));
        HandleRoutedRPC(received);
    }

    // Where a peer's routed call arrives.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        RoutedRPCData data = new();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == ZNetView.Everybody || data.m_targetPeerID == ZNet.GetUID()) HandleRoutedRPC(data);
    }

    private static void HandleRoutedRPC(RoutedRPCData data)
    {
        if (!ZNetScene.instance) return;
        GameObject go = ZNetScene.instance.FindInstance(data.m_targetZDO);
        ZNetView view = go ? go.GetComponent<ZNetView>() : null;
        if (view) view.HandleRoutedRPC(data);
    }
}

public interface ISocket
{
    string GetHostName();
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public long m_playerID;
    public Vector3 m_refPos;
    public Vector3 GetRefPos() => m_refPos;
    public bool IsReady() => m_uid != 0;
}

// Stand-in only: the world to host is given with SetServer before the ZNet object starts, as the game's
// start menu does.
public class ZNet : MonoBehaviour
{
    private const int WorldVersion = 1;
    public static OnlineBackendType m_onlineBackend = OnlineBackendType.None;
    private static bool m_isServer = true;
    private static bool m_openServer;
    private static World m_world;
    private readonly List<ZNetPeer> m_peers = new();
    private double m_netTime;
    private ZPackage m_zoneData;
    private bool m_saveNextFrame;

    public static ZNet instance { get; private set; }

    /// <summary>
    /// This stub ignores publicServer, serverName and password and keeps only the server flags and
    /// the world. The game also stores the name, the password and whether the server is public, for
    /// hosting.
    /// </summary>
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        m_isServer = server;
        m_openServer = openServer;
        m_world = world;
    }

    // Forgets the address of a server to join; a local process never has one.
    public static void ResetServerHost() { }

    public static bool IsOpenServer() => m_openServer;
    public static long GetUID() => ZDOMan.GetSessionID();

    private void Awake()
    {
        instance = this;
        new ZDOMan();
        new ZRoutedRpc();
        if (m_world != null) LoadWorld();
    }

    // The ZoneSystem may wake after this object; it gets its saved part of the world then.
    private void Start() => GiveZoneData();

    private void GiveZoneData()
    {
        if (m_zoneData == null || !ZoneSystem.instance) return;
        ZoneSystem.instance.Load(m_zoneData);
        m_zoneData = null;
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.Release();
        ZRoutedRpc.Release();
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        if (!m_saveNextFrame) return;
        m_saveNextFrame = false;
        SaveWorld(false);
    }

    public bool IsServer() => m_isServer;
    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world?.m_uid ?? 0;
    public DateTime GetTime() => new((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Count > 0 ? m_peers[0] : null;

    private void LoadWorld()
    {
        string db = m_world.GetDBPath();
        if (!File.Exists(db)) return;
        ZPackage pkg = new(File.ReadAllBytes(db));
        if (pkg.ReadInt() != WorldVersion) throw new InvalidDataException("Unknown world data version in " + db);
        m_netTime = pkg.ReadDouble();
        ZDOMan.instance.Load(pkg.ReadPackage());
        m_zoneData = pkg.ReadPackage();
        GiveZoneData();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        if (!m_isServer || m_world == null) return;
        if (waitForNextFrame) m_saveNextFrame = true;
        else SaveWorld(sync);
    }

    // A local host writes at once, whether or not the caller waits for it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveWorld(bool sync)
    {
        if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.DisableWorldSave | SaveSystemSessionFlags.SessionSaveDisabled
            | SaveSystemSessionFlags.PlaybackMode)) return;
        ZDOMan.instance.PrepareSave();
        if (ZoneSystem.instance) ZoneSystem.instance.PrepareSave();
        SaveWorldThread();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveWorldThread()
    {
        ZPackage pkg = new();
        pkg.Write(WorldVersion);
        pkg.Write(m_netTime);
        ZDOMan.instance.WritePrepared(pkg);
        ZPackage zones = new();
        if (ZoneSystem.instance) ZoneSystem.instance.WritePrepared(zones);
        pkg.Write(zones);
        bool ok = FileWriter.Replace(m_world.GetDBPath(), pkg.GetArray(), m_world.m_fileSource);
        m_world.m_needsDB = true;
        ok &= m_world.SaveWorldFWLData(DateTime.Now);
        SaveSystem.EndSave(ok, m_world.m_fileSource);
    }
}
