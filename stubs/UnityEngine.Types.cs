// Stands in for the Unity engine: animation (Animator and what it reads), audio, Resources and
// the scene-management namespace. Property bags: the Animator keeps the parameter values set on
// it, AudioSource plays nothing, and Resources answers from the objects that exist.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public class AnimationEvent
    {
        public string functionName { get; set; }
        public float time { get; set; }
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>The parameters its controller declares; the host sets them.</summary>
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];

        public void SetTrigger(string name) { _values[name] = true; }
        public void SetBool(string name, bool value) { _values[name] = value; }
        public void SetFloat(string name, float value) { _values[name] = value; }
    }

    public class AudioClip : Object
    {
        public float length { get; set; }
    }

    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public int priority { get; set; } = 128;

        public void Play() { }
    }

    public static class Resources
    {
        // Every object of the type that exists: the scene's objects and components (inactive ones
        // too) and the other objects made so far (fonts, materials, ...), leaving out destroyed ones.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => Engine.Live.ToArray().SelectMany(g => g.Components.Cast<Object>().Prepend(g)).Concat(Object.Made())
                .OfType<T>().Where(o => o != null).Distinct().ToArray();
    }
}

// src names the namespace in using directives only.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
