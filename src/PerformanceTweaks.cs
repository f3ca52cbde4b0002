/*
 * Lowers shadow distance, shadow cascade count and LOD bias to configured caps once every 32
 * frames when enabled, never raising them; a cap of zero or less turns that limit off.
 */
using UnityEngine;

namespace BorderHeim;

/// <summary>
/// Plafonne les réglages graphiques de <see cref="QualitySettings"/>, revérifiés toutes les 32 images
/// pour suivre les changements faits par le joueur dans le menu d'options ou par les scènes.
/// </summary>
internal static class PerformanceTweaks
{
    private const int CheckMask = 31;

    /// <summary>
    /// Works only when frameCount is a multiple of 32, so it can be called every frame cheaply.
    /// </summary>
    internal static void Tick()
    {
        if ((Time.frameCount & CheckMask) != 0)
            return;
        if (!Plugin.PerfTweaksEnabled.Value)
            return;

        var distance = Plugin.MaxShadowDistance.Value;
        // Example: cap 60 with a game distance of 100 sets 60; a game distance of 40 is left
        // alone.
        if (distance > 0f && QualitySettings.shadowDistance > distance)
            QualitySettings.shadowDistance = distance;

        var cascades = Plugin.MaxShadowCascades.Value;
        if (cascades > 0 && QualitySettings.shadowCascades > cascades)
            QualitySettings.shadowCascades = cascades;

        var lodBias = Plugin.MaxLodBias.Value;
        if (lodBias > 0f && QualitySettings.lodBias > lodBias)
            QualitySettings.lodBias = lodBias;
    }
}
