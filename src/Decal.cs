/*
 * Builds decal meshes under a given parent: Flat lays a shared quad on a surface and shrinks it
 * until it fits, and OnPillar bends a strip around a cylinder. Both pass their mesh to Holder,
 * which adds a non-shadowing renderer using a material from Mat, cached per texture name.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShelterFromThe27thOfMarch;

internal static class Decal {
  static readonly Dictionary<string, Material> mats = new();
  static Mesh quad;

  static Material Mat(string tex) {
    // A cached material that has since been destroyed fails the Unity truthiness check and is
    // rebuilt.
    if (mats.TryGetValue(tex, out var m) && m) return m;
    // Sets up the Standard shader for alpha blending with depth writes off, in the transparent
    // queue.
    m = new Material(Shader.Find("Standard")) { name = "Decal " + tex, mainTexture = Assets.LoadTexture(tex) };
    m.SetFloat("_Mode", 2);
    m.SetInt("_SrcBlend", 5);
    m.SetInt("_DstBlend", 10);
    m.SetInt("_ZWrite", 0);
    m.DisableKeyword("_ALPHATEST_ON");
    m.EnableKeyword("_ALPHABLEND_ON");
    m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
    m.SetOverrideTag("RenderType", "Transparent");
    m.renderQueue = (int)RenderQueue.Transparent;
    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.35f);
    // Only this texture also glows, using itself as the emission map.
    if (tex == "shelter_logo") {
      m.EnableKeyword("_EMISSION");
      m.SetTexture("_EmissionMap", m.mainTexture);
      m.SetColor("_EmissionColor", new Color(0.35f, 0.35f, 0.35f));
      m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
    }
    return mats[tex] = m;
  }

  static GameObject Holder(Transform parent, string name, Mesh mesh, string tex) {
    var o = new GameObject(name);
    o.transform.SetParent(parent, false);
    o.AddComponent<MeshFilter>().sharedMesh = mesh;
    var mr = o.AddComponent<MeshRenderer>();
    mr.sharedMaterial = Mat(tex);
    mr.shadowCastingMode = ShadowCastingMode.Off;
    return o;
  }

  internal static void Flat(Transform parent, string tex, Vector3 at, Vector3 normal, float size, float spin) {
    // The quad lies in the XY plane facing +Z, so the LookRotation below turns its face along the
    // normal.
    if (!quad) {
      quad = new Mesh { name = "Decal Quad" };
      quad.vertices = [new(-0.5f, -0.5f), new(.5f, -0.5f), new(.5f, .5f), new(-.5f, .5f)];
      quad.uv = [new(1f, 0f), new(0f, 0f), new(0f, 1f), new(1f, 1f)];
      quad.normals = [Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward];
      quad.triangles = [0, 1, 2, 0, 2, 3];
      quad.RecalculateBounds();
    }
    var o = Holder(parent, "Blood", quad, tex);
    o.transform.localPosition = at;
    o.transform.localRotation = Quaternion.LookRotation(normal) * Quaternion.Euler(0f, 0f, spin);
    o.transform.localScale = Vector3.one * size;
    // Pushes pending transform changes to physics so the raycasts see current collider positions.
    Physics.SyncTransforms();
    var t = o.transform;
    Vector3 n = t.forward;
    // A point is on the surface when a ray from 5 cm in front, reaching 10 cm back, hits a normal
    // within 10 degrees of the decal's.
    bool On(Vector3 p) => Physics.Raycast(p + n * 0.05f, -n, out var h, 0.1f, ~0, QueryTriggerInteraction.Ignore) && Vector3.Angle(h.normal, n) < 10f;
    if (!On(t.position)) return;
    // Shrinks by 15% per try; from size 1 that tests eight sizes (1, 0.85 … 0.32), keeping the
    // first whose diagonal points at 0.33 and edge points at 0.45 of the size all pass.
    for (float s = size; s > size * 0.3f; s *= 0.85f) {
      bool ok = true;
      foreach (var p in new Vector2[] { new(1, 1), new(1, -1), new(-1, 1), new(-1, -1) })
        if (!On(t.position + (t.right * p.x + t.up * p.y) * s * 0.33f)) { ok = false; break; }
      foreach (var p in new Vector2[] { new(1, 0), new(-1, 0), new(0, 1), new(0, -1) })
        if (ok && !On(t.position + (t.right * p.x + t.up * p.y) * s * 0.45f)) ok = false;
      if (ok) { t.localScale = Vector3.one * s; return; }
    }
    Object.Destroy(o);
  }

  internal static void OnPillar(Transform parent, string tex, Vector3 foot, float r, float angle, float height, float size) {
    float bulge = r + 0.004f;
    // Angle in radians whose arc at the bulged radius equals size, e.g. r 0.3 and size 0.2 give
    // about 0.66.
    float span = size / bulge;
    const int seg = 10;
    float a0 = angle * Mathf.Deg2Rad;
    var verts = new List<Vector3>();
    var norms = new List<Vector3>();
    var uvs = new List<Vector2>();
    var tris = new List<int>();
    for (int i = 0; i <= seg; i++) {
      float t = i / (float)seg;
      float a = a0 + (t - 0.5f) * span;
      Vector3 n = new Vector3(Mathf.Sin(a), 0f, -Mathf.Cos(a));
      foreach (float v in new float[] { 0f, 1f }) {
        // Each of the 11 columns adds a bottom and a top vertex, centered on height, 4 mm outside
        // the radius.
        verts.Add(foot + n * bulge + Vector3.up * (height + (v - 0.5f) * size));
        norms.Add(n);
        uvs.Add(new Vector2(t, v));
      }
    }
    for (int i = 0; i < seg; i++) {
      int k = i * 2;
      int k2 = k + 2;
      tris.AddRange(new[] { k, k + 1, k2, k2, k + 1, k2 + 1 });
    }
    var mesh = new Mesh { name = "Pillar Decal" };
    mesh.SetVertices(verts);
    mesh.SetNormals(norms);
    mesh.SetUVs(0, uvs);
    mesh.SetTriangles(tris, 0);
    mesh.RecalculateBounds();
    Holder(parent, "Blood", mesh, tex);
  }
}
