// Stand-in for BoneLib, the BONELAB modding library: the player's rig and a BoneMenu of named elements.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    // Set by the host once the player's rig exists
    public static class Player
    {
        public static RigManager RigManager;
        public static Transform Head;
        public static Hand LeftHand, RightHand;

        public static GameObject GetObjectInHand(Hand hand) => hand.attachedObject;
    }
}

namespace BoneLib.BoneMenu
{
    public class Element
    {
        public string Name { get; internal set; }
    }

    public class Page : Element
    {
        public static Page Root { get; } = new Page { Name = "Root" };

        public List<Element> Elements { get; } = new List<Element>();

        /// <summary>
        /// The color is ignored here, while BoneLib shows each element in its color.
        /// </summary>
        public Page CreatePage(string name, Color color) => Add(new Page { Name = name });

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) =>
            Add(new BoolElement { Name = name, Value = startValue, _callback = callback });

        public FloatElement CreateFloat(string name, Color color, float increment, float startValue, float min, float max, Action<float> callback) =>
            Add(new FloatElement { Name = name, Value = startValue, _increment = increment, _min = min, _max = max, _callback = callback });

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    // Pressed as a player would in the game's menu, each calling back with the new value
    public class BoolElement : Element
    {
        internal Action<bool> _callback;

        public bool Value { get; internal set; }

        public void Toggle() { _callback(Value = !Value); }
    }

    public class FloatElement : Element
    {
        internal float _increment, _min, _max;
        internal Action<float> _callback;

        public float Value { get; internal set; }

        public void Increase() { _callback(Value = Math.Clamp(Value + _increment, _min, _max)); }
        public void Decrease() { _callback(Value = Math.Clamp(Value - _increment, _min, _max)); }
    }
}
