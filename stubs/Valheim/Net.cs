// Stand-in for the game's network objects and input (assembly_valheim): ZNetView and ZDO for
// one client, ZSyncAnimation delivering animation triggers through RPC_SetTrigger as every
// client receives them, ZInput as a keyboard the host presses, Hud, and the stable string hash.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>The same number on every client and run (FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public class ZDO
{
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public void Set(int hash, float value) => m_floats[hash] = value;
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;
    internal bool m_owner;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_owner;
    public ZDO GetZDO() => m_zdo;
}

public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private void Awake() => m_animator = GetComponentInChildren<Animator>();

    private void Update() => SyncParameters();

    /// <summary>Each frame: the owner's animator parameters go to its ZDO; nothing is sent on one client.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SyncParameters() { }

    /// <summary>Sent to every client, this one included.</summary>
    public void SetTrigger(string name) => RPC_SetTrigger(0L, name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetTrigger(long sender, string name) => m_animator.SetTrigger(name);

    public void SetBool(int hash, bool value) => m_animator.SetBool(hash, value);
}

/// <summary>The keyboard: the host presses a button for the next frame or holds it.</summary>
public static class ZInput
{
    private static readonly Dictionary<string, int> pressedFrame = new Dictionary<string, int>();
    private static readonly HashSet<string> held = new HashSet<string>();

    public static void Press(string name) => pressedFrame[name] = Time.frameCount + 1;
    public static void Hold(string name, bool down) { if (down) held.Add(name); else held.Remove(name); }
    public static bool GetButtonDown(string name) => pressedFrame.TryGetValue(name, out int f) && f == Time.frameCount;
    public static bool GetButton(string name) => held.Contains(name) || GetButtonDown(name);
}

public static class Hud
{
    public static bool InRadial() => false;
}
