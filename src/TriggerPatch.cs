using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SpearCombo
{
    // Every swing travels to the other players as RPC_SetTrigger(name). We rewrite
    // combo-spear trigger names so each spear/level gets its own animation clip.
    [HarmonyPatch(typeof(ZSyncAnimation), "RPC_SetTrigger")]
    internal static class TriggerPatch
    {
        /// <summary>
        /// Runs before the game handles the RPC, so rewriting name through ref changes the trigger
        /// the animator is given. Every branch below returns, so the pending cleanup, kick arming
        /// and clip reset further down are reached only by non-combo triggers.
        /// </summary>
        private static void Prefix(ZSyncAnimation __instance, ref string name)
        {
            // Without this early return a swallowed duplicate would fall through to the pending
            // cleanup and the clip reset below, swapping the game's clips back in mid-combo.
            if (name == null) return;
            // The ignored duplicate passes through untouched and must NOT begin another combo.
            if (name.StartsWith(Plugin.IgnoredTrigger, StringComparison.Ordinal)) return;

            if (name.StartsWith(Plugin.GuardTrigger, StringComparison.Ordinal))
            {
                var gState = __instance.GetComponent<ComboState>();
                // Ongoing means a guard level is set and Track refreshed LastActive within the
                // last 50 ms.
                bool gOngoing = gState != null && gState.Level >= 0
                    && Time.time < gState.LastActive + 0.05f;
                if (gState != null && name == gState.LastGuardName)
                {
                    // The same raw name while ongoing, or within 120 ms of the last one, is a
                    // re-send. Example: guard at t=10.00, same name at 10.08, swallowed; at 10.15
                    // with nothing running, a new hit.
                    if (gOngoing || Time.time - gState.LastGuardAt < 0.12f)
                    {
                        Plugin.Log.LogDebug($"Duplicate guard trigger '{name}' swallowed (would have restarted the hit).");
                        GuardCombo.SwallowedSinceStart = true;
                        name = Plugin.IgnoredTrigger;
                        return;
                    }
                }
                // Duplicate detection compares raw names, so the name is kept before it is mapped
                // to its host trigger.
                string raw = name;
                name = Combo.MapTrigger(name, Plugin.GuardTrigger, out int gLevel);
                // Must run before the lookup below, which uses gst without a null check.
                ComboState.Begin(__instance, gLevel, true);
                var gst = __instance.GetComponent<ComboState>();
                gst.LastGuardName = raw;
                gst.LastGuardAt = Time.time;
                // The clips are swapped in this prefix, before the game sets the trigger, so the
                // host state opens on our clip.
                if (Refs.AnimatorOf != null)
                    CustomClips.Apply(Refs.AnimatorOf(__instance), on: true,
                        freeHand: LeftHandEmpty(__instance), throwing: false,
                        torch: LeftHandTorch(__instance), guard: true);
                // Pending is keyed by the mapped host name, because that is the trigger the
                // animator actually holds. The raw name only goes to the log.
                NotePending(__instance, gst, name, gLevel, raw);
                return;
            }

            if (name.StartsWith(Plugin.SpecialTrigger, StringComparison.Ordinal))
            {
                // Special attack: our clip plays on the configured host trigger,
                // or the trigger is dropped when either is missing.
                int.TryParse(name.Substring(Plugin.SpecialTrigger.Length), out int special);
                // A suffix that does not parse leaves special at 0. A missing clip or host drops
                // the trigger, so the host state never plays with the game's own clip.
                if (VideoHit.SpecialClip(special) == null || Plugin.SpecialHost(special) == null
                    || CustomClips.Clip(VideoHit.SpecialClip(special)) == null)
                {
                    name = Plugin.IgnoredTrigger;
                    return;
                }
                ComboState.BeginSpecial(__instance, special);
                if (Refs.AnimatorOf != null)
                    CustomClips.Apply(Refs.AnimatorOf(__instance), on: true,
                        freeHand: LeftHandEmpty(__instance), throwing: false,
                        torch: LeftHandTorch(__instance), guard: false);
                // The game then sets the host trigger, which now plays the special clip.
                name = Plugin.SpecialHost(special);
                return;
            }

            if (name.StartsWith(Plugin.ComboTrigger, StringComparison.Ordinal))
            {
                var cState = __instance.GetComponent<ComboState>();
                bool cOngoing = cState != null && cState.Level >= 0
                    && Time.time < cState.LastActive + 0.05f;
                if (cState != null && name == cState.LastComboName)
                {
                    if (cOngoing || Time.time - cState.LastComboAt < 0.12f)
                    {
                        Plugin.Log.LogDebug($"Duplicate combo trigger '{name}' swallowed (would have restarted the hit).");
                        name = Plugin.IgnoredTrigger;
                        return;
                    }
                }
                string raw = name;
                name = Combo.MapTrigger(name, out int cLevel);
                ComboState.Begin(__instance, cLevel, false);
                var cst = __instance.GetComponent<ComboState>();
                cst.LastComboName = raw;
                cst.LastComboAt = Time.time;
                if (Refs.AnimatorOf != null)
                    CustomClips.Apply(Refs.AnimatorOf(__instance), on: true,
                        freeHand: LeftHandEmpty(__instance), throwing: false,
                        torch: LeftHandTorch(__instance), guard: false);
                NotePending(__instance, cst, name, cLevel, raw);
                return;
            }

            // Any other trigger clears its name from the pending lists, so the stale pass never
            // resets a trigger the game set for an ordinary swing.
            var state = __instance.GetComponent<ComboState>();
            if (state != null)
            {
                state.Pending.Remove(name);     // other spears / bows / etc swing normally
                state.PendingCombo.Remove(name);
            }

            // A throw holds back the kick until shortly after the spear is released.
            if (name == Plugin.ThrowTrigger) NoKickAfterThrow.Arm(__instance);

            // The kick block above is armed for every spear_throw, jump-back or not.
            if (name == Plugin.ThrowTrigger && Plugin.JumpBackThrow.Value
                && Combo.IsComboSpear(RightWeapon(__instance)) && ComboState.InThrowWindow(__instance)
                && Refs.AnimatorOf != null)
            {
                // Jump-back throw: the normal spear_throw wearing our throw clip.
                bool freeThrow = LeftHandEmpty(__instance);
                string jumpName = freeThrow ? Plugin.ThrowCustomClipFree.Value : Plugin.ThrowCustomClip.Value;
                // Without the throw clip this falls through to the plain throw handling below.
                if (CustomClips.Clip(jumpName) != null)
                {
                    // In order: on, freeHand, throwing, torch, guard.
                    CustomClips.Apply(Refs.AnimatorOf(__instance), true, freeThrow, true,
                        LeftHandTorch(__instance), false);
                    ComboState.Throw(__instance);
                    ComboState.MarkSoftThrow(__instance);
                    ComboState.Spend(__instance);   // used up: the next click can only be the normal throw
                    var tChar = __instance.GetComponent<Character>();
                    // Only the owning client moves its own character.
                    if (tChar != null && tChar == Player.m_localPlayer)
                    {
                        var jb = tChar.GetComponent<JumpBack>() ?? tChar.gameObject.AddComponent<JumpBack>();
                        jb.Arm(Plugin.JumpBackDelay.Value);
                    }
                    // Returning here skips ComboState.End and the flip handling below.
                    return;   // spear_throw trigger stays as the game sent it
                }
            }

            if (Refs.AnimatorOf != null)
            {
                // Combo spear plain throw keeps our plain throw clip; anything else
                // gets the game's own clips back.
                if (name == Plugin.ThrowTrigger && Combo.IsComboSpear(RightWeapon(__instance)))
                    CustomClips.EnsurePlainThrow(Refs.AnimatorOf(__instance),
                        LeftHandEmpty(__instance), LeftHandTorch(__instance));
                else
                    CustomClips.Apply(Refs.AnimatorOf(__instance), false, false, false, false, false);
            }

            if (name == Plugin.ThrowTrigger)
            {
                ComboState.End(__instance);

                var throwItem = SpearFlip.RightItemOf(__instance);
                var mark = throwItem != null ? throwItem.GetComponent<FlipMark>() : null;
                bool plainClip = Combo.IsComboSpear(RightWeapon(__instance))
                    && CustomClips.Clip(Plugin.PlainThrowClip.Value) != null;
                Plugin.Log.LogDebug($"[throw] trigger={name} item={(throwItem != null ? throwItem.name : "null")} " +
                    $"flipped={(mark != null && mark.Flipped)} plainClip={plainClip}");
                if (mark != null && mark.Flipped && plainClip)
                {
                    var throwState = __instance.GetComponent<ComboState>()
                        ?? __instance.gameObject.AddComponent<ComboState>();
                    // ThrowAt is set by the jump-back throw. Example: ThrowAt=20.0, press at 21.0,
                    // so the jump table is kept and the spear re-flips at 21.6.
                    if (Time.time - throwState.ThrowAt < 1.35f)
                    {
                        // A spear_throw inside the jump toss window keeps the jump table.
                        Plugin.Log.LogDebug($"[toss] spear_throw during jump toss (t+{Time.time - throwState.ThrowAt:0.00}s) - keeping the JUMP table");
                        mark.ReflipAt = Time.time + 0.6f;
                    }
                    else
                    {
                        // Phase 0 means pressed but the clip has not been seen yet. PlainThrowPace
                        // takes over from here.
                        throwState.PlainThrowAt = Time.time;   // the live throw pace ladder
                        throwState.PlainPhase = 0;
                        mark.ReflipAt = Time.time + 1.0f;
                    }
                    // PreloadClips waits 0.3 s past LastActive, so clips stay untouched for 0.8 s
                    // after this press.
                    throwState.LastActive = Time.time + 0.5f;
                    throwState.Exiting = false;
                    return;   // spear_throw trigger stays as the game sent it
                }
                // The spear re-flips 1.5 s later, once no combo holds it.
                if (mark != null)              // an unflipped throw spends the flip
                {
                    mark.Flipped = false;
                    mark.ReflipAt = Time.time + 1.5f;
                    SpearFlip.ApplyPose(throwItem, mark, -1);
                }
            }
        }

        // Record who a combo trigger belongs to so ComboUpdatePatch can drop it
        // if it never plays.
        private static void NotePending(ZSyncAnimation zanim, ComboState st, string host, int level, string raw)
        {
            if (!TriggerHygiene.TracksPending(zanim.GetComponent<Player>() == Player.m_localPlayer)) return;
            Animator anim = Refs.AnimatorOf != null ? Refs.AnimatorOf(zanim) : null;
            bool ownShowing = anim != null && ComboUpdatePatch.OwnClipPlaying(anim);

            // A fresh combo gets a new id. Triggers left pending under the old id become orphans
            // that DropOrphans clears when the new clip first shows.
            if (TriggerHygiene.StartsFresh(level))
            {
                st.ComboId++;
                if (anim != null && !ownShowing)
                {
                    // Opening a new combo: clear the previous one's leftovers on the
                    // ANIMATOR. Skipped while our own clip is on screen.
                    foreach (string old in st.Pending.Keys)
                        if (old != host) anim.ResetTrigger(old);
                    st.Pending.Clear();
                    st.PendingCombo.Clear();
                }
            }
            // Pending holds the time, for the staleness check. PendingCombo holds the combo id,
            // for the orphan check. Re-sending the same host refreshes both entries.
            st.Pending[host] = Time.time;
            st.PendingCombo[host] = st.ComboId;
            Plugin.Log.LogDebug($"[MP] {zanim.name} trigger {raw} -> {host} " +
                $"(own clip on screen: {ownShowing}, pending {st.Pending.Count})");
        }

        /// <summary>
        /// Null when there is no Humanoid, no VisEquipment or no hash accessor.
        /// </summary>
        internal static ItemDrop.ItemData.SharedData RightWeapon(Component c)
        {
            Humanoid h = c.GetComponent<Humanoid>();
            VisEquipment ve = h != null ? h.GetVisEquipment() : null;
            if (ve == null || Refs.RightItemHash == null) return null;
            return Combo.SharedFromHash(Refs.RightItemHash(ve));
        }

        internal static bool LeftHandEmpty(Component c)
        {
            Humanoid h = c.GetComponent<Humanoid>();
            VisEquipment ve = h != null ? h.GetVisEquipment() : null;
            // Only hash 0 counts as empty. A hand that cannot be read counts as occupied.
            return ve != null && Refs.LeftItemHash != null && Refs.LeftItemHash(ve) == 0;
        }

        // Offhand torch: the left-hand item is a torch.
        internal static bool LeftHandTorch(Component c)
        {
            Humanoid h = c.GetComponent<Humanoid>();
            VisEquipment ve = h != null ? h.GetVisEquipment() : null;
            if (ve == null || Refs.LeftItemHash == null) return false;
            var shared = Combo.SharedFromHash(Refs.LeftItemHash(ve));
            return shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;
        }
    }

    // While a spear throw is in play, the secondary attack is not answered by a kick
    // until shortly after the spear actually leaves the hand.
    internal static class NoKickAfterThrow
    {
        /// <summary>
        /// Arm blocks kicks for 1.2 + 3 = 4.2 s. Release then resets this to 3 s from the moment
        /// the spear leaves.
        /// </summary>
        internal const float Seconds = 3f;
        private const float UntilRelease = 1.2f;

        internal static void Arm(Component character)
        {
            if (character == null || Player.m_localPlayer == null
                || character.GetComponent<Player>() != Player.m_localPlayer) return;
            var st = character.GetComponent<ComboState>() ?? character.gameObject.AddComponent<ComboState>();
            st.NoKickUntil = Time.time + UntilRelease + Seconds;
        }

        // Called at the instant the spear is released: from here the kick answers again.
        internal static void Released(ComboState st)
        {
            if (st != null) st.NoKickUntil = Time.time + Seconds;
        }

        /// <summary>
        /// Refuses only the local player's secondary attack, while the block runs, with nothing in
        /// the right hand and an Unarmed current weapon. Returning false skips the game's method,
        /// and __result=false reports that no attack started.
        /// </summary>
        internal static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            if (!secondaryAttack || __instance == null || __instance != Player.m_localPlayer)
                return true;
            var st = __instance.GetComponent<ComboState>();
            if (st == null || Time.time >= st.NoKickUntil) return true;
            if (TriggerPatch.RightWeapon(__instance) != null) return true;
            var weapon = __instance.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null
                || weapon.m_shared.m_skillType != Skills.SkillType.Unarmed) return true;

            __result = false;
            return false;
        }
    }

    // After sync: hold the current combo clip until its hit window, then let it end.
    [HarmonyPatch(typeof(ZSyncAnimation), "SyncParameters")]
    internal static class ComboUpdatePatch
    {
        private const float ThrowFallbackSeconds = 1.6f;

        /// <summary>
        /// Order matters. Stale triggers are cleared before Track reads the clip, and clip
        /// preloading happens only when Track reports no combo holding (-1).
        /// </summary>
        private static void Postfix(ZSyncAnimation __instance)
        {
            GameObject item = SpearFlip.RightItemOf(__instance);
            FlipMark mark = item != null ? item.GetComponent<FlipMark>() : null;
            ComboState st = __instance.GetComponent<ComboState>();

            if (st != null && st.Pending.Count > 0) ClearStale(__instance, st);
            int holding = Track(__instance, st);
            GuardCombo.KeepQueuedClick(st, __instance);
            GuardCombo.SuppressBlockPose(__instance, st);
            GuardCombo.SnapToBlockOnPress(__instance, st, item, mark, holding);
            FireThrowIfDue(__instance, st);
            if (holding < 0) PreloadClips(__instance, st);

            if (mark != null && Plugin.Flip.Value)
            {
                // The spear re-flips only with no combo holding and once ReflipAt has passed.
                if (!mark.Flipped && holding < 0 && Time.time > mark.ReflipAt)
                {
                    mark.Flipped = true;
                    SpearFlip.ApplyPose(item, mark, -1);
                }
                else if (holding >= 0 || mark.PoseActive)
                    SpearFlip.ApplyPose(item, mark, holding);
            }
        }

        // Keep the clip set matching the combo spear, block state and left hand
        // while no combo is running.
        private static void PreloadClips(ZSyncAnimation zanim, ComboState st)
        {
            if (Refs.AnimatorOf == null) return;
            if (!Combo.IsComboSpear(TriggerPatch.RightWeapon(zanim))) return;
            Humanoid humanoid = zanim.GetComponent<Humanoid>();
            if (humanoid == null) return;

            bool guard;
            if (!Plugin.DefenceCombo.Value)
                guard = false;
            else if (humanoid == Player.m_localPlayer && Refs.Blocking != null)
                guard = (Refs.Blocking.GetValue(humanoid) is bool blocking && blocking)
                    || GuardCombo.BlockButtonHeld();
            else
                guard = humanoid.IsBlocking();
            bool leftEmpty = TriggerPatch.LeftHandEmpty(zanim);
            bool leftTorch = TriggerPatch.LeftHandTorch(zanim);
            // Bitmask of the clip variant. Example: guard with an empty left hand gives 1|2 = 3.
            int set = (guard ? 1 : 0) | (leftEmpty ? 2 : 0) | (leftTorch ? 4 : 0);
            if (st == null) st = zanim.gameObject.AddComponent<ComboState>();
            // Nothing to apply while a combo is running: its own calls hold the clips.
            if (Time.time < st.LastActive + 0.3f) return;
            if (st.PreloadedSet == set)
            {
                // With the set unchanged, the clips are re-checked only at intervals and
                // re-applied only if InPlace finds them gone.
                if (!ClipSetCheck.Due(Time.time, st.SetCheckedAt)) return;
                st.SetCheckedAt = Time.time;
                if (CustomClips.InPlace(Refs.AnimatorOf(zanim))) return;   // refresh found the clips loaded
            }
            st.PreloadedSet = set;
            CustomClips.Apply(Refs.AnimatorOf(zanim), true, leftEmpty, false, leftTorch, guard);
        }

        // Fallback release of the jump-back throw: if the spear has not left by the
        // fallback time, fire the captured attack's projectile ourselves.
        private static void FireThrowIfDue(ZSyncAnimation zanim, ComboState st)
        {
            if (st == null || st.ThrowAt <= 0f || st.ThrowFired) return;   // off / already fired

            // Captures the spear_throw attack while waiting, so the fallback has an attack to
            // fire.
            if (st.PendingThrow == null && Refs.CurrentAttack != null)
            {
                var humanoidForAtk = zanim.GetComponent<Humanoid>();
                if (humanoidForAtk != null)
                {
                    var captured = Refs.CurrentAttack.GetValue(humanoidForAtk) as Attack;
                    if (captured != null && captured.m_attackAnimation == Plugin.ThrowTrigger)
                        st.PendingThrow = captured;
                }
            }

            // Fallback fires at ThrowAt + 1.6 s.
            if (Time.time < st.ThrowAt + ThrowFallbackSeconds) return;

            st.ThrowFired = true;   // once only: never re-arm
            Attack atk = st.PendingThrow;
            st.PendingThrow = null;
            if (atk == null || Refs.FireProjectileBurst == null)
            {
                Plugin.Log.LogError("Jump-back throw: no attack captured, spear not released.");
                return;
            }
            // Skips when the game already released this attack's projectile, so only one spear
            // leaves.
            if (GameThrowWatch.FiredSince(atk, st.ThrowAt))
            {
                Plugin.Log.LogDebug("Jump-back throw: spear released by its own trigger at the throwing motion (no duplicate).");
                return;
            }
            try
            {
                Refs.FireProjectileBurst.Invoke(atk, null);
                Plugin.Log.LogWarning($"Jump-back throw: its trigger never arrived - fallback release from '{atk.m_attackAnimation}'.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Could not fire the throw projectile: {e.GetType().Name}: {e.Message}");
            }
        }

        // Guard hits freeze on their last frame for the configured hold time.
        private static float HoldGuardPose(ComboState st, Animator anim, float playSpeed)
        {
            float hold = Plugin.GuardHold.Value;
            if (!st.Guard || hold <= 0f)
            {
                st.GuardHolding = false;
                return playSpeed;
            }
            // Freezes once per hit, when the clip reaches 97 %. GuardHoldDone stops it from
            // re-arming.
            if (!st.GuardHolding && !st.GuardHoldDone
                && anim.GetCurrentAnimatorStateInfo(0).normalizedTime >= 0.97f)
            {
                st.GuardHolding = true;
                st.GuardHoldFrom = Time.time;
            }
            if (st.GuardHolding)
            {
                // A near-zero speed holds the last frame for the configured hold time.
                if (Time.time - st.GuardHoldFrom < hold) return 0.0001f;
                st.GuardHolding = false;
                st.GuardHoldDone = true;
            }
            return playSpeed;
        }

        // Horizontal pose until its hit window ends; then idle waits for the next one.
        private static int Track(ZSyncAnimation zanim, ComboState st)
        {
            // Returns the held level, or -1 when nothing is held.
            if (st == null) return -1;
            // The plain throws are paced on their own.
            if (st.Level < 0 && PlainThrowPace(zanim, st)) return -1;
            if (st.Level < 0) { RestoreAnimSpeed(zanim, st); return -1; }
            if (Time.time > st.ExpireAt)
            {
                if (st.Clip == null && zanim.GetComponent<Player>() != Player.m_localPlayer)
                    Plugin.Log.LogDebug($"[MP] {zanim.name} hit {st.Level + 1}{(st.Guard ? " (defence)" : "")} never played (its clip did not show up)");
                st.Level = -1; RestoreAnimSpeed(zanim, st); return -1;
            }
            // CaptureAt sits 50 ms after the trigger (the log subtracts 0.05). Until then the
            // level is only reported.
            if (Time.time < st.CaptureAt || Refs.AnimatorOf == null) return st.Level;

            Animator anim = Refs.AnimatorOf(zanim);
            if (anim == null) return st.Level;

            string current = TopClip(anim.GetCurrentAnimatorClipInfo(0));
            // Also read the clip we are blending INTO, so we hold the pose across crossfades.
            string next = anim.IsInTransition(0) ? TopClip(anim.GetNextAnimatorClipInfo(0)) : null;
            if (st.Clip == null)
            {
                // The override may be playing already or be the blend target.
                string detect = next != null && IsOwnClip(st, next) ? next
                    : current != null && IsOwnClip(st, current) ? current : null;
                if (detect == null) return st.Level;

                st.Clip = detect;
                // Orphans are dropped once the fresh combo's clip is actually seen.
                if (TriggerHygiene.StartsFresh(st.Level)) DropOrphans(zanim, anim, st);
                if (zanim.GetComponent<Player>() != Player.m_localPlayer)
                    Plugin.Log.LogDebug($"[MP] {zanim.name} plays {detect} {Time.time - (st.CaptureAt - 0.05f):0.00} s after its trigger");
            }

            // Hold the pose while our clip is current or the transition target.
            if (current == st.Clip || next == st.Clip)
            {
                // Level indexes HitSpeed directly, so it must be in that array's range here.
                anim.speed = HoldGuardPose(st, anim, Plugin.HitSpeed[st.Level].Value);
                st.SpeedSet = true;
                st.LastActive = Time.time;
                // Exiting is true only while our clip is current and blending out to another clip.
                st.Exiting = current == st.Clip && next != null && next != st.Clip;  // only the BACK end overlaps another block
                return st.Level;
            }

            st.Level = -1;          // the clip ended - release the pose (idle waits until attacking resumes)
            RestoreAnimSpeed(zanim, st);
            return -1;
        }

        // False = no plain throw of OURS on screen: hand the track back.
        private static bool PlainThrowPace(ZSyncAnimation zanim, ComboState st)
        {
            Animator anim = Refs.AnimatorOf != null ? Refs.AnimatorOf(zanim) : null;
            float secs = SpearFlip.PlainThrowTime(anim);
            if (secs < 0f)
            {
                if (st.PlainThrowAt <= 0f) return false;
                // Grace while the game swaps into the clip; anything still not
                // entered after 300 ms was never our clip.
                if (st.PlainPhase == 0 && Time.time - st.PlainThrowAt < SpearFlip.PlainArmSeconds) return true;
                if (st.PlainPhase > 0)
                    Plugin.Log.LogDebug($"[H1] {zanim.name}: over {Time.time - st.PlainThrowAt:0.00} s after the press");
                // Any value at or below 0 marks the pace as off.
                st.PlainThrowAt = -10f;
                st.PlainPhase = 0;
                return false;
            }

            // The phase follows the clip time; a lower phase re-anchors the press.
            int phase = secs >= SpearFlip.PlainReleaseAt ? 4 : secs >= SpearFlip.PlainTurnEnd ? 3 : secs >= SpearFlip.PlainTurnStart ? 2 : 1;
            if (st.PlainThrowAt <= 0f || phase < st.PlainPhase)
            {
                if (st.PlainThrowAt <= 0f)
                    Plugin.Log.LogDebug($"[H1] {zanim.name}: throw clip on screen without a marked press, paced from clip {secs:0.00} s");
                st.PlainThrowAt = Time.time;
                st.PlainPhase = 0;
            }
            if (phase > st.PlainPhase)
            {
                string why = phase == 4 ? "release" : phase == 3 ? "catch" : phase == 2 ? "toss" : "clip on screen";
                Plugin.Log.LogDebug($"[H1] {zanim.name}: {why} at clip {secs:0.00} s, {Time.time - st.PlainThrowAt:0.00} s after the press");
                st.PlainPhase = phase;
                if (phase == 4) NoKickAfterThrow.Released(st);   // the spear left the hand: kicks again
            }

            anim.speed = SpearFlip.PlainThrowSpeedAt(secs);
            st.SpeedSet = true;
            return true;
        }

        private static void RestoreAnimSpeed(ZSyncAnimation zanim, ComboState st)
        {
            if (st == null || !st.SpeedSet || Refs.AnimatorOf == null) return;
            st.SpeedSet = false;
            Animator anim = Refs.AnimatorOf(zanim);
            // Writes only when the speed actually differs from 1.
            if (anim != null && !Mathf.Approximately(anim.speed, 1f)) anim.speed = 1f;
        }

        private static bool IsOwnClip(ComboState st, string clip)
        {
            // Guard clips have no blade-free variant. An empty primary name matches any clip.
            int lv = Mathf.Clamp(st.Level, 0, 2);
            string primary = st.Guard ? Plugin.GuardClip[lv].Value : Plugin.HitCustomClip[lv].Value;
            string free = st.Guard ? null : Plugin.HitCustomClipFree[lv].Value;  // blade-free variant: our clip too
            return string.IsNullOrEmpty(primary) || clip.StartsWith(primary, StringComparison.Ordinal)
                || (!string.IsNullOrEmpty(free) && clip.StartsWith(free, StringComparison.Ordinal));
        }

        // Drop pending triggers that were already consumed, and reset the stale ones
        // on the animator.
        private static void ClearStale(ZSyncAnimation zanim, ComboState st)
        {
            Animator anim = Refs.AnimatorOf != null ? Refs.AnimatorOf(zanim) : null;
            if (anim == null) return;

            bool ownShowing = OwnClipPlaying(anim);
            scratch.Clear();
            foreach (KeyValuePair<string, float> p in st.Pending)
            {
                // A trigger that reads false was already consumed by the animator.
                if (!anim.GetBool(p.Key)) { scratch.Add(p.Key); continue; }              // already cleared
                if (TriggerHygiene.IsStale(Time.time - p.Value, ownShowing))
                {
                    anim.ResetTrigger(p.Key);
                    scratch.Add(p.Key);
                    Plugin.Log.LogDebug($"[MP] stale trigger '{p.Key}' cleared on {zanim.name} after {Time.time - p.Value:0.00} s");
                }
            }
            foreach (string key in scratch) { st.Pending.Remove(key); st.PendingCombo.Remove(key); }
        }

        // Pending triggers that belong to an earlier combo are cleared on the ANIMATOR
        // and forgotten.
        private static void DropOrphans(ZSyncAnimation zanim, Animator anim, ComboState st)
        {
            scratch.Clear();
            foreach (KeyValuePair<string, int> p in st.PendingCombo)
                if (TriggerHygiene.IsOrphan(p.Value, st.ComboId, true)) scratch.Add(p.Key);
            foreach (string key in scratch)
            {
                if (anim.GetBool(key)) anim.ResetTrigger(key);
                st.Pending.Remove(key);
                st.PendingCombo.Remove(key);
                Plugin.Log.LogDebug($"[MP] orphan trigger '{key}' from an earlier combo cleared on {zanim.name}");
            }
        }

        // Every clip a combo of ours can be playing, primary and blade-free, every level.
        private static string[] ownClips;

        /// <summary>
        /// Built once on first call and reused afterwards.
        /// </summary>
        private static string[] OwnClips()
        {
            if (ownClips != null) return ownClips;
            var list = new List<string>();
            for (int i = 0; i < 3; i++)
            {
                list.Add(Plugin.HitCustomClip[i].Value);
                list.Add(Plugin.HitCustomClipFree[i].Value);
                list.Add(Plugin.GuardClip[i].Value);
            }
            return ownClips = list.ToArray();
        }

        // Is our own combo clip what this animator is playing right NOW - in the state
        // or blending into one that is?
        internal static bool OwnClipPlaying(Animator anim)
        {
            string[] own = OwnClips();
            return TriggerHygiene.IsOwnClip(TopClip(anim.GetCurrentAnimatorClipInfo(0)), own)
                || (anim.IsInTransition(0)
                    && TriggerHygiene.IsOwnClip(TopClip(anim.GetNextAnimatorClipInfo(0)), own));
        }

        /// <summary>
        /// The clip with the highest weight wins, and the first one wins a tie. Returns null for an
        /// empty array.
        /// </summary>
        private static string TopClip(AnimatorClipInfo[] infos)
        {
            string best = null;
            float bestW = -1f;
            foreach (AnimatorClipInfo c in infos)
            {
                if (c.clip != null && c.weight > bestW) { bestW = c.weight; best = c.clip.name; }
            }
            return best;
        }
        /// <summary>
        /// Shared by ClearStale and DropOrphans. Each clears it first, and neither calls the other
        /// while iterating.
        /// </summary>
        private static readonly List<string> scratch = new List<string>();
    }

    // Floating damage numbers show the total damage of the hit being applied.
    internal static class TrueDamage
    {
        /// <summary>
        /// Per thread. ApplyPrefix stores the outer hit in __state and the finalizer restores it,
        /// even when the method throws, so nested applies unwind correctly.
        /// </summary>
        [ThreadStatic] private static HitData current;

        internal static void ApplyPrefix(HitData hit, out HitData __state)
        {
            __state = current;
            current = hit;
        }

        internal static void ApplyFinalizer(HitData __state) { current = __state; }

        internal static void ShowTextPrefix(ref float dmg)
        {
            if (current == null || !Plugin.TrueDamageNumbers.Value) return;
            // Replaces the shown number with the total of the hit being applied.
            dmg = current.GetTotalDamage();
        }
    }
}
