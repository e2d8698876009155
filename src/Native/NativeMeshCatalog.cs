/*
 * Builds Unity meshes from baked data when constructed, one array of part meshes per catalog key.
 * Get looks an array up by resource name. Dispose destroys every mesh and empties the catalog, so
 * any later Get throws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Wish.Quarezo.Native {
public sealed class NativeMeshCatalog : IDisposable {
    private readonly Dictionary<string, Mesh[]> meshes = new Dictionary<string, Mesh[]>();
    public NativeMeshCatalog(Data catalog) {
        foreach (var entry in catalog.Fields) {
            var parts = new List<Mesh>();
            foreach (Data part in entry.Value["parts"].Items) {
                Mesh m=new Mesh(); m.name=entry.Key;
                // The vertex list sets the count, and normals and UVs are read at the same
                // indices, so each must have at least as many entries.
                int n = part["vertices"].Count;
                var vertices = new Vector3[n];
                var normals = new Vector3[n];
                var uvs = new Vector2[n];
                var triangles = new int[part["triangles"].Count];
                for (int i = 0; i < n; i++) {
                    V3 v = V3.From(part["vertices"][i]), nrm = V3.From(part["normals"][i]);
                    vertices[i] = new Vector3(v.X, v.Y, v.Z);
                    normals[i] = new Vector3(nrm.X, nrm.Y, nrm.Z);
                    uvs[i] = new Vector2((float)part["uv"][i][0].Number(), (float)part["uv"][i][1].Number());
                }
                for (int i = 0; i < triangles.Length; i++) triangles[i] = (int)part["triangles"][i].Number();
                m.vertices = vertices; m.normals = normals; m.uv = uvs; m.triangles = triangles;
                // Tangents are recalculated only after the normals and UVs are assigned, because
                // Unity derives them from both.
                m.RecalculateTangents(); m.RecalculateBounds();
                parts.Add(m);
            }
            meshes.Add(entry.Key, parts.ToArray());
        }
    }
    public Mesh[] Get(string resource) {
        // A resource that was not baked throws InvalidOperationException instead of returning
        // null.
        if (!meshes.TryGetValue(resource, out Mesh[] result)) throw new InvalidOperationException("Original particle mesh not baked: " + resource);
        return result;
    }
    public void Dispose() { foreach (var set in meshes.Values) foreach (var mesh in set) if (mesh != null) UnityEngine.Object.Destroy(mesh); meshes.Clear(); }
} }
