/*
 * Attaches one command buffer per camera that, before opaque image effects, optionally redraws the
 * scene through the cel material and then draws outlines, each as a full-screen triangle. Each
 * frame LateUpdate decides whether outlines and cel are wanted. It rebuilds the buffer only when
 * that choice or the camera's HDR flag changes, and pushes settings into the private materials
 * only when marked dirty. Dirty comes from the plugin event, a rebuild or a rendering-path change.
 * Awake creates the materials, keyword and buffer; OnDisable and OnDestroy detach the buffer, and
 * OnDestroy also frees it and the materials.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace BorderHeim;

/// <summary>
/// Trace les contours et applique le cel-shading. Un <see cref="CommandBuffer"/> par caméra,
/// inséré en <see cref="CameraEvent.BeforeImageEffectsOpaque"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Cel-shading</b> : ce passage copie d'abord la cible dans une RT temporaire, puis repasse par un
/// triangle plein écran.
/// </para>
/// <para>Le cel-shading exige le rendu différé. En deçà, on garde les contours sans le cel.</para>
/// <para>Le shader calcule la profondeur et la normale par pixel : aucun renderer n'est touché.</para>
/// </remarks>
[DisallowMultipleComponent]
public sealed class OutlineEffect : MonoBehaviour
{
    /// <summary>Réglages en <see cref="int"/> : pas de hachage de chaîne à chaque image.</summary>
    private static readonly int ColorId = Shader.PropertyToID("_BH_Color");

    private static readonly int ParamsId = Shader.PropertyToID("_BH_Params");
    private static readonly int NormalThresholdId = Shader.PropertyToID("_BH_NormalThreshold");
    private static readonly int FadeEndId = Shader.PropertyToID("_BH_FadeEnd");
    private static readonly int CelParamsId = Shader.PropertyToID("_BH_Cel");
    /// <summary>
    /// Identifies the temporary copy of the camera target that exists only during the cel pass.
    /// </summary>
    private static readonly int SceneColorId = Shader.PropertyToID("_BH_SceneColor");

    private const CameraEvent Event = CameraEvent.BeforeImageEffectsOpaque;
    private const string NormalsKeywordName = "BORDERHEIM_NORMALS";

    /// <summary>1 image sur 32 relue.</summary>
    private const int RenderPathCheckMask = 31;

    private Camera _camera;
    private CommandBuffer _buffer;
    private Material _outlineMaterial;
    private Material _celMaterial;
    private LocalKeyword _normalsKeyword;

    /// <summary>
    /// Tracks whether the buffer is on the camera, so Detach removes it only when it was added.
    /// </summary>
    private bool _attached;
    /// <summary>
    /// These flags record what the current buffer contains; LateUpdate compares them with the
    /// wanted state to decide on a rebuild.
    /// </summary>
    private bool _builtOutline;
    private bool _builtCel;
    private bool _builtHdr;
    private bool _deferred;
    private bool _normalsOn;
    /// <summary>
    /// Forces the first ApplyMaterials to set the keyword whatever _normalsOn holds.
    /// </summary>
    private bool _normalsKnown;
    private bool _celWarned;
    private bool _dirty = true;

    private void Awake()
    {
        _camera = GetComponent<Camera>();

        // With no camera, or neither shader loaded, the component disables itself before
        // allocating anything.
        if (_camera == null || (Plugin.OutlineShader == null && Plugin.CelShader == null))
        {
            enabled = false;
            return;
        }

        // Instance privée du matériau par effet : propriétés et mot-clé directs, jamais le matériau
        // partagé.
        if (Plugin.OutlineShader != null)
        {
            _outlineMaterial = new Material(Plugin.OutlineShader) { hideFlags = HideFlags.HideAndDontSave };
            _normalsKeyword = new LocalKeyword(Plugin.OutlineShader, NormalsKeywordName);
        }

        if (Plugin.CelShader != null)
        {
            _celMaterial = new Material(Plugin.CelShader) { hideFlags = HideFlags.HideAndDontSave };
        }

        _buffer = new CommandBuffer { name = "BorderHeim" };
        // Initial read of the rendering path; LateUpdate re-reads it every 32 frames.
        _deferred = _camera.actualRenderingPath == RenderingPath.DeferredShading;

        Plugin.OutlineChanged += MarkDirty;
    }

    /// <summary>
    /// A disabled component stops drawing; after re-enabling, LateUpdate rebuilds because _attached
    /// is false.
    /// </summary>
    private void OnDisable() => Detach();

    private void OnDestroy()
    {
        Plugin.OutlineChanged -= MarkDirty;
        Detach();
        _buffer?.Release();

        if (_outlineMaterial != null)
            Destroy(_outlineMaterial);
        if (_celMaterial != null)
            Destroy(_celMaterial);
    }

    private void MarkDirty() => _dirty = true;

    private void LateUpdate()
    {
        if ((Time.frameCount & RenderPathCheckMask) == 0)
        {
            // actualRenderingPath peut changer en cours de partie : on réécrit alors les matériaux,
            // dont le mot-clé des normales dépend du rendu différé.
            var deferred = _camera.actualRenderingPath == RenderingPath.DeferredShading;
            if (deferred != _deferred)
            {
                _deferred = deferred;
                _dirty = true;
            }
        }

        // When that option is on, opening the map turns both effects off and detaches the buffer.
        var hidden = Plugin.HideWhenMapOpen.Value && Minimap.IsOpen();
        var wantOutline = !hidden && _outlineMaterial != null && Plugin.Enabled.Value;
        // CelAvailable comes last, so its warning is logged only when cel is actually requested.
        var wantCel = !hidden && _celMaterial != null && Plugin.CelEnabled.Value && CelAvailable();

        if (!wantOutline && !wantCel)
        {
            Detach();
            return;
        }

        // HDR is part of the check because the temporary copy's format is chosen from allowHDR at
        // build time.
        if (!_attached || wantOutline != _builtOutline || wantCel != _builtCel || _camera.allowHDR != _builtHdr)
            Rebuild(wantOutline, wantCel);

        if (_dirty)
            ApplyMaterials();
    }

    /// <summary>True si la caméra rend en différé. Avertit une seule fois sinon.</summary>
    private bool CelAvailable()
    {
        if (_deferred)
            return true;

        if (!_celWarned)
        {
            _celWarned = true;
            Plugin.Log.LogWarning("Cel-shading indisponible : la caméra n'est pas en rendu différé.");
        }

        return false;
    }

    private void Rebuild(bool outline, bool cel)
    {
        Detach();
        // Clearing empties the recorded commands so the same buffer object is reused.
        _buffer.Clear();

        if (cel)
        {
            // RT temporaire, libérée aussitôt après usage.
            var format = _camera.allowHDR ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default;
            // Width and height -1 take the camera's pixel size; no depth buffer and point
            // filtering.
            _buffer.GetTemporaryRT(SceneColorId, -1, -1, 0, FilterMode.Point, format);
            // Copying first lets the cel pass read the scene while writing back onto the same
            // target.
            _buffer.Blit(BuiltinRenderTextureType.CameraTarget, SceneColorId);

            _buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            // Three vertices with no mesh form one full-screen triangle, so the shader must build
            // positions from vertex IDs.
            _buffer.DrawProcedural(Matrix4x4.identity, _celMaterial, 0, MeshTopology.Triangles, 3);
            _buffer.ReleaseTemporaryRT(SceneColorId);
        }

        // Outlines are recorded after cel, so they are drawn over the shaded image.
        if (outline)
        {
            _buffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            _buffer.DrawProcedural(Matrix4x4.identity, _outlineMaterial, 0, MeshTopology.Triangles, 3);
        }

        // The depth flag is or-ed in and never removed, even when the buffer is detached.
        _camera.depthTextureMode |= DepthTextureMode.Depth;
        _camera.AddCommandBuffer(Event, _buffer);

        _attached = true;
        _builtOutline = outline;
        _builtCel = cel;
        _builtHdr = _camera.allowHDR;
        // A fresh buffer always gets its material settings written in the same LateUpdate.
        _dirty = true;
    }

    private void Detach()
    {
        if (_attached && _camera != null && _buffer != null)
            _camera.RemoveCommandBuffer(Event, _buffer);

        _attached = false;
    }

    /// <summary>
    /// Écrit les réglages dans les matériaux et bascule le mot-clé des normales.
    /// </summary>
    private void ApplyMaterials()
    {
        _dirty = false;

        if (_outlineMaterial != null)
        {
            var color = Plugin.OutlineColor.Value;
            // Opacity replaces the colour's own alpha, clamped to 0..1.
            color.a = Mathf.Clamp01(Plugin.Opacity.Value);

            var fadeStart = Plugin.FadeStart.Value;
            // Keeping the end at least 1 past the start stops the reciprocal below from dividing
            // by zero or going negative; start 50 with end 40 becomes 51, giving 1/(51-50) = 1.
            var fadeEnd = Mathf.Max(Plugin.FadeEnd.Value, fadeStart + 1f);

            // Higher sensitivity lowers the threshold: 0 gives 0.25, 1 gives 0.01, 0.5 gives 0.13.
            var depthThreshold = Mathf.Lerp(0.25f, 0.01f, Plugin.DepthSensitivity.Value);

            // cos(θ) borné à 0.15 (soit ~81°).
            var normalThreshold = Mathf.Lerp(0.9f, 0.15f, Plugin.NormalSensitivity.Value);

            _outlineMaterial.SetColor(ColorId, color);
            // Packs thickness clamped to 0.5..1.5, fade start, the inverse fade length and the
            // depth threshold into one vector.
            _outlineMaterial.SetVector(ParamsId, new Vector4(
                Mathf.Clamp(Plugin.Thickness.Value, 0.5f, 1.5f), fadeStart, 1f / (fadeEnd - fadeStart), depthThreshold));
            _outlineMaterial.SetFloat(NormalThresholdId, normalThreshold);
            _outlineMaterial.SetFloat(FadeEndId, fadeEnd);

            // Normales lues seulement en rendu différé et si leur sensibilité n'est pas nulle.
            var useNormals = _deferred && Plugin.NormalSensitivity.Value > 0.001f;
            // The keyword is only toggled when its wanted state changes.
            if (!_normalsKnown || useNormals != _normalsOn)
            {
                _normalsKnown = true;
                _normalsOn = useNormals;
                _outlineMaterial.SetKeyword(in _normalsKeyword, useNormals);
            }
        }

        if (_celMaterial != null)
        {
            // 2 à 5 paliers, arrondis.
            var steps = Mathf.Round(Mathf.Clamp(Plugin.CelSteps.Value, 2f, 5f));
            // Steps are clamped then rounded, e.g. 3.6 becomes 4, making the last component 4/4 =
            // 1; softness is capped at 0.5 and strength at 0..1.
            _celMaterial.SetVector(CelParamsId, new Vector4(
                steps, Mathf.Clamp(Plugin.CelSoftness.Value, 0f, 0.5f), Mathf.Clamp01(Plugin.CelStrength.Value), 4f / steps));
        }
    }
}
