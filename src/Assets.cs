using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace ShelterFromThe27thOfMarch;

/// <summary>The plug-in's own files, embedded under their file names: meshes, textures, sounds and the room's collider data.</summary>
internal static class Assets
{
    internal static byte[] Bytes(string name)
    {
        using var s = typeof(Assets).Assembly.GetManifestResourceStream(name)
            ?? throw new FileNotFoundException("The plug-in has no embedded file " + name);
        using var m = new MemoryStream();
        s.CopyTo(m);
        return m.ToArray();
    }

    internal static Texture2D LoadTexture(string name)
    {
        var t = new Texture2D(2, 2) { name = name };
        ImageConversion.LoadImage(t, Bytes(name + ".png"));
        return t;
    }

    /// <summary>Flat colours picked by the room mesh's UVs: point filtering, clamped, no mipmaps.</summary>
    internal static Texture2D LoadPalette(string name)
    {
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        ImageConversion.LoadImage(t, Bytes(name + ".png"));
        return t;
    }

    /// <summary>A DXT1 or DXT5 texture from a DDS file; its size, format and mipmaps come from the 128-byte header.</summary>
    internal static Texture2D LoadCompressed(string name, bool normal)
    {
        var b = Bytes(name + ".dds");
        var format = Encoding.ASCII.GetString(b, 84, 4) == "DXT5" ? TextureFormat.DXT5 : TextureFormat.DXT1;
        var t = new Texture2D(BitConverter.ToInt32(b, 16), BitConverter.ToInt32(b, 12), format, BitConverter.ToInt32(b, 28) > 1, normal) { name = name };
        t.LoadRawTextureData(b.AsSpan(128).ToArray());
        t.Apply();
        return t;
    }

    /// <summary>A Wavefront OBJ (v, vt, vn, and faces of three or four corners) as one submesh.</summary>
    internal static Mesh LoadMesh(string name)
    {
        var v = new List<Vector3>();
        var vt = new List<Vector2>();
        var vn = new List<Vector3>();
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var norms = new List<Vector3>();
        var tris = new List<int>();
        var corners = new Dictionary<string, int>();
        float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        foreach (var line in Encoding.UTF8.GetString(Bytes(name + ".obj")).Split('\n'))
        {
            var p = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) continue;
            switch (p[0])
            {
                case "v": v.Add(new Vector3(F(p[1]), F(p[2]), F(p[3]))); break;
                case "vt": vt.Add(new Vector2(F(p[1]), F(p[2]))); break;
                case "vn": vn.Add(new Vector3(F(p[1]), F(p[2]), F(p[3]))); break;
                case "f":
                    var face = new List<int>();
                    for (int i = 1; i < p.Length; i++)
                    {
                        // Each distinct corner (position/uv/normal) becomes one vertex.
                        if (!corners.TryGetValue(p[i], out var k))
                        {
                            var ix = p[i].Split('/');
                            corners[p[i]] = k = verts.Count;
                            verts.Add(v[int.Parse(ix[0]) - 1]);
                            uvs.Add(ix.Length > 1 && ix[1] != "" ? vt[int.Parse(ix[1]) - 1] : new Vector2(0f, 0f));
                            norms.Add(ix.Length > 2 ? vn[int.Parse(ix[2]) - 1] : Vector3.up);
                        }
                        face.Add(k);
                    }
                    // A quad is split into two triangles.
                    for (int i = 1; i + 1 < face.Count; i++) tris.AddRange(new[] { face[0], face[i], face[i + 1] });
                    break;
            }
        }
        var mesh = new Mesh { name = name };
        mesh.SetVertices(verts);
        mesh.SetNormals(norms);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>A 16-bit PCM WAV file: its "fmt " chunk gives the channels and rate, its "data" chunk the samples.</summary>
    internal static AudioClip LoadSound(string name)
    {
        var b = Bytes(name + ".wav");
        int channels = 1, rate = 44100;
        for (int o = 12; o + 8 <= b.Length; o += 8 + BitConverter.ToInt32(b, o + 4))
        {
            var id = Encoding.ASCII.GetString(b, o, 4);
            if (id == "fmt ")
            {
                channels = BitConverter.ToInt16(b, o + 10);
                rate = BitConverter.ToInt32(b, o + 12);
            }
            else if (id == "data")
            {
                var data = new float[BitConverter.ToInt32(b, o + 4) / 2];
                for (int i = 0; i < data.Length; i++) data[i] = BitConverter.ToInt16(b, o + 8 + i * 2) / 32768f;
                var clip = AudioClip.Create(name, data.Length / channels, channels, rate, false);
                clip.SetData(data, 0);
                return clip;
            }
        }
        throw new InvalidDataException(name + ".wav has no data chunk");
    }

    private static AudioSource Source(AudioClip clip, float volume, float range)
    {
        var s = new GameObject("Shelter Sound " + clip.name).AddComponent<AudioSource>();
        s.clip = clip;
        s.volume = volume;
        // Fully 3D, heard up to range.
        s.spatialBlend = 1f;
        s.maxDistance = range;
        return s;
    }

    /// <summary>A one-shot sound at the transform's position; its object goes once the clip has played.</summary>
    internal static void Play(AudioClip clip, Transform at, float volume, float range)
    {
        var s = Source(clip, volume, range);
        s.transform.position = at.position;
        s.Play();
        UnityEngine.Object.Destroy(s.gameObject, clip.length);
    }

    /// <summary>A looping sound on a new child of parent.</summary>
    internal static void Loop(AudioClip clip, Transform parent, float volume, float range)
    {
        var s = Source(clip, volume, range);
        s.transform.SetParent(parent, false);
        s.loop = true;
        s.Play();
    }

    /// <summary>A copy of the game's material, so it keeps the game's shader, with its own texture and smoothness.</summary>
    internal static Material MakeMaterial(Material baseMat, string name, Texture tex, float smoothness)
    {
        var m = new Material(baseMat) { name = name, mainTexture = tex };
        m.SetFloat("_Glossiness", smoothness);
        return m;
    }

    internal static Material Metal(Material m, Texture2D normal, float metallic, float smoothness)
    {
        m.SetTexture("_BumpMap", normal);
        m.EnableKeyword("_NORMALMAP");
        m.SetFloat("_Metallic", metallic);
        m.SetFloat("_Glossiness", smoothness);
        return m;
    }
}
