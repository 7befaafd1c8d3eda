// Stand-in for Unity's GameObject.CreatePrimitive (UnityEngine): unit cube and sphere meshes; written for this plug-in.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Cube = 3
    }

    public sealed partial class GameObject
    {
        private static Mesh cubeMesh, sphereMesh;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var filter = go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    if (cubeMesh == null) cubeMesh = BuildCube();
                    filter.sharedMesh = cubeMesh;
                    var box = go.AddComponent<BoxCollider>();
                    box.center = Vector3.zero;
                    box.size = Vector3.one;
                    break;
                case PrimitiveType.Sphere:
                    // A 24-by-16 latitude-longitude sphere is built here, so its vertex and
                    // triangle counts differ from Unity's built-in sphere mesh, though both have
                    // radius 0.5.
                    if (sphereMesh == null) sphereMesh = BuildSphere(24, 16);
                    filter.sharedMesh = sphereMesh;
                    var sphere = go.AddComponent<SphereCollider>();
                    sphere.center = Vector3.zero;
                    sphere.radius = 0.5f;
                    break;
                default:
                    // Other values, such as an integer cast for Unity's capsule, cylinder, plane
                    // or quad, throw here, while Unity builds those primitives.
                    throw new NotSupportedException("Primitive " + type);
            }
            return go;
        }

        private static Mesh BuildCube()
        {
            var normals = new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            var across = new[] { Vector3.up, Vector3.forward, Vector3.forward, Vector3.right, Vector3.right, Vector3.up };
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int f = 0; f < 6; f++)
            {
                Vector3 n = normals[f], u = across[f], v = Vector3.Cross(n, u);
                int start = verts.Count;
                verts.Add((n - u - v) * 0.5f);
                verts.Add((n + u - v) * 0.5f);
                verts.Add((n + u + v) * 0.5f);
                verts.Add((n - u + v) * 0.5f);
                for (int i = 0; i < 4; i++) norms.Add(n);
                uvs.Add(new Vector2(0f, 0f));
                uvs.Add(new Vector2(1f, 0f));
                uvs.Add(new Vector2(1f, 1f));
                uvs.Add(new Vector2(0f, 1f));
                tris.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            return Finish("Cube", verts, norms, uvs, tris);
        }

        private static Mesh BuildSphere(int longitude, int latitude)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int i = 0; i <= latitude; i++)
            {
                float theta = Mathf.PI * i / latitude;
                for (int j = 0; j <= longitude; j++)
                {
                    float phi = 2f * Mathf.PI * j / longitude;
                    var n = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi));
                    verts.Add(n * 0.5f);
                    norms.Add(n);
                    uvs.Add(new Vector2((float)j / longitude, 1f - (float)i / latitude));
                }
            }
            int row = longitude + 1;
            for (int i = 0; i < latitude; i++)
            {
                for (int j = 0; j < longitude; j++)
                {
                    int a = i * row + j, b = a + 1, c = a + row, d = c + 1;
                    if (i < latitude - 1) AddOutward(verts, tris, a, c, d);
                    if (i > 0) AddOutward(verts, tris, a, d, b);
                }
            }
            return Finish("Sphere", verts, norms, uvs, tris);
        }

        private static void AddOutward(List<Vector3> verts, List<int> tris, int a, int b, int c)
        {
            var normal = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
            if (Vector3.Dot(normal, verts[a] + verts[b] + verts[c]) < 0f) tris.AddRange(new[] { a, c, b });
            else tris.AddRange(new[] { a, b, c });
        }

        private static Mesh Finish(string name, List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int> tris)
        {
            var mesh = new Mesh { name = name };
            mesh.vertices = verts.ToArray();
            mesh.normals = norms.ToArray();
            mesh.uv = uvs.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
