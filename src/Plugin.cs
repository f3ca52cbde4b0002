/*
 * Entry point of the mod. At startup it binds every setting, loads the outline and cel shaders
 * from an asset bundle beside the DLL, applies the game patches, and applies the saved
 * texture-smoothing state. Setting changes are routed to three static events that other parts of
 * the mod listen to. Writing the config file is delayed: each change pushes a deadline forward,
 * and Update writes the file once that deadline passes, with OnDestroy writing any save still
 * pending. Update also drives the performance caps once per frame.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BorderHeim
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ZenbeDor.BorderHeim";
        public const string PluginName = "BorderHeim";
        public const string PluginVersion = "1.1.0";
        public const string PluginAuthor = "ZenbeDor";

        /// <summary>
        /// CheckShader compares these names with each shader's name in the bundle, so they must
        /// match the shader names exactly or the shader is treated as absent.
        /// </summary>
        internal const string BundleFileName = "borderheim";
        internal const string OutlineShaderName = "Hidden/BorderHeim/Outline";
        internal const string CelShaderName = "Hidden/BorderHeim/CelShading";

        internal static ManualLogSource Log;
        internal static Plugin Instance;

        /// <summary>
        /// Left null when the bundle is missing, a shader is absent, or the GPU does not support
        /// it, so code that reads these must handle null.
        /// </summary>
        internal static Shader OutlineShader;
        internal static Shader CelShader;

        // ---- Config entries ----
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Thickness;
        internal static ConfigEntry<Color> OutlineColor;
        internal static ConfigEntry<float> Opacity;
        internal static ConfigEntry<float> DepthSensitivity;
        internal static ConfigEntry<float> NormalSensitivity;
        internal static ConfigEntry<float> FadeStart;
        internal static ConfigEntry<float> FadeEnd;
        internal static ConfigEntry<bool> HideWhenMapOpen;

        // Performance (FPS)
        internal static ConfigEntry<bool> PerfTweaksEnabled;
        internal static ConfigEntry<float> MaxShadowDistance;
        internal static ConfigEntry<int> MaxShadowCascades;
        internal static ConfigEntry<float> MaxLodBias;

        // Cel-shading (toon)
        internal static ConfigEntry<bool> CelEnabled;
        internal static ConfigEntry<float> CelSteps;
        internal static ConfigEntry<float> CelSoftness;
        internal static ConfigEntry<float> CelStrength;

        // Colour grading
        internal static ConfigEntry<bool> SmoothTextures;
        internal static ConfigEntry<float> Saturation;
        internal static ConfigEntry<float> Brightness;
        internal static ConfigEntry<float> Contrast;

        private Harmony _harmony;
        /// <summary>
        /// A value of -1 means no save is pending. Otherwise it holds the realtimeSinceStartup time
        /// after which Update writes the config.
        /// </summary>
        private float _saveAt = -1f;
        private const float SaveDelay = 1.0f;

        /// <summary>
        /// OutlineChanged is also raised for the three cel-shading settings, so its listeners
        /// handle both outline and cel values. SettingsChanged is raised by every setting except
        /// the performance and map ones.
        /// </summary>
        internal static event Action OutlineChanged;
        internal static event Action ColorChanged;
        internal static event Action SettingsChanged;

        /// <summary>
        /// Settings are bound before anything reads them. The shaders are loaded before the patches
        /// are applied, and the patched code may use them.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Instance = this;

            BindConfig();
            LoadShaders();

            _harmony = new Harmony(PluginGuid);
            ApplyPatches();

            // Removed again in OnDestroy so the static event does not keep calling into a
            // destroyed plugin.
            SettingsChanged += SettingsMenu.RefreshUI;
            // Applies the saved texture-smoothing value once at startup. Later changes reach it
            // through the SmoothTextures handler.
            TextureSmoothing.Apply();

            Log.LogInfo($"{PluginName} {PluginVersion} par {PluginAuthor} chargé.");
        }

        private void OnDestroy()
        {
            SettingsChanged -= SettingsMenu.RefreshUI;
            // Writes the file only when a delayed save is still waiting, so no change is lost when
            // the game closes before the delay runs out.
            if (_saveAt >= 0f) Config.Save();
            _harmony?.UnpatchSelf();
        }

        private void Update()
        {
            // Runs every frame whether or not a save is pending.
            PerformanceTweaks.Tick();

            // Real time is used so the save still happens when the game's time scale is zero, for
            // example while paused.
            if (_saveAt >= 0f && Time.realtimeSinceStartup >= _saveAt)
            {
                // The flag is cleared before saving so the file is written once for each burst of
                // changes.
                _saveAt = -1f;
                Config.Save();
            }
        }

        private void BindConfig()
        {
            // Without this, every slider step in the menu would write the file straight away.
            // RequestSave batches the writes instead.
            Config.SaveOnConfigSet = false;

            Enabled = Config.Bind("1 - Général", "Activé", true,
                "Active ou désactive les contours. Aussi réglable dans Paramètres > Graphismes (case « Contours BorderHeim »).");

            Thickness = Config.Bind("2 - Contour", "Épaisseur", 1f,
                new ConfigDescription("Épaisseur du trait en pixels, au plus près. Volontairement limitée pour rester fin.",
                    new AcceptableValueRange<float>(0.5f, 1.5f)));

            OutlineColor = Config.Bind("2 - Contour", "Couleur", Color.black,
                "Couleur du trait (format RRGGBBAA).");

            Opacity = Config.Bind("2 - Contour", "Opacité", 0.9f,
                new ConfigDescription("Opacité du trait. 1 = noir plein.",
                    new AcceptableValueRange<float>(0.1f, 1f)));

            DepthSensitivity = Config.Bind("2 - Contour", "Sensibilité silhouettes", 0.5f,
                new ConfigDescription("Plus c'est haut, plus de silhouettes sont dessinées (bords d'objets, de personnages...). Baisse si des traits parasites apparaissent sur le sol.",
                    new AcceptableValueRange<float>(0f, 1f)));

            NormalSensitivity = Config.Bind("2 - Contour", "Sensibilité arêtes", 0.4f,
                new ConfigDescription("Traits sur les arêtes internes (angles des murs, plis). 0 = désactivé (un peu plus rapide). Baisse si l'herbe ou le feuillage deviennent trop chargés.",
                    new AcceptableValueRange<float>(0f, 1f)));

            FadeStart = Config.Bind("3 - Distance", "Début affinage (m)", 30f,
                new ConfigDescription("Distance à partir de laquelle le trait commence à s'affiner.",
                    new AcceptableValueRange<float>(5f, 200f)));

            FadeEnd = Config.Bind("3 - Distance", "Disparition (m)", 120f,
                new ConfigDescription("Distance à partir de laquelle il n'y a plus aucun contour (aucun calcul au-delà).",
                    new AcceptableValueRange<float>(10f, 300f)));

            HideWhenMapOpen = Config.Bind("4 - Performance", "Couper avec la grande carte", true,
                "Ne calcule ni les contours ni le cel-shading quand la grande carte est ouverte.");

            PerfTweaksEnabled = Config.Bind("4 - Performance", "Réglages FPS activés", false,
                "Active les plafonds ci-dessous pour gagner quelques FPS. Ils changent un peu le rendu du jeu. Après désactivation, relance le jeu pour retrouver exactement les valeurs d'origine.");

            MaxShadowDistance = Config.Bind("4 - Performance", "Distance max des ombres", 0f,
                new ConfigDescription("Plafond de la distance des ombres en mètres. 0 = ne pas toucher. Ex. : 80.",
                    new AcceptableValueRange<float>(0f, 300f)));

            MaxShadowCascades = Config.Bind("4 - Performance", "Cascades des ombres max", 0,
                new ConfigDescription("Plafond du nombre de cascades d'ombres. 0 = ne pas toucher. 2 = bon compromis.",
                    new AcceptableValueList<int>(0, 1, 2, 4)));

            MaxLodBias = Config.Bind("4 - Performance", "Niveau de détail max", 0f,
                new ConfigDescription("Plafond du LOD bias (détail des objets lointains). 0 = ne pas toucher. Ex. : 1.",
                    new AcceptableValueRange<float>(0f, 5f)));

            Saturation = Config.Bind("5 - Couleurs", "Saturation", 1f,
                new ConfigDescription("Saturation des couleurs, par-dessus celle du jeu. 1 = jeu d'origine, plus haut = couleurs plus vives. Aussi réglable dans Paramètres > Graphismes. Aucun coût en FPS.",
                    new AcceptableValueRange<float>(0.5f, 1.5f)));

            Brightness = Config.Bind("5 - Couleurs", "Luminosité", 0f,
                new ConfigDescription("Luminosité (exposition), par-dessus celle du jeu. 0 = jeu d'origine. Aussi réglable dans Paramètres > Graphismes. Aucun coût en FPS.",
                    new AcceptableValueRange<float>(-1f, 1f)));

            Contrast = Config.Bind("5 - Couleurs", "Contraste", 1f,
                new ConfigDescription("Contraste, par-dessus celui du jeu. 1 = jeu d'origine. Aussi réglable dans Paramètres > Graphismes. Aucun coût en FPS.",
                    new AcceptableValueRange<float>(0.5f, 1.5f)));

            CelEnabled = Config.Bind("6 - Cel-shading", "Activé", false,
                "Ombres en aplats façon dessin animé / BD. Aussi réglable dans Paramètres > Graphismes (case « Cel-shading BorderHeim »). Demande le rendu différé (mode normal de Valheim).");

            CelSteps = Config.Bind("6 - Cel-shading", "Paliers", 3f,
                new ConfigDescription("Finesse des aplats de lumière. 2 = très BD (gros écarts), 5 = plus doux. Marche de jour comme de nuit. Aussi réglable dans le menu.",
                    new AcceptableValueRange<float>(2f, 5f)));

            CelSoftness = Config.Bind("6 - Cel-shading", "Douceur des bords", 0.08f,
                new ConfigDescription("Adoucit la limite entre deux paliers. 0 = coupure nette.",
                    new AcceptableValueRange<float>(0f, 0.5f)));

            CelStrength = Config.Bind("6 - Cel-shading", "Intensité", 1f,
                new ConfigDescription("Mélange entre l'éclairage normal (0) et le cel-shading complet (1).",
                    new AcceptableValueRange<float>(0f, 1f)));

            SmoothTextures = Config.Bind("7 - Textures", "Textures lissées", false,
                "Lisse les textures basse résolution affichées en gros pixels (filtrage lissé au lieu de « pixel le plus proche »). Les textures deviennent plus douces, sans gagner en détail. Aussi réglable dans Paramètres > Graphismes (case « Textures lissées »). Décocher remet tout comme avant.");

            // Must run before the Save below, because the dropped key is only removed from the
            // file when it is written again.
            RemoveOrphan("1 - Général", "Touche on/off");

            // Writes default values for any key not yet in the file, and the orphan removal above,
            // in one write at startup.
            Config.Save();

            // The enable toggles only raise SettingsChanged. They raise no OutlineChanged, so
            // shader parameters are not reapplied when they change.
            EventHandler settingChanged = (s, e) => { Raise(SettingsChanged); RequestSave(); };

            Enabled.SettingChanged += settingChanged;
            CelEnabled.SettingChanged += settingChanged;

            // Smoothing is applied at once, before the UI refresh, so the menu shows a state that
            // has already taken effect.
            SmoothTextures.SettingChanged += (s, e) =>
            {
                TextureSmoothing.Apply();
                Raise(SettingsChanged);
                RequestSave();
            };

            // Raise is called once for each event, so a failing OutlineChanged listener still lets
            // SettingsChanged fire and the save still gets scheduled.
            EventHandler outlineChanged = (s, e) => { Raise(OutlineChanged); Raise(SettingsChanged); RequestSave(); };
            CelSteps.SettingChanged += outlineChanged;
            CelSoftness.SettingChanged += outlineChanged;
            CelStrength.SettingChanged += outlineChanged;
            Thickness.SettingChanged += outlineChanged;
            OutlineColor.SettingChanged += outlineChanged;
            Opacity.SettingChanged += outlineChanged;
            DepthSensitivity.SettingChanged += outlineChanged;
            NormalSensitivity.SettingChanged += outlineChanged;
            FadeStart.SettingChanged += outlineChanged;
            FadeEnd.SettingChanged += outlineChanged;

            EventHandler colorChanged = (s, e) => { Raise(ColorChanged); Raise(SettingsChanged); RequestSave(); };
            Saturation.SettingChanged += colorChanged;
            Brightness.SettingChanged += colorChanged;
            Contrast.SettingChanged += colorChanged;

            // These settings raise no event; changing them only schedules a save.
            EventHandler otherChanged = (s, e) => { RequestSave(); };
            HideWhenMapOpen.SettingChanged += otherChanged;
            PerfTweaksEnabled.SettingChanged += otherChanged;
            MaxShadowDistance.SettingChanged += otherChanged;
            MaxShadowCascades.SettingChanged += otherChanged;
            MaxLodBias.SettingChanged += otherChanged;
        }

        /// <summary>
        /// BepInEx keeps keys it finds in the file but never binds in OrphanedEntries, and writes
        /// them back on save. Removing one here drops it from the next write. It is read by
        /// reflection, so any failure is ignored and the key stays in the file.
        /// </summary>
        private void RemoveOrphan(string section, string key)
        {
            try
            {
                var orphans = Traverse.Create(Config).Property("OrphanedEntries").GetValue<System.Collections.Generic.Dictionary<ConfigDefinition, string>>();
                orphans?.Remove(new ConfigDefinition(section, key));
            }
            catch { }
        }

        /// <summary>
        /// Each call moves the deadline forward. Changes at 10.0 s and 10.6 s give one write at
        /// 11.6 s.
        /// </summary>
        private void RequestSave() => _saveAt = Time.realtimeSinceStartup + SaveDelay;

        /// <summary>
        /// Calling a multicast delegate stops at the first listener that throws, so the remaining
        /// listeners are skipped. The exception is only logged, which keeps it from escaping into
        /// the setting's change handler and stopping RequestSave.
        /// </summary>
        private static void Raise(Action handler)
        {
            if (handler == null) return;
            try { handler(); }
            catch (Exception ex) { Log.LogWarning($"Mise à jour des réglages : {ex.Message}"); }
        }

        private void LoadShaders()
        {
            // Info.Location is the path of the plugin DLL, so the bundle is looked for in that
            // same folder.
            string path = Path.Combine(Path.GetDirectoryName(Info.Location) ?? "", BundleFileName);
            if (!File.Exists(path))
            {
                Log.LogError($"Fichier '{BundleFileName}' introuvable à côté de la DLL ({path}). Construis-le depuis le projet Unity : aucun contour ne sera affiché.");
                return;
            }

            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                Log.LogError($"Impossible de charger '{path}' (version d'Unity différente ?).");
                return;
            }

            Shader[] shaders = bundle.LoadAllAssets<Shader>();
            // Unloading with false frees the bundle file but keeps the shaders already loaded from
            // it, so they stay usable for the rest of the session.
            bundle.Unload(false);

            OutlineShader = CheckShader(shaders, OutlineShaderName);
            CelShader = CheckShader(shaders, CelShaderName);
        }

        /// <summary>
        /// Returns the shader only when it is present and supported by the current graphics API.
        /// Otherwise it logs the reason and returns null, so one missing shader does not block the
        /// other.
        /// </summary>
        private static Shader CheckShader(Shader[] shaders, string name)
        {
            // Null entries in the array are skipped. If two shaders have the same name, the first
            // one wins.
            Shader shader = shaders.FirstOrDefault(s => s != null && s.name == name);
            if (shader == null)
            {
                Log.LogError($"Shader '{name}' absent du bundle (reconstruis-le depuis Unity).");
                return null;
            }
            if (!shader.isSupported)
            {
                Log.LogError($"Shader '{name}' non supporté par la carte graphique / l'API (DX11, DX12, Vulkan).");
                return null;
            }
            return shader;
        }

        /// <summary>
        /// Each patch class is applied on its own, so a game update that breaks one target only
        /// loses that feature. The other patches still apply and the plugin keeps loading.
        /// </summary>
        private void ApplyPatches()
        {
            Type[] groups =
            {
                typeof(Patches.GameCamera_Awake),
                typeof(Patches.GraphicsSettings_Initialize),
                typeof(Patches.GraphicsSettings_OnTabOpen)
            };

            foreach (Type group in groups)
            {
                try
                {
                    _harmony.CreateClassProcessor(group).Patch();
                }
                catch (Exception ex)
                {
                    // GetBaseException unwraps Harmony's wrapper exceptions so the log shows the
                    // underlying cause.
                    Log.LogWarning($"Patch {group.Name} non appliqué (version de Valheim différente ?) : {ex.GetBaseException().Message}");
                }
            }
        }
    }
}
