// Stand-in for the Unity engine's playable graphs and animation jobs (UnityEngine.Playables,
// UnityEngine.Animations, UnityEngine.Experimental.Animations): a graph with one animation job
// whose output runs on its Animator's update, after the pose, on transforms bound by
// Animator.BindStreamTransform.
using UnityEngine.Animations;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public struct PlayableGraph
    {
        internal class Data
        {
            public bool playing, destroyed;
            public object job;
            public AnimationScriptPlayable source;
        }

        internal Data data;

        public static PlayableGraph Create(string name) => new PlayableGraph { data = new Data() };
        public bool IsValid() => data != null && !data.destroyed;
        public void Destroy() { if (data != null) data.destroyed = true; }
        public void Play() { if (data != null) data.playing = true; }
        /// <summary>
        /// This stub ignores the mode, unlike Unity, where the mode picks what advances the graph's
        /// time.
        /// </summary>
        public void SetTimeUpdateMode(DirectorUpdateMode mode) { }

        internal void Evaluate(Animator animator)
        {
            if (data.playing && data.source.graph.data == data && data.job is IAnimationJob job)
                job.ProcessAnimation(new AnimationStream { animator = animator });
        }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public interface IAnimationJob
    {
        void ProcessAnimation(AnimationStream stream);
        void ProcessRootMotion(AnimationStream stream);
    }

    public struct AnimationStream
    {
        internal Animator animator;
        public bool isValid => animator != null;
    }

    public struct TransformStreamHandle
    {
        internal Transform transform;
        public bool IsValid(AnimationStream stream) => stream.isValid && transform != null;
        public Quaternion GetRotation(AnimationStream stream) => transform.rotation;
        public void SetRotation(AnimationStream stream, Quaternion rotation) => transform.rotation = rotation;
    }

    public struct AnimationScriptPlayable
    {
        internal PlayableGraph graph;

        public static AnimationScriptPlayable Create<T>(PlayableGraph graph, T jobData, int inputCount = 0)
            where T : struct, IAnimationJob
        {
            // The graph holds a single job, so a second Create replaces the first job, and
            // inputCount is ignored, unlike Unity, where each playable keeps its own job and
            // inputs.
            graph.data.job = jobData;
            return new AnimationScriptPlayable { graph = graph };
        }

        public T GetJobData<T>() where T : struct, IAnimationJob => (T)graph.data.job;
        public void SetJobData<T>(T jobData) where T : struct, IAnimationJob => graph.data.job = jobData;
    }

    public struct AnimationPlayableOutput
    {
        internal PlayableGraph graph;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            target.graphs.Add(graph);
            return new AnimationPlayableOutput { graph = graph };
        }

        public void SetSourcePlayable(AnimationScriptPlayable playable) => graph.data.source = playable;
    }
}

namespace UnityEngine.Experimental.Animations
{
    using UnityEngine.Animations;

    public enum AnimationStreamSource { DefaultValues, PreviousInputs }

    public static class AnimationPlayableOutputExtensions
    {
        /// <summary>
        /// This stub ignores the source, unlike Unity, where it sets what the stream starts from.
        /// </summary>
        public static void SetAnimationStreamSource(this AnimationPlayableOutput output, AnimationStreamSource source) { }
    }
}
