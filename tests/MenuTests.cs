/*
 * The plug-in's rows in the game's graphics tab, built and opened as the game does: their place
 * and labels, their binding to the settings, and the scroll fix.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Xunit;

namespace BorderHeim.Tests
{
    /// <summary>
    /// Each test loads the plug-in in the constructor, then opens the graphics tab and steps one
    /// frame so the tab's setup and the plug-in's additions have run before any row is read. Rows
    /// are found by the visible text of their label, so lookups follow whichever language is
    /// active. The tab field holds the tab from the latest Open, and every helper reads through it,
    /// so Open must come first.
    /// </summary>
    public class MenuTests : PluginTest
    {
        private GraphicsSettings _tab;

        public MenuTests()
        {
            Start();
        }

        private RectTransform Content => _tab.GetComponentInChildren<ScrollRect>().content;
        /// <summary>
        /// The toggles sit in the content's first child; the sliders are its siblings, which is why
        /// slider lists skip one child.
        /// </summary>
        private RectTransform Grid => (RectTransform)Content.GetChild(0);

        private void Open()
        {
            _tab = GraphicsSettings.Open();
            EngineLoop.Step();
        }

        /// <summary>
        /// Inactive children are included; the first text under a row is taken as its label.
        /// </summary>
        private static string Label(Transform row) => row.GetComponentInChildren<TMP_Text>(true).text;

        /// <summary>
        /// Single fails unless exactly one control of this type sits in a row with this label, so a
        /// duplicated row also fails.
        /// </summary>
        private T Control<T>(string label) where T : Component =>
            _tab.GetComponentsInChildren<T>(true).Single(control => Label(control.transform.parent) == label);

        /// <summary>
        /// The last text in a slider's row is its value display, such as "[95 %]".
        /// </summary>
        private string ValueText(string label) => Control<Slider>(label).transform.parent.GetComponentsInChildren<TMP_Text>(true).Last().text;

        private static float Bottom(Transform rect)
        {
            var corners = new Vector3[4];
            ((RectTransform)rect).GetWorldCorners(corners);
            // Corner 0 is bottom-left, so this is the row's lowest world-space y.
            return corners[0].y;
        }

        [Fact]
        public void InitializeAddsTheRowsAfterTheGamesOwnLabelledInTheGamesLanguage()
        {
            Open();
            Assert.Equal(new[] { "Vsync", "Bloom", "Ambient occlusion", "BorderHeim outlines", "BorderHeim cel-shading", "Smooth textures" },
                Grid.Cast<Transform>().Select(Label));
            Assert.Equal(new[] { "Draw distance", "Shadow quality", "Render scale", "Outline thickness", "Cel-shading steps", "Saturation", "Brightness", "Contrast" },
                Content.Cast<Transform>().Skip(1).Select(Label));

            Object.Destroy(_tab.gameObject);
            Localization.instance.SetLanguage("French");
            Open();
            // The first three grid rows are the game's, so only the plug-in's three are compared.
            Assert.Equal(new[] { "Contours BorderHeim", "Cel-shading BorderHeim", "Textures lissées" }, Grid.Cast<Transform>().Skip(3).Select(Label));
            // Four children are skipped: the grid and the game's three sliders.
            Assert.Equal(new[] { "Épaisseur des contours", "Paliers du cel-shading", "Saturation", "Luminosité", "Contraste" },
                Content.Cast<Transform>().Skip(4).Select(Label));
            Assert.Equal("[1.00 px] (par défaut)", ValueText("Épaisseur des contours"));
        }

        [Fact]
        public void ClonedRowsDropTheGamesLogicAndExtrasAndInitialisingAgainLeavesOneOfEach()
        {
            Open();
            // Eight clones: three toggles in the grid and five sliders in the content.
            var clones = Grid.Cast<Transform>().Concat(Content.Cast<Transform>()).Where(row => row.name.StartsWith("BorderHeim_")).ToArray();
            Assert.Equal(8, clones.Length);
            foreach (var clone in clones)
            {
                Assert.DoesNotContain(clone.GetComponentsInChildren<MonoBehaviour>(true), c => c.GetType().Assembly == typeof(GameCamera).Assembly);
            }
            foreach (var clone in clones.Where(row => row.GetComponentInChildren<Slider>(true) != null))
            {
                Assert.False(clone.Find("Note").gameObject.activeSelf);
                Assert.False(clone.Find("PerformanceWarning").gameObject.activeSelf);
            }

            // Child 3 is the render-scale row; after hiding it and initialising again, the
            // plug-in's rows follow the last active game row and the hidden one lands after them,
            // while six grid rows show that no toggle was added twice.
            Content.GetChild(3).gameObject.SetActive(false);
            _tab.Initialize();
            Assert.Equal(new[] { "Draw distance", "Shadow quality", "Outline thickness", "Cel-shading steps", "Saturation", "Brightness", "Contrast", "Render scale" },
                Content.Cast<Transform>().Skip(1).Select(Label));
            Assert.Equal(6, Grid.childCount);
        }

        [Fact]
        public void RowsSetTheirSettingsSnappedToTheStepAndShowChangesMadeElsewhere()
        {
            Open();
            Control<Toggle>("BorderHeim cel-shading").isOn = true;
            Assert.True(Plugin.CelEnabled.Value);

            // 0.973 snaps to the 0.05 step: 0.973 / 0.05 = 19.46, rounded to 19, giving 0.95,
            // shown as a percentage.
            Control<Slider>("Saturation").value = 0.973f;
            Assert.Equal(0.95f, Plugin.Saturation.Value, 4);
            Assert.Equal("[95 %]", ValueText("Saturation"));
            // This slider snaps to whole numbers, so 3.6 becomes 4.
            Control<Slider>("Cel-shading steps").value = 3.6f;
            Assert.Equal(4f, Plugin.CelSteps.Value);
            Assert.Equal("[4]", ValueText("Cel-shading steps"));
            Control<Slider>("Brightness").value = 0.25f;
            Assert.Equal("[+0.25]", ValueText("Brightness"));
            // A slider still at its default shows the default marker after its value.
            Assert.Equal("[1.00 px] (default)", ValueText("Outline thickness"));

            // Changes made outside the menu must reach the controls with no frame stepped before
            // the checks.
            Plugin.Contrast.Value = 1.2f;
            Plugin.Enabled.Value = false;
            Assert.Equal(1.2f, Control<Slider>("Contrast").value);
            Assert.Equal("[120 %]", ValueText("Contrast"));
            Assert.False(Control<Toggle>("BorderHeim outlines").isOn);
        }

        [Fact]
        public void TheScrollFixGrowsTheGridAndTheContentToTheirLastRowsAndNeverShrinksThem()
        {
            Open();
            var corners = new Vector3[4];
            Grid.GetWorldCorners(corners);
            // Corner 1 is the grid's top; its height must reach its last row's bottom plus 8
            // units.
            Assert.Equal(corners[1].y - Bottom(Grid.GetChild(Grid.childCount - 1)) + 8f, Grid.rect.height);
            Content.GetWorldCorners(corners);
            // The content must reach the lowest bottom among all its children plus 20 units.
            Assert.Equal(corners[1].y - Content.Cast<Transform>().Min(Bottom) + 20f, Content.rect.height);

            // Both are made taller than needed, so reopening the tab must leave them unchanged.
            Grid.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 1000f);
            Content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 5000f);
            _tab.OnTabOpen();
            EngineLoop.Step();
            Assert.Equal(1000f, Grid.rect.height);
            Assert.Equal(5000f, Content.rect.height);
        }
    }
}
