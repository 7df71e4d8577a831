// Stand-in for the Unity engine's animation system (UnityEngine): clips with events, a plain
// state machine (a state per trigger entered from any state, a hold state kept while its bool
// is set, a default state to return to when a clip has played), override controllers, the
// Animator with its parameters, clip infos, humanoid bones and animation jobs, and AssetBundle
// reading the plain-text clip list that stands in for a built bundle here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine.Animations;

namespace UnityEngine
{
    public class AnimationEvent
    {
        public string functionName { get; set; }
        public float time { get; set; }
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
        public AnimationEvent[] events { get; set; } = Array.Empty<AnimationEvent>();
    }

    public enum HumanBodyBones
    {
        Hips, Spine, Chest, UpperChest, RightHand, RightIndexProximal, RightMiddleProximal,
        RightMiddleDistal, RightLittleProximal
    }

    /// <summary>A humanoid avatar: which transform (by name) is which bone.</summary>
    public class Avatar : Object
    {
        internal readonly Dictionary<HumanBodyBones, string> bones;
        /// <summary>
        /// Unity's Avatar has no public constructor and is built through AvatarBuilder; here the
        /// bone-name map is passed in directly.
        /// </summary>
        public Avatar(Dictionary<HumanBodyBones, string> humanBones) { bones = humanBones; }
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public class RuntimeAnimatorController : Object
    {
        public virtual AnimationClip[] animationClips => Array.Empty<AnimationClip>();
    }

    public class AnimatorState
    {
        public string name;
        public AnimationClip motion;
        public bool loop;
        /// <summary>The trigger that enters this state from any state.</summary>
        public string trigger;
        /// <summary>A hold state: entered from the default state while this bool is set, left when it clears.</summary>
        public string whileBool;
    }

    /// <summary>A controller asset: one layer of states and its parameters; the first state is the default.</summary>
    public class AnimatorController : RuntimeAnimatorController
    {
        public readonly List<AnimatorState> states = new List<AnimatorState>();
        public readonly List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();

        public override AnimationClip[] animationClips
        {
            get
            {
                var list = new List<AnimationClip>();
                foreach (var s in states)
                    if (s.motion != null && !list.Contains(s.motion)) list.Add(s.motion);
                return list.ToArray();
            }
        }
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<AnimationClip, AnimationClip> overrides = new Dictionary<AnimationClip, AnimationClip>();

        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        private AnimationClip[] Originals => runtimeAnimatorController != null ? runtimeAnimatorController.animationClips : Array.Empty<AnimationClip>();

        public override AnimationClip[] animationClips => Array.ConvertAll(Originals, Resolve);

        /// <summary>The clip that plays for the original: its override, else the original.</summary>
        internal AnimationClip Resolve(AnimationClip original)
        {
            if (runtimeAnimatorController is AnimatorOverrideController inner) original = inner.Resolve(original);
            return original != null && overrides.TryGetValue(original, out var o) && o != null ? o : original;
        }

