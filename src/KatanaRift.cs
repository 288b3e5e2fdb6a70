using System.Collections.Generic;
using UnityEngine;

namespace EltaLia;

/// <summary>
/// The crimson rift a katana slash tears: it's drawn along the swing as it happens
/// (<see cref="Add"/>, called from Katana), sits open a moment, then closes, thinning
/// to nothing.
/// </summary>
internal class KatanaRift : MonoBehaviour
{
    private const float DrawWidth = 0.03f;
    private const float OpenWidth = 0.13f;
    private const float OpenTime = 0.10f;
    private const float CloseTime = 0.35f;
    private const float FizzleTime = 0.30f;
    /// <summary>
    /// The slash's wave normally calls Open or Fizzle; this clock alone ends a rift whose points
    /// stop coming and which is never told either.
    /// </summary>
    private const float LostTime = 3f;            // no movement this long and the half-drawn rift fizzles

    private enum Phase { Drawing, Opening, Holding, Closing, Fizzling }

    // The sheet: a ridge down the middle (bright red along a dark crimson seam, black at the
    // very middle), glowing edges and feathered tips -- so it reads as a tear in the air.
    private static readonly float[] Rows = { -1.9f, -1f, -0.45f, 0f, 0.45f, 1f, 1.9f };   // across the rift's width
    private static readonly Color Rim = new Color(0.9f, 0.05f, 0.05f);
    private static readonly Color Glow = new Color(0.6f, 0.0f, 0.02f);
    private static readonly Color Dark = new Color(0.12f, 0.0f, 0.01f);
    private static readonly Color Black = new Color(0.01f, 0.0f, 0.0f);
    private static readonly Color[] RowColour = { Glow, Rim, Dark, Black, Dark, Rim, Glow };
    private static readonly float[] RowAlpha = { 0f, 1f, 1f, 1f, 1f, 1f, 0f };

    private readonly List<Vector3> points = new List<Vector3>();
    private readonly List<float> jag = new List<float>();     // -1..1 across the width, accumulated (random walk)
    private readonly List<float> girth = new List<float>();   // 0.75..1.25, swell per point
    private readonly List<Vector3> verts = new List<Vector3>();
    private readonly List<Color> colours = new List<Color>();
    private readonly List<int> tris = new List<int>();

    private static Material material;
    private Mesh mesh;                       // this rift's own
    private MeshRenderer meshRenderer;
    private MaterialPropertyBlock block;
    private Light glowLight;
    private Phase phase = Phase.Drawing;
    private float phaseTime;
    private float lastAdded;
    private float holdTime;
    private bool centred;
    private Vector3 centre;
    private Vector3 offset;                  // shifting it to be centred on the slash

    internal static KatanaRift Create()
    {
        var go = new GameObject("HMWP Katana Rift");
        var rift = go.AddComponent<KatanaRift>();
        rift.mesh = new Mesh { name = "HMWP Katana Rift" };
        rift.mesh.MarkDynamic();                // regenerated every frame
        go.AddComponent<MeshFilter>().sharedMesh = rift.mesh;
        rift.meshRenderer = go.AddComponent<MeshRenderer>();
        if (Material != null)
            rift.meshRenderer.sharedMaterial = Material;
        rift.meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        rift.meshRenderer.receiveShadows = false;
        rift.block = new MaterialPropertyBlock();
        var lightGo = new GameObject("Rift Light");
        lightGo.transform.SetParent(go.transform, false);
        rift.glowLight = lightGo.AddComponent<Light>();
        rift.glowLight.type = LightType.Point;
        rift.glowLight.color = new Color(0.85f, 0.04f, 0.04f);
        rift.glowLight.range = 2.5f;
        rift.glowLight.intensity = 0f;
        rift.lastAdded = Time.time;
        return rift;
    }

    /// <summary>A point along the swing; ignored once the rift is no longer being drawn.</summary>
    internal void Add(Vector3 point)
    {
        if (phase != Phase.Drawing)
            return;
        points.Add(point);
        float prevJag = jag.Count > 0 ? jag[jag.Count - 1] : 0f;
        float prevGirth = girth.Count > 0 ? girth[girth.Count - 1] : 1f;
        // Each new jag keeps 55% of the last one plus up to 0.6 of noise, so the tear wanders
        // smoothly instead of jittering; clamping holds it within -1 to 1.
        jag.Add(Mathf.Clamp(prevJag * 0.55f + Random.Range(-1f, 1f) * 0.6f, -1f, 1f));
        // Girth blends 60% old with 40% new noise and stays within 0.75 to 1.25.
        girth.Add(Mathf.Clamp(prevGirth * 0.6f + Random.Range(0.75f, 1.25f) * 0.4f, 0.75f, 1.25f));
        lastAdded = Time.time;
    }

