/*
 * Harmony postfixes on the game's camera and graphics settings menu. When the camera wakes, the
 * real camera is located, a fast texture rescan is requested, and ColorTweaks plus, when a shader
 * is loaded, OutlineEffect are attached once. Menu initialisation injects the extra settings rows,
 * and every tab opening reruns the deferred scroll fix.
 */
using HarmonyLib;
using Valheim.SettingsGui;
using UnityEngine;

namespace BorderHeim
{
    internal static class Patches
    {
        [HarmonyPatch(typeof(GameCamera), "Awake")]
        internal static class GameCamera_Awake
        {
            // Accès au champ privé de la caméra du jeu ; null s'il est introuvable.
            private static AccessTools.FieldRef<GameCamera, Camera> TryGetCameraField()
            {
                try
                {
                    return AccessTools.FieldRefAccess<GameCamera, Camera>("m_camera");
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Resolved once when the class is initialised; null if the field cannot be accessed.
            /// </summary>
            private static readonly AccessTools.FieldRef<GameCamera, Camera> CameraField = TryGetCameraField();
            private static void Postfix(GameCamera __instance)
            {
                Camera camera = CameraField != null ? CameraField(__instance) : null;
                // Repli si une future version le renommait ou le passait en GameObject.
                if (camera == null)
                {
                    // Falls back to any Camera in the children when the field gives nothing.
                    camera = __instance.GetComponentInChildren<Camera>();
                }
                if (camera == null)
                {
                    Plugin.Log.LogWarning("Caméra du jeu introuvable : contours non appliqués.");
                    return;
                }
                // Textures du jeu chargées à cet instant : rebalayage lissage rapide.
                TextureSmoothing.RescanSoon();
                // The checks keep a camera that already has a component from getting a second
                // copy.
                if (camera.gameObject.GetComponent<ColorTweaks>() == null)
                {
                    camera.gameObject.AddComponent<ColorTweaks>();
                }
                // The outline effect is only added when at least one of the two shaders is loaded.
                if (Plugin.OutlineShader == null && Plugin.CelShader == null)
                {
                    return;
                }
                if (camera.gameObject.GetComponent<OutlineEffect>() == null)
                {
                    camera.gameObject.AddComponent<OutlineEffect>();
                }
            }
        }

        [HarmonyPatch(typeof(GraphicsSettings), "Initialize")]
        internal static class GraphicsSettings_Initialize
        {
            private static void Postfix(GraphicsSettings __instance)
            {
                SettingsMenu.Inject(__instance);
            }
        }

        [HarmonyPatch(typeof(GraphicsSettings), "OnTabOpen")]
        internal static class GraphicsSettings_OnTabOpen
        {
            private static void Postfix(GraphicsSettings __instance)
            {
                // The rows may change size while the tab is closed, so the scroll height is
                // rechecked each time it opens.
                SettingsMenu.FixScroll(__instance);
            }
        }
    }
}
