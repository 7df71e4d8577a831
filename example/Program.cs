// The start: does the host's part and no more. Like BepInEx it loads the plugin, like the game
// it builds ObjectDB, spawns the local player and another player's character (a peer), runs
// frames at a fixed step and turns the lines of a script into the player's input; after each
// line it prints what the game shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;

// Each recognised line except wait advances one frame of this step, 60 per second.
const float Step = 1f / 60f;
bool debug = args.Contains("--debug"), wires = args.Contains("--wires");
// The script is the last argument not starting with --, so flags may stand on either side of it.
string script = args.LastOrDefault(a => !a.StartsWith("--"));
if (script == null || !File.Exists(script))
{
    Console.Error.WriteLine("usage: dotnet run --project example -- [--debug] [--wires] SCRIPT");
    return 2;
}
if (debug) BepInEx.Logging.Logger.ConsoleLevels = LogLevel.All;
if (wires) LoadWires();

new GameObject("BepInEx_Manager").AddComponent<SpearCombo.Plugin>();
Game.CreateObjectDB();
var player = Game.SpawnPlayer("Player", Vector3.zero, true);
var peer = Game.SpawnPlayer("Peer", new Vector3(3f, 0f, 0f), false);
// SetControls takes all three buttons together, so the peer's block is remembered here and re-sent
// with each attack.
bool peerBlock = false;
// Counts the DamageText entries already printed, so each status lists only new ones.
int shownBefore = 0;
// This frame calls Start on every behaviour added so far, before any script line runs.
EngineLoop.Step(Step);

var items = new Dictionary<string, string>
{
    ["spear"] = "SpearFlint", ["knife"] = "KnifeFlint", ["sword"] = "SwordIron", ["mace"] = "MaceBronze",
    ["shield"] = "ShieldWood", ["torch"] = "Torch",
};

foreach (string raw in File.ReadAllLines(script))
{
    string line = raw.Trim();
    if (line.Length == 0 || line.StartsWith("#")) continue;
    Player who = player;
    // A leading 'peer ' sends the rest of the line to the peer; the echo keeps the prefix.
    if (line.StartsWith("peer ")) { who = peer; line = line.Substring(5).Trim(); }
    Console.WriteLine("> " + raw.Trim());
    if (!Do(who, line)) { Console.WriteLine("unknown line, skipped: " + raw.Trim()); continue; }
    Console.WriteLine(Status(who));
}
return 0;

bool Do(Player who, string line)
{
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // A missing or non-numeric second word gives NaN, which wait, look and hurt reject; the
    // invariant culture reads '0.5' in any locale.
    float arg = w.Length > 1 && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN;
    bool local = who == player;
    switch (w[0])
    {
        case "equip" when w.Length == 2 && items.ContainsKey(w[1]):
            who.EquipItem(ObjectDB.instance.GetItemPrefab(items[w[1]]).GetComponent<ItemDrop>().m_itemData);
            break;
        case "attack" when w.Length == 1:
        case "secondary" when w.Length == 1:
            bool primary = w[0] == "attack";
            // The local player is driven by pressing ZInput buttons by name; the peer is set
            // directly through SetControls.
            if (local) ZInput.Press(primary ? "Attack" : "SecondaryAttack");
            else who.SetControls(primary, !primary, peerBlock);
            break;
        case "block" when w.Length == 2 && (w[1] == "on" || w[1] == "off"):
            if (local) ZInput.Hold("Block", w[1] == "on");
            else who.SetControls(false, false, peerBlock = w[1] == "on");
            break;
        // Example: wait 0.5 runs frames while t < 0.5 - 1/120, 30 in all; returning here skips the
        // extra frame below.
        case "wait" when !float.IsNaN(arg):
            EngineLoop.Run(arg, Step);
            return true;
        // The angle is negated because a positive x rotation tips forward downward in Unity: look
        // 30 gives (0, 0.5, 0.866), 30 degrees up.
        case "look" when !float.IsNaN(arg):
            who.SetLookDir(Quaternion.Euler(-arg, 0f, 0f) * Vector3.forward);
            break;
        case "hurt" when !float.IsNaN(arg):
            who.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = arg } });
            break;
        case "cancel" when w.Length == 1:
            // Without --wires the other assembly was never loaded, so Cancel must not be reached;
            // the line still counts as handled and runs no frame.
            if (!wires) { Console.WriteLine("cancel needs --wires"); return true; }
            Cancel(who);
            break;
        default:
            return false;
    }
    EngineLoop.Step(Step);
    return true;
}

string Status(Player who)
{
    var anim = who.GetComponentInChildren<Animator>();
    var info = anim.GetCurrentAnimatorStateInfo(0);
    var clips = anim.GetCurrentAnimatorClipInfo(0);
    string state = Game.PlayerController().states.FirstOrDefault(s => Animator.StringToHash(s.name) == info.shortNameHash)?.name;
    // normalizedTime times length gives seconds into the clip: 0.25 of a 1.2 s clip prints @0.30.
    string clip = clips.Length > 0 ? $"{clips[0].clip.name}@{info.normalizedTime * info.length:0.00} ({state})" : "-";
    var a = who.m_currentAttack;
    string attack = a != null ? $"{a.m_attackAnimation} L{a.m_currentAttackCainLevel} x{a.m_damageMultiplier:0.##} h{a.m_attackHeight:0.##}" : "-";
    var hand = who.GetVisEquipment().m_rightHand;
    string spear = hand.childCount > 0 ? $"{hand.GetChild(0).name} rot{hand.GetChild(0).localRotation.eulerAngles}" : "-";
    var spine2 = anim.GetBoneTransform(HumanBodyBones.UpperChest);
    // This is the pitch of the upper chest's forward in the character's frame: a local y of 0.5
    // gives asin 0.5, 30.0 degrees; the clamp keeps rounding past ±1 from giving NaN.
    float bend = (float)(Math.Asin(Math.Clamp(who.transform.InverseTransformDirection(spine2.forward).y, -1f, 1f)) * 180.0 / Math.PI);
    // Skip reads shownBefore now, so the update on the next line does not affect this lazy
    // sequence.
    var shown = DamageText.instance.m_shown.Skip(shownBefore).Select(d => d.ToString("0.#", CultureInfo.InvariantCulture));
    shownBefore = DamageText.instance.m_shown.Count;
    return FormattableString.Invariant(
        $"  t={Time.time:0.00} clip={clip} speed={anim.speed:0.##} attack={attack} spear={spear} vel={who.GetVelocity()} y={who.transform.position.y:0.00} hp={who.m_health:0.#} shown=[{string.Join(",", shown)}] projectiles={Attack.s_projectilesFired} bend={bend:0.0}");
}

// Only these touch the other mod, so its assembly loads with --wires alone.
[MethodImpl(MethodImplOptions.NoInlining)]
static void LoadWires() => _ = typeof(WiresCombatFlow.CombatFlow).Assembly;

[MethodImpl(MethodImplOptions.NoInlining)]
static void Cancel(Player who) => Console.WriteLine("cancel: " + (WiresCombatFlow.CombatFlow.TryCancel(who, 0) ? "cut" : "not cut"));
