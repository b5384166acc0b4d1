using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A mesh of coloured line segments that the beam material draws. Segments are collected
/// between Clear and Apply; Apply uploads them as a Lines mesh, two vertices per segment, so a
/// zero-length segment stays and draws a dot. Tint multiplies every vertex colour.
/// </summary>
public class BeamMesh : MonoBehaviour
{
    readonly List<Vector3> _verts = new List<Vector3>();
    readonly List<Color> _cols = new List<Color>();      // untinted, as added
    readonly List<Color> _shown = new List<Color>();     // untinted colours of the uploaded mesh
    readonly List<Color> _tinted = new List<Color>();
    readonly List<int> _idx = new List<int>();
    Mesh _mesh;
    Color _tint = Color.white;

    /// <summary>
    /// Colour and alpha multiplier of the whole mesh; white keeps the vertex colours. A change
    /// reaches the uploaded mesh at once, without another Apply.
    /// </summary>
    public Color Tint
    {
        get => _tint;
        set
        {
            if (value.Equals(_tint)) return;
            _tint = value;
            UploadColors();
        }
    }

    /// <summary>
    /// A new object under parent (identity local pose, the parent's layer) with a MeshFilter, a
    /// MeshRenderer drawing with material, and an empty beam mesh.
    /// </summary>
    public static BeamMesh Create(string name, Transform parent, Material material)
    {
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        var mf = go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        var b = go.AddComponent<BeamMesh>();
        b._mesh = new Mesh { name = name };
        b._mesh.MarkDynamic();
        mf.sharedMesh = b._mesh;
        return b;
    }

    void OnDestroy()
    {
        if (_mesh != null) Destroy(_mesh);
    }

    /// <summary>Drops all segments; the mesh keeps showing the old ones until Apply.</summary>
    public void Clear()
    {
        _verts.Clear();
        _cols.Clear();
    }

    public void AddSegment(Vector3 a, Vector3 b, Color color)
    {
        _verts.Add(a); _verts.Add(b);
        _cols.Add(color); _cols.Add(color);
    }

    /// <summary>A white segment whose alpha (the beam's brightness) is intensity.</summary>
    public void AddSegment(Vector3 a, Vector3 b, float intensity = 1f)
        => AddSegment(a, b, new Color(1f, 1f, 1f, intensity));

    /// <summary>
    /// Adds src's segments reflected in the floor plane y = 0 (src's local space). Only the part
    /// between the floor and fade above it is kept; its alpha is scaled by k at the floor and
    /// falls linearly to zero at height fade.
    /// </summary>
    public void AddMirrored(BeamMesh src, float fade, float k)
    {
        var v = src._verts; var c = src._cols;
        for (int i = 0; i + 1 < v.Count; i += 2)
        {
            Vector3 a = v[i], b = v[i + 1];
            float dy = b.y - a.y;
            // The part of the segment with 0 <= y <= fade, as t0..t1 along a->b.
            float t0 = 0f, t1 = 1f;
            if (dy == 0f)
            {
                if (a.y < 0f || a.y > fade) continue;
            }
            else
            {
                float ta = -a.y / dy, tb = (fade - a.y) / dy;
                t0 = Mathf.Max(t0, Mathf.Min(ta, tb));
                t1 = Mathf.Min(t1, Mathf.Max(ta, tb));
                if (t0 > t1) continue;
            }
            Vector3 p = Vector3.Lerp(a, b, t0), q = Vector3.Lerp(a, b, t1);
            Color cp = Color.Lerp(c[i], c[i + 1], t0), cq = Color.Lerp(c[i], c[i + 1], t1);
            cp.a *= k * Mathf.Clamp01(1f - p.y / fade);
            cq.a *= k * Mathf.Clamp01(1f - q.y / fade);
            p.y = -p.y; q.y = -q.y;
            _verts.Add(p); _verts.Add(q);
            _cols.Add(cp); _cols.Add(cq);
        }
    }

    /// <summary>Uploads the segments; after Clear this empties the mesh.</summary>
    public void Apply()
    {
        while (_idx.Count < _verts.Count) _idx.Add(_idx.Count);
        if (_idx.Count > _verts.Count) _idx.RemoveRange(_verts.Count, _idx.Count - _verts.Count);
        _shown.Clear();
        _shown.AddRange(_cols);
        _mesh.Clear();
        _mesh.SetVertices(_verts);
        UploadColors();
        _mesh.SetIndices(_idx, MeshTopology.Lines, 0);
        _mesh.RecalculateBounds();
    }

    void UploadColors()
    {
        _tinted.Clear();
        Color t = _tint;
        foreach (Color c in _shown) _tinted.Add(new Color(c.r * t.r, c.g * t.g, c.b * t.b, c.a * t.a));
        _mesh.SetColors(_tinted);
    }
}
