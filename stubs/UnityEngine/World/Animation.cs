// Stand-in for the Unity engine: Animator (parameters kept by name hash; no controller runs, so a
// trigger simply makes a state of that name current for StateDuration seconds), AnimatorStateInfo
// and AnimationClip.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public float length { get; internal set; }
    }

    public struct AnimatorStateInfo
    {
        internal string _name;
        internal float _length;
        internal float _elapsed;

        public int shortNameHash => Animator.StringToHash(_name);
        public int fullPathHash => Animator.StringToHash("Base Layer." + _name);
        public float length => _length;
        public float normalizedTime => _length > 0f ? _elapsed / _length : 0f;
        public bool IsName(string name) => name == _name || name == "Base Layer." + _name;
    }

    public class Animator : Behaviour
    {
        /// <summary>How long the state a trigger starts lasts, in seconds of game time.</summary>
        internal const float StateDuration = 1f;
        internal const string DefaultState = "Idle";

        static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();

        [NonSerialized] readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        [NonSerialized] readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
        [NonSerialized] readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        [NonSerialized] internal readonly List<string> _firedTriggers = new List<string>();
        [NonSerialized] string _state = DefaultState;
        [NonSerialized] float _stateStart;

        /// <summary>A stable 32-bit hash of the name (FNV-1a over its UTF-8 bytes).</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (byte b in Encoding.UTF8.GetBytes(name ?? "")) { h ^= b; h *= 16777619; }
                int id = (int)h;
                lock (s_names) s_names[id] = name ?? "";
                return id;
            }
        }

        static string NameOf(int id)
        {
            lock (s_names) return s_names.TryGetValue(id, out var n) ? n : "#" + id.ToString(CultureInfo.InvariantCulture);
        }

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => _floats[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => _floats.TryGetValue(id, out var v) ? v : 0f;

        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) => _ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => _ints.TryGetValue(id, out var v) ? v : 0;

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => _bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => _bools.TryGetValue(id, out var v) && v;

        /// <summary>The trigger is taken at once: the state of that name becomes current.</summary>
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id)
        {
            string name = NameOf(id);
            _firedTriggers.Add(name);
            _state = name;
            _stateStart = Time.time;
        }

        /// <summary>
        /// The layer index is ignored in this stub and every layer reports the one current state,
        /// unlike Unity, which reports each layer's own state.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            float elapsed = Time.time - _stateStart;
            if (_state != DefaultState && elapsed >= StateDuration) { _state = DefaultState; _stateStart += StateDuration; elapsed = Time.time - _stateStart; }
            return new AnimatorStateInfo { _name = _state, _length = StateDuration, _elapsed = elapsed };
        }

        /// <summary>
        /// Always false in this stub, since no transitions run; in Unity it is true while a layer
        /// blends between two states.
        /// </summary>
        public bool IsInTransition(int layerIndex) => false;

        internal override string DescribeInternal()
        {
            var parts = _floats.Select(kv => NameOf(kv.Key) + "=" + kv.Value.ToString("0.###", CultureInfo.InvariantCulture))
                .Concat(_ints.Select(kv => NameOf(kv.Key) + "=" + kv.Value))
                .Concat(_bools.Select(kv => NameOf(kv.Key) + "=" + kv.Value));
            return "state " + GetCurrentAnimatorStateInfo(0)._name + "; " + string.Join(", ", parts);
        }
    }
}
