// Stand-in for Unity's animation: clips, controllers (layers, states and parameters the host lays out), override controllers and an Animator that keeps parameters, plays and cross-fades states and advances their time each frame. Nothing is posed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum DurationUnit { Fixed, Normalized }

    public class Motion : Object { }

    public class AnimationClip : Motion
    {
        public float length { get; set; } = 1f;
        public bool isLooping { get; set; }
        public AnimationClip() { name = ""; }
        public AnimationClip(string name, float length, bool loop = false) { this.name = name; this.length = length; isLooping = loop; }
    }

    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;
        public int nameHash => Animator.StringToHash(name);
    }

    public class RuntimeAnimatorController : Object
    {
        // The controller's layout, set up by the host: layers of named states, and parameters.
        public class State
        {
            public string name, tag, layerName;
            public AnimationClip clip;
            public float speed = 1f;
            public string trigger;      // entered from any state when this trigger is set
            public string exitTo;       // cross-faded to when a normalized time of 1 is reached
            public float transition = 0.1f;
            public int fullPathHash => Animator.StringToHash(layerName + "." + name);
            public int shortNameHash => Animator.StringToHash(name);
        }
        public class Layer { public string name; public float defaultWeight; public readonly List<State> states = new(); }

        internal readonly List<Layer> m_layers = new();
        internal readonly List<AnimatorControllerParameter> m_parameters = new();

        public RuntimeAnimatorController() { name = ""; }
        public RuntimeAnimatorController(string name) { this.name = name; }

        internal virtual List<Layer> Layers => m_layers;
        internal virtual List<AnimatorControllerParameter> Parameters => m_parameters;
        internal virtual AnimationClip ClipOf(State s) => s.clip;

        public Layer AddLayer(string name, float defaultWeight = 1f) { var l = new Layer { name = name, defaultWeight = m_layers.Count == 0 ? 1f : defaultWeight }; m_layers.Add(l); return l; }
        public State AddState(int layer, string name, AnimationClip clip = null, string tag = null, float speed = 1f)
        {
            var s = new State { name = name, clip = clip, tag = tag ?? "", speed = speed, layerName = m_layers[layer].name };
            m_layers[layer].states.Add(s); return s;
        }
        public AnimatorControllerParameter AddParameter(string name, AnimatorControllerParameterType type)
        {
            var p = new AnimatorControllerParameter { name = name, type = type }; m_parameters.Add(p); return p;
        }

        public virtual AnimationClip[] animationClips => Layers.SelectMany(l => l.states).Select(ClipOf).Where(c => c is not null).Distinct().ToArray();
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        RuntimeAnimatorController m_controller;
        readonly Dictionary<AnimationClip, AnimationClip> m_overrides = new(ReferenceEqualityComparer.Instance);

        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_controller;
            set { m_controller = value; m_overrides.Clear(); name = value ? value.name : ""; }
        }
        internal override List<Layer> Layers => m_controller ? m_controller.Layers : m_layers;
        internal override List<AnimatorControllerParameter> Parameters => m_controller ? m_controller.Parameters : m_parameters;
        internal override AnimationClip ClipOf(State s)
        {
            var c = m_controller ? m_controller.ClipOf(s) : s.clip;
            return c is not null && m_overrides.TryGetValue(c, out var o) && o ? o : c;
        }
        AnimationClip[] Originals => m_controller ? m_controller.animationClips : Array.Empty<AnimationClip>();

        public AnimationClip this[AnimationClip clip]
        {
            get => clip is not null && m_overrides.TryGetValue(clip, out var o) ? o : null;
            set { if (clip is null) return; if (value is null) m_overrides.Remove(clip); else m_overrides[clip] = value; }
        }
        public AnimationClip this[string name]
        {
            get { var c = Array.Find(Originals, x => x.name == name); return c is null ? null : this[c]; }
            set { var c = Array.Find(Originals, x => x.name == name); if (c is not null) this[c] = value; }
        }
        public int overridesCount => Originals.Length;
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (var c in Originals) overrides.Add(new(c, this[c]));
        }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            foreach (var kv in overrides) this[kv.Key] = kv.Value;
        }
        public override AnimationClip[] animationClips => Originals.Select(c => this[c] ?? c).ToArray();
    }

    public struct AnimatorStateInfo
    {
        internal int m_FullPath, m_Name, m_Tag;
        internal float m_NormalizedTime, m_Length, m_Speed;
        internal bool m_Loop;
        public int fullPathHash => m_FullPath;
        public int nameHash => m_FullPath;
        public int shortNameHash => m_Name;
        public int tagHash => m_Tag;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;
        public float speed => m_Speed;
        public bool loop => m_Loop;
        public bool IsName(string name) { var h = Animator.StringToHash(name); return h == m_FullPath || h == m_Name; }
    }

    public struct AnimatorTransitionInfo
    {
        internal int m_FullPath, m_Name;
        internal float m_NormalizedTime, m_Duration;
                internal DurationUnit m_DurationUnit;
        public int fullPathHash => m_FullPath;
        public int nameHash => m_Name;
        public float normalizedTime => m_NormalizedTime;
        public float duration => m_Duration;
        public DurationUnit durationUnit => m_DurationUnit;
        public bool IsName(string name) => Animator.StringToHash(name) == m_Name;
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip m_Clip; internal float m_Weight;
        public AnimationClip clip => m_Clip;
        public float weight => m_Weight;
    }

    public class Animator : Behaviour
    {
        internal static readonly List<Animator> s_all = new();
        sealed class LayerState
        {
            public RuntimeAnimatorController.State current, next;
            public float time, nextTime, elapsed, duration;
            public float weight;
        }

        RuntimeAnimatorController m_controller;
        LayerState[] m_state = Array.Empty<LayerState>();
        Dictionary<int, float> m_floats = new();
        Dictionary<int, int> m_ints = new();
        Dictionary<int, bool> m_bools = new();
        public float speed = 1f;
        /// <summary>
        /// The culling mode is stored but never read in this stub: UpdateAll advances every active,
        /// enabled Animator whatever it holds, unlike Unity, which can stop updating an offscreen
        /// Animator under CullUpdateTransforms or CullCompletely.
        /// </summary>
        public AnimatorCullingMode cullingMode;
        public bool logWarnings = true;

        public Animator() { s_all.Add(this); }
        internal override void InitCopy(Component source, GameObject go) { base.InitCopy(source, go); s_all.Add(this); }
        internal override void AfterCopy(Func<Object, Object> remap)
        {
            var src = m_state; var f = m_floats; var i = m_ints; var b = m_bools;
            m_floats = new(f); m_ints = new(i); m_bools = new(b);
            m_state = Array.ConvertAll(src, l => new LayerState { current = l.current, next = l.next, time = l.time, nextTime = l.nextTime, elapsed = l.elapsed, duration = l.duration, weight = l.weight });
        }

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var by in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= by;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_controller;
            set
            {
                m_controller = value;
                m_floats.Clear(); m_ints.Clear(); m_bools.Clear();
                if (!value) { m_state = Array.Empty<LayerState>(); return; }
                foreach (var p in value.Parameters)
                    switch (p.type)
                    {
                        case AnimatorControllerParameterType.Float: m_floats[p.nameHash] = p.defaultFloat; break;
                        case AnimatorControllerParameterType.Int: m_ints[p.nameHash] = p.defaultInt; break;
                        default: m_bools[p.nameHash] = p.defaultBool; break;
                    }
                var layers = value.Layers;
                m_state = layers.Select(l => new LayerState { current = l.states.FirstOrDefault(), weight = l.defaultWeight }).ToArray();
            }
        }
        public int layerCount => m_state.Length;
        public AnimatorControllerParameter[] parameters => m_controller ? m_controller.Parameters.ToArray() : Array.Empty<AnimatorControllerParameter>();

        bool Known(int id, AnimatorControllerParameterType type)
        {
            if (m_controller && m_controller.Parameters.Exists(p => p.nameHash == id && (p.type == type || (type == AnimatorControllerParameterType.Bool && p.type == AnimatorControllerParameterType.Trigger)))) return true;
            if (logWarnings && m_controller) Debug.LogWarning($"Parameter '{id}' does not exist.");
            return false;
        }
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) { if (Known(id, AnimatorControllerParameterType.Float)) m_floats[id] = value; }
        /// <summary>
        /// dampTime and deltaTime are ignored in this stub and the value is set at once, unlike
        /// Unity, which moves the parameter toward the value over dampTime.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => SetFloat(id, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) { if (Known(id, AnimatorControllerParameterType.Int)) m_ints[id] = value; }
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_ints.TryGetValue(id, out var v) ? v : 0;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) { if (Known(id, AnimatorControllerParameterType.Bool)) m_bools[id] = value; }
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_bools.TryGetValue(id, out var v) && v;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) { if (Known(id, AnimatorControllerParameterType.Trigger)) m_bools[id] = true; }
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) { if (m_bools.ContainsKey(id)) m_bools[id] = false; }

        public int GetLayerIndex(string layerName) => m_controller ? m_controller.Layers.FindIndex(l => l.name == layerName) : -1;
        public void SetLayerWeight(int layerIndex, float weight) { if (layerIndex >= 0 && layerIndex < m_state.Length) m_state[layerIndex].weight = weight; }

        RuntimeAnimatorController.State Find(int layer, int hash) =>
            layer >= 0 && layer < m_state.Length ? m_controller.Layers[layer].states.Find(s => s.fullPathHash == hash || s.shortNameHash == hash) : null;
        int LayerOf(int hash, int layer)
        {
            if (layer >= 0) return Find(layer, hash) is null ? -1 : layer;
            for (int i = 0; i < m_state.Length; i++) if (Find(i, hash) is not null) return i;
            return -1;
        }
        public bool HasState(int layerIndex, int stateID) => m_controller && Find(layerIndex, stateID) is not null;

        float Length(RuntimeAnimatorController.State s) { var c = s is null ? null : m_controller.ClipOf(s); return c ? Math.Max(c.length, 1e-4f) : 1f; }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (!m_controller) return;
            var l = LayerOf(stateNameHash, layer);
            if (l < 0) { Debug.LogWarning($"Animator.GotoState: State could not be found"); return; }
            var st = m_state[l]; var target = Find(l, stateNameHash);
            st.time = float.IsNegativeInfinity(normalizedTime) ? (st.current == target ? st.time : 0f) : normalizedTime;
            st.current = target; st.next = null; st.elapsed = st.duration = 0;
        }
        public void PlayInFixedTime(int stateNameHash, int layer = -1, float fixedTime = float.NegativeInfinity)
        {
            var l = LayerOf(stateNameHash, layer);
            Play(stateNameHash, layer, float.IsNegativeInfinity(fixedTime) || l < 0 ? fixedTime : fixedTime / Length(Find(l, stateNameHash)));
        }
        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = float.NegativeInfinity) => PlayInFixedTime(StringToHash(stateName), layer, fixedTime);

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f) =>
            CrossFadeInFixedTime(StringToHash(stateName), fixedTransitionDuration, layer, fixedTimeOffset, normalizedTransitionTime);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f)
        {
            if (!m_controller) return;
            var l = LayerOf(stateHashName, layer);
            if (l < 0) { Debug.LogWarning($"Animator.GotoState: State could not be found"); return; }
            var target = Find(l, stateHashName);
            StartTransition(l, target, fixedTransitionDuration, fixedTimeOffset / Length(target), normalizedTransitionTime);
        }
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity, float normalizedTransitionTime = 0f) =>
            CrossFade(StringToHash(stateName), normalizedTransitionDuration, layer, normalizedTimeOffset, normalizedTransitionTime);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity, float normalizedTransitionTime = 0f)
        {
            if (!m_controller) return;
            var l = LayerOf(stateHashName, layer);
            if (l < 0) { Debug.LogWarning($"Animator.GotoState: State could not be found"); return; }
            var target = Find(l, stateHashName);
            StartTransition(l, target, normalizedTransitionDuration * Length(m_state[l].current), float.IsNegativeInfinity(normalizedTimeOffset) ? 0f : normalizedTimeOffset, normalizedTransitionTime);
        }
        void StartTransition(int l, RuntimeAnimatorController.State target, float seconds, float offset, float progress)
        {
            var st = m_state[l];
            if (seconds <= 0f) { st.current = target; st.time = offset; st.next = null; st.elapsed = st.duration = 0; return; }
            st.next = target; st.nextTime = offset; st.duration = seconds; st.elapsed = progress * seconds;
        }

        public bool IsInTransition(int layerIndex) => layerIndex >= 0 && layerIndex < m_state.Length && m_state[layerIndex].next is not null;
        AnimatorStateInfo Info(RuntimeAnimatorController.State s, float time)
        {
            if (s is null) return default;
            var clip = m_controller.ClipOf(s);
            // Only the hashes and normalized time are filled in this stub, so length, speed and
            // loop always read 0, 0 and false, unlike Unity, which reports the state's duration,
            // speed and whether it loops.
            return new AnimatorStateInfo
            {
                m_FullPath = s.fullPathHash, m_Name = s.shortNameHash, m_Tag = StringToHash(s.tag ?? ""), m_NormalizedTime = time,
            };
        }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => layerIndex >= 0 && layerIndex < m_state.Length ? Info(m_state[layerIndex].current, m_state[layerIndex].time) : default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => IsInTransition(layerIndex) ? Info(m_state[layerIndex].next, m_state[layerIndex].nextTime) : default;
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex)
        {
            if (!IsInTransition(layerIndex)) return default;
            var st = m_state[layerIndex];
            return new AnimatorTransitionInfo { m_FullPath = StringToHash(st.current?.name + " -> " + st.next.name), m_Name = StringToHash(st.current?.name + " -> " + st.next.name), m_NormalizedTime = st.elapsed / st.duration, m_Duration = st.duration, m_DurationUnit = DurationUnit.Fixed };
        }
        AnimatorClipInfo[] Clips(RuntimeAnimatorController.State s, float weight) { var c = s is null ? null : m_controller.ClipOf(s); return c ? new[] { new AnimatorClipInfo { m_Clip = c, m_Weight = weight } } : Array.Empty<AnimatorClipInfo>(); }
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            if (layerIndex < 0 || layerIndex >= m_state.Length) return Array.Empty<AnimatorClipInfo>();
            var st = m_state[layerIndex]; return Clips(st.current, st.next is null ? 1f : 1f - st.elapsed / st.duration);
        }
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex) => IsInTransition(layerIndex) ? Clips(m_state[layerIndex].next, m_state[layerIndex].elapsed / m_state[layerIndex].duration) : Array.Empty<AnimatorClipInfo>();

        // Advances every layer: state times, transitions, trigger-entered states and exits.
        public void Update(float deltaTime)
        {
            if (!m_controller) return;
            var dt = deltaTime * speed;
            for (int l = 0; l < m_state.Length; l++)
            {
                var st = m_state[l];
                foreach (var s in m_controller.Layers[l].states)
                    if (s.trigger is not null && GetBool(s.trigger) && st.next != s)
                    {
                        ResetTrigger(s.trigger);
                        StartTransition(l, s, s.transition, 0f, 0f);
                        break;
                    }
                if (st.current is not null) st.time += dt * st.current.speed / Length(st.current);
                if (st.next is not null)
                {
                    st.nextTime += dt * st.next.speed / Length(st.next);
                    st.elapsed += Math.Abs(dt);
                    if (st.elapsed >= st.duration) { st.current = st.next; st.time = st.nextTime; st.next = null; st.elapsed = st.duration = 0; }
                }
                else if (st.current?.exitTo is { } exit && st.time >= 1f && Find(l, StringToHash(exit)) is { } to)
                    StartTransition(l, to, st.current.transition, 0f, 0f);
            }
        }

        internal static void UpdateAll(float deltaTime)
        {
            foreach (var a in s_all.ToArray())
            {
                if (a.m_destroyed) { s_all.Remove(a); continue; }
                if (a.isActiveAndEnabled) a.Update(deltaTime);
            }
        }
    }
}