    /// <summary>Centre the finished rift on this point.</summary>
    internal void CentreOn(Vector3 point)
    {
        centred = true;
        centre = point;
    }

    /// <summary>The middle of the drawn shape by arc length, measured before the offset.</summary>
    private Vector3 Middle()
    {
        float total = 0f;
        for (int i = 1; i < points.Count; i++)
            total += Vector3.Distance(points[i - 1], points[i]);
        float half = total * 0.5f;
        float walked = 0f;
        for (int i = 1; i < points.Count; i++)
        {
            float seg = Vector3.Distance(points[i - 1], points[i]);
            if (walked + seg >= half)
                return seg > 1e-6f ? Vector3.Lerp(points[i - 1], points[i], (half - walked) / seg) : points[i];
            walked += seg;
        }
        // No segments or zero length: the last point, or the centre itself when no point was
        // added.
        return points.Count > 0 ? points[points.Count - 1] : centre;
    }

    /// <summary>The wave's front reached the end: open, hold, close.</summary>
    internal void Open()
    {
        if (phase != Phase.Drawing)
            return;
        phase = Phase.Opening;
        phaseTime = 0f;
        // The configured duration covers opening and closing too; a duration of 0.3 s leaves no
        // hold, since 0.1 s plus 0.35 s already exceeds it.
        holdTime = Mathf.Max(0f, Settings.KatanaRiftDuration.Value - OpenTime - CloseTime);
    }

    /// <summary>The wave died while it was still being drawn: close as a fade instead.</summary>
    internal void Fizzle()
    {
        // Once held open or closing, the rift runs its own course and a fizzle is ignored.
        if (phase == Phase.Drawing || phase == Phase.Opening)
        {
            phase = Phase.Fizzling;
            phaseTime = 0f;
        }
    }

    private void Update()
    {
        phaseTime += Time.deltaTime;
        // Time.time is used here because lastAdded records it; phaseTime counts only since the
        // last phase change.
        if (phase == Phase.Drawing && Time.time - lastAdded > LostTime)
            Fizzle();

        if (phase == Phase.Opening && phaseTime >= OpenTime)
        {
            phase = Phase.Holding;
            phaseTime = 0f;
        }
        if (phase == Phase.Holding && phaseTime >= holdTime)
        {
            phase = Phase.Closing;
            phaseTime = 0f;
        }
        // With && binding tighter than ||, each phase is tested against its own end time.
        if (phase == Phase.Closing && phaseTime >= CloseTime || phase == Phase.Fizzling && phaseTime >= FizzleTime)
            Destroy(gameObject);
    }

    /// <summary>
    /// LateUpdate, not Update: the camera has moved for this frame by the time LateUpdate
    /// runs, so the ridge faces this frame's camera instead of lagging a frame behind.
    /// </summary>
    private void LateUpdate()
    {
        float width;
        float alpha;
        float light;
        // The open width settles to 0.091 while held, and closing starts from that same value, so
        // there is no jump between them.
        const float Settled = 0.091f;
        switch (phase)
        {
            case Phase.Opening:
            {
                // Widens from the drawn width to the open width.
                float t = Mathf.Clamp01(phaseTime / OpenTime);
                width = Mathf.Lerp(DrawWidth, OpenWidth, t);
                alpha = 1f;
                light = Mathf.Lerp(1.5f, 5.0f, t);   // the flash of opening
                break;
            }
            case Phase.Holding:
            {
                float h = holdTime > 0f ? Mathf.Clamp01(phaseTime / holdTime) : 1f;
                width = Mathf.Lerp(OpenWidth, Settled, h)
                        * (0.95f + 0.05f * Mathf.Sin(Time.time * 30f));   // the barest shimmer
                alpha = 1f;
                light = Mathf.Lerp(5.0f, 3.0f, h);
                break;
            }
            case Phase.Closing:
            {
                // Narrows slowly at first, then snaps shut.
                float t = Mathf.Clamp01(phaseTime / CloseTime);
                float s = t * t;
                width = Mathf.Lerp(Settled, 0f, s);
                alpha = 1f - s;
                light = 3.0f * (1f - t);
                break;
            }
            case Phase.Fizzling:
            {
                // Fades out from the drawn width.
                float t = Mathf.Clamp01(phaseTime / FizzleTime);
                width = DrawWidth * (1f - t);
                alpha = 1f - t;
                light = 1.5f * (1f - t);
                break;
            }
            default:
            {
                // OpenTime is reused as the pulse depth, so the drawn width moves between 0.8 and
                // 1.0 of DrawWidth.
                float pulse = OpenTime * Mathf.Sin(Time.time * 40f);   // the ripple of an opening being torn
                width = DrawWidth * (0.90f + pulse);
                alpha = 1f;
                light = 1.5f;
                break;
            }
        }

        Rebuild(width);
        block.SetColor("_Color", new Color(1f, 1f, 1f, alpha));
        meshRenderer.SetPropertyBlock(block);

        if (glowLight != null)
        {
            glowLight.intensity = light;
            if (points.Count > 0)
                glowLight.transform.position = points[points.Count / 2] + offset;
        }
    }

