/*
 * Builds, once in the static constructor, the rest pose that the leg IK and rig start from, all
 * derived from Skeleton with z as up. For each of the eight legs it stores the hip and tip, reach,
 * the joint shape in the leg's own vertical plane, per-segment frames and the 2D points and
 * lengths the IK solves with. It adds two palp frames and fixed body and abdomen frames.
 */
using UnityEngine;

namespace Huntsman;

/// <summary>
/// Rest pose of the legs and palps in mesh-local space, plus the flat data the leg IK works with.
/// </summary>
public static class Rest
{
    /// <summary>
    /// Origin plus three axes; MakeFrame gives an orthonormal set with Z = X × Y.
    /// </summary>
    public struct Frame { public Vector3 O, X, Y, Z; }

    public class Leg
    {
        public string Name;
        /// <summary>
        /// Group splits the legs into two alternating sets: Index 0 on Side 1 is group 0, on the
        /// other side group 1, and Index 1 on Side 1 is group 1.
        /// </summary>
        public int Side, Index, Group;
        public Vector3 Hip, Tip;
        /// <summary>
        /// Reach sums segments 1-4, from joint 1 to the tip; Full adds segment 0 from the hip.
        /// LowAng is the angle from joint 2 to the tip in the leg plane.
        /// </summary>
        public float Reach, Full, LowAng;
        /// <summary>Joints relative to the hip: x along the leg, y across it, z height.</summary>
        public Vector3[] Shape = new Vector3[6];
        public Frame[] Frames = new Frame[5];
        /// <summary>
        /// IkP holds the hip, joints 1 and 2, and the tip as (along, height); IkLen holds the three
        /// distances between them. Low holds joints 3-5 relative to joint 2, and entries 0-2 stay
        /// zero.
        /// </summary>
        public Vector2[] IkP = new Vector2[4];
        public float[] IkLen = new float[3];
        public Vector2[] Low = new Vector2[6];
    }

    public class Palp
    {
        public Vector3[] Joints;
        public Frame[] Frames;
        public int Side;
    }

    public static readonly Leg[] Legs = new Leg[8];
    public static readonly Palp PalpL, PalpR;
    public static readonly Frame Abdomen, Body;

    static readonly Vector3 Z = new Vector3(0, 0, 1);

    /// <summary>Frame with X along x and Y as n made perpendicular to it; falls back to Z x X when n is parallel to x.</summary>
    public static Frame MakeFrame(Vector3 o, Vector3 x, Vector3 n)
    {
        x = x.normalized;
        // Removes from n its part along x, leaving a direction perpendicular to x.
        var y = n - x * Vector3.Dot(n, x);
        if (y.sqrMagnitude < 1e-12f) y = Vector3.Cross(Z, x);
        y.Normalize();
        return new Frame { O = o, X = x, Y = y, Z = Vector3.Cross(x, y) };
    }

    static Rest()
    {
        for (int i = 0; i < 8; i++)
        {
            var d = Skeleton.Legs[i];
            var J = d.Joints;
            var hip = J[0];
            // Flattened so forward is the leg's horizontal heading from hip to tip.
            var forward = J[5] - J[0];
            forward.z = 0;
            forward.Normalize();
            var nrm = Vector3.Cross(Z, forward);       // horizontal, perpendicular to the leg
            var seg = new float[5]; float reach = 0;
            for (int j = 0; j < 5; j++) { seg[j] = Vector3.Distance(J[j], J[j + 1]); if (j > 0) reach += seg[j]; }
            var l = new Leg { Name = d.Name, Side = d.Side, Index = d.Index, Hip = hip, Tip = J[5], Reach = reach, Full = reach + seg[0] };
            for (int j = 0; j < 6; j++)
            {
                var rel = J[j] - hip;
                l.Shape[j] = new Vector3(Vector3.Dot(rel, forward), Vector3.Dot(rel, nrm), rel.z);
            }
            // Horizontal and perpendicular to the hip-to-tip line; each segment frame uses it as
            // its Y hint.
            var up = Vector3.Cross(J[5] - J[0], Z).normalized;
            for (int j = 0; j < 5; j++) l.Frames[j] = MakeFrame(J[j], J[j + 1] - J[j], up);
            l.Group = (d.Index + (d.Side == 1 ? 0 : 1)) % 2;
            var sh = l.Shape;
            l.IkP[0] = Vector2.zero; l.IkP[1] = new Vector2(sh[1].x, sh[1].z); l.IkP[2] = new Vector2(sh[2].x, sh[2].z); l.IkP[3] = new Vector2(sh[5].x, sh[5].z);
            for (int j = 0; j < 3; j++) l.IkLen[j] = (l.IkP[j + 1] - l.IkP[j]).magnitude;
            for (int j = 3; j < 6; j++) l.Low[j] = new Vector2(sh[j].x - sh[2].x, sh[j].z - sh[2].z);
            l.LowAng = Mathf.Atan2(sh[5].z - sh[2].z, sh[5].x - sh[2].x);
            Legs[i] = l;
        }
        Palp MakePalp(Vector3[] P, int side) => new Palp
        {
            Joints = P, Side = side,
            Frames = new[] { MakeFrame(P[0], P[1] - P[0], new Vector3(0, 1, 0)), MakeFrame(P[1], P[2] - P[1], new Vector3(0, 1, 0)) }
        };
        // Palps use world y as their Y hint; +1 marks the left side and -1 the right.
        PalpL = MakePalp(Skeleton.PalpL, 1); PalpR = MakePalp(Skeleton.PalpR, -1);
        Abdomen = new Frame { O = Skeleton.Abdomen, X = new Vector3(1, 0, 0), Y = new Vector3(0, 1, 0), Z = Z };
        Body = new Frame { O = Skeleton.Body, X = new Vector3(1, 0, 0), Y = new Vector3(0, 1, 0), Z = Z };
    }
}
