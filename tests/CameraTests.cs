/*
 * The effects on the game camera, woken as the game wakes it: outlines, cel shading, colour
 * grading, texture smoothing and the FPS caps, then the rules they rest on.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;
using Xunit;

namespace BorderHeim.Tests
{
    public class CameraTests : PluginTest
    {
        private Camera _camera;

        public CameraTests()
        {
            // xUnit builds a new instance for each test, so each test starts from its own Start().
            Start();
        }

        /// <summary>
        /// Only the buffers at BeforeImageEffectsOpaque are read, and an empty array means nothing
        /// is attached there.
        /// </summary>
        private CommandBuffer[] Buffers => _camera.GetCommandBuffers(CameraEvent.BeforeImageEffectsOpaque);
        private CommandBuffer.Command[] Commands => Buffers.SelectMany(buffer => buffer.Commands).ToArray();
        private PostProcessingProfile Profile => _camera.GetComponent<PostProcessingBehaviour>().profile;
        /// <summary>
        /// Fails the test unless exactly one drawn material uses the outline shader.
        /// </summary>
        private Material Outline => Drawn(Plugin.OutlineShaderName);

        private void Load()
        {
            // One step after loading, so each test starts from a camera that has run a frame.
            _camera = GameScene.Load();
            EngineLoop.Step();
        }

        /// <summary>
        /// Args[1] is the material argument of DrawProcedural; Single fails on zero matches or on
        /// several.
        /// </summary>
        private Material Drawn(string shader) =>
            Commands.Where(c => c.Name == "DrawProcedural").Select(c => (Material)c.Args[1]).Single(m => m.shader.name == shader);

        private static object Property(Material material, string name) => material.Properties[Shader.PropertyToID(name)];

        private static void Near(Vector4 expected, object actual)
        {
            var v = (Vector4)actual;
            // Each of the four components may differ by up to 1e-4, because expected values such
            // as 1/90 come from float arithmetic.
            Assert.Equal(new[] { expected.x, expected.y, expected.z, expected.w }, new[] { v.x, v.y, v.z, v.w }, (a, b) => Math.Abs(a - b) < 1e-4f);
        }

        private static void Grading(PostProcessingProfile profile, bool enabled, float saturation, float contrast, float postExposure)
        {
            var basic = profile.colorGrading.settings.basic;
            Assert.Equal(enabled, profile.colorGrading.enabled);
            // The three grading values are packed into a Vector4 with w at zero, so that Near's
            // tolerance applies to them.
            Near(new Vector4(saturation, contrast, postExposure, 0f), new Vector4(basic.saturation, basic.contrast, basic.postExposure, 0f));
        }

        private static Texture Texture(string name) => Resources.FindObjectsOfTypeAll<Texture>().Single(t => t.name == name);

        [Fact]
        public void OutlinesAreDrawnOnTheCameraWithTheDefaultSettings()
        {
            Load();

            // The plugin must add exactly one buffer, which targets the camera and draws three
            // vertices with the outline material.
            var buffer = Assert.Single(Buffers);
            Assert.Equal(new[] { "SetRenderTarget(CameraTarget)", "DrawProcedural(identity, Hidden/BorderHeim/Outline (Material), 0, Triangles, 3)" },
                buffer.Commands.Select(c => c.ToString()));
            // By default the second component is expected at 30 and the third at 1/90, one over
            // the gap between 30 and the fade end of 120 checked below.
            Near(new Vector4(1f, 30f, 1f / 90f, 0.13f), Property(Outline, "_BH_Params"));
            Assert.Equal(120f, Property(Outline, "_BH_FadeEnd"));
        }

        [Fact]
        public void OutlinesFollowTheFadeTheNormalsTheSwitchAndTheMap()
        {
            Load();
            Plugin.FadeStart.Value = 50f;
            Plugin.FadeEnd.Value = 40f;
            EngineLoop.Step();
            // A fade end of 40 below a start of 50 must come out as 51, one past the start, and
            // the parameters then read 50 and 1/(51 − 50) = 1.
            Assert.Equal(51f, Property(Outline, "_BH_FadeEnd"));
            Near(new Vector4(1f, 50f, 1f, 0.13f), Property(Outline, "_BH_Params"));

            Assert.Contains("BORDERHEIM_NORMALS", Outline.EnabledKeywords);
            Plugin.NormalSensitivity.Value = 0f;
            EngineLoop.Step();
            Assert.Empty(Outline.EnabledKeywords);
            Plugin.NormalSensitivity.Value = 0.4f;
            _camera.actualRenderingPath = RenderingPath.Forward;
            // The rendering path is not a setting, so the test runs on to a check frame before it
            // expects the change to show.
            RunToCheck();
            Assert.Empty(Outline.EnabledKeywords);

            Plugin.Enabled.Value = false;
            EngineLoop.Step();
            Assert.Empty(Buffers);
            Plugin.Enabled.Value = true;
            Minimap.LargeMapOpen = true;
            EngineLoop.Step();
            Assert.Empty(Buffers);
            Minimap.LargeMapOpen = false;
            EngineLoop.Step();
            Assert.Single(Buffers);
            Plugin.HideWhenMapOpen.Value = false;
            Minimap.LargeMapOpen = true;
            EngineLoop.Step();
            Assert.Single(Buffers);
        }

        [Fact]
        public void CelShadingIsDrawnBeforeTheOutlinesInDeferredOnly()
        {
            Load();
            Plugin.CelEnabled.Value = true;
            EngineLoop.Step();

            // The cel pass works through a temporary target, which is released before the outline
            // pass sets the target again and draws.
            Assert.Equal(new[] { "GetTemporaryRT", "Blit", "SetRenderTarget", "DrawProcedural", "ReleaseTemporaryRT", "SetRenderTarget", "DrawProcedural" },
                Commands.Select(c => c.Name));
            var cel = Drawn(Plugin.CelShaderName);
            // Commands[3] is the first DrawProcedural, so cel shading is drawn before the
            // outlines.
            Assert.Same(cel, Commands[3].Args[1]);
            Near(new Vector4(3f, 0.08f, 1f, 4f / 3f), Property(cel, "_BH_Cel"));
            // Args[5] is the format argument of GetTemporaryRT, and it must follow the camera's
            // allowHDR.
            Assert.Equal(RenderTextureFormat.DefaultHDR, Commands[0].Args[5]);
            _camera.allowHDR = false;
            EngineLoop.Step();
            Assert.Equal(RenderTextureFormat.Default, Commands[0].Args[5]);

            _camera.actualRenderingPath = RenderingPath.Forward;
            RunToCheck();
            // After forty more frames the warning must still have been written only once.
            EngineLoop.Run(40);
            Assert.DoesNotContain(Commands, c => c.Name == "Blit");
            Assert.Single(Regex.Matches(Output.ToString(), "Cel-shading indisponible"));
        }

        [Fact]
        public void ColourSettingsScaleTheGamesGradingAndBackAtNeutralGiveItBack()
        {
            Load();
            var profile = Profile;
            GameScene.SetGrading(profile, 1.2f, 1.05f, 0.2f);
            RunToCheck();

            Plugin.Saturation.Value = 0.5f;
            Plugin.Contrast.Value = 1.2f;
            Plugin.Brightness.Value = 0.3f;
            EngineLoop.Step();
            // The settings scale the game's values, 1.2 × 0.5 = 0.6 and 1.05 × 1.2 = 1.26, while
            // brightness adds 0.2 + 0.3 = 0.5.
            Grading(profile, true, 0.6f, 1.26f, 0.5f);

            Plugin.Saturation.Value = 1f;
            Plugin.Contrast.Value = 1f;
            Plugin.Brightness.Value = 0f;
            EngineLoop.Step();
            Grading(profile, true, 1.2f, 1.05f, 0.2f);
        }

        [Fact]
        public void TheGamesWritesBecomeTheBaselineAndSwappedOrLeftProfilesGetTheirValuesBack()
        {
            Load();
            var first = Profile;
            Plugin.Saturation.Value = 0.5f;
            EngineLoop.Step();
            // Only saturation has moved: 0.55 is half of the scene's starting saturation, and the
            // other values stay as the game set them.
            Grading(first, true, 0.55f, 1.05f, 0.2f);

            first.colorGrading.enabled = false;
            GameScene.SetGrading(first, 1.4f, 1f, 0f);
            RunToCheck();
            // The game's new write becomes the baseline (1.4 × 0.5 = 0.7), and grading is switched
            // on while it is scaled, even though the game had turned it off.
            Grading(first, true, 0.7f, 1f, 0f);
            Plugin.Saturation.Value = 1f;
            EngineLoop.Step();
            Grading(first, false, 1.4f, 1f, 0f);

            Plugin.Saturation.Value = 0.5f;
            EngineLoop.Step();
            Grading(first, true, 0.7f, 1f, 0f);
            first.colorGrading.enabled = false;
            RunToCheck();
            // The game turning grading off without writing new values must leave the scaled state
            // in place.
            Grading(first, true, 0.7f, 1f, 0f);
            _camera.GetComponent<PostProcessingBehaviour>().profile = GameScene.NewProfile(1f, 1f, 0f);
            RunToCheck();
            // After the swap, the old profile gets the game's values back, and the new profile (1,
            // 1, 0) is scaled to 0.5.
            Grading(first, false, 1.4f, 1f, 0f);
            Grading(Profile, true, 0.5f, 1f, 0f);

            UnityEngine.Object.Destroy(_camera.GetComponent<ColorTweaks>());
            // No step is needed, because destroying the component at once gives the current
            // profile its own values back.
            Grading(Profile, true, 1f, 1f, 0f);
        }

        [Fact]
        public void SmoothingFiltersThePointTexturesMadeAfterTheFirstScanOnceTheCameraWakesAndPutsThemBack()
        {
            Plugin.SmoothTextures.Value = true;
            Load();

            // Terrain and font were point-filtered before and must now be smoothed, while the
            // minimap keeps point filtering.
            Assert.Equal(FilterMode.Trilinear, Texture("terrain").filterMode);
            Assert.Equal(FilterMode.Bilinear, Texture("font").filterMode);
            Assert.Equal(FilterMode.Bilinear, Texture("sky").filterMode);
            Assert.Equal(FilterMode.Point, Texture("minimap").filterMode);

            Plugin.SmoothTextures.Value = false;
            // This is checked right after the setting changes, with no frame in between: point
            // filtering comes back at once, and sky keeps bilinear.
            Assert.Equal(FilterMode.Point, Texture("terrain").filterMode);
            Assert.Equal(FilterMode.Point, Texture("font").filterMode);
            Assert.Equal(FilterMode.Bilinear, Texture("sky").filterMode);
        }

        [Fact]
        public void CapsLowerTheGamesQualityOnTheNextCheckFrame()
        {
            Load();
            Plugin.PerfTweaksEnabled.Value = true;
            Plugin.MaxShadowDistance.Value = 80f;
            Plugin.MaxShadowCascades.Value = 2;
            Plugin.MaxLodBias.Value = 1f;
            // Steps until the next frame's count is a multiple of 32; with frameCount at 40, for
            // example, the loop stops at 63.
            while ((Time.frameCount + 1) % 32 != 0)
            {
                EngineLoop.Step();
            }
            // The caps are not applied before the check frame, so the game's 150 still holds.
            Assert.Equal(150f, QualitySettings.shadowDistance);

            EngineLoop.Step();
            Assert.Equal((80f, 2, 1f), (QualitySettings.shadowDistance, QualitySettings.shadowCascades, QualitySettings.lodBias));
        }

        [Fact]
        public void CapsNeverRaiseAValueAndZeroOrDisabledLeaveItAlone()
        {
            Load();
            Plugin.PerfTweaksEnabled.Value = true;
            Plugin.MaxShadowDistance.Value = 200f;
            RunToCheck();
            // A cap of 200 is above the game's 150, so the distance stays at 150, and cascades and
            // LOD bias keep 4 and 2.
            Assert.Equal((150f, 4, 2f), (QualitySettings.shadowDistance, QualitySettings.shadowCascades, QualitySettings.lodBias));

            Plugin.PerfTweaksEnabled.Value = false;
            Plugin.MaxShadowDistance.Value = 80f;
            RunToCheck();
            Assert.Equal(150f, QualitySettings.shadowDistance);
        }
    }
}
