/*
 * Supplies the labels for the add-on's settings, each property re-reading the game's selected
 * language on every access. Labels therefore follow a language change, with no cached text.
 */
namespace BorderHeim;

/// <summary>
/// Libellés des réglages de BorderHeim, en français quand le jeu tourne en français, en anglais sinon.
/// </summary>
/// <remarks>
/// La langue est lue sur <see cref="Localization.GetSelectedLanguage"/>, la même source que suit le jeu.
/// </remarks>
internal static class Lang
{
    /// <summary>True lorsque le jeu tourne en français. Sans instance de <see cref="Localization"/>, pas de traduction.</summary>
    internal static bool IsFrench =>
        Localization.instance != null && Localization.instance.GetSelectedLanguage() == "French";

    /// <summary>
    /// Every label is computed on read, so callers get the current language only if they read it
    /// when displaying.
    /// </summary>
    internal static string OutlinesToggle => IsFrench ? "Contours BorderHeim" : "BorderHeim outlines";
    internal static string CelToggle => IsFrench ? "Cel-shading BorderHeim" : "BorderHeim cel-shading";
    internal static string CelSteps => IsFrench ? "Paliers du cel-shading" : "Cel-shading steps";
    internal static string SmoothTextures => IsFrench ? "Textures lissées" : "Smooth textures";
    internal static string Thickness => IsFrench ? "Épaisseur des contours" : "Outline thickness";

    /// <summary>
    /// The word is the same in both languages, so this label has no branch.
    /// </summary>
    internal static string Saturation => "Saturation";
    internal static string Brightness => IsFrench ? "Luminosité" : "Brightness";
    internal static string Contrast => IsFrench ? "Contraste" : "Contrast";

    /// <summary>Suffixe signalant une valeur par défaut.</summary>
    internal static string Default => IsFrench ? " (par défaut)" : " (default)";
}
