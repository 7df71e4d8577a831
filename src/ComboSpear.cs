/*
 * Turns spear primary attacks into a three-level chain by writing private game fields through
 * reflection, and maps chain trigger names to configured animation triggers. It also lists the
 * game's attack animation names for an ImGui picker and a text dump, and blends a per-frame grip
 * pose on a flipped spear. Refs.Init must run before anything reads the accessors. Any lookup that
 * fails is left null, and later code checks for null to switch that feature off. The animation
 * catalog and the knife-lunge trigger are each worked out once and then cached for the rest of the
 * session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SpearCombo
{
    /// <summary>
    /// Holds accessors to private game fields and one method, all filled by Init; a null accessor
    /// means its feature is off.
    /// </summary>
    internal static class Refs
    {
        internal static AccessTools.FieldRef<Attack, int> ChainLevels;
        internal static AccessTools.FieldRef<Attack, float> LastChainDamage;
        internal static AccessTools.FieldRef<Attack, int> ChainLevel;
        internal static AccessTools.FieldRef<ZSyncAnimation, Animator> AnimatorOf;
        internal static AccessTools.FieldRef<VisEquipment, GameObject> RightItem;
        internal static AccessTools.FieldRef<VisEquipment, int> LeftItemHash;
        internal static AccessTools.FieldRef<VisEquipment, int> RightItemHash;
        internal static System.Reflection.FieldInfo SecondaryAttack;
        internal static System.Reflection.FieldInfo CurrentAttack;
        internal static System.Reflection.FieldInfo Zanim;
        internal static System.Reflection.FieldInfo Blocking;
        internal static AccessTools.FieldRef<Humanoid, bool> InternalBlocking;
        internal static AccessTools.FieldRef<Player, float> QueuedAttack;
        internal static AccessTools.FieldRef<Humanoid, float> TimeSinceLastAttack;
        internal static System.Reflection.FieldInfo BlockingAnimHash;
        internal static System.Reflection.MethodInfo FireProjectileBurst;

        /// <summary>
        /// Returns the transform of the nearest Character above t, or the hierarchy root when no
        /// Character is found.
        /// </summary>
        internal static Transform CharacterRoot(Transform t)
        {
            var c = t.GetComponentInParent<Character>();
            return c != null ? c.transform : t.root;
        }

        /// <summary>
        /// FieldRef lookups go through Get, which logs and returns null on failure. The FieldInfo
        /// and MethodInfo lookups are not checked here, except CurrentAttack and Zanim.
        /// </summary>
        internal static void Init()
        {
            ChainLevels = Get<Attack, int>("m_attackChainLevels");
            LastChainDamage = Get<Attack, float>("m_lastChainDamageMultiplier");
            ChainLevel = Get<Attack, int>("m_currentAttackCainLevel");
            AnimatorOf = Get<ZSyncAnimation, Animator>("m_animator");
            RightItem = Get<VisEquipment, GameObject>("m_rightItemInstance");
            LeftItemHash = Get<VisEquipment, int>("m_currentLeftItemHash");
            RightItemHash = Get<VisEquipment, int>("m_currentRightItemHash");
            SecondaryAttack = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_secondaryAttack");
            CurrentAttack = AccessTools.Field(typeof(Humanoid), "m_currentAttack");
            Zanim = AccessTools.Field(typeof(Character), "m_zanim");
            Blocking = AccessTools.Field(typeof(Character), "m_blocking");
            InternalBlocking = Get<Humanoid, bool>("m_internalBlockingState");
            QueuedAttack = Get<Player, float>("m_queuedAttackTimer");
            TimeSinceLastAttack = Get<Humanoid, float>("m_timeSinceLastAttack");
            BlockingAnimHash = AccessTools.Field(typeof(Humanoid), "s_blocking");
            FireProjectileBurst = AccessTools.Method(typeof(Attack), "FireProjectileBurst");
            if (CurrentAttack == null || Zanim == null)
                Plugin.Log.LogError("m_currentAttack / m_zanim not found; cancelling the lunge is off.");
        }

        /// <summary>
        /// Catches the exception FieldRefAccess throws for a missing or mismatched field, so one
        /// bad name does not stop the rest of Init.
        /// </summary>
        private static AccessTools.FieldRef<T, F> Get<T, F>(string field) where T : class
        {
            try { return AccessTools.FieldRefAccess<T, F>(field); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Field " + typeof(T).Name + "." + field + " not found (" + e.GetType().Name
                    + "); that feature is off.");
                return null;
            }
        }

        /// <summary>
        /// Treats an attack as single-hit (1) when the chain-level field could not be read.
        /// </summary>
        internal static int Levels(Attack a) { return ChainLevels != null ? ChainLevels(a) : 1; }
    }

    internal static class Combo
    {
        /// <summary>
        /// Set on the first LungeTrigger call that gets past the cache check, whether a knife was
        /// found or the fallback was used; nothing in this class clears it.
        /// </summary>
        static string resolvedLunge;

        /// <summary>
        /// Accepts both the vanilla poke and the rewritten trigger, so the check matches spears
        /// before and after Apply.
        /// </summary>
        internal static bool IsComboSpear(ItemDrop.ItemData.SharedData s)
        {
            return s != null && s.m_skillType == Skills.SkillType.Spears && s.m_attack != null
                && (s.m_attack.m_attackAnimation == Plugin.VanillaPoke
                 || s.m_attack.m_attackAnimation == Plugin.ComboTrigger);
        }

        internal static ItemDrop.ItemData.SharedData SharedOf(GameObject go)
        {
            // The Unity truthiness test on go also treats a destroyed object as missing.
            var d = go ? go.GetComponent<ItemDrop>() : null;
            return d != null ? d.m_itemData?.m_shared : null;
        }

        internal static ItemDrop.ItemData.SharedData SharedFromHash(int hash)
        {
            // A hash of 0 means no item, and there is nothing to look up before ObjectDB exists.
            if (hash == 0 || ObjectDB.instance == null) return null;
            return SharedOf(ObjectDB.instance.GetItemPrefab(hash));
        }

        // Rewrite one spear. Idempotent.
        internal static void Apply(ItemDrop.ItemData.SharedData s)
        {
            // Only spear items with a primary attack are touched.
            if (s == null || s.m_skillType != Skills.SkillType.Spears || s.m_attack == null) return;
            var a = s.m_attack;
            // This check makes Apply idempotent: after the first run the animation is
            // ComboTrigger, so later calls return here. Without ChainLevels the rewrite is
            // skipped, because the chain count is required.
            if (a.m_attackAnimation != Plugin.VanillaPoke || Refs.ChainLevels == null) return;
            a.m_attackAnimation = Plugin.ComboTrigger;
            // Three levels match MapTrigger, which clamps levels to 0..2 and so selects
            // Hit[0]..Hit[2].
            Refs.ChainLevels(a) = 3;
            // The previous value is kept only for the log line below.
            var oldReset = a.m_resetChainIfHit;
            a.m_resetChainIfHit = DestructibleType.None;
            if (Refs.LastChainDamage != null)
                Refs.LastChainDamage(a) = Plugin.LastHitDamage.Value;
            // Range comes from config; height, angle, ray width and vertical angle are fixed
            // overrides.
            a.m_attackRange = Plugin.Range.Value;
            a.m_attackHeight = 1f;
            a.m_attackAngle = 30f;
            a.m_attackRayWidth = 0.4f;
            a.m_maxYAngle = 40f;
            if (Plugin.JumpBackThrow.Value)
            {
                // SecondaryAttack may be null if its lookup failed, and then the secondary attack
                // is left alone.
                var sec = Refs.SecondaryAttack?.GetValue(s) as Attack;
                if (sec != null) sec.m_damageMultiplier = 1f;
            }
            Plugin.Log.LogInfo("Combo applied to " + s.m_name + " (chain reset-if-hit " + oldReset + " -> None).");
        }

        internal static string MapTrigger(string name, out int level)
        {
            return MapTrigger(name, Plugin.ComboTrigger, out level);
        }

        /// <summary>
        /// Reads the text after the first prefix.Length characters as the level; whether name
        /// actually starts with prefix is not checked. With prefix "P": "P1" gives 1, "P7" is
        /// clamped to 2, and "P" or "Px" gives 0, because a failed TryParse leaves level at 0.
        /// </summary>
        internal static string MapTrigger(string name, string prefix, out int level)
        {
            level = 0;
            if (name.Length > prefix.Length)
                int.TryParse(name.Substring(prefix.Length), out level);
            level = Mathf.Clamp(level, 0, 2);
            return Resolve(Plugin.Hit[level].Value);
        }

        internal static string Resolve(string configured)
        {
            // KnifeLunge is a sentinel choice replaced by the detected knife trigger; any other
            // configured string is returned unchanged.
            return configured == Plugin.KnifeLunge ? LungeTrigger() : configured;
        }

        /// <summary>
        /// Scans items in ObjectDB order and uses the first knife whose primary attack has at least
        /// three levels. The trigger is the animation plus the last index: a three-level
        /// "knife_stab" gives "knife_stab2".
        /// </summary>
        static string LungeTrigger()
        {
            if (resolvedLunge != null) return resolvedLunge;
            if (ObjectDB.instance != null && Refs.ChainLevels != null)
            {
                foreach (var prefab in ObjectDB.instance.m_items)
                {
                    var s = SharedOf(prefab);
                    if (s == null || s.m_skillType != Skills.SkillType.Knives || s.m_attack == null) continue;
                    int n = Refs.Levels(s.m_attack);
                    if (n >= 3 && !string.IsNullOrEmpty(s.m_attack.m_attackAnimation))
                    {
                        resolvedLunge = s.m_attack.m_attackAnimation + (n - 1);
                        Plugin.Log.LogInfo("knife-lunge = '" + resolvedLunge + "' (from " + prefab.name + ").");
                        return resolvedLunge;
                    }
                }
            }
            // Reached when ObjectDB is not loaded, ChainLevels is unreadable or no knife
            // qualifies. This guess is cached the same way as a found value.
            resolvedLunge = "knife_stab2";
            Plugin.Log.LogWarning("Could not read the knife combo; guessing '" + resolvedLunge
                + "'. Pick the lunge from the list if it does nothing.");
            return resolvedLunge;
        }
    }

    // Every attack animation pick option.
    internal class AnimOption { public string Trigger; public string Label; }

    /// <summary>
    /// Lists attack triggers of craftable player weapons. It is built once, and KnifeLunge is
    /// always the first entry.
    /// </summary>
    internal static class AnimationCatalog
    {
        // Item types that attack from a player's hand.
        static readonly HashSet<string> PlayerItemTypes = new HashSet<string>
            { "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft", "Bow", "Torch", "Tool" };

        static List<AnimOption> cache;

        /// <summary>
        /// Returns null, without caching, until ObjectDB has recipes, so callers can try again
        /// after a world loads. The first full build is then kept.
        /// </summary>
        internal static List<AnimOption> Get()
        {
            if (cache != null) return cache;
            if (ObjectDB.instance == null || ObjectDB.instance.m_recipes == null
                || ObjectDB.instance.m_recipes.Count == 0)
                return null;

            // A set of items that some recipe produces; items in m_items are kept only if their
            // SharedData is in this set.
            var craftables = new HashSet<ItemDrop.ItemData.SharedData>();
            foreach (var r in ObjectDB.instance.m_recipes)
            {
                var s = r && r.m_item ? r.m_item.m_itemData?.m_shared : null;
                if (s != null) craftables.Add(s);
            }

            // Seeding with KnifeLunge stops a real attack from duplicating the fixed first entry.
            // Deduplication is by trigger, so the first weapon seen supplies the label.
            var seen = new HashSet<string> { Plugin.KnifeLunge };
            var list = new List<AnimOption>();
            foreach (var go in ObjectDB.instance.m_items)
            {
                var s = Combo.SharedOf(go);
                if (s == null || !craftables.Contains(s)) continue;
                if (!PlayerItemTypes.Contains(s.m_itemType.ToString())) continue;
                string w = Localize(s.m_name);
                AddAttack(list, seen, w, "primary", s.m_attack);
                AddAttack(list, seen, w, "secondary", Refs.SecondaryAttack?.GetValue(s) as Attack);
            }
            // Labels begin with the trigger, so the ordinal sort is mostly by trigger name. The
            // lunge entry is added in front afterwards so it stays on top.
            list.Sort((a, b) => string.CompareOrdinal(a.Label, b.Label));

            var sorted = new List<AnimOption>
            {
                new AnimOption { Trigger = Plugin.KnifeLunge,
                    Label = "knife-lunge   (knife combo finisher, auto-detected)" },
            };
            sorted.AddRange(list);
            cache = sorted;
            return cache;
        }

        static string Localize(string token)
        {
            // Falls back to the raw token when localization is unavailable or throws.
            try { return Localization.instance != null ? Localization.instance.Localize(token) : token; }
            catch { return token; }
        }

        /// <summary>
        /// A single-hit attack adds its root name once. A chain of n adds root0..root(n-1), so a
        /// three-level "swing" gives swing0, swing1, swing2, labelled hit 1/3..3/3. A
        /// combo-rewritten spear is listed once under the vanilla poke name.
        /// </summary>
        static void AddAttack(List<AnimOption> list, HashSet<string> seen, string weapon, string kind, Attack a)
        {
            if (a == null || string.IsNullOrEmpty(a.m_attackAnimation)) return;
            bool combo = a.m_attackAnimation == Plugin.ComboTrigger;
            string root = combo ? Plugin.VanillaPoke : a.m_attackAnimation;
            int n = combo ? 1 : Refs.Levels(a);
            if (n <= 1)
            {
                if (seen.Add(root)) list.Add(new AnimOption { Trigger = root, Label = root + "   (" + weapon + ", " + kind + ")" });
                return;
            }
            for (int i = 0; i < n; i++)
            {
                string t = root + i;
                if (seen.Add(t))
                    list.Add(new AnimOption { Trigger = t,
                        Label = t + "   (" + weapon + ", " + kind + " hit " + (i + 1) + "/" + n + ")" });
            }
        }
    }

    // ImGui pick UI for animation config entries: "<" ">" step buttons, plus a scrollable
    // "list" toggle of every name the game actually has. Entries also accept free text.
    internal static class AnimPicker
    {
        /// <summary>
        /// Per-entry UI state kept across GUI passes: whether the list is open and where it is
        /// scrolled.
        /// </summary>
        static readonly Dictionary<ConfigEntryBase, bool> open = new Dictionary<ConfigEntryBase, bool>();
        static readonly Dictionary<ConfigEntryBase, Vector2> scroll = new Dictionary<ConfigEntryBase, Vector2>();

        /// <summary>
        /// Immediate-mode drawing, run on every GUI pass; the cast assumes the entry holds a
        /// string.
        /// </summary>
        internal static void Draw(ConfigEntryBase entryBase)
        {
            var entry = (ConfigEntry<string>)entryBase;
            var options = AnimationCatalog.Get();
            open.TryGetValue(entryBase, out bool showList);

            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            // The step buttons do nothing until the catalog exists.
            if (GUILayout.Button("<", GUILayout.Width(28)) && options != null) Step(entry, options, -1);
            string edited = GUILayout.TextField(entry.Value, GUILayout.ExpandWidth(true));
            // Free text is accepted as typed, and the entry is assigned only when the text
            // changed.
            if (edited != entry.Value) entry.Value = edited;
            if (GUILayout.Button(">", GUILayout.Width(28)) && options != null) Step(entry, options, 1);
            if (GUILayout.Button(showList ? "Close" : "List", GUILayout.Width(55)))
                open[entryBase] = showList = !showList;
            GUILayout.EndHorizontal();

            if (showList)
            {
                if (options == null)
                {
                    GUILayout.Label("Enter a world first - the list is read from the game.");
                }
                else
                {
                    scroll.TryGetValue(entryBase, out Vector2 pos);
                    // The returned position is stored so scrolling survives to the next pass.
                    scroll[entryBase] = GUILayout.BeginScrollView(pos, GUILayout.Height(260));
                    foreach (var o in options)
                    {
                        if (GUILayout.Button(o.Trigger == entry.Value ? "> " + o.Label : o.Label,
                                GUILayout.ExpandWidth(true)))
                        {
                            // Picking an option sets the value and closes the list.
                            entry.Value = o.Trigger;
                            open[entryBase] = false;
                        }
                    }
                    GUILayout.EndScrollView();
                }
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// A value not in the catalog, such as typed free text, jumps to the first option.
        /// Otherwise the index wraps: +1 from the last goes to 0, and -1 from 0 goes to Count-1,
        /// because adding Count keeps the modulo non-negative.
        /// </summary>
        static void Step(ConfigEntry<string> entry, List<AnimOption> options, int dir)
        {
            int i = options.FindIndex(o => o.Trigger == entry.Value);
            i = i < 0 ? 0 : (i + dir + options.Count) % options.Count;
            entry.Value = options[i].Trigger;
        }
    }

    // Writes the attack animation names and the player's animation clips to a text file.
    internal static class AnimationDump
    {
        /// <summary>
        /// The catalog section is empty if the catalog is not built yet. The clip section appears
        /// only when the animator field is readable. The file is overwritten on each call.
        /// </summary>
        internal static void Write(Player player)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Valheim attack animations (written by Spear Combo). Use these names for Hit1..Hit3.");
            sb.AppendLine();
            sb.AppendLine("== Attacks of player weapons (craftable) ==");
            var options = AnimationCatalog.Get();
            if (options != null)
                foreach (var o in options) sb.AppendLine(o.Label);

            var anim = Refs.AnimatorOf != null ? Refs.AnimatorOf(player.GetComponent<ZSyncAnimation>()) : null;
            if (anim != null && anim.runtimeAnimatorController != null)
            {
                sb.AppendLine();
                sb.AppendLine("== Animation clips in the player controller (for custom-clip replacement later) ==");
                // Ordinal sorted set, so clips with the same name and length appear once.
                var sorted = new SortedSet<string>(StringComparer.Ordinal);
                foreach (var c in anim.runtimeAnimatorController.animationClips)
                    if (c != null) sorted.Add(c.name + "  (" + c.length.ToString("0.00") + "s)");
                foreach (var line in sorted) sb.AppendLine(line);
            }

            var path = Path.Combine(Paths.BepInExRootPath, "SpearCombo-animations.txt");
            File.WriteAllText(path, sb.ToString());
            Plugin.Log.LogInfo("Animation list written to " + path);
        }
    }

    /// <summary>
    /// Per-frame grip and pose driver for a spear marked Flipped. Each LateUpdate chooses one
    /// source for GripW in priority order: a special-attack clip, then the combo level's video
    /// clip, then a guard clip, then a generic fade. Each source ends in ApplyPose.
    /// </summary>
    internal class FlipMark : MonoBehaviour
    {
        public int Level = -1;            // combo level, -1 none
        public bool Flipped;
        public bool Fang;
        public bool PoseActive;
        public float ReflipAt;
        public float GripW = 0f;          // thumb weight, fades in/out
        public float RegripW;             // regrip thumb weight reached this frame
        public bool RegripToss;           // a throw regrip runs
        public float LastTossLog;         // diagnostic sample timer
        public bool AimLock;              // a throw is aiming
        public float LastAimLog;          // diagnostic timer
        public bool RegripJump;           // the jump throw's regrip runs
        public float StraightW;           // guard line fades out once cleared
        public bool TossCaptured;
        public Quaternion TossRot;
        public Vector3 TossPos;
        public bool TossHoldLogged;
        /// <summary>
        /// Looked up from parents on first use, and again while still null.
        /// </summary>
        ComboState state;                 // found on first use
        Humanoid owner;                   // same lookup as state

        /// <summary>
        /// The grip target while guarding in a combo is remaining guard-clip seconds divided by
        /// this, so it drops once less than 0.25 s is left.
        /// </summary>
        const float GuardGripReturn = 0.25f;
        const float VideoGripWait = 0.25f;
        /// <summary>
        /// A step of deltaTime/0.08 moves GripW across its full 0..1 range in 0.08 s.
        /// </summary>
        const float VideoGripCatchUp = 0.08f;
        /// <summary>
        /// Also used as the margin added to LastActive by the throw branches.
        /// </summary>
        const float StraightBlend = 0.1f;

        void LateUpdate()
        {
            // With no flip, the weights are zeroed so a later flip starts from no grip.
            if (!Flipped) { GripW = 0f; StraightW = 0f; return; }
            if (state == null) state = GetComponentInParent<ComboState>();
            if (owner == null) owner = GetComponentInParent<Humanoid>();
            float jumpT = SpearFlip.JumpThrowTime(owner, state);
            if (VideoHit.S3Aims(jumpT))
            {
                // keep the flip alive while the jump throw aims
                state.LastActive = Time.time + StraightBlend;
                state.Exiting = false;
                ReflipAt = Time.time + 0.5f;
            }
            // straight-line weight follows whether a guard clip is shown
            int guardShowIdx = SpearFlip.GuardClipShown(owner, out float guardShownT);
            // StraightW moves fully between 0 and 1 in StraightBlend seconds, toward 1 while a
            // guard clip is shown.
            StraightW = Mathf.MoveTowards(StraightW, guardShowIdx >= 0 ? 1f : 0f, Time.deltaTime / StraightBlend);
            // The jump throw's regrip sets both flags; the plain-throw block below may override
            // them.
            RegripW = VideoHit.S3Regrip(jumpT);
            RegripToss = RegripW > 0f;
            RegripJump = RegripW > 0f;
            LastTossLog = Time.time;
            // plain throw
            float pt = -1f;
            if (state != null)
            {
                pt = SpearFlip.PlainThrowTime(owner);
                // While armed, a queued plain throw counts as time 0 before its clip reports.
                if (pt < 0f && state.PlainThrowAt > 0f && state.PlainPhase == 0 && Time.time - state.PlainThrowAt < SpearFlip.PlainArmSeconds)
                    pt = 0f; // a tap: the throw clip begins on the first update after the queued start was seen
                if (pt >= 0f && pt <= SpearFlip.PlainReleaseAt)
                {
                    // keep the flip alive while the plain throw plays
                    state.LastActive = Time.time + StraightBlend;
                    state.Exiting = false;
                    ReflipAt = Time.time + 0.5f;
                }
            }
            // AimLock holds during the early part of a plain throw or while the jump throw aims.
            AimLock = state != null && ((pt >= 0f && pt < 2.22f) || VideoHit.S3Aims(jumpT));
            // The plain throw supplies the regrip only when the jump throw gave none, and that
            // case clears RegripJump.
            if (RegripW <= 0f && pt >= 0f)
            {
                RegripW = SpearFlip.PlainRegrip(pt);
                RegripToss = RegripW > 0f;
                RegripJump = false;
            }
            // the flip stays on during the combo and shortly after, but not while guarding
            bool active = state != null && !state.Exiting && (state.Level >= 0
                || (!state.Guard && Time.time < state.LastActive + 0.15f));
            float gripTarget = active ? 1f : 0f;                // fades to 0 once the flip ends
            // A guard clip with 0.1 s left gives a target of 0.4, and with 0.25 s or more the
            // target stays 1.
            if (active && state.Guard && state.Level >= 0)      // combo about to exit while guarding: also hurry
                gripTarget = Mathf.Min(gripTarget, SpearFlip.GuardClipRemaining(owner, state.Clip) / GuardGripReturn);
            // This branch runs only when no plain throw is playing or queued.
            if (state != null && state.Special > 0 && pt < 0f && state.PlainThrowAt <= 0f)
            {
                // special attack: follow its clip's grip curve
                string sc = VideoHit.SpecialClip(state.Special);
                float st = sc != null ? SpearFlip.ClipTime(owner, sc) : -1f;
                if (st >= 0f)
                {
                    state.SpecialSeen = true;
                    GripW = Mathf.MoveTowards(GripW, VideoHit.SpecialGrip(state.Special, st),
                        Time.deltaTime / VideoGripCatchUp);
                }
                else if (state.SpecialSeen || Time.time > state.SpecialAt + VideoGripWait + 0.05f)
                    state.Special = 0; // that clip is done
                if (state.Special > 0)
                {
                    // The pose is applied with level -1 while a special attack runs.
                    SpearFlip.ApplyPose(gameObject, this, -1);
                    return;
                }
            }
            string vc = state != null && !state.Guard ? Plugin.VideoClipOf(state.Level) : null;
            if (vc != null && pt < 0f && state.PlainThrowAt <= 0f)
            {
                float vt = SpearFlip.ClipTime(owner, vc);
                // right after the level starts the animator may not report its clip yet
                bool capturing = vt < 0f && state.Clip == null && Time.time < state.CaptureAt + VideoGripWait;
                if (vt >= 0f || capturing)
                {
                    float vg = vt >= 0f ? VideoHit.Grip(state.Level, vt) : -1f;
                    // A negative grip means the current clip has no value yet, so the previous
                    // level's clip is tried.
                    if (vg < 0f)
                    {
                        // still on the previous level's clip
                        string prevVc = Plugin.VideoClipOf(state.Level - 1);
                        float prevT = prevVc != null ? SpearFlip.ClipTime(owner, prevVc) : -1f;
                        if (prevT >= 0f) vg = VideoHit.Grip(state.Level - 1, prevT);
                    }
                    if (vg >= 0f)
                        GripW = Mathf.MoveTowards(GripW, vg, Time.deltaTime / VideoGripCatchUp);
                    SpearFlip.ApplyPose(gameObject, this, state.Level);
                    return;
                }
            }
            string guardClip = state != null && state.Guard ? Plugin.GuardVideoClipOf(state.Level) : null;
            bool chaseGuard = state != null && state.Guard && guardClip != null;
            bool comboHit = state != null && !state.Guard && state.Level >= 0;
            // The guard branch is skipped during combo hits, while exiting and during plain
            // throws.
            if ((guardShowIdx >= 0 || chaseGuard) && state != null && !comboHit && !state.Exiting
                && pt < 0f && state.PlainThrowAt <= 0f)
            {
                bool capturing = guardShowIdx < 0 && state.Clip == null
                    && Time.time < state.CaptureAt + VideoGripWait;
                if (guardShowIdx >= 0 || capturing)
                {
                    if (guardShowIdx >= 0)
                        GripW = Mathf.MoveTowards(GripW, VideoHit.GuardGrip(guardShowIdx, guardShownT),
                            Time.deltaTime / VideoGripCatchUp);
                    SpearFlip.ApplyPose(gameObject, this, state.Level);
                    return;
                }
            }
            // Skips ApplyPose when nothing is left to blend, so clips are left untouched.
            if (GripW == gripTarget && GripW == 0f && RegripW <= 0f && StraightW <= 0f)
                return; // nothing to blend, no regrip thumb, and the line guard is already clear: leave clips untouched
            // while guarding, a lower target is taken at once
            if (state != null && state.Guard && gripTarget < GripW) GripW = gripTarget;
            // The rate comes from config, rising or falling; Max prevents division by zero. With a
            // blend of 0.2 the grip rises fully in 0.2 s.
            float t = Time.deltaTime / Mathf.Max(0.01f, gripTarget > GripW ? Plugin.ComboGripBlend.Value : Plugin.ComboGripOut.Value);
            GripW = Mathf.MoveTowards(GripW, gripTarget, t);
            SpearFlip.ApplyPose(gameObject, this, state != null ? state.Level : -1);
        }
    }
}
