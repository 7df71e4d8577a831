using HarmonyLib;
using System;
using UnityEngine;

namespace SpearCombo
{
    /// <summary>
    /// The guard pose: the held spear is flipped so its tip points backward, eased into the combo grip at the palm,
    /// carried through the toss re-grip along a sampled path, turned straight ahead with the body, and optionally
    /// locked to the body's ground-level forward.
    /// </summary>
    internal static class SpearFlip
    {
        private static readonly Vector3 PalmOffset = new Vector3(-0.016f, 0.0185f, 0.0002f);
        private static readonly Vector3 TossShift = new Vector3(-0.06f, 0.06f, 0f);
        private static readonly System.Collections.Generic.List<AnimatorClipInfo> ClipBuf = new System.Collections.Generic.List<AnimatorClipInfo>();
        private const float PalmSocketDepth = 0.023f;
        private const float PalmCentreAlong = 0.6f;
        private const float TossLift = 0.26f;
        private const float MaxStraightTurn = 150f;
        private const float TossLandFrom = 0.4f;
        private const float TossPeak = 2.45f;
        private const float BodyClear = 0.34f;
        private const float SpearLength = 1.9f;
        internal const float PlainLeadEnd = 0.24f;
        internal const float PlainTurnStart = 0.5f;
        internal const float PlainTurnEnd = 1.18f;
        internal const float PlainReleaseAt = 2.07f;
        /// <summary>How long the throw stays armed after the press before a missing clip counts as absent.</summary>
        internal const float PlainArmSeconds = 0.3f;
        /// <summary>How long after a jump-back press the throw clock may still run.</summary>
        internal const float JumpThrowLive = 3f;

        /// <summary>Seconds left in the named clip while it is playing: the remaining normalized time times the clip's length, or 99 if it cannot be read.</summary>
        internal static float GuardClipRemaining(Humanoid h, string clip)
        {
            if (h == null || string.IsNullOrEmpty(clip) || Refs.Zanim == null || Refs.AnimatorOf == null) return 99f;
            var anim = Refs.Zanim.GetValue(h) as ZSyncAnimation;
            if (anim == null) return 99f;
            var ani = Refs.AnimatorOf(anim);
            if (ani == null) return 99f;
            foreach (var ci in ani.GetCurrentAnimatorClipInfo(0))
            {
                if (ci.clip == null || ci.clip.name != clip) continue;
                // Clamped, so a clip that has looped reads 0 s remaining.
                float n = Mathf.Clamp01(ani.GetCurrentAnimatorStateInfo(0).normalizedTime);
                return (1f - n) * ci.clip.length;
            }
            return 99f;
        }

        /// <summary>True when a guard pose is the heaviest clip of the current state, or of the next state while in transition.</summary>
        internal static bool OwnBlockHoldShown(Humanoid h)
        {
            if (h == null || Refs.Zanim == null || Refs.AnimatorOf == null) return false;
            var anim = Refs.Zanim.GetValue(h) as ZSyncAnimation;
            if (anim == null) return false;
            var ani = Refs.AnimatorOf(anim);
            if (ani == null) return false;
            return IsGuardPose(ani.GetCurrentAnimatorClipInfo(0))
                || (ani.IsInTransition(0) && IsGuardPose(ani.GetNextAnimatorClipInfo(0)));
        }

