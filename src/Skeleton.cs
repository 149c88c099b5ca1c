/*
 * Holds the rig's rest-pose joint positions as static tables: eight legs of six joints, two
 * three-point palps, and the abdomen and body anchors. Every literal passes through V, which
 * multiplies by U, the same factor Model.Load applies to mesh vertices, so joints and meshes share
 * one scale.
 */
using UnityEngine;

namespace Huntsman
{
    // Rest positions of the rig's joints, in metres, in the body frame.
    public static class Skeleton
    {
        /// <summary>
        /// One model unit is 0.0254 m, so the Body anchor at z = 24.602 units sits at about 0.625
        /// m.
        /// </summary>
        public const float U = 0.0254f; // model unit in metres

        public struct LegDef
        {
            public string Name;
            public int Side;          // +1 left, -1 right
            public int Index;         // 0..3 within a side
            public Vector3[] Joints;  // the six joints, metres, body frame
        }

        static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z) * U; }

        /// <summary>
        /// Left legs come first, with Side +1 and positive y, then right legs with Side -1 and
        /// negative y; Index runs 0 to 3 on each side. Indices 0 and 1 reach toward +x, the side
        /// the palps extend toward, and 2 and 3 reach toward -x. Every leg's sixth joint has z
        /// under one unit, so the tips lie near z = 0.
        /// </summary>
        public static readonly LegDef[] Legs = {
            new LegDef{Name="L0", Side=+1, Index=0, Joints=new[]{V(18.287f,12.337f,19.793f),V(36.986f,28.742f,28.838f),V(53.161f,48.704f,13.691f),V(52.924f,56.187f,8.425f),V(52.687f,63.669f,3.159f),V(57.465f,68.791f,0.000f)}},
            new LegDef{Name="L1", Side=+1, Index=1, Joints=new[]{V(11.059f,13.742f,20.188f),V(25.514f,38.981f,27.598f),V(31.365f,58.368f,14.649f),V(28.720f,66.428f,9.943f),V(26.075f,74.488f,5.236f),V(27.815f,79.274f,0.714f)}},
            new LegDef{Name="L2", Side=+1, Index=2, Joints=new[]{V(1.423f,14.201f,19.865f),V(-8.558f,37.489f,28.534f),V(-23.242f,55.959f,14.876f),V(-31.464f,58.402f,10.116f),V(-39.686f,60.845f,5.356f),V(-43.068f,65.085f,0.611f)}},
            new LegDef{Name="L3", Side=+1, Index=3, Joints=new[]{V(-3.854f,10.186f,21.040f),V(-21.865f,24.182f,29.080f),V(-45.038f,34.048f,15.302f),V(-53.868f,32.929f,10.411f),V(-62.697f,31.811f,5.521f),V(-67.553f,33.886f,0.773f)}},

            new LegDef{Name="R0", Side=-1, Index=0, Joints=new[]{V(18.287f,-13.790f,19.793f),V(36.986f,-30.195f,28.838f),V(53.162f,-50.156f,13.692f),V(52.924f,-57.639f,8.425f),V(52.687f,-65.122f,3.159f),V(57.465f,-70.244f,0.000f)}},
            new LegDef{Name="R1", Side=-1, Index=1, Joints=new[]{V(11.060f,-15.195f,20.188f),V(25.514f,-40.434f,27.598f),V(31.365f,-59.821f,14.649f),V(28.720f,-67.881f,9.943f),V(26.075f,-75.940f,5.237f),V(27.816f,-80.726f,0.715f)}},
            new LegDef{Name="R2", Side=-1, Index=2, Joints=new[]{V(1.423f,-15.654f,19.865f),V(-8.557f,-38.942f,28.534f),V(-23.241f,-57.412f,14.876f),V(-31.464f,-59.855f,10.116f),V(-39.686f,-62.298f,5.357f),V(-43.067f,-66.538f,0.611f)}},
            new LegDef{Name="R3", Side=-1, Index=3, Joints=new[]{V(-3.854f,-11.639f,21.040f),V(-21.865f,-25.635f,29.080f),V(-45.038f,-35.501f,15.302f),V(-53.867f,-34.382f,10.412f),V(-62.697f,-33.264f,5.521f),V(-67.553f,-35.339f,0.773f)}},
        };

        /// <summary>
        /// Each palp runs out along +x while dropping from z = 21.062 to 10.370 units.
        /// </summary>
        public static readonly Vector3[] PalpL = { V(22.305f,7.969f,21.062f), V(36.029f,10.588f,19.076f), V(47.135f,10.732f,10.370f) };
        public static readonly Vector3[] PalpR = { V(22.305f,-9.422f,21.062f), V(36.029f,-12.040f,19.076f), V(47.135f,-12.185f,10.370f) };

        public static readonly Vector3 Abdomen = V(-3.395f, -0.598f, 22.912f);
        public static readonly Vector3 Body = V(0f, 0f, 24.602f);
    }
}
