/*
 * Makes saturation, contrast and brightness adjustable by rewriting the basic colour-grading
 * settings of the post-processing profile on the same object. LateUpdate checks every 32nd frame
 * whether the profile was swapped or the game rewrote the grading. It runs Apply only when
 * something marks it dirty: the plugin's colour event, a swapped profile or a game write. Capture
 * stores the game's values as the baseline, Apply scales that baseline and records what it wrote,
 * and Restore puts the baseline back when the profile changes or the component is destroyed.
 */
using UnityEngine;
using UnityEngine.PostProcessing;

namespace BorderHeim;

/// <summary>
/// Saturation, luminosité et contraste, rendus réglables en revalorisant le color grading du jeu.
/// </summary>
/// <remarks>
/// Le jeu bâtit un profil de post-processing complet et le modifie en direct. Un calque qui réécrit
/// ces réglages chaque image efface aussitôt les modifications du jeu. Ici on capture les valeurs
/// d'origine, on les ajuste, puis on ne réinscrit que sur changement de valeur ou d'état du jeu dans
/// ses propres réglages.
/// </remarks>
[DisallowMultipleComponent]
public sealed class ColorTweaks : MonoBehaviour
{
    /// <summary>1 image sur 32 relue.</summary>
    private const int CheckMask = 31;

    private PostProcessingBehaviour _post;
    private PostProcessingProfile _profile;
    /// <summary>
    /// Every adjustment starts from this captured baseline, so repeated passes never compound the
    /// multipliers.
    /// </summary>
    private ColorGradingModel.BasicSettings _original;

    private bool _originalEnabled;
    /// <summary>
    /// False until Capture runs and again after Restore, so neither Restore nor ChangedByGame acts
    /// on a stale baseline.
    /// </summary>
    private bool _captured;

    /// <summary>Ce qu'on a soi-même écrit : tout écart avec l'état en place trahit une écriture du jeu.</summary>
    private ColorGradingModel.BasicSettings _written;

    private bool _writtenEnabled;
    /// <summary>
    /// Starts true so the first LateUpdate that finds a behaviour captures and applies.
    /// </summary>
    private bool _dirty = true;

    private void Awake()
    {
        _post = GetComponent<PostProcessingBehaviour>();
        Plugin.ColorChanged += MarkDirty;
    }

    private void OnDestroy()
    {
        Plugin.ColorChanged -= MarkDirty;
        // Hands the game back its own values for the last profile written to.
        Restore();
    }

    private void MarkDirty() => _dirty = true;

    private void LateUpdate()
    {
        // Time.frameCount & 31 is zero once every 32 frames (0, 32, 64…), so the periodic checks
        // run only then.
        var poll = (Time.frameCount & CheckMask) == 0;

        if (_post == null)
        {
            // PostProcessingBehaviour peut être ajouté après notre Awake. Repli périodique.
            if (!poll)
                return;
            _post = GetComponent<PostProcessingBehaviour>();
            if (_post == null)
                return;
            // A newly found behaviour forces a full Apply, which captures its profile.
            _dirty = true;
        }

        if (poll && ChangedByGame())
            _dirty = true;

        if (_dirty)
            Apply();
    }

    /// <summary>True si le jeu a rebasculé le profil ou réécrit le color grading depuis notre dernière passe.</summary>
    private bool ChangedByGame()
    {
        // A different profile, including one that became null, counts as a change even before any
        // capture.
        if (_post.profile != _profile)
            return true;

        if (_profile == null || !_captured)
            return false;

        var grading = _profile.colorGrading;
        if (grading.enabled != _writtenEnabled)
            return true;
        // Any difference from what was last written, in the enabled flag or one of the three
        // values, can only come from another writer.
        return !SameBasic(grading.settings.basic, _written);
    }

    private void Apply()
    {
        // Cleared first, so a missing profile is not retried every frame; only a later poll or
        // event sets it again.
        _dirty = false;

        var profile = _post.profile;
        if (profile == null)
            return; // pas de profil : on retentera au prochain changement

        var grading = profile.colorGrading;
        if (profile != _profile)
        {
            // The old profile gets its game values back before the new one is captured, so a
            // swapped-out profile is never left altered.
            Restore();
            _profile = profile;
            Capture(grading);
        }
        else if (!_captured || !SameBasic(grading.settings.basic, _written))
        {
            // Le jeu a réécrit le color grading : ses nouvelles valeurs deviennent la référence.
            Capture(grading);
        }
        else if (grading.enabled != _writtenEnabled)
        {
            // Only the flag was toggled: the values in place are still ours, so the baseline keeps
            // the game's own.
            _originalEnabled = grading.enabled;
        }

        var sat = Plugin.Saturation.Value;
        var con = Plugin.Contrast.Value;
        var bri = Plugin.Brightness.Value;

        // Neutral means the output would equal the baseline: saturation 1, contrast 1, brightness
        // 0.
        var neutral = Mathf.Approximately(sat, 1f) && Mathf.Approximately(con, 1f) && Mathf.Approximately(bri, 0f);

        var basic = _original;
        // Example: baseline saturation 1.2 with slider 0.5 gives 0.6; brightness is additive
        // instead, so 0.3 on a postExposure of 0.5 gives 0.8.
        basic.saturation = _original.saturation * sat;
        basic.contrast = _original.contrast * con;
        basic.postExposure = _original.postExposure + bri;

        // Réglages neutres : on rend la main au jeu sans toucher à l'état d'origine du modèle.
        var enabled = _originalEnabled || !neutral;
        // Nothing is written when the model already holds the target, but _written is still
        // updated so the next poll compares against it.
        if (enabled == grading.enabled && SameBasic(basic, grading.settings.basic))
        {
            _written = basic;
            _writtenEnabled = enabled;
            return;
        }

        // The settings are a struct copy: they must be edited and assigned back through the
        // property for the change to reach the model.
        var settings = grading.settings;
        settings.basic = basic;
        grading.settings = settings;
        grading.enabled = enabled;
        _written = basic;
        _writtenEnabled = enabled;
    }

    private void Capture(ColorGradingModel model)
    {
        _original = model.settings.basic;
        _originalEnabled = model.enabled;
        _captured = true;
    }

    /// <summary>Rend au profil les réglages du jeu et remet le modèle dans son état d'avant.</summary>
    private void Restore()
    {
        if (_profile == null || !_captured)
            return;

        var grading = _profile.colorGrading;
        var settings = grading.settings;
        settings.basic = _original;
        grading.settings = settings;
        grading.enabled = _originalEnabled;
        _captured = false;
    }

    /// <summary>
    /// Approximate comparison absorbs float rounding, so tiny drifts are not taken for a game
    /// write.
    /// </summary>
    private static bool SameBasic(ColorGradingModel.BasicSettings a, ColorGradingModel.BasicSettings b) =>
        Mathf.Approximately(a.saturation, b.saturation)
        && Mathf.Approximately(a.contrast, b.contrast)
        && Mathf.Approximately(a.postExposure, b.postExposure);
}