        private static bool IsGuardPose(AnimatorClipInfo[] infos)
        {
            AnimationClip top = null;
            float best = 0f;
            foreach (var ci in infos)
            {
                // Strictly greater, so a zero-weight clip is never chosen and the first of equal
                // weights wins.
                if (ci.clip != null && ci.weight > best) { best = ci.weight; top = ci.clip; }
            }
            if (top == null) return false;
            string nm = top.name;
            if (nm == "SpearBlockHold") return true;
            var vg = Plugin.GuardClip;
            for (int k = 0; k < vg.Length; k++)
            {
                // Empty entries are skipped because every name starts with an empty string.
                if (!string.IsNullOrEmpty(vg[k].Value) && nm.StartsWith(vg[k].Value, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>True while block is held: the engine's own reading for other humanoids; for the local player the blocking field, or the block button.</summary>
        internal static bool BlockHeld(Humanoid h)
        {
            if (h == null) return false;
            if (h != Player.m_localPlayer) return h.IsBlocking();
            if (Refs.Blocking != null && Refs.Blocking.GetValue(h) is bool blocking && blocking) return true;
            return GuardCombo.BlockButtonHeld();
        }

        /// <summary>
        /// The point in the right palm that the spear is pulled toward: along the wrist-to-middle-knuckle line, offset by the palm normal (index-to-little across the middle finger), turned toward the middle finger's bend. False for a non-humanoid attach.
        /// </summary>
        private static bool PalmSocket(Transform attach, out Vector3 point)
        {
            point = Vector3.zero;
            var ani = attach != null ? attach.GetComponentInParent<Animator>() : null;
            if (ani == null || !ani.isHuman) return false;
            var wrist = ani.GetBoneTransform(HumanBodyBones.RightHand);
            var middle = ani.GetBoneTransform(HumanBodyBones.RightMiddleProximal);
            var middleTip = ani.GetBoneTransform(HumanBodyBones.RightMiddleDistal);
            var index = ani.GetBoneTransform(HumanBodyBones.RightIndexProximal);
            var little = ani.GetBoneTransform(HumanBodyBones.RightLittleProximal);
            if (wrist == null || middle == null || middleTip == null || index == null || little == null) return false;
            Vector3 along = middle.position - wrist.position;
            Vector3 normal = Vector3.Cross(index.position - little.position, along).normalized;
            // Flips the normal toward the side the middle finger bends to, the palm side.
            if (Vector3.Dot(normal, middleTip.position - middle.position) < 0f) normal = -normal;
            // Taken 0.6 of the way from wrist to knuckle and 0.023 m off the palm.
            point = Vector3.Lerp(wrist.position, middle.position, PalmCentreAlong) + normal * PalmSocketDepth;
            return true;
        }

        /// <summary>
        /// Re-grip rotation: turns r1 by w of the full turn about the axis of its inverse.
        /// </summary>
        internal static Quaternion RegripRot(Quaternion r1, float w)
        {
            // Inverse(r1) may come back with an angle above 180°; folding it to 180° or less keeps
            // the turn below consistently the long way round, through 360° minus that angle.
            Quaternion.Inverse(r1).ToAngleAxis(out float a, out Vector3 ax);
            if (a > 180f) { a = 360f - a; ax = -ax; }
            // At w = 0 this is r1, and at w = 1 it is r1 * Inverse(r1), the identity. For a 90°
            // angle the full turn is -270°, so w = 0.5 turns -135°.
            return r1 * Quaternion.AngleAxis((a - 360f) * w, ax);
        }

        /// <summary>The re-grip weight along the plain throw's clock: zero outside the throw, rising linearly from the turn start to the turn end.</summary>
        internal static float PlainRegrip(float t)
        {
            // Outside 0 to 2.12 s the weight is 0, so it holds at 1 from the turn end until 2.12
            // s. For example, t = 0.84 gives 0.34 / 0.68 = 0.5.
            if (t < 0f || t > 2.12f) return 0f;
            return Mathf.Clamp01((t - PlainTurnStart) / (PlainTurnEnd - PlainTurnStart));
        }

        /// <summary>The phase clock of the plain throw clip; -1 when there is no animator or that clip is not playing.</summary>
        internal static float PlainThrowTime(Animator a) { return ClipTime(a, Plugin.PlainThrowClip.Value); }

        /// <summary>normalizedTime times the length of the named clip, searching the state in transition and then the current one; -1 when that clip is not the one playing.</summary>
        internal static float ClipTime(Animator a, string prefix)
        {
            if (a == null) return -1f;
            // The incoming state is searched first so a throw is found as soon as its transition
            // starts. The current state is the fallback.
            if (a.IsInTransition(0))
            {
                // ClipBuf is shared and refilled by each call, so a result must be read before the
                // next one.
                a.GetNextAnimatorClipInfo(0, ClipBuf);
                float t = ClipTime(ClipBuf, a.GetNextAnimatorStateInfo(0), prefix);
                if (t >= 0f) return t;
            }
            a.GetCurrentAnimatorClipInfo(0, ClipBuf);
            return ClipTime(ClipBuf, a.GetCurrentAnimatorStateInfo(0), prefix);
        }

        internal static float ClipTime(Humanoid h, string prefix)
        {
            if (h == null || Refs.Zanim == null || Refs.AnimatorOf == null) return -1f;
            var anim = Refs.Zanim.GetValue(h) as ZSyncAnimation;
            return anim != null ? ClipTime(Refs.AnimatorOf(anim), prefix) : -1f;
        }

        internal static float PlainThrowTime(Humanoid h) { return ClipTime(h, Plugin.PlainThrowClip.Value); }

        /// <summary>Which configured guard clip is showing, from the next state while in transition, else the current one; -1 when none.</summary>
        internal static int GuardClipShown(Humanoid h, out float clipSeconds)
        {
            clipSeconds = -1f;
            if (h == null || Refs.Zanim == null || Refs.AnimatorOf == null) return -1;
            Animator a = null;
            var anim = Refs.Zanim.GetValue(h) as ZSyncAnimation;
            if (anim != null) a = Refs.AnimatorOf(anim);
            if (a == null) return -1;
            // Unlike ClipTime, a transition reads only the next state, with no fallback to the
            // current one.
            if (a.IsInTransition(0))
            {
                a.GetNextAnimatorClipInfo(0, ClipBuf);
                return GuardLevelOf(ClipBuf, a.GetNextAnimatorStateInfo(0), out clipSeconds);
            }
            a.GetCurrentAnimatorClipInfo(0, ClipBuf);
            return GuardLevelOf(ClipBuf, a.GetCurrentAnimatorStateInfo(0), out clipSeconds);
        }

        /// <summary>Which configured guard clip has its video clip among the state's clip infos.</summary>
        private static int GuardLevelOf(System.Collections.Generic.List<AnimatorClipInfo> infos, AnimatorStateInfo state, out float clipSeconds)
        {
            var set = Plugin.GuardClip;
            for (int k = 0; k < set.Length; k++)
            {
                string v = Plugin.GuardVideoClipOf(k);
                if (v == null) continue;
                clipSeconds = ClipTime(infos, state, v);
                // The lowest configured index that matches wins.
                if (clipSeconds >= 0f) return k;
            }
            clipSeconds = -1f;
            return -1;
        }

        /// <summary>normalizedTime times the length of the first clip in the list whose name starts with the prefix; -1 when there is none.</summary>
        private static float ClipTime(System.Collections.Generic.List<AnimatorClipInfo> infos, AnimatorStateInfo state, string prefix)
        {
            foreach (var ci in infos)
            {
                if (ci.clip == null || !ci.clip.name.StartsWith(prefix, StringComparison.Ordinal)) continue;
                // normalizedTime passes 1 on a looping clip, and clamping caps the result at the
                // clip length.
                return Mathf.Clamp01(state.normalizedTime) * ci.clip.length;
            }
            return -1f;
        }

        /// <summary>The configured speed of the plain throw at its clock: lead speed before the lead end, after speed from the release on, the throw speed between.</summary>
        internal static float PlainThrowSpeedAt(float t)
        {
            // A clock of -1 (clip not playing) falls here and gets the lead speed.
            if (t < PlainLeadEnd) return Plugin.PlainThrowLeadSpeed.Value;
            if (t >= PlainReleaseAt) return Plugin.PlainThrowAfterSpeed.Value;
            return Plugin.PlainThrowSpeed.Value;
        }

        /// <summary>The phase clock of a jump-back throw, or -1 when none is live: the custom throw clip's time once it shows, 0 while the press is still fresh, and -1 (with one warning) once the clip failed to show.</summary>
        internal static float JumpThrowTime(Humanoid h, ComboState st)
        {
            // A ThrowAt of zero or less means no press was made. More than JumpThrowLive seconds
            // after the press, the clock stops.
            if (st == null || st.ThrowAt <= 0f || Time.time - st.ThrowAt > JumpThrowLive) return -1f;
            float t = ClipTime(h, Plugin.ThrowCustomClip.Value);
            if (t >= 0f) { st.JumpThrowSeen = true; return t; }
            // Once the clip has been seen, its absence means the throw is over, not pending.
            if (st.JumpThrowSeen) return -1f;
            // For the first PlainArmSeconds the clock waits at 0 for the clip to appear.
            if (Time.time - st.ThrowAt < PlainArmSeconds) return 0f;
            // The flag holds the warning to one per press until something clears it.
            if (!st.JumpThrowMissed)
            {
                st.JumpThrowMissed = true;
                Plugin.Log.LogWarning($"Jump-back throw: its clip '{Plugin.ThrowCustomClip.Value}' did not come on screen within {PlainArmSeconds:0.0} s of the press; the spear is not tossed.");
            }
            return -1f;
        }

        /// <summary>
        /// Installs the pose marker and flips the spear so the tip points backward. Fang pulls the spear further back.
        /// </summary>
        internal static void Flip(GameObject go, bool fang)
        {
            // An existing mark is reused, so repeated flips keep its other weights.
            var m = go.GetComponent<FlipMark>() ?? go.AddComponent<FlipMark>();
            m.Fang = fang;
            m.Flipped = true;
            ApplyPose(go, m, -1);
        }

        /// <summary>
        /// Rebuilds the spear's pose from the mark's weights. hitLevel is the held level's pose offset, -1 for none.
        /// </summary>
        internal static void ApplyPose(GameObject go, FlipMark m, int hitLevel)
        {
            var tr = go.transform;
            // The pose is rebuilt from scratch on every call, so weights never stack from frame to
            // frame.
            tr.localRotation = Quaternion.identity;
            tr.localPosition = Vector3.zero;
            m.PoseActive = false;
            if (!m.Flipped) return;
            tr.Rotate(180f, 25f, 0f);
            tr.Translate(Vector3.forward * (m.Fang ? -0.72f : -0.5f) + PalmOffset, Space.Self);
            if (m.GripW > 0f)
            {
                // Smoothstep: w = 0.25 gives 0.156, w = 0.5 gives 0.5. The ease starts and ends
                // with zero slope.
                float s = m.GripW * m.GripW * (3f - 2f * m.GripW);
                Quaternion g = Quaternion.Slerp(Quaternion.identity, Quaternion.Euler(Plugin.ComboGrip.Value), s);
                // Left-multiplying both the local rotation and the local position turns the whole
                // spear about the attach point, not about its own origin.
                tr.localRotation = g * tr.localRotation;
                tr.localPosition = g * tr.localPosition;
                if (PalmSocket(tr.parent, out Vector3 socket))
                {
                    Vector3 f = tr.forward;
                    Vector3 d = socket - tr.position;
                    // Only the part of the gap across the spear's length is removed, so the spear
                    // slides sideways onto the socket and keeps its reach along its own axis.
                    tr.position += (d - f * Vector3.Dot(d, f)) * s;
                }
                m.PoseActive = true;
            }
            // The captured toss pose belongs to one gesture and is reset between gestures.
            if (m.RegripW <= 0f)
            {
                m.TossCaptured = false;
                m.TossHoldLogged = false;
            }
            if (m.RegripW > 0f)
            {
                if (m.RegripToss)
                {
                    Transform body = Refs.CharacterRoot(tr);
                    if (!m.TossCaptured)
                    {
                        // Captured on the first frame of a gesture and relative to the body, so
                        // the start pose follows the body as it moves and turns during the toss.
                        m.TossRot = Quaternion.Inverse(body.rotation) * tr.rotation;
                        m.TossPos = body.InverseTransformPoint(tr.position);
                        m.TossCaptured = true;
                    }
                    float s = m.RegripW;
                    // The hold pose, computed from the live hand every frame.
                    UnderGrip(tr, out Quaternion heldRot, out Vector3 heldPos);
                    Vector3 groundForward = GroundForward(body);
                    Vector3 heldForward = heldRot * Vector3.forward;
                    // heldNearest is the point on the held spear's line nearest the attach point.
                    Vector3 heldNearest = heldPos + heldForward * Vector3.Dot(tr.parent.position - heldPos, heldForward);
                    // Swings heldPos about heldNearest so the held grip's tip axis lies along the
                    // level forward. heldFlat below applies the same swing to the rotation.
                    Vector3 tgt = heldNearest + Quaternion.FromToRotation(heldRot * Vector3.back, groundForward) * (heldPos - heldNearest);
                    Vector3 tossFrom = m.RegripJump ? tgt : body.TransformPoint(m.TossPos);
                    Vector3 mid = Vector3.Lerp(tossFrom, heldPos, 0.5f);
                    float lift = Mathf.Max(TossLift, body.position.y + TossPeak - mid.y) * Mathf.Sin(Mathf.PI * s);
                    Quaternion heldFlat = Quaternion.FromToRotation(heldRot * Vector3.back, groundForward) * heldRot;
                    Quaternion startFlat = body.rotation * m.TossRot;
                    Quaternion flat = Quaternion.FromToRotation(startFlat * Vector3.back, groundForward) * startFlat;
                    // catchW stays 0 until s = 0.9, then rises to 1 at s = 1. At s = 0.95 it is
                    // 0.5 before easing.
                    float flatW = 1f, catchW = Mathf.Clamp01((s - 0.9f) / 0.1f);
                    flatW = flatW * flatW * (3f - 2f * flatW); catchW = catchW * catchW * (3f - 2f * catchW);
                    tr.rotation = Quaternion.Slerp(Quaternion.Slerp(startFlat, flat, flatW), heldFlat, catchW);
                    Vector3 path = m.RegripJump ? TossPathJump.Sample(s) : TossPath.Sample(s);
                    Vector3 right = Vector3.Cross(Vector3.up, groundForward);
                    // Path x is measured toward the body's left (negated right), z along the level
                    // forward, and y straight up, all from tossFrom.
                    tr.position = tossFrom + right * -path.x + groundForward * path.z + Vector3.up * path.y;
                    Vector3 land = m.RegripJump ? TossPathJump.Sample(1f) : TossPath.Sample(1f);
                    Vector3 landP = tossFrom + right * -land.x + groundForward * land.z + Vector3.up * land.y;
                    // Shifts the whole path so its end meets tgt and not the table's end point. It
                    // runs from s = 0.4 to s = 1.0, and s = 0.7 gives 0.5.
                    float hand = Mathf.Clamp01((s - TossLandFrom) / (1f - TossLandFrom));
                    hand = hand * hand * (3f - 2f * hand);
                    tr.position += (tgt - landP) * hand;
                    // For the last tenth of the toss the spear is pulled fully onto the hold
                    // point.
                    if (catchW > 0f) tr.position = Vector3.Lerp(tr.position, tgt, catchW);
                    // Keeps the spear's ground-plane line at least BodyClear metres from the body while it passes at body height.
                    if (m.RegripToss && tr.position.y > body.position.y + 0.55f && tr.position.y < body.position.y + 1.85f)
                    {
                        Vector3 tip = tr.position;
                        Vector3 down = tr.rotation * Vector3.back;
                        Vector3 foot = tip + down * SpearLength;
                        // The spear runs SpearLength metres back from its tip. Only its shadow on
                        // the ground plane is tested against the body's centre.
                        Vector2 s1 = new Vector2(tip.x, tip.z), s2 = new Vector2(foot.x, foot.z), pc = new Vector2(body.position.x, body.position.z);
                        Vector2 sd = s2 - s1;
                        // A near-vertical spear has no ground-plane length, so the tip alone is
                        // tested.
                        float st2 = sd.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(pc - s1, sd) / sd.sqrMagnitude);
                        Vector2 c2 = s1 + sd * st2 - pc;
                        float c = c2.magnitude;
                        if (c < BodyClear)
                        {
                            // If the line passes through the centre there is no direction to push
                            // along, so the push uses the body's right. For example, c = 0.2
                            // pushes 0.14 m.
                            Vector3 push = c > 1e-4f ? new Vector3(c2.x, 0f, c2.y).normalized * (BodyClear - c) : body.right * (BodyClear - c);
                            // Fading the push out with the catch lets the spear land exactly on
                            // tgt at s = 1.
                            tr.position += push * (1f - catchW);
                        }
                    }
                    // Logged at most ten times a second, and the settled hold only once.
                    if (Time.time - m.LastTossLog > 0.1f && s > 0.02f && (s < 0.98f || !m.TossHoldLogged))
                    {
                        m.LastTossLog = Time.time;
                        if (s >= 0.98f) m.TossHoldLogged = true;
                        Vector3 tipB = body.InverseTransformDirection(tr.rotation * Vector3.back);
                        Vector3 undB = body.InverseTransformDirection(heldFlat * Vector3.back);
                        Plugin.Log.LogDebug(
                            $"[toss] {(m.RegripJump ? "JUMP-table" : "plain-table")} w={s:0.00} lift={lift:0.000} height={tr.position.y - body.position.y:0.00}m " +
                            $"tip(body: x right, y up, z fwd)={tipB.x:0.00},{tipB.y:0.00},{tipB.z:0.00} " +
                            $"held-grip tip={undB.x:0.00},{undB.y:0.00},{undB.z:0.00} item={go.name}");
                    }
                }
                m.PoseActive = true;
            }
            // Straight-ahead pose: the spear is turned about the palm toward the body's ground-level forward, eased in by its weight.
            if (m.StraightW > 0f)
            {
                Vector3 forward = GroundForward(Refs.CharacterRoot(tr));
                Vector3 spearDown = tr.rotation * Vector3.back;
                // hold is used as degrees about world up.
                float hold = AimMath.YawToFacing(spearDown.x, spearDown.z, forward.x, forward.z);
                // A zero turn is skipped, and so is any turn of MaxStraightTurn degrees or more.
                if (hold != 0f && Mathf.Abs(hold) < MaxStraightTurn)
                {
                    float s = m.StraightW;
                    s = s * s * (3f - 2f * s);
                    Quaternion turn = Quaternion.AngleAxis(hold * s, Vector3.up);
                    // Turning about the palm keeps the grip in the hand. The attach point is used
                    // when there is no humanoid rig.
                    Vector3 pivot = PalmSocket(tr.parent, out Vector3 socket) ? socket : tr.parent.position;
                    tr.position = pivot + turn * (tr.position - pivot);
                    tr.rotation = turn * tr.rotation;
                    m.PoseActive = true;
                }
            }

            // Applied after the straight turn, so it wins: the tip (back axis) is set exactly
            // along the level forward.
            if (m.AimLock)
            {
                Vector3 gf = GroundForward(Refs.CharacterRoot(tr));
                tr.rotation = Quaternion.FromToRotation(tr.rotation * Vector3.back, gf) * tr.rotation;
            }
            // Logged at most twenty times a second.
            if ((m.AimLock || m.RegripW > 0f) && Time.time - m.LastAimLog > 0.05f)
            {
                m.LastAimLog = Time.time;
                Transform body = Refs.CharacterRoot(tr);
                Vector3 bfwd = body != null ? body.forward : Vector3.zero;
                Vector3 gfwd = GroundForward(body);
                Vector3 tip = tr.rotation * Vector3.back;
                Plugin.Log.LogDebug(
                    $"[aim] aim={m.AimLock} w={m.RegripW:0.00} body={(body != null ? body.name : "null")} " +
                    $"bfwd=({bfwd.x:0.00},{bfwd.y:0.00},{bfwd.z:0.00}) gfwd=({gfwd.x:0.00},{gfwd.y:0.00},{gfwd.z:0.00}) " +
                    $"tip=({tip.x:0.00},{tip.y:0.00},{tip.z:0.00})");
            }
            // Applied last and in local space, so the level offset is relative to the finished
            // pose.
            if (hitLevel >= 0)
            {
                tr.Rotate(Plugin.HitRotation[hitLevel].Value);
                tr.Translate(Plugin.HitOffset[hitLevel].Value);
                m.PoseActive = true;
            }
        }

        /// <summary>
        /// The body's level forward: its forward axis flattened when nonzero, else its up axis, else its right axis.
        /// </summary>
        private static Vector3 GroundForward(Transform body)
        {
            foreach (var axis in new[] { Vector3.forward, Vector3.up, Vector3.right })
            {
                Vector3 f = body.rotation * axis;
                f.y = 0f;
                // A body pitched straight up or down has no level forward axis, so the up axis and
                // then the right axis stand in. 1e-4 is a length of 0.01.
                if (f.sqrMagnitude > 1e-4f) return f.normalized;
            }
            return Vector3.forward;
        }

        /// <summary>
        /// The under-grip pose: the spear turned half a turn about the normal of the right hand's knuckles, pivoting on the spear's point nearest the midpoint of the wrist and the knuckles' centroid. Returns the spear's own pose when the hand bones are not found.
        /// </summary>
        internal static void UnderGrip(Transform spear, out Quaternion rot, out Vector3 pos)
        {
            rot = spear.rotation;
            pos = spear.position;
            var grip = spear.parent;
            var hand = grip != null ? grip.parent : null;
            if (hand == null) return;
            var index = hand.Find("RightHandIndex1");
            var middle = hand.Find("RightHandMiddle1");
            var ring = hand.Find("RightHandRing1");
            var little = hand.Find("RightHandPinky1");
            if (index == null || middle == null || ring == null || little == null) return;
            // The knuckle-plane normal, from index-to-little crossed with wrist-to-middle.
            Vector3 knuckleNormal = Vector3.Cross(index.position - little.position, middle.position - hand.position);
            // Collinear bones give no normal, and the spear's own pose is kept.
            if (knuckleNormal.sqrMagnitude < 1e-10f) return;
            // The knuckles' average, averaged again with the wrist.
            Vector3 centroid = ((index.position + middle.position + ring.position + little.position) / 4f + hand.position) * 0.5f;
            Vector3 fwd = spear.rotation * Vector3.forward;
            // The pivot is the point on the spear's axis nearest that centre.
            Vector3 pivot = spear.position + fwd * Vector3.Dot(centroid - spear.position, fwd);
            var q = Quaternion.AngleAxis(180f, knuckleNormal.normalized);
            rot = q * spear.rotation;
            pos = pivot + q * (spear.position - pivot);
        }

        /// <summary>The right-hand item object of the humanoid on the given component, or null.</summary>
        internal static GameObject RightItemOf(Component c)
        {
            var hum = c.GetComponent<Humanoid>();
            var ve = hum != null ? hum.GetVisEquipment() : null;
            if (ve == null || Refs.RightItem == null) return null;
            return Refs.RightItem(ve);
        }
    }
}