    /// <summary>Rebuild the ridge strip for the current width: down the path, spread across
    /// it facing the camera, each point pushed sideways by its jag.</summary>
    private void Rebuild(float width)
    {
        verts.Clear();
        colours.Clear();
        tris.Clear();
        var cam = Camera.main;
        int count = points.Count;
        if (cam == null || count < 2)
        {
            mesh.Clear();
            return;
        }

        Vector3 camPos = cam.transform.position;
        // Computed afresh each frame from the raw points, so a centred rift that keeps being drawn
        // stays on its centre.
        offset = centred ? centre - Middle() : Vector3.zero;   // a centred rift keeps its shape, just moves
        for (int i = 0; i < count; i++)
        {
            // The direction spans up to three points on either side, which smooths the ridge
            // across jittery samples.
            Vector3 along = points[Mathf.Min(i + 3, count - 1)] - points[Mathf.Max(i - 3, 0)];
            Vector3 toCam = camPos - (points[i] + offset);
            Vector3 normal = Vector3.Cross(along, toCam);
            // Falls back to up when the path points straight at the camera or has stalled there.
            normal = normal.sqrMagnitude > 1e-10f ? normal.normalized : Vector3.up;

            float along01 = (float)i / (count - 1);                      // 0 at start -> 1 at end
            // Zero at both ends, so the tear comes to a point, and the jag is tapered the same way
            // so the tips stay on the path.
            float taper = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * along01)), 0.6f);
            float w = width * taper * girth[i];
            Vector3 basePoint = points[i] + offset + normal * (jag[i] * DrawWidth * 0.5f * taper);

            for (int r = 0; r < Rows.Length; r++)
            {
                // The outer rows at plus and minus 1.9 sit beyond the rim with alpha 0, which
                // feathers the glow outward.
                verts.Add(basePoint + normal * (Rows[r] * w));
                var c = RowColour[r];
                c.a = RowAlpha[r];
                colours.Add(c);
            }
        }

        int n = Rows.Length;
        for (int i = 0; i < count - 1; i++)
            for (int j = 0; j < n - 1; j++)
            {
                int a = i * n + j, b = a + 1, c = a + n, d = c + 1;
                tris.Add(a); tris.Add(c); tris.Add(b);
                tris.Add(b); tris.Add(c); tris.Add(d);
            }

        // Cleared before the new lists are set, so the old triangles never index past a shorter
        // vertex list.
        mesh.Clear();
        mesh.SetVertices(verts);
        mesh.SetColors(colours);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
    }

    private void OnDestroy()
    {
        // Each rift owns its mesh, created in Create, and frees it here; the static material stays
        // shared.
        if (mesh != null)
            Destroy(mesh);
    }

    private static Material Material
    {
        get
        {
            if (material != null) return material;
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                Plugin.Log.LogWarning("Katana rift: Sprites/Default shader not found; the rift will be invisible.");
                return null;
            }
            material = new Material(shader) { name = "HMWP Katana Rift" };
            material.hideFlags = HideFlags.DontUnloadUnusedAsset;   // survives asset unloading
            return material;
        }
    }
}
