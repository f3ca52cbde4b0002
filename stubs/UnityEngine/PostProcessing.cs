/*
 * Engine stand-in: the post-processing stack's profile and its colour grading model, as plain
 * values that the game writes and the plug-in rewrites.
 */
namespace UnityEngine.PostProcessing
{
    public sealed class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }

    public sealed class PostProcessingProfile : Object
    {
        public ColorGradingModel colorGrading = new ColorGradingModel();
    }

    public sealed class ColorGradingModel
    {
        public bool enabled { get; set; }
        public Settings settings { get; set; }

        public struct BasicSettings
        {
            public float postExposure;
            public float saturation;
            public float contrast;
        }

        public struct Settings
        {
            public BasicSettings basic;
        }
    }
}
