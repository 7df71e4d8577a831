/*
 * Entry point of the BepInEx plugin. Awake binds the Enabled config entry and returns before any
 * patching when it is off. Otherwise it resolves reflected members through Refs, applies attribute
 * patches with PatchAll, and then hooks game methods by hand. Each feature sits in its own
 * try/catch and is patched only when every method and Refs field it needs was found, so a missing
 * member turns off just that feature and logs why. Update runs the shim every frame and writes one
 * animation dump once the local player and ObjectDB exist.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace SpearCombo;

[BepInPlugin(Guid, PluginName, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "ixtavio.combospear";
    public const string PluginName = "Combo Spear";
    public const string Version = "1.1.0";

    internal const string ComboTrigger = "spearcombo";
    internal const string VanillaPoke = "spear_poke";
    internal const string ThrowTrigger = "spear_throw";
    internal const string GuardTrigger = "spearguard";
    internal const string IgnoredTrigger = "spear_dup_ignored";
    internal const string SpecialTrigger = "spearspecial";
    /// <summary>
    /// Bounds SpecialHost and SpecialReplaceClip. It matches the two entries in SpecialHosts and
    /// SpecialHostClips.
    /// </summary>
    internal const int Specials = 2;
    internal const float LungeHitSeconds = 0.667f;
    internal const float ThrowWindowSeconds = 1.6f;
    internal const string KnifeLunge = "knife-lunge";

    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> Enabled;

    /// <summary>
    /// Exposes a fixed value through Value, the same member name a ConfigEntry has. Nothing is
    /// bound to the config file, so these values cannot change while the game runs.
    /// </summary>
    internal readonly struct Setting<T>
    {
        private readonly T value;
        internal Setting(T v) { value = v; }
        internal T Value => value;
    }

    /// <summary>
    /// Indexed by combo level 0 to 2, like the other three-entry arrays below.
    /// </summary>
    internal static readonly Setting<string>[] Hit =
    {
        new("knife_stab0"), new("knife_stab1"), new("knife_stab2")
    };

    internal static readonly Setting<float>[] HitSpeed = { new(1f), new(1f), new(1f) };
    internal static readonly Setting<float> PlainThrowLeadSpeed = new(3f);
    internal static readonly Setting<float> PlainThrowSpeed = new(2.1f);
    internal static readonly Setting<float> PlainThrowAfterSpeed = new(1.6f);
    internal static readonly Setting<Vector3>[] HitRotation = { new(Vector3.zero), new(Vector3.zero), new(Vector3.zero) };
    internal static readonly Setting<Vector3>[] HitOffset = { new(Vector3.zero), new(Vector3.zero), new(Vector3.zero) };
    /// <summary>
    /// Damage multiplier for the final hit of the chain.
    /// </summary>
    internal static readonly Setting<float> LastHitDamage = new(2f);
    internal static readonly Setting<float> SpecialDamage = new(1.5f);
    internal static readonly Setting<float> SpecialStamina = new(1.5f);

    // Damage multipliers.
    internal static readonly Setting<float> NormalHitDamage = new(1f);
    internal static readonly Setting<float> BlockHitDamage = new(1f);
    internal static readonly Setting<float> ThrowDamage = new(.5f);
    internal static readonly Setting<float> Range = new(3.2f);
    internal static readonly Setting<Vector3> ComboGrip = new(new Vector3(-8, 23, 12));
    internal static readonly Setting<float> ComboGripBlend = new(.12f);
    internal static readonly Setting<float> ComboGripOut = new(.25f);
    internal static readonly Setting<bool> JumpBackThrow = new(true);
    internal static readonly Setting<bool> KeepBlockPose = new(false);
    internal static readonly Setting<bool> DefenceCombo = new(true);
    internal static readonly Setting<float> GuardReset = new(1f);
    internal static readonly Setting<float> GuardHold = new(0f);
    /// <summary>
    /// GuardClip and GuardDamage are both indexed by guard level 0 to 2. The damage rises from 0.5
    /// to 1.
    /// </summary>
    internal static readonly Setting<string>[] GuardClip = { new("SpearBL1"), new("SpearBL2"), new("SpearBL3") };
    internal static readonly Setting<float>[] GuardDamage = { new(.5f), new(.7f), new(1f) };
    internal static readonly Setting<float> JumpBackHeight = new(1f);
    internal static readonly Setting<float> JumpBackDistance = new(3f);
    internal static readonly Setting<float> JumpBackDelay = new(.2f);
    internal static readonly Setting<string> ThrowCustomClip = new("SpearS3");
    internal static readonly Setting<string> ThrowCustomClipFree = new("SpearS3_Free");
    internal static readonly Setting<string> ThrowReplacesClip = new("throw_spear");
    internal static readonly Setting<string> PlainThrowClip = new("SpearThrowPlain");
    internal static readonly Setting<bool> Flip = new(true);
    internal static readonly Setting<bool> Dump = new(false);
    internal static readonly Setting<string> CustomBundle = new("spearcombo.bundle");
    internal static readonly Setting<bool> TrueDamageNumbers = new(true);
    /// <summary>
    /// Parallel arrays by level: the custom clip, its free variant, and the game clip it replaces.
    /// </summary>
    internal static readonly Setting<string>[] HitCustomClip = { new("SpearL1"), new("SpearL2"), new("SpearL3") };
    internal static readonly Setting<string>[] HitCustomClipFree = { new("SpearL1_Free"), new("SpearL2_Free"), new("SpearL3_Free") };
    internal static readonly Setting<string>[] HitReplaceClip = { new("knife_slash0"), new("knife_slash1"), new("knife_slash2") };

    internal static string PluginFolder;

    /// <summary>
    /// Limits the animation dump to once per session.
    /// </summary>
    private bool dumped;

    /// <summary>
    /// special is 1-based. 1 gives "sword_secondary", 2 gives "mace_secondary", and 0 or 3 gives
    /// null.
    /// </summary>
    internal static string SpecialHost(int special)
        => special >= 1 && special <= Specials ? SpecialHosts[special - 1] : null;

    internal static string SpecialReplaceClip(int special)
        => special >= 1 && special <= Specials ? SpecialHostClips[special - 1] : null;

    private static readonly string[] SpecialHosts = { "sword_secondary", "mace_secondary" };
    private static readonly string[] SpecialHostClips = { "Sword-Attack-R4", "MaceAltAttack" };

    /// <summary>
    /// Returns the guard clip only when the level is between 0 and 2 and VideoHit's clip equals
    /// GuardClip at that level. For example, level 3 gives null.
    /// </summary>
    internal static string GuardVideoClipOf(int level)
    {
        string clip = VideoHit.GuardClipOf(level);
        if (clip == null || level < 0 || level >= GuardClip.Length || GuardClip[level].Value != clip) return null;
        return clip;
    }

    /// <summary>
    /// Returns the clip only when it equals HitCustomClip at that level. It gives null when
    /// VideoHit has no clip or the level is 3 or more.
    /// </summary>
    internal static string VideoClipOf(int level)
    {
        string clip = VideoHit.ClipOf(level);
        if (clip == null || level >= HitCustomClip.Length || HitCustomClip[level].Value != clip) return null;
        return clip;
    }

    private void Awake()
    {
        // Log is assigned first so that everything after it, including the off branch, can write.
        Log = Logger;
        Enabled = Config.Bind("General", "Enabled", true,
            "Turns Combo Spear on or off. Off: spears attack, block and throw exactly as in vanilla. Takes effect the next time the game starts.");

        // Patching happens only here, which is why turning the plugin on or off needs a restart.
        if (!Enabled.Value)
        {
            Log.LogInfo("Combo Spear " + Version + " is turned off in its config (General / Enabled) - nothing is changed.");
            return;
        }

        Log.LogInfo($"Damage: normal hits x{NormalHitDamage.Value:0.##}, block hits x{BlockHitDamage.Value:0.##}, jump-back throw x{ThrowDamage.Value:0.##}.");

        PluginFolder = System.IO.Path.GetDirectoryName(Info.Location);
        // Refs must be initialised before the manual patches, because each of them checks Refs
        // fields.
        Refs.Init();
        // Another spear mod is only warned about, and loading goes on.
        if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("fennetia.ProperSpears"))
            Log.LogWarning("Proper Spears is installed too - both change spears; disable one of them.");

        var harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(Plugin).Assembly);

        // No kick right after a throw: a first-priority prefix on Humanoid.StartAttack.
        try
        {
            // StartAttack is found by its exact (Character, bool) signature. It is looked up again
            // in each block so that every block stands on its own.
            var startAttack = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.StartAttack),
                new[] { typeof(Character), typeof(bool) });
            if (startAttack != null)
                harmony.Patch(startAttack, prefix: new HarmonyMethod(typeof(NoKickAfterThrow), nameof(NoKickAfterThrow.Prefix)) { priority = Priority.First });
            else Log.LogError("Humanoid.StartAttack not found; a kick right after a throw is not held back.");
        }
        catch (System.Exception e) { Log.LogError("Could not patch the kick block after a throw (" + e.GetType().Name + ")."); }

        // Lunge cancel: Player.InAttack and Humanoid.StartAttack.
        try
        {
            var startAttack = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.StartAttack),
                new[] { typeof(Character), typeof(bool) });
            var inAttack = AccessTools.Method(typeof(Player), nameof(Player.InAttack));
            // Both members and both Refs fields must be present, or neither patch goes in.
            if (startAttack != null && inAttack != null && Refs.CurrentAttack != null && Refs.Zanim != null)
            {
                harmony.Patch(inAttack, prefix: new HarmonyMethod(typeof(LungeCancel), nameof(LungeCancel.InAttackPrefix)));
                // A Harmony finalizer runs even when StartAttack or an earlier patch throws.
                harmony.Patch(startAttack, prefix: new HarmonyMethod(typeof(LungeCancel), nameof(LungeCancel.Prefix)),
                    finalizer: new HarmonyMethod(typeof(LungeCancel), nameof(LungeCancel.Finalizer)));
            }
            else Log.LogError("StartAttack / Player.InAttack / m_currentAttack / m_zanim not found; cancelling the lunge is off.");
        }
        catch (System.Exception e) { Log.LogError("Could not patch the lunge cancel (" + e.GetType().Name + "); cancelling the lunge is off."); }

        // The special hit.
        try
        {
            var startAttack = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.StartAttack),
                new[] { typeof(Character), typeof(bool) });
            // The special hit also needs the secondary attack and attack chain level fields.
            if (startAttack != null && AccessTools.Method(typeof(Player), nameof(Player.InAttack)) != null
                && Refs.CurrentAttack != null && Refs.Zanim != null && Refs.SecondaryAttack != null && Refs.ChainLevels != null)
                harmony.Patch(startAttack, prefix: new HarmonyMethod(typeof(SpecialHit), nameof(SpecialHit.Prefix)),
                    finalizer: new HarmonyMethod(typeof(SpecialHit), nameof(SpecialHit.Finalizer)));
            else Log.LogError("StartAttack / Player.InAttack / m_secondaryAttack / m_attackChainLevels not found; the special hit is off.");
        }
        catch (System.Exception e) { Log.LogError("Could not patch the special hit (" + e.GetType().Name + "); the special hit is off."); }

        // True damage numbers: ApplyDamage records the damage, DamageText.ShowText shows it.
        try
        {
            // ApplyDamage is looked up by name and a four-parameter signature.
            var applyDamage = AccessTools.Method(typeof(Character), "ApplyDamage",
                new[] { typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier) });
            var showText = AccessTools.Method(typeof(DamageText), nameof(DamageText.ShowText),
                new[] { typeof(HitData.DamageModifier), typeof(Vector3), typeof(float), typeof(bool) });
            // Both methods are required: recording a hit without showing it, or the other way
            // round, never happens.
            if (applyDamage != null && showText != null)
            {
                harmony.Patch(applyDamage,
                    prefix: new HarmonyMethod(typeof(TrueDamage), nameof(TrueDamage.ApplyPrefix)),
                    finalizer: new HarmonyMethod(typeof(TrueDamage), nameof(TrueDamage.ApplyFinalizer)));
                harmony.Patch(showText,
                    prefix: new HarmonyMethod(typeof(TrueDamage), nameof(TrueDamage.ShowTextPrefix)));
                Log.LogInfo("True damage numbers: on (shows the damage a hit really deals).");
            }
            else Log.LogError("Character.ApplyDamage / DamageText.ShowText not found; damage numbers are left as they are.");
        }
        catch (System.Exception e) { Log.LogError("Could not patch the damage numbers (" + e.GetType().Name + "); they are left as they are."); }

        // The jump-back throw's damage.
        try
        {
            var startAttack = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.StartAttack),
                new[] { typeof(Character), typeof(bool) });
            // A postfix, so it sees the attack that StartAttack has just set up.
            if (startAttack != null && Refs.CurrentAttack != null)
                harmony.Patch(startAttack, postfix: new HarmonyMethod(typeof(SoftThrow), nameof(SoftThrow.Postfix)));
            else Log.LogError("Humanoid.StartAttack / m_currentAttack not found; the jump-back throw hits at full damage.");
        }
        catch (System.Exception e) { Log.LogError("Could not patch the jump-back throw damage (" + e.GetType().Name + "); it hits at full damage."); }

        // Watches the game's own projectile bursts.
        try
        {
            var burst = AccessTools.Method(typeof(Attack), "FireProjectileBurst");
            if (burst != null)
                harmony.Patch(burst, postfix: new HarmonyMethod(typeof(GameThrowWatch), nameof(GameThrowWatch.BurstPostfix)));
        }
        catch (System.Exception e) { Log.LogError("Could not watch projectile bursts (" + e.GetType().Name + "); the throw fallback may double-fire."); }

        // The defence combo.
        try
        {
            var startAttack = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.StartAttack),
                new[] { typeof(Character), typeof(bool) });
            var rpcDamage = AccessTools.Method(typeof(Character), "RPC_Damage");
            var isBlocking = AccessTools.Method(typeof(Humanoid), nameof(Humanoid.IsBlocking));
            // All five members must be found before any of the three defence patches goes in.
            if (startAttack != null && rpcDamage != null && isBlocking != null
                && Refs.Blocking != null && Refs.CurrentAttack != null)
            {
                harmony.Patch(startAttack, prefix: new HarmonyMethod(typeof(GuardCombo), nameof(GuardCombo.Prefix)),
                    finalizer: new HarmonyMethod(typeof(GuardCombo), nameof(GuardCombo.Finalizer)));
                // The prefix and finalizer wrap the damage RPC. The IsBlocking postfix below can
                // then change the blocking result.
                harmony.Patch(rpcDamage, prefix: new HarmonyMethod(typeof(GuardCombo), nameof(GuardCombo.DamagePrefix)),
                    finalizer: new HarmonyMethod(typeof(GuardCombo), nameof(GuardCombo.DamageFinalizer)));
                harmony.Patch(isBlocking, postfix: new HarmonyMethod(typeof(GuardCombo), nameof(GuardCombo.IsBlockingPostfix)));
            }
            else Log.LogError("StartAttack / RPC_Damage / IsBlocking / m_blocking not found; the defence combo is off.");
        }
        catch (System.Exception e) { Log.LogError("Could not patch the defence combo (" + e.GetType().Name + "); it is off."); }

        Log.LogInfo("Combo Spear " + Version + " loaded.");
    }

    private void Update()
    {
        if (Enabled == null || !Enabled.Value) return;

        // Runs every frame while enabled, before the dump checks, so it runs even when no dump is
        // wanted.
        WiresShim.Ensure();
        if (dumped || !Dump.Value || Player.m_localPlayer == null || ObjectDB.instance == null) return;
        // The flag is set before writing, so a dump that fails is logged once and not retried
        // every frame.
        dumped = true;
        try { AnimationDump.Write(Player.m_localPlayer); }
        catch (System.Exception e) { Log.LogError("Animation dump failed: " + e); }
    }
}
