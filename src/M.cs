/*
 * Small math and randomness helpers used across the program: frame time, random picks, projecting
 * vectors onto the ground plane, stepping a value toward a target, and rotating vectors about an
 * axis.
 */
using UnityEngine;

namespace Huntsman;

public static class M
{
    public static float Now => Time.time;
    public static bool Chance(float p) => Random.value < p;
    public static float Rand(float a, float b) => Random.Range(a, b);
    public static T Pick<T>(params T[] t) => t[Random.Range(0, t.Length)];
    public static Vector3 VectorRand() => new(Rand(-1, 1), Rand(-1, 1), Rand(-1, 1));

    public static Vector3 Flat(Vector3 v) => new(v.x, 0, v.z);

    // Strip the component of v along up.
    public static Vector3 Flatten(Vector3 v, Vector3 up) => v - up * Vector3.Dot(v, up);

    /// <summary>
    /// Moves cur toward target by inc without overshooting. For example, cur 0.9, target 1 and inc
    /// 0.25 gives Min(1.15, 1) = 1.
    /// </summary>
    public static float Approach(float cur, float target, float inc)
        => cur < target ? Mathf.Min(cur + inc, target) : Mathf.Max(cur - inc, target);

    public static Vector3 YawDir(float deg) => Quaternion.Euler(0, deg, 0) * Vector3.forward;

    /// <summary>
    /// The operands are swapped, so the result is the negation of Vector3.Cross(a, b).
    /// </summary>
    public static Vector3 SCross(Vector3 a, Vector3 b) => Vector3.Cross(b, a);

    static Vector3 Rodrigues(Vector3 v, Vector3 axis, float ang)
    {
        float c = Mathf.Cos(ang), s = Mathf.Sin(ang);
        // Rodrigues' rotation formula: turns v about axis by ang radians. The result is only a
        // pure rotation when axis has unit length.
        return v * c + Vector3.Cross(axis, v) * s + axis * (Vector3.Dot(axis, v) * (1 - c));
    }

    /// <summary>
    /// Uses the negated angle, so it turns the opposite way to Rodrigues for the same axis.
    /// </summary>
    public static Vector3 RotS(Vector3 v, Vector3 axis, float ang)
        => Rodrigues(v, axis, -ang);

    // Rotate a towards b, but by no more than `maxRad` radians.
    public static Vector3 RotateTowards(Vector3 a, Vector3 b, float maxRad)
    {
        // The clamp keeps Acos in range when rounding pushes the dot product just past ±1. The
        // angle is only correct when a and b are unit vectors.
        float ang = Mathf.Acos(Mathf.Clamp(Vector3.Dot(a, b), -1, 1));
        if (ang <= maxRad || ang < 1e-4f) return b;

        var axis = Vector3.Cross(a, b);
        if (axis.sqrMagnitude < 1e-8f)   // antiparallel: any perpendicular works
        {
            // World up is tried first. If a lies along up, that cross product is also near zero,
            // so world right is used instead.
            axis = Vector3.Cross(a, Vector3.up);
            if (axis.sqrMagnitude < 1e-8f) axis = Vector3.Cross(a, Vector3.right);
        }
        axis.Normalize();
        // By this point ang is greater than maxRad, so a is turned exactly maxRad toward b.
        return Rodrigues(a, axis, maxRad);
    }
}
