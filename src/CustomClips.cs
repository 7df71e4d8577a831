using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;
using static SpearCombo.Plugin;

namespace SpearCombo;

/// <summary>
/// Optional handcrafted clips from an asset bundle in the plugins folder.
/// Applied through an animator override so the game's clip object is never modified.
/// </summary>
internal static class CustomClips
{
    private static readonly Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();
    private static AssetBundle bundle;
    private static bool bundleTried;

    private static AssetBundle LoadEmbeddedBundle()
    {
        try
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string resource = null;
            foreach (string name in asm.GetManifestResourceNames())
                if (name.EndsWith(EmbeddedBundleName, StringComparison.OrdinalIgnoreCase)) { resource = name; break; }
            if (resource == null) return null;
            using (Stream source = asm.GetManifestResourceStream(resource))
            {
                if (source == null) return null;
                // AssetBundle.LoadFromStream wants a stream that stays open and readable for the bundle's
                // lifetime, so the bytes are read into memory and kept referenced from the static field.
                MemoryStream copy = new MemoryStream();
                source.CopyTo(copy);
                copy.Position = 0;
                embeddedBundleStream = copy;
                return AssetBundle.LoadFromStream(copy);
            }
        }
        catch (Exception error)
        {
            // Any failure ends in null, which Clip logs as a missing embedded bundle.
            Log.LogError($"Could not load the embedded bundle ({error.GetType().Name}: {error.Message}).");
            return null;
        }
    }

    internal const string EmbeddedBundleName = "spearcombo.bundle";
    private static Stream embeddedBundleStream;

    /// <summary>Torch-hand attack clips live in the bundle under "Name + TorchSuffix".</summary>
    internal const string TorchSuffix = "_Torch";

    internal static AnimationClip Clip(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // Null results are cached too, so a missing or rejected clip is looked up and warned about
        // only once.
        if (clips.TryGetValue(name, out AnimationClip cached)) return cached;

        if (!bundleTried)
        {
            // The flag is set before loading, so a bundle that fails to load is never tried again.
            bundleTried = true;
            string path = Path.Combine(PluginFolder, CustomBundle.Value);
            if (File.Exists(path))
            {
                bundle = AssetBundle.LoadFromFile(path);
                Log.Log(bundle ? LogLevel.Info : LogLevel.Warning, bundle ? "Loaded bundle " + path : "Bundle found but could not be read: " + path);
            }
            else
            {
                // Without a bundle file next to the DLL, a bundle baked into the assembly is the fallback.
                // A file on disk wins over the embedded copy, so a hand-made bundle can always be swapped in.
                bundle = LoadEmbeddedBundle();
                Log.Log(bundle ? LogLevel.Info : LogLevel.Warning, bundle ? "No bundle file next to the DLL - loaded the embedded copy from this assembly (release build)." : "Bundle not found: " + path + ", and this build has no embedded bundle.");
            }
        }
        AnimationClip clip = bundle ? bundle.LoadAsset<AnimationClip>(name) : null;
        if (clip == null) Log.LogWarning($"Custom clip '{name}' not found in the bundle.");
        else if (name != BlockHoldClip && !Array.Exists(clip.events, e => e.functionName == "OnAttackTrigger"))
        {
            Log.LogWarning($"Custom clip '{name}' has no OnAttackTrigger event - it would never hit. Ignoring it.");
            clip = null;
        }
        else Log.LogInfo(string.Format("Custom clip '{0}' loaded ({1:0.00}s).", name, clip.length));

        clips[name] = clip;
        return clip;
    }

    // The animator's own controller asset is never changed: attack clips ride an AnimatorOverrideController
    // wrapped around it.
    /// <summary>Game clip that the block hold clip replaces.</summary>
    internal const string VanillaBlockHold = "Sword And Shield Idle";
    /// <summary>The bundle's block hold clip; it needs no OnAttackTrigger event.</summary>
    internal const string BlockHoldClip = "SpearBlockHold";
    /// <summary>One logged line, then the attack clips are applied without the hold.</summary>
    private static bool loggedNoHold;

    /// <summary>Both throw slots, the three drawn attacks, the specials and the block hold. Torch hands get the _Torch pose set.</summary>
    internal static void Apply(Animator animator, bool on, bool freeHand = false, bool throwing = false,
        bool torch = false, bool guard = false)
    {
        if (animator == null) return;

        // Everything this mod means the animator to play: game clip name and the clip put over it.
        List<KeyValuePair<string, AnimationClip>> pairs = new List<KeyValuePair<string, AnimationClip>>();

        if (throwing)
        {
            // A jump throw: the custom throw clip.
            string name = freeHand && !string.IsNullOrEmpty(ThrowCustomClipFree.Value) ? ThrowCustomClipFree.Value : ThrowCustomClip.Value;
            // A torch variant of the throw replaces the free-hand choice whenever the bundle has
            // one.
            if (torch && Clip(ThrowCustomClip.Value + TorchSuffix) != null) name = ThrowCustomClip.Value + TorchSuffix;
            AnimationClip clip = Clip(name);
            if (clip != null) pairs.Add(new KeyValuePair<string, AnimationClip>(ThrowReplacesClip.Value, clip));
        }
        else if (on)
        {
            // A plain throw: straight into the plain throw clip.
            string vanilla = PlainThrowClip.Value;
            // Free hand is checked before torch, so a hand that is both gets the _Free clip.
            string name = freeHand && Clip(vanilla + "_Free") != null ? vanilla + "_Free"
                : torch && Clip(vanilla + TorchSuffix) != null ? vanilla + TorchSuffix : vanilla;
            // An empty plain throw setting adds no pair, and no lookup is made for it.
            AnimationClip clip = string.IsNullOrEmpty(vanilla) ? null : Clip(name);
            if (clip != null) pairs.Add(new KeyValuePair<string, AnimationClip>(ThrowReplacesClip.Value, clip));
        }

        if (on)
            for (int i = 0; i < 3; i++)
            {
                string vanilla = HitReplaceClip[i].Value;
                string name = freeHand && !string.IsNullOrEmpty(HitCustomClipFree[i].Value) ? HitCustomClipFree[i].Value : HitCustomClip[i].Value;
                // While guarding, each hit slot carries the block clip set instead of the combo
                // hits.
                if (guard)
                {
                    string b = GuardClip[i].Value;
                    name = freeHand && Clip(b + "_Free") != null ? b + "_Free"
                        : torch && Clip(b + TorchSuffix) != null ? b + TorchSuffix : b;
                }
                else if (torch && Clip(HitCustomClip[i].Value + TorchSuffix) != null)
                    name = HitCustomClip[i].Value + TorchSuffix;
                // An empty replace setting leaves that hit slot out.
                AnimationClip clip = string.IsNullOrEmpty(vanilla) ? null : Clip(name);
                if (clip != null) pairs.Add(new KeyValuePair<string, AnimationClip>(vanilla, clip));
            }

        if (on)
            for (int s = 1; s <= Specials; s++)
            {
                // Specials 1 and 2 only; a null host skips that special.
                string host = VideoHit.SpecialClip(s);
                if (host != null)
                {
                    AnimationClip clip = Clip(freeHand && Clip(host + "_Free") != null ? host + "_Free"
                        : torch && Clip(host + TorchSuffix) != null ? host + TorchSuffix : host);
                    if (clip != null) pairs.Add(new KeyValuePair<string, AnimationClip>(SpecialReplaceClip(s), clip));
                }
            }

        // The block hold clip only goes on for the plain pose (neither free hand nor torch).
        if (on && !freeHand && !torch)
        {
            AnimationClip hold = Clip(BlockHoldClip);
            if (hold != null) pairs.Add(new KeyValuePair<string, AnimationClip>(VanillaBlockHold, hold));
        }

        // Two pairs give "hostA>clipA|hostB>clipB". Order counts, so the same pairs in another
        // order force a rewrite.
        string signature = string.Join("|", pairs.ConvertAll(p => p.Key + ">" + p.Value.name));

        // Reuse the override this slot made; build one only on first use. When the animator's controller
        // is no longer ours, the slot is dropped and a new one is built.
        slots.TryGetValue(animator, out Slot slot);
        // Something else swapped the controller, so this slot's override is no longer on the
        // animator.
        if (slot != null && animator.runtimeAnimatorController != slot.Controller)
        {
            slots.Remove(animator);
            slot = null;
        }
        if (slot == null)
        {
            if (pairs.Count == 0) return; // nothing to say and nothing of ours there: leave the animator alone
            slot = Wrap(animator);
            if (slot == null) return; // an overrider we will not displace: the attack clips stay the game's
        }
        else if (signature == slot.AppliedSignature)
        {
            // Same clip set as last time: nothing to write unless one of ours went missing.
            if (InPlace(slot)) return;
            NoteLoss(animator);
        }

        // Map every override entry onto the wanted clip and write them all in a single ApplyOverrides pass.
        List<KeyValuePair<string, AnimationClip>> written = new List<KeyValuePair<string, AnimationClip>>();
        // The write is wrapped so the playing state and the parameters survive it.
        Preserving(animator, () =>
        {
            List<KeyValuePair<AnimationClip, AnimationClip>> overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            slot.Controller.GetOverrides(overrides);
            bool hasBlockHold = false;
            for (int i = 0; i < overrides.Count; i++)
            {
                AnimationClip original = overrides[i].Key;
                AnimationClip wanted = null;
                foreach (KeyValuePair<string, AnimationClip> wish in pairs)
                    if (original != null && original.name == wish.Key) wanted = wish.Value;
                if (original != null && original.name == VanillaBlockHold) hasBlockHold = true;
                // Only the first entry per game clip name is recorded for later read-back.
                if (wanted != null && written.FindIndex(w => w.Key == original.name) < 0)
                    written.Add(new KeyValuePair<string, AnimationClip>(original.name, wanted));
                AnimationClip prev = overrides[i].Value;
                // IsOurs tells Entry whether the previous override came from this mod's clip
                // cache.
                overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(original, ClipSetCheck.Entry(wanted, prev, IsOurs(prev)));
            }
            // Static flag: the missing hold is logged once per session, not per animator.
            if (!hasBlockHold && !loggedNoHold)
            {
                loggedNoHold = true;
                Log.LogWarning("The player's animator has no 'Sword And Shield Idle' clip; the block hold stays the game's.");
            }
            slot.Controller.ApplyOverrides(overrides);
        });
        // Stored after the write, so the next call with the same signature can skip it.
        slot.AppliedSignature = signature;
        slot.Written = written;
        // Read the override back once: when it does not answer with the clips just set, later writes are
        // not checked for entries cleared by other mods.
        if (!slot.Unreadable && !InPlace(slot))
        {
            slot.Unreadable = true;
            Log.LogWarning("The player's animator does not answer with the clips just set; the clip set is not checked for entries cleared by other mods.");
        }
    }

    /// <summary>Are the clips last written still there when read back?</summary>
    private static bool InPlace(Slot slot)
    {
        // An unreadable slot always counts as in place, so lost clips are never rewritten there.
        return slot.Unreadable
            || ClipSetCheck.InPlace(slot.Written, host => slot.Controller[host]);
    }

    private static bool IsOurs(AnimationClip clip)
    {
        return clip != null && clips.ContainsValue(clip);
    }

    /// <summary>False only while the animator still runs this slot's override and a clip written there went missing.</summary>
    internal static bool InPlace(Animator animator)
    {
        if (animator == null || !slots.TryGetValue(animator, out Slot slot))
            return true;
        // A replaced controller counts as in place here; Apply drops that slot on its next call.
        return animator.runtimeAnimatorController != slot.Controller || InPlace(slot);
    }

    private static void NoteLoss(Animator animator)
    {
        Log.LogDebug("Another mod cleared clips of the spear's set on " + animator.name + "; putting them back.");
        lossNoted = true;
    }

    private static bool lossNoted;

    /// <summary>
    /// Makes sure the plain throw clip is on the animator: when the last write does not carry it, the whole
    /// set is applied again.
    /// </summary>
    internal static void EnsurePlainThrow(Animator animator, bool freeHand, bool torch)
    {
        if (animator == null) return;
        slots.TryGetValue(animator, out Slot slot);
        // Substring match: the _Free and _Torch names start with the plain clip name, so they
        // satisfy it too.
        if (slot != null && animator.runtimeAnimatorController == slot.Controller
            && slot.AppliedSignature.Contains(ThrowReplacesClip.Value + ">" + PlainThrowClip.Value))
            return; // the write already carries the plain throw clip
        // The whole set is rewritten as the normal pose, with neither throw nor guard.
        Apply(animator, true, freeHand, false, torch, false);
    }

    /// <summary>
    /// Wraps the animator's controller in an override of our own. An animator that already runs another
    /// mod's override is left alone.
    /// </summary>
    private static Slot Wrap(Animator animator)
    {
        RuntimeAnimatorController original = animator.runtimeAnimatorController;
        if (original == null) return null;
        // Returning null stores no slot, so each later Apply with clips reaches this check again.
        if (original is AnimatorOverrideController)
        {
            Log.LogWarning("Player animator is already overridden by another mod; custom clips are off to avoid a conflict.");
            return null;
        }
        AnimatorOverrideController controller = new AnimatorOverrideController(original);
        controller.name = original.name + " (SpearCombo)";
        // The swap goes through Preserving so the running state survives the new controller.
        Preserving(animator, () => animator.runtimeAnimatorController = controller);
        Slot slot = new Slot { Controller = controller, Base = original };
        // Add throws on an existing key; Apply removes a stale slot before wrapping again.
        slots.Add(animator, slot);
        return slot;
    }

    private class Slot
    {
        public AnimatorOverrideController Controller;
        public RuntimeAnimatorController Base; // what the override resolves against
        public string AppliedSignature = "";
        /// <summary>The clips last written: the original clip's name and the clip put over it.</summary>
        public List<KeyValuePair<string, AnimationClip>> Written = new List<KeyValuePair<string, AnimationClip>>();
        public bool Unreadable;
    }

    /// <summary>Per-animator slot: controller + the clips last written, so reapplying is a no-op.</summary>
    private static readonly ConditionalWeakTable<Animator, Slot> slots = new ConditionalWeakTable<Animator, Slot>();

    private static void Preserving(Animator animator, System.Action change)
    {
        // A controller or clip swap can restart the state machine, so every layer's state, weight and
        // every parameter is put back afterwards.
        int layers = animator.layerCount;
        AnimatorStateInfo[] states = new AnimatorStateInfo[layers];
        float[] weights = new float[layers];
        for (int layer = 0; layer < layers; layer++)
        {
            // During a transition the target state is saved, so the replay lands where the
            // animator was heading.
            states[layer] = animator.IsInTransition(layer) ? animator.GetNextAnimatorStateInfo(layer)
                : animator.GetCurrentAnimatorStateInfo(layer);
            weights[layer] = animator.GetLayerWeight(layer);
        }
        // Trigger parameters fall through the switch and are not saved.
        AnimatorControllerParameter[] parameters = animator.parameters;
        float[] values = new float[parameters.Length];
        for (int p = 0; p < parameters.Length; p++)
            switch (parameters[p].type)
            {
                case AnimatorControllerParameterType.Float: values[p] = animator.GetFloat(parameters[p].nameHash); break;
                case AnimatorControllerParameterType.Int: values[p] = animator.GetInteger(parameters[p].nameHash); break;
                case AnimatorControllerParameterType.Bool: values[p] = animator.GetBool(parameters[p].nameHash) ? 1 : 0; break;
            }

        // The animator's speed is kept across the write and set back at the end.
        float frozenSpeed = animator.speed;
        change();
        // A zero-length update applies the change without moving time, so the state read below is
        // the new one.
        animator.Update(0f);
        for (int p = 0; p < parameters.Length; p++)
            switch (parameters[p].type)
            {
                case AnimatorControllerParameterType.Float: animator.SetFloat(parameters[p].nameHash, values[p]); break;
                case AnimatorControllerParameterType.Int: animator.SetInteger(parameters[p].nameHash, (int)values[p]); break;
                case AnimatorControllerParameterType.Bool: animator.SetBool(parameters[p].nameHash, values[p] != 0); break;
            }
        // The layer count may differ after the change, so only layers present both before and
        // after are restored.
        for (int layer = 0; layer < layers && layer < animator.layerCount; layer++)
        {
            animator.SetLayerWeight(layer, weights[layer]);
            // Only a layer whose state changed is replayed, at its saved normalized time.
            if (animator.GetCurrentAnimatorStateInfo(layer).fullPathHash != states[layer].fullPathHash)
                animator.Play(states[layer].fullPathHash, layer, states[layer].normalizedTime);
        }
        animator.speed = frozenSpeed;
    }
}
