using System;
using UnityEngine;

namespace Huntsman
{
    // A vector that may be unset.
    public struct Vector3N
    {
        public bool Has;
        public Vector3 V;
        /// <summary>
        /// The default value has Has set to false and marks no vector.
        /// </summary>
        public static readonly Vector3N None;
        /// <summary>
        /// Converting a plain Vector3 always sets Has to true, even for Vector3.zero.
        /// </summary>
        public static implicit operator Vector3N(Vector3 v) { return new Vector3N { Has = true, V = v }; }
    }

    // One state of a spider's behaviour: its pose, its timing, and what it does on
    // entering, each frame, on timing out, on leaving and on landing.
    public class StateDef
    {
        public string Name;
        public string Group;
        public int Id;

        public float H = 1f;
        public float Spread = 1f;
        public float Lift;
        public float Palps = 0.25f;
        public float Abdomen;
        public float Tremble;
        public float Gait = 1f;
        public float Stride = 1f;
        public float Curl;
        public float Lean;
        public float Tap;
        public float Reach;
        /// <summary>
        /// A state's duration is chosen between DurMin and DurMax, in seconds.
        /// </summary>
        public float DurMin = 2f, DurMax = 4f;
        public float Speed;

        public Action<Spider, SD> Enter;
        public Action<Spider, SD, float> Behave;
        public Action<Spider, SD> Timeout, Exit;
        public Action<Spider, SD, float> Land;
    }

    // What a spider remembers between frames.
    public class SD
    {
        public Vector3N P;
        public Vector3N Spot;
        public Vector3N C;
        public Vector3N Pos;
        public Vector3N Threat;
        public string Kind, Back;
        public float Watch, Blind, Free, Lit, Next, NextTrack, NextPounce;
        public float Snd;
        public bool Fail, Already;
        /// <summary>
        /// -1 marks no index or trail owner.
        /// </summary>
        public int Idx = -1, TrailOwner = -1;
        /// <summary>
        /// 255 marks that no one is set.
        /// </summary>
        public byte Who = 255;
    }
}
