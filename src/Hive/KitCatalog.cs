/*
 * Loads the hive kit from the plugin's Kit folder on demand and keeps everything it builds in
 * caches. Load parses kit.json once and indexes its pieces by name. Get returns those pieces, and
 * MeshOf and MaterialsOf then build each mesh or material on its first request and reuse it
 * afterwards. MaterialsOf reads the manifest, so Load must have succeeded before it is called; a
 * piece obtained from Get guarantees this. Materials take their colours from the plugin settings
 * when they are created, so later spawns only pick up a style change after ForgetMaterials.
 * KitMeshFile decodes one binary mesh per file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace VoidBreach.Hive
{
    /// <summary>
    /// The hive kit, read from the mod folder: meshes as .vgm files, textures as plain image files and kit.json
    /// naming all of it — which cells each piece fills, where its sockets are, and which material lands on each
    /// material slot.
    /// </summary>
    internal static class KitCatalog
    {
        /// <summary>
        /// Side length of one kit cell in world units.
        /// </summary>
        public const float Grid = 8f;

        /// <summary>
        /// Stays null until kit.json has been read, and its being set is what turns later Load
        /// calls into no-ops.
        /// </summary>
        private static Manifest manifest;

        private static readonly Dictionary<string, PieceDef> Pieces = new Dictionary<string, PieceDef>();
        private static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Keyed by colour value, so each distinct colour gets exactly one glow material.
        /// </summary>
        private static readonly Dictionary<Color, Material> Glows = new Dictionary<Color, Material>();
        private static Material shell;

        private static string Dir => Path.Combine(Plugin.PluginDir, "Kit");

        /// <summary>
        /// A missing kit.json leaves manifest null, so every later call checks the file again and
        /// logs the error again. A parse exception is passed on to the caller.
        /// </summary>
        public static bool Load()
        {
            if (manifest != null)
            {
                return true;
            }

            var file = Path.Combine(Dir, "kit.json");
            if (!File.Exists(file))
            {
                Plugin.Log.LogError($"Void Breach: the kit isn't there ({file}); hives can't be built");
                return false;
            }

            manifest = JsonConvert.DeserializeObject<Manifest>(File.ReadAllText(file));
            foreach (var piece in manifest.pieces)
            {
                // If two pieces share a name, the later one in kit.json replaces the earlier.
                Pieces[piece.name] = piece;
            }

            Plugin.Log.LogInfo($"Void Breach: kit loaded, {Pieces.Count} pieces");
            return true;
        }

        public static PieceDef Get(string name)
        {
            // Returns null both when the kit can't be loaded and when the name is unknown.
            return Load() && Pieces.TryGetValue(name, out var piece) ? piece : null;
        }

        public static Mesh MeshOf(PieceDef piece)
        {
            // Meshes are cached by piece name. If reading throws, nothing is cached and the next
            // call tries the file again.
            if (!Meshes.TryGetValue(piece.name, out var mesh))
            {
                mesh = KitMeshFile.Read(Path.Combine(Dir, piece.mesh));
                mesh.name = "VoidBreach_" + piece.name;
                Meshes[piece.name] = mesh;
            }

            return mesh;
        }

        /// <summary>The material for each submesh of a mesh, in submesh order.</summary>
        public static Material[] MaterialsOf(PieceDef piece)
        {
            // One entry per name in the piece's material list. The renderer pairs materials with
            // submeshes by index, so this order must match the order of submeshes in the mesh
            // file.
            var list = new Material[piece.materials.Count];
            for (var i = 0; i < list.Length; i++)
            {
                list[i] = MaterialOf(piece.materials[i]);
            }

            return list;
        }

        /// <summary>
        /// Drops every cached material, the hull's too, so the next spawn rebuilds it with the current style.
        /// Callers re-style meshes that are already in the scene themselves.
        /// </summary>
        public static void ForgetMaterials()
        {
            // Meshes and textures stay cached, because they don't depend on the style settings.
            Materials.Clear();
            Glows.Clear();
            shell = null;
            HiveHull.ForgetMaterials();
        }

        public static Material GlowMaterial(Color color)
        {
            // The null test also rebuilds the material when the cached one has been destroyed,
            // since Unity compares destroyed objects equal to null.
            if (!Glows.TryGetValue(color, out var material) || material == null)
            {
                material = new Material(Shader.Find("HDRP/Unlit")) { name = "VoidBreach_Glow", hideFlags = HideFlags.DontUnloadUnusedAsset };
                // The colour is boosted without clamping; for example, (0.2, 0.6, 1) becomes (0.3,
                // 0.9, 1.5).
                material.SetColor("_UnlitColor", color * 1.5f);
                material.SetColor("_EmissiveColor", color * 1.5f);
                DoubleSided(material);
                Glows[color] = material;
            }

            return material;
        }

        public static void DoubleSided(Material m)
        {
            // Sets the double-sided flag and keyword and turns off culling in both cull mode
            // properties, so back faces are drawn as well.
            m.SetFloat("_DoubleSidedEnable", 1f);
            m.EnableKeyword("_DOUBLESIDED_ON");
            m.SetFloat("_CullMode", (float)CullMode.Off);
            m.SetFloat("_CullModeForward", (float)CullMode.Off);
        }

        /// <summary>The material for a procedural piece (walkways, port holes): one single-sided Lit material.</summary>
        public static Material ShellMaterial()
        {
            if (shell == null)
            {
                shell = new Material(Shader.Find("HDRP/Lit")) { name = "VoidBreach_Shell", hideFlags = HideFlags.DontUnloadUnusedAsset };
                // In the hollow style the shell is a quarter of the hull tint; for example, a tint
                // of (0.8, 0.8, 0.8) gives (0.2, 0.2, 0.2).
                shell.SetColor("_BaseColor", Plugin.HollowStyle.Value ? Plugin.HullTint.Value * 0.25f : new Color(0.12f, 0.12f, 0.13f));
                shell.SetFloat("_Metallic", 0.6f);
                shell.SetFloat("_Smoothness", 0.3f);
            }

            return shell;
        }

        private static Material MaterialOf(string key)
        {
            if (Materials.TryGetValue(key, out var cached))
            {
                return cached;
            }

            // A key missing from the manifest falls back to a plain lit material with no texture.
            // A definition without a kind also ends up in the default case.
            var def = manifest.materials.TryGetValue(key, out var d) ? d : new MaterialDef { kind = "lit" };
            var tex = LoadTexture(def.texture);
            var hollow = Plugin.HollowStyle.Value;
            var glow = Plugin.GlowColor.Value;

            Material m;
            switch (def.kind)
            {
                case "screen":               // unlit, glowing in its own colour
                    {
                        m = new Material(Shader.Find("HDRP/Unlit"));
                        // In the hollow style the screen glows in the configured glow colour
                        // scaled by ScreenGlow; otherwise it uses white, so only the texture gives
                        // it colour.
                        var c = hollow ? glow * Plugin.ScreenGlow.Value : Color.white;
                        m.SetColor("_UnlitColor", c);
                        if (tex != null)
                        {
                            m.SetTexture("_UnlitColorMap", tex);
                        }

                        m.SetColor("_EmissiveColor", c);
                        break;
                    }
                case "glass":                // a dull tinted pane
                    {
                        m = new Material(Shader.Find("HDRP/Unlit"));
                        m.SetColor("_UnlitColor", hollow ? glow * 0.08f : new Color(0.12f, 0.16f, 0.2f));
                        break;
                    }
                default:                     // everything else: lit, double-sided metal
                    {
                        m = new Material(Shader.Find("HDRP/Lit"));
                        m.SetColor("_BaseColor", hollow ? Plugin.HullTint.Value : Color.white);
                        if (tex != null)
                        {
                            m.SetTexture("_BaseColorMap", tex);
                        }

                        m.SetFloat("_Metallic", 0.55f);
                        m.SetFloat("_Smoothness", 0.4f);
                        DoubleSided(m);
                        break;
                    }
            }

            // Materials are cached by key, so every piece that names the same key shares one
            // Material instance, and any change to it shows on all of them.
            m.name = "VoidBreach_" + key;
            // Keeps the material from being freed by an unused-asset sweep while it is still held
            // in the cache.
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Materials[key] = m;
            return m;
        }

        private static Texture2D LoadTexture(string file)
        {
            // A piece with no texture gets null, and nothing is cached for it.
            if (string.IsNullOrEmpty(file))
            {
                return null;
            }

            if (Textures.TryGetValue(file, out var cached))
            {
                return cached;
            }

            var path = Path.Combine(Dir, file);
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning($"Void Breach: missing texture {path}");
                // A missing file is cached as null, so its warning is logged only once.
                Textures[file] = null;
                return null;
            }

            // The 2×2 size is only a placeholder; LoadImage resizes the texture to the size of the
            // image.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false, false) { name = Path.GetFileNameWithoutExtension(path) };
            tex.LoadImage(File.ReadAllBytes(path));
            tex.filterMode = FilterMode.Point;               // point filtering keeps the textures crisp up close
            tex.wrapMode = TextureWrapMode.Clamp;
            // Applies without regenerating mipmaps and makes the texture non-readable, which
            // releases its CPU-side copy.
            tex.Apply(false, true);
            Textures[file] = tex;
            return tex;
        }

        /// <summary>
        /// Json.NET fills these fields by name from kit.json.
        /// </summary>
        public class PieceDef
        {
            public string name;
            public string mesh;
            public List<string> materials;
            public float[] boundsMin;
            public float[] boundsMax;
            public int triangles;
            public List<int[]> cells;
            public List<SocketDef> sockets;
        }

        public class SocketDef
        {
            public int[] cell;
            public string dir;
            public float[] rect;
            public DoorwayDef doorway;
        }

        public class DoorwayDef
        {
            public float depth;
            public float width;
            public float height;
        }

        public class MaterialDef
        {
            public string texture;
            public string kind;                              // screen | glass | anything else is lit
        }

        private class Manifest
        {
            public float grid;
            public List<PieceDef> pieces;
            public Dictionary<string, MaterialDef> materials;
        }
    }

    /// <summary>Reader for the kit's binary .vgm mesh files: one mesh per file.</summary>
    internal static class KitMeshFile
    {
        /// <summary>
        /// Layout: a 4-character tag, then an int32 version that must be 1 and an int32 vertex
        /// count. Each vertex follows as eight floats (position, normal, UV). After that comes an
        /// int32 submesh count, and for each submesh an int32 index count followed by that many
        /// int32 indices.
        /// </summary>
        public static Mesh Read(string path)
        {
            // The using block closes the file even when a check below throws.
            using (var br = new BinaryReader(File.OpenRead(path)))
            {
                if (new string(br.ReadChars(4)) != "VGUN")
                {
                    throw new InvalidDataException(path + " is not a kit mesh");
                }

                var version = br.ReadInt32();
                if (version != 1)
                {
                    throw new InvalidDataException($"{path}: unsupported mesh version {version}");
                }

                var vertexCount = br.ReadInt32();
                var vertices = new Vector3[vertexCount];
                var normals = new Vector3[vertexCount];
                var uvs = new Vector2[vertexCount];
                for (var i = 0; i < vertexCount; i++)
                {
                    vertices[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    normals[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    uvs[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                }

                // 32-bit indices are chosen above 65535 vertices; for example, 70000 vertices gets
                // UInt32. This is set before any triangles are assigned so that large indices fit.
                var mesh = new Mesh { indexFormat = vertexCount > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16 };
                mesh.vertices = vertices;
                mesh.normals = normals;
                mesh.uv = uvs;

                var surfaces = br.ReadInt32();
                // The submesh count must be set before SetTriangles fills submesh s.
                mesh.subMeshCount = surfaces;
                for (var s = 0; s < surfaces; s++)
                {
                    var count = br.ReadInt32();
                    var indices = new int[count];
                    for (var i = 0; i < count; i++)
                    {
                        indices[i] = br.ReadInt32();
                    }

                    mesh.SetTriangles(indices, s);
                }

                // Bounds are computed once every submesh is in. Tangents need the normals and UVs,
                // which are already assigned.
                mesh.RecalculateBounds();
                mesh.RecalculateTangents();
                return mesh;
            }
        }
    }
}