        public AnimationClip this[string name]
        {
            get { var o = Array.Find(Originals, c => c.name == name); return o != null ? Resolve(o) : null; }
            set { var o = Array.Find(Originals, c => c.name == name); if (o != null) overrides[o] = value; }
        }

        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> into)
        {
            into.Clear();
            foreach (var o in Originals)
                into.Add(new KeyValuePair<AnimationClip, AnimationClip>(o, overrides.TryGetValue(o, out var c) ? c : null));
        }

        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> list)
        {
            foreach (var p in list)
                if (p.Key != null) overrides[p.Key] = p.Value;
        }
    }

    public class Animator : Behaviour
    {
        internal static readonly List<Animator> all = new List<Animator>();
        private const float TransitionTime = 0.1f;

        private RuntimeAnimatorController controller;
        private AnimatorController machine;
        private readonly Dictionary<int, AnimatorControllerParameter> paramOf = new Dictionary<int, AnimatorControllerParameter>();
        private readonly Dictionary<int, float> values = new Dictionary<int, float>();
        private readonly List<float> layerWeights = new List<float> { 1f };
        private readonly List<(Transform bone, Quaternion rest)> bound = new List<(Transform, Quaternion)>();
        internal readonly List<Playables.PlayableGraph> graphs = new List<Playables.PlayableGraph>();
        private AnimatorState state;
        private float stateTime;

        public Animator() { all.Add(this); }

        public float speed { get; set; } = 1f;
        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null;
        /// <summary>
        /// There is always one layer here, while Unity reports as many layers as the controller
        /// defines.
        /// </summary>
        public int layerCount => 1;

        public static int StringToHash(string name)
        {
            // FNV-1a: stable across runs.
            unchecked
            {
                // These hashes differ from Unity's, so they match only other hashes made by this
                // stub.
                uint h = 2166136261;
                foreach (char c in name) { h ^= c; h *= 16777619; }
                return (int)h;
            }
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set
            {
                // A new controller restarts the state machine with default parameters.
                controller = value;
                machine = Machine(value);
                paramOf.Clear();
                values.Clear();
                if (machine != null)
                    foreach (var p in machine.parameters) { paramOf[p.nameHash] = p; values[p.nameHash] = 0f; }
                Enter(machine != null && machine.states.Count > 0 ? machine.states[0] : null);
            }
        }

        private static AnimatorController Machine(RuntimeAnimatorController c)
            => c is AnimatorOverrideController o ? Machine(o.runtimeAnimatorController) : c as AnimatorController;

        public AnimatorControllerParameter[] parameters => machine != null ? machine.parameters.ToArray() : Array.Empty<AnimatorControllerParameter>();

        private void Set(int hash, float v, AnimatorControllerParameterType type)
        {
            // An unknown name or a type mismatch is ignored silently here, while Unity logs a
            // warning for a parameter that does not exist.
            if (paramOf.TryGetValue(hash, out var p) && p.type == type) values[hash] = v;
        }

        private float Get(int hash) => values.TryGetValue(hash, out var v) ? v : 0f;

        public void SetTrigger(string name) => Set(StringToHash(name), 1f, AnimatorControllerParameterType.Trigger);
        public void ResetTrigger(string name) => Set(StringToHash(name), 0f, AnimatorControllerParameterType.Trigger);
        public void SetBool(int id, bool v) => Set(id, v ? 1f : 0f, AnimatorControllerParameterType.Bool);
        public bool GetBool(int id) => Get(id) != 0f;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public void SetFloat(int id, float v) => Set(id, v, AnimatorControllerParameterType.Float);
        public float GetFloat(int id) => Get(id);
        public void SetInteger(int id, int v) => Set(id, v, AnimatorControllerParameterType.Int);
        public int GetInteger(int id) => (int)Get(id);

        /// <summary>
        /// The weight is only stored and changes nothing in playback, unlike Unity's layer
        /// blending; any layer but 0 is out of range of the list.
        /// </summary>
        public float GetLayerWeight(int layer) => layerWeights[layer];
        public void SetLayerWeight(int layer, float w) => layerWeights[layer] = w;

        // State changes are immediate here, so no layer is ever in a transition.
        public bool IsInTransition(int layer) => false;

        private AnimationClip Clip
            => state?.motion == null ? null : controller is AnimatorOverrideController o ? o.Resolve(state.motion) : state.motion;

        /// <summary>
        /// The layer argument is ignored, because this stub keeps one state for all layers.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer)
        {
            if (state == null) return default;
            float len = Clip != null ? Clip.length : 0f;
            return new AnimatorStateInfo
            {
                fullPathHash = StringToHash("Base Layer." + state.name), shortNameHash = StringToHash(state.name),
                normalizedTime = len > 0f ? stateTime / len : 0f, length = len,
            };
        }

        /// <summary>
        /// This is always empty, since no transition ever runs; Unity returns the target state
        /// while a transition is in progress.
        /// </summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => default;

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layer)
            => Clip == null ? Array.Empty<AnimatorClipInfo>() : new[] { new AnimatorClipInfo { clip = Clip, weight = 1f } };

        public void GetCurrentAnimatorClipInfo(int layer, List<AnimatorClipInfo> into)
        {
            into.Clear();
            into.AddRange(GetCurrentAnimatorClipInfo(layer));
        }

        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layer) => Array.Empty<AnimatorClipInfo>();
        public void GetNextAnimatorClipInfo(int layer, List<AnimatorClipInfo> into) => into.Clear();

        private AnimatorState Find(int hash)
            => machine?.states.Find(s => StringToHash(s.name) == hash || StringToHash("Base Layer." + s.name) == hash);

        public bool HasState(int layer, int stateId) => Find(stateId) != null;

        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            var s = Find(stateNameHash);
            // An unknown hash leaves the state unchanged; Unity does the same but also logs a
            // warning that the state could not be found.
            if (s == null) return;
            Enter(s);
            if (!float.IsNegativeInfinity(normalizedTime) && Clip != null) stateTime = normalizedTime * Clip.length;
        }

        // Transitions are immediate, so a cross-fade is a cut here.
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1) => Play(stateHashName, layer, 0f);

        private void Enter(AnimatorState s)
        {
            state = s;
            stateTime = 0f;
        }

        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            if (avatar == null || !avatar.bones.TryGetValue(bone, out var boneName)) return null;
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name == boneName) return t;
            return null;
        }

        /// <summary>Binds a transform for animation jobs; the animator writes its rest pose each update.</summary>
        public TransformStreamHandle BindStreamTransform(Transform t)
        {
            if (!bound.Exists(b => b.bone == t)) bound.Add((t, t.localRotation));
            return new TransformStreamHandle { transform = t };
        }

        /// <summary>One animator update: clip time at speed, clip events, state changes, the pose, then the jobs.</summary>
        public void Update(float deltaTime)
        {
            if (machine == null || state == null) return;
            var playing = state;
            var clip = Clip;
            float before = stateTime;
            // Time is never wrapped, so a looping clip's events fire only on its first pass, while
            // Unity fires them on every loop; a negative speed fires none.
            stateTime += deltaTime * speed;
            if (clip != null)
                foreach (var e in clip.events)
                    if (state == playing && e.time > before && e.time <= stateTime)
                        foreach (var c in gameObject.components.ToArray())
                            if (c is MonoBehaviour mb && !mb.destroyed) EngineLoop.Call(mb, e.functionName);

            if (state == playing)
            {
                var hold = machine.states.Find(s => s.whileBool != null && GetBool(s.whileBool));
                if (!state.loop && clip != null && stateTime >= clip.length) Enter(hold ?? machine.states[0]);
                else if (state.whileBool != null && !GetBool(state.whileBool)) Enter(machine.states[0]);
                else if (state == machine.states[0] && hold != null) Enter(hold);
            }
            // A state entered by a trigger finishes its transition in before another trigger can take over.
            foreach (var s in machine.states)
                if (s.trigger != null && GetBool(s.trigger) && (state.trigger == null || stateTime >= TransitionTime))
                {
                    Set(StringToHash(s.trigger), 0f, AnimatorControllerParameterType.Trigger);
                    Enter(s);
                    break;
                }

            foreach (var (bone, rest) in bound) bone.localRotation = rest;
            graphs.RemoveAll(g => !g.IsValid());
            foreach (var g in graphs) g.Evaluate(this);
        }

        internal override void OnDestroyed()
        {
            all.Remove(this);
            base.OnDestroyed();
        }
    }

    /// <summary>Reads the plain-text clip list (NAME LENGTH [EVENT@TIME ...], '#' comments) that stands in for a built bundle.</summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();

        public static AssetBundle LoadFromFile(string path)
        {
            try { return Parse(File.ReadAllText(path)); }
            catch (Exception) { return null; }
        }

        public static AssetBundle LoadFromStream(Stream stream)
        {
            try { return Parse(new StreamReader(stream).ReadToEnd()); }
            catch (Exception) { return null; }
        }

        private static AssetBundle Parse(string text)
        {
            var bundle = new AssetBundle();
            foreach (var raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var events = new List<AnimationEvent>();
                for (int i = 2; i < parts.Length; i++)
                {
                    var ev = parts[i].Split('@');
                    events.Add(new AnimationEvent { functionName = ev[0], time = float.Parse(ev[1], CultureInfo.InvariantCulture) });
                }
                bundle.clips[parts[0]] = new AnimationClip
                {
                    name = parts[0], length = float.Parse(parts[1], CultureInfo.InvariantCulture), events = events.ToArray(),
                };
            }
            return bundle.clips.Count > 0 ? bundle : null;
        }

        public T LoadAsset<T>(string name) where T : Object
            => clips.TryGetValue(name, out var c) ? c as T : null;
    }
}
