// Stand-in for Unity: the rectangle and the maths helpers the mod calls.
using System;

namespace UnityEngine
{
    /// <summary>No window here, so the rectangle holds nothing.</summary>
    public struct Rect
    {
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        // Rounds half to even, as Unity does.
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }
}
