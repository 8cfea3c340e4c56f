// Stand-in for Valheim's portal, piece, player and message HUD: the members the plug-in
// patches and calls. Two portals are connected when they have the same tag.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    // What UpdatePortal last found; the game lights the portal by it.
    public bool m_connected;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update() => UpdatePortal();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePortal()
    {
        m_connected = TargetFound();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveTarget() => FindTarget() != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TargetFound() => FindTarget() != null;

    private TeleportWorld FindTarget()
    {
        string tag = m_nview.GetZDO().GetString("tag", "");
        return Array.Find(FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None),
            other => other != this && other.m_nview.GetZDO().GetString("tag", "") == tag);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetTag(long sender, string tag)
    {
        m_nview.GetZDO().Set("tag", tag);
    }

    // The game's own teleport: out of the connected portal.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        var target = FindTarget();
        if (target != null)
            player.TeleportTo(target.transform.position + target.transform.forward, target.transform.rotation, distantTeleport: false);
    }
}

public class Piece : MonoBehaviour
{
    public Sprite m_icon;
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    // Ore in the inventory; portals refuse it.
    public bool m_carriesOre;

    private void Awake() => m_localPlayer = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        Console.WriteLine($"Player: spawned at {transform.position}");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        Console.WriteLine($"Player: teleported to {pos}");
        return true;
    }

    public bool IsTeleportable() => !m_carriesOre;

    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"Message ({type}): {msg}");
}

public class MessageHud
{
    public enum MessageType { Center }
}
