using System.Collections.Generic;
using UnityEngine;

namespace EltaLia;

/// <summary>
/// The point where the katana's wave met whatever it struck: a red 'X' made of two
/// drawn-in strokes, facing the camera (so it always reads as a mark), a quick red
/// flash, then a fade.
/// </summary>
internal class KatanaImpactMark : MonoBehaviour
{
    /// <summary>
    /// Stroke 1 draws over 0 to 0.07 s and stroke 2 over 0.07 to 0.14 s.
    /// </summary>
    private const float StrokeTime = 0.07f;   // each stroke is drawn in this long, one after the other
    private const float Hold = 0.25f;         // the finished mark holds this long, then swells as it fades
    private const float Fade = 0.45f;

    private static Mesh stroke;
    private static Material material;

    /// <summary>An X of <paramref name="size"/> at <paramref name="point"/>.</summary>
    internal static void Spawn(Vector3 point, float size)
    {
        var go = new GameObject("HMWP Katana Impact");
        go.transform.position = point;
        var mark = go.AddComponent<KatanaImpactMark>();
        mark.size = size;
        mark.block = new MaterialPropertyBlock();
        mark.strokes = new Transform[2];
        mark.renderers = new MeshRenderer[2];
        for (int i = 0; i < 2; i++)
        {
            // Strokes at plus and minus 45 degrees from vertical, drawn alike.
            var arm = new GameObject("Stroke " + (i + 1)).transform;
            arm.SetParent(go.transform, false);
            arm.localRotation = Quaternion.Euler(0f, 0f, i == 0 ? -45f : 45f);

            var child = new GameObject("Mesh");
            child.transform.SetParent(arm, false);
            child.AddComponent<MeshFilter>().sharedMesh = Stroke;
            var mr = child.AddComponent<MeshRenderer>();
            if (Material != null)
                mr.sharedMaterial = Material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;

            mark.strokes[i] = arm;
            mark.renderers[i] = mr;
        }
        mark.flash = go.AddComponent<Light>();
        mark.flash.type = LightType.Point;
        mark.flash.color = new Color(0.8f, 0.03f, 0.03f);
        mark.flash.range = 2.5f;
        mark.UpdateLooks();
    }

    private float age;
    private float size;
    private Transform[] strokes;
    private MeshRenderer[] renderers;
    private MaterialPropertyBlock block;
    private Light flash;

    private void Update()
    {
        age += Time.deltaTime;
        // 0.14 s of drawing plus 0.25 s hold plus 0.45 s fade gives 0.84 s, when alpha reaches
        // zero.
        if (age >= 0.84f)   // both strokes drawn, held, faded
        {
            Destroy(gameObject);
            return;
        }
        UpdateLooks();
    }

    /// <summary>
    /// The strokes draw in one after the other; once both are drawn and held, the mark
    /// swells as it fades. The flash rises with the first stroke and fades with the mark.
    /// </summary>
    private void UpdateLooks()
    {
        // Zero until 0.39 s, then one at 0.84 s; meanwhile swell grows from 1 to 1.25.
        float fading = Mathf.Clamp01((age - 0.14f - Hold) / Fade);
        float alpha = 1f - fading;
        float swell = 1f + Hold * fading;
        for (int i = 0; i < 2; i++)
        {
            // Stroke 2 stays at zero and hidden until 0.07 s, then grows to full length by 0.14 s.
            float draw = Mathf.Clamp01((age - i * StrokeTime) / StrokeTime);
            var arm = strokes[i];
            arm.localScale = new Vector3(size * swell, size * swell, 1f);
            var child = arm.GetChild(0);
            // The mesh runs from x 0 to 1, so moving it back half a unit centres the stroke on the
            // X's middle while scaling it along x lets it grow outward from its start.
            child.localPosition = new Vector3(-0.5f, 0f, 0f);     // scale from the base
            // A floor of 0.001 keeps the scale from ever reaching zero.
            child.localScale = new Vector3(Mathf.Max(0.001f, draw), 1f, 1f);
            renderers[i].enabled = draw > 0f;

            // One block is shared by both strokes, and the colour is set again before each
            // renderer takes it.
            block.SetColor("_Color", new Color(1f, 1f, 1f, alpha));
            renderers[i].SetPropertyBlock(block);
        }
        if (flash != null)
            flash.intensity = 3.0f * alpha * Mathf.Clamp01(age / StrokeTime);
    }

    private void LateUpdate()
    {
        var cam = Camera.main;
        if (cam != null)
            transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position, cam.transform.up);
    }

    /// <summary>One diagonal stroke: centred on the X's middle, widest at that middle, tapering at both ends.</summary>
    private static Mesh Stroke
    {
        get
        {
            if (stroke != null) return stroke;
            var xs = new[] { -1.0f, -0.35f, 0f, 0.35f, 1.0f };   // across the stroke, from its middle
            var alphas = new[] { 0f, 0.75f, 1f, 0.75f, 0f };     // soft edges
            var shades = new[] { new Color(0.55f, 0.01f, 0.03f), Color.Lerp(new Color(0.55f, 0.01f, 0.03f), new Color(1f, 0.16f, 0.14f), 0.5f),
                                 new Color(1f, 0.16f, 0.14f), Color.Lerp(new Color(0.55f, 0.01f, 0.03f), new Color(1f, 0.16f, 0.14f), 0.5f),
                                 new Color(0.55f, 0.01f, 0.03f) };
            var verts = new List<Vector3>();
            var cols = new List<Color>();
            var tris = new List<int>();
            const int rows = 16;
            for (int i = 0; i <= rows; i++)
            {
                float t = i / (float)rows;
                // The exponent below one widens the stroke near its ends: at a tenth of the way
                // along, the half-width is about 0.018 rather than 0.014.
                float half = 0.045f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * t)), 0.8f);  // wide middle, narrow tips
                for (int j = 0; j < xs.Length; j++)
                {
                    verts.Add(new Vector3(t, xs[j] * half, 0f));
                    var c = shades[j];
                    c.a = alphas[j];
                    cols.Add(c);
                }
            }
            int row = xs.Length;
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < row - 1; j++)
                {
                    // Each row holds five vertices, so a is this row, c the same column on the
                    // next row, and the pair of triangles fills the quad between them.
                    int a = i * row + j, b = a + 1, c = a + row, d = c + 1;
                    tris.Add(a); tris.Add(c); tris.Add(b);
                    tris.Add(b); tris.Add(c); tris.Add(d);
                }

            stroke = new Mesh { name = "HMWP Katana Impact Stroke" };
            stroke.SetVertices(verts);
            stroke.SetColors(cols);
            stroke.SetTriangles(tris, 0);
            stroke.RecalculateBounds();
            // This mesh is built once and reused by every mark, so it is kept through unused-asset
            // unloads.
            stroke.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return stroke;
        }
    }

    private static Material Material
    {
        get
        {
            if (material != null) return material;
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) return null;
            material = new Material(shader) { name = "HMWP Katana Impact" };
            material.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return material;
        }
    }
}
