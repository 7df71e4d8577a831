/*
 * Tilts the upper body of each player towards where it looks while a combo spear hit plays. A
 * Harmony postfix on Player.Awake attaches one AimLayer to the player's Animator. Each frame the
 * owning client works out a pitch from its look height, scaled by a blend weight, and writes it to
 * the ZDO when it has moved enough; other clients read that float instead. The value is smoothed
 * and handed to a BendJob on a PlayableGraph, which rotates three spine bones on top of the
 * Animator's pose.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Experimental.Animations;
using UnityEngine.Playables;
using Object = UnityEngine.Object;

namespace SpearCombo;

/// <summary>
/// Bends the upper body towards the look pitch while a combo spear hit plays.
///
/// This is not a Harmony patch on the body. The bend is a separate playable graph on the
/// character's Animator, written to the spine's own transforms.
/// </summary>
internal class AimLayer : MonoBehaviour
{
    /// <summary>
    /// The owner publishes its pitch under this ZDO float key, and remote copies read it back under
    /// the same hash.
    /// </summary>
    private static readonly int ZdoKey = "spear_aim".GetStableHashCode();
    /// <summary>
    /// A name's index here is both its slot in the spine array and its index into
    /// AimMath.SpineShare.
    /// </summary>
    private static readonly string[] SpineBones = { "Spine", "Spine1", "Spine2" };

    private Character owner;
    private ZNetView nview;
    private ZSyncAnimation zanim;
    private Animator animator;
    /// <summary>
    /// Holds the controller the graph was built for. When the Animator's controller is different,
    /// EnsureGraph rebuilds the graph.
    /// </summary>
    private RuntimeAnimatorController boundTo;
    private PlayableGraph graph;
    private AnimationScriptPlayable playable;
    /// <summary>
    /// Blend weight from 0 to 1, advanced only on the owner. It ramps at 8 per second, so it is
    /// full after 0.125 s.
    /// </summary>
    private float weight;
    /// <summary>
    /// Smoothed pitch in degrees that is actually applied, on owner and remote clients alike.
    /// </summary>
    private float shown;
    private float sent;

    internal static void PlayerAwakePostfix(Player __instance)
    {
        var animator = __instance != null ? __instance.GetComponentInChildren<Animator>() : null;
        // The check keeps a second Awake from adding a duplicate layer.
        if (animator != null && animator.GetComponent<AimLayer>() == null) animator.gameObject.AddComponent<AimLayer>();
    }

    private void Start()
    {
        owner = GetComponentInParent<Character>();
        nview = owner != null ? owner.GetComponent<ZNetView>() : null;
        zanim = owner != null ? owner.GetComponent<ZSyncAnimation>() : null;
        animator = GetComponent<Animator>();
    }

    private void Update()
    {
        if (owner == null || nview == null || !nview.IsValid() || animator == null) return;

        // A remote client with no value yet reads 0, so the body does not bend.
        float target = nview.IsOwner() ? OwnPitch() : nview.GetZDO().GetFloat(ZdoKey, 0f);
        // The blend factor depends on frame rate. At 60 fps, 1 - exp(-10 * 0.0167) ≈ 0.15, so
        // shown closes about 15% of the gap each frame.
        shown = Mathf.Lerp(shown, target, 1f - Mathf.Exp(-AimMath.Smoothing * Time.deltaTime));

        // Smoothing keeps running even while the graph cannot be built.
        if (!EnsureGraph()) return;

        // GetJobData returns a copy of the struct, so the changed copy has to go back through
        // SetJobData.
        var bend = playable.GetJobData<BendJob>();
        bend.pitch = shown;
        bend.axis = owner.transform.right;
        playable.SetJobData(bend);
    }

    private bool EnsureGraph()
    {
        if (graph.IsValid() && boundTo == animator.runtimeAnimatorController) return true;
        DestroyGraph();

        var spine = new Transform[3];
        // Inactive children are searched too, and the first match for each name keeps its slot.
        foreach (var tr in GetComponentsInChildren<Transform>(true))
        {
            int i = Array.IndexOf(SpineBones, tr.name);
            if (i >= 0 && spine[i] == null && tr.IsChildOf(transform)) spine[i] = tr;
        }
        // If any bone is missing, no graph is made and the whole search repeats next frame.
        if (spine[0] == null || spine[1] == null || spine[2] == null) return false;

        var job = new BendJob
        {
            spine = animator.BindStreamTransform(spine[0]),
            spine1 = animator.BindStreamTransform(spine[1]),
            spine2 = animator.BindStreamTransform(spine[2]) // shoulders
        };
        graph = PlayableGraph.Create("ComboSpear aim");
        graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
        playable = AnimationScriptPlayable.Create(graph, job);
        var output = AnimationPlayableOutput.Create(graph, "aim", animator);
        output.SetSourcePlayable(playable);
        // PreviousInputs feeds the job the pose from the Animator's earlier outputs. The bend is
        // added to the controller's pose instead of replacing it.
        output.SetAnimationStreamSource(AnimationStreamSource.PreviousInputs);
        graph.Play();
        boundTo = animator.runtimeAnimatorController;
        return true;
    }

    private void DestroyGraph()
    {
        if (graph.IsValid()) graph.Destroy();
    }

    private void OnDestroy() => DestroyGraph();

    // Synced so other players see the bend, taken from the owner's look direction.
    private float OwnPitch()
    {
        weight = AimMath.Blend(weight, SpearHitPlaying(), Time.deltaTime);
        // Example: a look height of 0.5 gives asin = 30°. That is clamped to the 20° up limit, and
        // with weight 1 the pitch is 20.
        float p = weight * AimMath.Pitch(owner.GetLookDir().y);
        // A send happens on a change of at least 1°, or once when the pitch returns to zero.
        if (AimMath.ShouldSync(sent, p))
        {
            nview.GetZDO().Set(ZdoKey, p);
            sent = p;
        }
        return p;
    }

    // A combo spear hit or special is playing; the plain throw is excluded.
    private bool SpearHitPlaying()
    {
        if (zanim == null || !owner.InAttack()) return false;
        var combo = zanim.GetComponent<ComboState>();
        // && binds tighter than ||. The test is Level >= 0, or Special > 0 with no plain throw
        // pending, and in both cases the right weapon must be a combo spear.
        return combo != null && (combo.Level >= 0 || combo.Special > 0 && combo.PlainThrowAt <= 0f)
            && Combo.IsComboSpear(TriggerPatch.RightWeapon(zanim));
    }

    private struct BendJob : IAnimationJob
    {
        public TransformStreamHandle spine, spine1, spine2;
        public Vector3 axis;
        public float pitch;

        public void ProcessRootMotion(AnimationStream stream) { }

        public void ProcessAnimation(AnimationStream stream)
        {
            // Below 0.05° the bones are left untouched.
            if (Mathf.Abs(pitch) < .05f) return;
            Bend(stream, spine, AimMath.SpineShare[0]);
            Bend(stream, spine1, AimMath.SpineShare[1]);
            Bend(stream, spine2, AimMath.SpineShare[2]);
        }

        private void Bend(AnimationStream stream, TransformStreamHandle h, float share)
        {
            if (!h.IsValid(stream)) return;
            // The rotation is pre-multiplied, so it turns about the world axis set in Update. The
            // shares add up to 1.0: a 20° pitch gives 5°, 7° and 8° on the three joints.
            h.SetRotation(stream, Quaternion.AngleAxis(-pitch * share, axis) * h.GetRotation(stream));
        }
    }
}

[HarmonyPatch(typeof(Player), "Awake")]
internal static class AimLayerPatch
{
    private static void Postfix(Player __instance) => AimLayer.PlayerAwakePostfix(__instance);
}
