// Stands in for BoneLib here; it is not BoneLib. The host raises the hooks and sets the player's
// parts; BoneMenu keeps its pages and elements, whose actions the host uses as a player would.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public class LevelInfo { }

    /// <summary>Raised by the host.</summary>
    public static class Hooking
    {
        public static Action<LevelInfo> OnLevelLoaded;
        public static Action OnLevelUnloaded;
        public static Action<Gun> OnPostFireGun;
    }

    /// <summary>Set by the host.</summary>
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static Transform Head { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
        public static bool HandsExist => LeftHand != null && RightHand != null;

        /// <summary>The T on the object that hand holds.</summary>
        public static T GetComponentInHand<T>(Hand hand) where T : Component
            => hand?.AttachedObject?.GetComponent<T>();
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string ElementName { get; }
        /// <summary>
        /// This stub drops the color, whereas BoneLib's elements keep theirs to draw the menu.
        /// </summary>
        protected Element(string name, Color color) { ElementName = name; }
    }

    public class FunctionElement : Element
    {
        readonly Action callback;
        public FunctionElement(string name, Color color, Action callback) : base(name, color) { this.callback = callback; }
        public void Press() => callback?.Invoke();
    }

    /// <summary>A number stepped by its increment within its bounds, calling back with the new value.</summary>
    public class NumberElement : Element
    {
        readonly Action<float> callback;
        public float Value { get; private set; }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }

        public NumberElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        {
            Value = value; Increment = increment; MinValue = min; MaxValue = max; this.callback = callback;
        }

        public void Increase() => Set(Value + Increment);
        public void Decrease() => Set(Value - Increment);
        void Set(float v) { Value = Mathf.Clamp(v, MinValue, MaxValue); callback?.Invoke(Value); }
    }

    public class BoolElement : Element
    {
        readonly Action<bool> callback;
        public bool Value { get; private set; }
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) { Value = value; this.callback = callback; }
        public void Toggle() { Value = !Value; callback?.Invoke(Value); }
    }

    public class Page : Element
    {
        public static Page Root { get; } = new("Root", Color.white);
        public List<Element> Elements { get; } = new();
        Page(string name, Color color) : base(name, color) { }

        T Add<T>(T e) where T : Element { Elements.Add(e); return e; }

        public Page CreatePage(string name, Color color) => Add(new Page(name, color));
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public NumberElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            => Add(new NumberElement(name, color, value, increment, min, max, callback));
        public NumberElement CreateInt(string name, Color color, int value, int increment, int min, int max, Action<int> callback)
            => Add(new NumberElement(name, color, value, increment, min, max, v => callback((int)MathF.Round(v))));
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, color, value, callback));
    }
}
