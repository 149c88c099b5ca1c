using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Huntsman
{
    // The spider is built from separate rigid mesh pieces (body, abdomen, palps and leg
    // segments), read from an embedded binary file. Each piece is moved into the rest
    // frame of the part it belongs to, so it can be posed by setting that part's transform.
    public static class Model
    {
        public static List<Piece> Pieces;

        // One shared material for the body and one for the eyes.
        public static Material BodyMat;
        public static Material EyeMat;
        static bool tried;

        static byte[] Resource(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Huntsman.Resources." + name))
            {
                if (s == null) return null;
                var ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        // Works out what a piece is from its name alone, because that is what the file has.
        static Rest.Frame FrameForPiece(Piece p)
        {
            string n = p.Name;
            // A leg piece is named side letter, leg digit, underscore, segment digit, for example
            // "L1_3"; the length and underscore checks keep other names out of this branch.
            if (n.Length == 4 && (n[0] == 'L' || n[0] == 'R') && n[2] == '_')
            {
                p.Kind = PieceKind.Leg;
                // Left legs take leg numbers 0..3 and right legs 4..7, so "R2_1" is leg 6, segment
                // 1; the digits are read as single characters, so there can be at most ten of
                // each.
                p.Leg = (n[0] == 'L' ? 0 : 4) + (n[1] - '0');
                p.Seg = n[3] - '0';
                return Rest.Legs[p.Leg].Frames[p.Seg];
            }
            if (n.StartsWith("palp_") && n.Length == 8)
            {
                p.Kind = PieceKind.Palp;
                // The sixth character picks the side, 'l' for left and anything else for right,
                // and the eighth is the segment digit, as in "palp_l_2".
                p.PalpSide = n[5] == 'l' ? 1 : -1;
                p.Seg = n[7] - '0';
                return p.PalpSide == 1 ? Rest.PalpL.Frames[p.Seg] : Rest.PalpR.Frames[p.Seg];
            }
            if (n == "abdomen") { p.Kind = PieceKind.Abdomen; return Rest.Abdomen; }
            // Any name that matches no other pattern falls through to the body frame.
            p.Kind = PieceKind.Body;
            return Rest.Body;
        }

        public static bool Load()
        {
            // Loading is tried only once; a failed load keeps returning false without reading the
            // file again.
            if (tried) return Pieces != null;
            tried = true;
            try
            {
                byte[] data = Resource("huntsman_mesh.dat");
                if (data == null) throw new Exception("embedded huntsman_mesh.dat missing");

                var br = new BinaryReader(new MemoryStream(data));
                // Strings in the file are one length byte followed by that many ASCII bytes, so
                // none can be longer than 255.
                string Str() { return System.Text.Encoding.ASCII.GetString(br.ReadBytes(br.ReadByte())); }
                if (new string(br.ReadChars(4)) != "HSMD") throw new Exception("bad mesh file");
                // This 16-bit field is skipped without being checked.
                br.ReadUInt16();
                int count = br.ReadUInt16();

                var list = new List<Piece>();
                for (int i = 0; i < count; i++)
                {
                    var piece = new Piece { Name = Str() };
                    // The second string marks which material the piece gets; only the exact word
                    // "eyes" means the eye material.
                    piece.Eyes = Str() == "eyes";
                    Rest.Frame f = FrameForPiece(piece);
                    int verts = (int)br.ReadUInt32();
                    var v = new Vector3[verts];
                    var n = new Vector3[verts];
                    var uv = new Vector2[verts];
                    var tg = new Vector4[verts];
                    for (int k = 0; k < verts; k++)
                    {
                        // Positions are stored in model units and scaled to metres here, so 10
                        // units become 0.254 m, the same scale as Skeleton.U.
                        Vector3 vWorld = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()) * Skeleton.U;
                        Vector3 nWorld = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        float u = br.ReadSingle(), vv = br.ReadSingle();
                        Vector3 tWorld = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        float ts = br.ReadSingle();

                        Vector3 rel = vWorld - f.O;
                        // Each vertex is projected onto the part's rest axes, so it ends up in
                        // that part's local space. Z is negated, which mirrors the piece.
                        v[k] = new Vector3(Vector3.Dot(rel, f.X), Vector3.Dot(rel, f.Y), -Vector3.Dot(rel, f.Z));
                        n[k] = new Vector3(Vector3.Dot(nWorld, f.X), Vector3.Dot(nWorld, f.Y), -Vector3.Dot(nWorld, f.Z));
                        // The tangent's handedness sign is negated along with Z, because the
                        // mirror also reverses the bitangent.
                        tg[k] = new Vector4(Vector3.Dot(tWorld, f.X), Vector3.Dot(tWorld, f.Y), -Vector3.Dot(tWorld, f.Z), -ts);
                        // V is flipped only when the FlipV preference is on, so changing that
                        // setting only takes effect if it is set before the first load.
                        uv[k] = new Vector2(u, Prefs.FlipV ? 1f - vv : vv);
                    }
                    // The file stores triangle counts, and each triangle has three indices.
                    int tris = (int)br.ReadUInt32() * 3;
                    var t = new int[tris];
                    for (int k = 0; k < tris; k++) t[k] = (int)br.ReadUInt32();

                    // The reframing mirrors the whole model into a left handed space, which
                    // mirrors every triangle and with it every face normal.
                    //
                    // Each piece votes on whether its face normals agree with its vertex
                    // normals, and if most of them don't, every triangle on that piece is
                    // flipped together. The normals themselves are left untouched.
                    int heads = 0;
                    for (int k = 0; k < tris; k += 3)
                    {
                        Vector3 a0 = v[t[k]], a1 = v[t[k + 1]], a2 = v[t[k + 2]];
                        Vector3 g = Vector3.Cross(a1 - a0, a2 - a0);
                        // Each triangle casts one vote, so a few degenerate or odd triangles can't
                        // flip a piece on their own.
                        heads += Vector3.Dot(g, n[t[k]] + n[t[k + 1]] + n[t[k + 2]]) >= 0f ? 1 : -1;
                    }
                    if (heads < 0)
                        for (int k = 0; k < tris; k += 3) { int s1 = t[k + 1]; t[k + 1] = t[k + 2]; t[k + 2] = s1; }

                    var m = new Mesh();
                    m.name = "huntsman_" + piece.Name;

                    // Big pieces need 32 bit indices.
                    if (verts > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

                    m.vertices = v; m.normals = n; m.tangents = tg; m.uv = uv; m.triangles = t;
                    m.RecalculateBounds();
                    // This flag keeps the mesh alive when Unity unloads unused assets, because no
                    // scene object holds it between spawns.
                    m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    piece.Mesh = m;
                    list.Add(piece);
                }

                Pieces = list;
                Main.Log($"loaded {list.Count} procedural mesh pieces");
                return true;
            }
            catch (Exception e) { Main.Error("mesh load failed: " + e); return false; }
        }

        static Texture2D Tex(string name, bool linear)
        {
            byte[] b = Resource(name);
            if (b == null) return null;
            // This is a placeholder size; LoadImage replaces both the size and the pixels. Normal
            // maps are passed in as linear so they are not colour corrected.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            ImageConversion.LoadImage(t, b);
            t.wrapMode = TextureWrapMode.Repeat;
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return t;
        }

        static Texture2D Solid(Color c)
        {
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false, true);
            t.SetPixel(0, 0, c); t.Apply();
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return t;
        }

        static Shader FindShader()
        {
            // Named shaders are tried in order of preference. Shader.Find returns null for shaders
            // that aren't loaded, which is why the scene's materials are then searched.
            foreach (string s in new[] { "SLZ/LitMAS/LitMAS Opaque", "Universal Render Pipeline/Lit", "Universal Render Pipeline/Simple Lit" })
            {
                Shader sh = Shader.Find(s);
                if (sh != null) return sh;
            }
            Shader fallback = null;
            foreach (MeshRenderer mr in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
            {
                Material m = mr.sharedMaterial;
                if (m == null || m.shader == null) continue;
                string n = m.shader.name;
                if (n.Contains("LitMAS") && n.Contains("Opaque")) return m.shader;
                // A LitMAS Opaque shader found on any renderer wins at once; otherwise the first
                // shader with "Lit" in its name is kept.
                if (fallback == null && n.Contains("Lit")) fallback = m.shader;
            }
            return fallback;
        }

        static Material MakeMat(Shader sh, Texture2D albedo, Texture2D normal, float smooth)
        {
            var m = new Material(sh) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            foreach (string s in new[] { "_BaseMap", "_MainTex" })
                if (albedo != null && m.HasProperty(s)) m.SetTexture(s, albedo);

            // BaseColor tints the base map. The model has its own colours in the texture,
            // so the tint goes to white.
            foreach (string s in new[] { "_BaseColor", "_Color" })
                if (m.HasProperty(s)) m.SetColor(s, Color.white);

            foreach (string s in new[] { "_BumpMap", "_NormalMap" })
                if (normal != null && m.HasProperty(s)) m.SetTexture(s, normal);
            // The normal map keyword is enabled even when no normal texture was found.
            m.EnableKeyword("_NORMALMAP");

            // LitMAS reads its smoothness out of a mask, so a solid mask carrying the
            // wanted smoothness is supplied.
            if (m.HasProperty("_MetallicGlossMap"))
                m.SetTexture("_MetallicGlossMap", Solid(new Color(0f, 1f, smooth, 1f)));
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
            return m;
        }

        public static bool EnsureMaterials()
        {
            // The materials are built once; this returns early only when both already exist.
            if (BodyMat != null && EyeMat != null) return true;
            Shader sh = FindShader();
            if (sh == null) { Main.Error("no usable lit shader found"); return false; }
            Main.Log("using shader " + sh.name);
            BodyMat = MakeMat(sh, Tex("body_basecolor.png", false), Tex("body_normal.png", true), 0.45f);

            // The eyes have to read as glossy, so they get their own texture and their
            // own smoothness rather than the body's.
            EyeMat = MakeMat(sh, Tex("eyes_basecolor.png", false), Tex("eyes_normal.png", true), 0.92f);
            return true;
        }
    }
}
