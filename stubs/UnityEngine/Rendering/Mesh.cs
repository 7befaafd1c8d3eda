// Stand-in for Unity's Mesh (UnityEngine), written for this plug-in's own use.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];
        private Vector3[] normalArray = new Vector3[0];
        private Vector2[] uvArray = new Vector2[0];
        private List<int[]> submeshes = new List<int[]> { new int[0] };

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public int vertexCount => vertexArray.Length;

        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set => vertexArray = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => uvArray = (Vector2[])value.Clone(); }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in submeshes) all.AddRange(s);
                return all.ToArray();
            }
            // Unlike SetTriangles here and Unity's setter, this checks neither the index count nor
            // out-of-range vertex indices.
            set => submeshes = new List<int[]> { (int[])value.Clone() };
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count > value) submeshes.RemoveAt(submeshes.Count - 1);
                while (submeshes.Count < value) submeshes.Add(new int[0]);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertexArray = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normalArray = inNormals.ToArray();

        public void SetTriangles(int[] triangles, int submesh)
        {
            if (submesh < 0 || submesh >= submeshes.Count)
                throw new ArgumentOutOfRangeException(nameof(submesh), $"Failed setting triangles. Submesh index {submesh} is out of bounds.");
            if (triangles.Length % 3 != 0)
                throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            foreach (int i in triangles)
                if (i < 0 || i >= vertexArray.Length)
                    throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            submeshes[submesh] = (int[])triangles.Clone();
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(vertexArray[0], Vector3.zero);
            foreach (Vector3 v in vertexArray) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var sum = new Vector3[vertexArray.Length];
            foreach (int[] s in submeshes)
            {
                for (int t = 0; t + 2 < s.Length; t += 3)
                {
                    Vector3 a = vertexArray[s[t]], b = vertexArray[s[t + 1]], c = vertexArray[s[t + 2]];
                    Vector3 n = Vector3.Cross(b - a, c - a).normalized;
                    sum[s[t]] += n;
                    sum[s[t + 1]] += n;
                    sum[s[t + 2]] += n;
                }
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            normalArray = sum;
        }

        /// <summary>
        /// Does nothing here; Unity computes tangents from the mesh's normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }
    }
}
