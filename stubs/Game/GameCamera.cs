/*
 * Game stand-in: the game's camera, its map and its language, and the scene the game builds once
 * the plug-ins are loaded. The methods that the plug-in patches are never inlined, so every call
 * reaches the patch.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.PostProcessing;

public class GameCamera : MonoBehaviour
{
    private Camera m_camera;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_camera = GetComponent<Camera>();
    }
}

public static class Minimap
{
    public static bool LargeMapOpen { get; set; }

    public static bool IsOpen() => LargeMapOpen;
}

public class Localization
{
    private string m_language = "English";

    public static Localization instance { get; } = new Localization();

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language) => m_language = language;
}

public static class GameScene
{
    /// <summary>
    /// The game's quality values and textures, then the camera: deferred with HDR, colour grading
    /// on with the game's own values, and GameCamera added last, which wakes it.
    /// </summary>
    public static Camera Load()
    {
        QualitySettings.shadowDistance = 150f;
        QualitySettings.shadowCascades = 4;
        QualitySettings.lodBias = 2f;
        new Texture { name = "terrain", mipmapCount = 9 };
        new Texture { name = "font" };
        new Texture { name = "sky", filterMode = FilterMode.Bilinear };
        new RenderTexture { name = "minimap" };

        var cameraObject = new GameObject("Main Camera");
        var camera = cameraObject.AddComponent<Camera>();
        camera.actualRenderingPath = RenderingPath.DeferredShading;
        camera.allowHDR = true;
        cameraObject.AddComponent<PostProcessingBehaviour>().profile = NewProfile(1.1f, 1.05f, 0.2f);
        cameraObject.AddComponent<GameCamera>();
        return camera;
    }

    public static PostProcessingProfile NewProfile(float saturation, float contrast, float postExposure)
    {
        var profile = new PostProcessingProfile();
        profile.colorGrading.enabled = true;
        SetGrading(profile, saturation, contrast, postExposure);
        return profile;
    }

    /// <summary>The game writing its own grading values into a profile.</summary>
    public static void SetGrading(PostProcessingProfile profile, float saturation, float contrast, float postExposure)
    {
        var settings = profile.colorGrading.settings;
        settings.basic = new ColorGradingModel.BasicSettings { saturation = saturation, contrast = contrast, postExposure = postExposure };
        profile.colorGrading.settings = settings;
    }
}
