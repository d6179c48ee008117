// Stand-in for the Unity engine: AnimationCurve and Animator (parameters only), since the engine cannot run here.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public float time, value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    // Evaluated linearly between keys, held at the ends.
    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) => this.keys = keys ?? new Keyframe[0];

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
            => new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));

        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                Keyframe a = keys[i - 1], b = keys[i];
                if (time <= b.time) return b.time > a.time ? a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time) : b.value;
            }
            return keys[keys.Length - 1].value;
        }
    }

    // No controller runs here: the parameters are kept (and copied by Instantiate) for the code to read back.
    public class Animator : Behaviour
    {
        public float speed = 1f;
        Dictionary<string, float> parameters = new Dictionary<string, float>();

        public void SetBool(string name, bool value) => parameters[name] = value ? 1f : 0f;
        public bool GetBool(string name) => Get(name) != 0f;
        public void SetFloat(string name, float value) => parameters[name] = value;
        public float GetFloat(string name) => Get(name);
        public void SetInteger(string name, int value) => parameters[name] = value;
        public void SetTrigger(string name) => parameters[name] = 1f;

        float Get(string name) => parameters.TryGetValue(name, out var v) ? v : 0f;
    }
}
