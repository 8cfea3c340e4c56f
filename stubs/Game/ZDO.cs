// Stand-in for Valheim's world objects: ZDOs, their manager, the scene that makes objects of
// them (the portal prefab only), the view that ties an object to its ZDO, and the stable hash.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public readonly record struct ZDOID(long UserID, uint ID)
{
    public override string ToString() => $"{UserID}:{ID}";
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly Vector3 m_position;
    private readonly int m_prefab;
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();

    public ZDO(ZDOID uid, Vector3 position, int prefab)
    {
        m_uid = uid;
        m_position = position;
        m_prefab = prefab;
    }

    public Vector3 GetPosition() => m_position;
    public int GetPrefab() => m_prefab;
    public string GetString(string name, string defaultValue) => m_strings.TryGetValue(name, out var value) ? value : defaultValue;
    public void Set(string name, string value) => m_strings[name] = value;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(uid, position, prefabHash);
        m_objectsByID[uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        var portal = new GameObject("portal_wood", active: false);
        portal.AddComponent<TeleportWorld>();
        portal.AddComponent<Piece>().m_icon = new Sprite { name = "portal_wood_icon" };
        m_prefabs.Add(portal);
    }

    public GameObject GetPrefab(int hash) => m_prefabs.Find(prefab => prefab.name.GetStableHashCode() == hash);

    // Makes the live object of a portal ZDO; its view holds the ZDO before the portal wakes.
    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        var go = new GameObject(prefab.name);
        go.transform.position = zdo.GetPosition();
        go.AddComponent<ZNetView>().m_zdo = zdo;
        go.AddComponent<Piece>().m_icon = prefab.GetComponent<Piece>().m_icon;
        go.AddComponent<TeleportWorld>();
        return go;
    }
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;

    public ZDO GetZDO() => m_zdo;
}

public static class StringExtensionMethods
{
    // FNV-1a over the characters: the same on every run and machine.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str)
                hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}
