// Stand-in for Valheim's network in one process: ZNet, ZNetView, ZDO, ZDOID, ZPackage, ZNetScene.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    /// <summary>
    /// This stub gives Unity's local Time.time, whereas the game's ZNet gives its network time,
    /// which clients keep in step with the server.
    /// </summary>
    public double GetTimeSeconds()
    {
        return Time.time;
    }
}

public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone()
    {
        return UserID == 0L && ID == 0u;
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.UserID == b.UserID && a.ID == b.ID;
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !(a == b);
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID other && this == other;
    }

    public override int GetHashCode()
    {
        return UserID.GetHashCode() ^ ID.GetHashCode();
    }

    public override string ToString()
    {
        return UserID + ":" + ID;
    }
}

public class ZDO
{
    // This process's session id; a ZDO owned by any other id belongs to another peer.
    public static long m_sessionID = 1L;
    private static uint nextId;

    public ZDOID m_uid;
    private long owner;
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();

    public ZDO()
    {
        m_uid = new ZDOID(m_sessionID, ++nextId);
        owner = m_sessionID;
    }

    public uint DataRevision { get; private set; }

    public bool IsOwner()
    {
        return owner == m_sessionID;
    }

    // Host entry: give the object to another peer.
    public void SetOwner(long uid)
    {
        owner = uid;
    }

    private void Store(int hash, object value)
    {
        values[hash] = value;
        DataRevision++;
    }

    public void Set(int hash, string value) { Store(hash, value); }
    public void Set(int hash, int value, bool okForNotOwner = false) { Store(hash, value); }
    public void Set(int hash, long value) { Store(hash, value); }
    public void Set(int hash, float value) { Store(hash, value); }
    public void Set(int hash, bool value) { Store(hash, value); }
    public void Set(int hash, Vector3 value) { Store(hash, value); }
    public void Set(int hash, Quaternion value) { Store(hash, value); }
    public void Set(int hash, byte[] value) { Store(hash, value); }

    private T Get<T>(int hash, T defaultValue)
    {
        return values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue;
    }

    public string GetString(int hash, string defaultValue = "") { return Get(hash, defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { return Get(hash, defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return Get(hash, defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0f) { return Get(hash, defaultValue); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return Get(hash, defaultValue); }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return Get(hash, defaultValue); }
}

public class ZNetView : MonoBehaviour
{
    internal static readonly List<ZNetView> s_views = new List<ZNetView>();

    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO();
        s_views.Add(this);
    }

    private void OnDestroy()
    {
        s_views.Remove(this);
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.IsOwner();
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }
}

public class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage()
    {
        stream = new MemoryStream();
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public ZPackage(byte[] data) : this()
    {
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
    }

    public byte[] GetArray()
    {
        writer.Flush();
        return stream.ToArray();
    }

    public void Write(int value) { writer.Write(value); }
    public void Write(long value) { writer.Write(value); }
    public void Write(float value) { writer.Write(value); }
    public void Write(byte value) { writer.Write(value); }
    public void Write(bool value) { writer.Write(value); }
    public void Write(string value) { writer.Write(value); }

    public void Write(Vector3 v)
    {
        writer.Write(v.x);
        writer.Write(v.y);
        writer.Write(v.z);
    }

    public void Write(Quaternion q)
    {
        writer.Write(q.x);
        writer.Write(q.y);
        writer.Write(q.z);
        writer.Write(q.w);
    }

    public int ReadInt() { return reader.ReadInt32(); }
    public long ReadLong() { return reader.ReadInt64(); }
    public float ReadSingle() { return reader.ReadSingle(); }
    public byte ReadByte() { return reader.ReadByte(); }
    public string ReadString() { return reader.ReadString(); }

    public Vector3 ReadVector3()
    {
        return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }

    public Quaternion ReadQuaternion()
    {
        return new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public GameObject GetPrefab(string name)
    {
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null && prefab.name == name)
                return prefab;
        return null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        if (id.IsNone())
            return null;
        foreach (ZNetView view in ZNetView.s_views)
            if (view.IsValid() && view.GetZDO().m_uid == id)
                return view.gameObject;
        return null;
    }
}
