/*
 * Game stand-in: the graphics tab of the game's settings menu, built as the game's prefab would be.
 * A scroll view whose content holds the toggle grid, then the slider rows; each row carries a
 * component of the game's own. Initialize and OnTabOpen are the methods the plug-in patches.
 */
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.SettingsGui
{
    public class GraphicsSettings : MonoBehaviour
    {
        private const float ToggleRowHeight = 30f;
        private const float SliderRowHeight = 40f;
        private static readonly string[] ToggleLabels = { "Vsync", "Bloom", "Ambient occlusion" };
        private static readonly string[] SliderLabels = { "Draw distance", "Shadow quality", "Render scale" };

        private RectTransform m_listRoot;
        private RectTransform m_toggleGridLayoutGroup;

        /// <summary>
        /// Builds the tab, then calls Initialize and OnTabOpen, as the game does when the player
        /// opens it. Each slider row holds its label, a slider, a note, a warning and its value
        /// text; the note and the warning are shown on the last slider row only.
        /// </summary>
        public static GraphicsSettings Open()
        {
            var settings = new GameObject("GraphicsSettings", typeof(RectTransform)).AddComponent<GraphicsSettings>();
            var scroll = Add(settings.transform, "ScrollView", 400f).gameObject.AddComponent<ScrollRect>();
            var content = scroll.content = Add(scroll.transform, "Content", ToggleRowHeight * ToggleLabels.Length + SliderRowHeight * SliderLabels.Length);
            var grid = Add(content, "ToggleGrid", ToggleRowHeight * ToggleLabels.Length);
            settings.m_listRoot = content;
            settings.m_toggleGridLayoutGroup = grid;
            foreach (var label in ToggleLabels)
            {
                var row = Row(grid, label, ToggleRowHeight);
                Add(row, "Toggle", 0f).gameObject.AddComponent<Toggle>().isOn = true;
            }
            for (int i = 0; i < SliderLabels.Length; i++)
            {
                bool last = i == SliderLabels.Length - 1;
                var row = Row(content, SliderLabels[i], SliderRowHeight);
                var slider = Add(row, "Slider", 0f).gameObject.AddComponent<Slider>();
                slider.wholeNumbers = true;
                slider.maxValue = 4f;
                slider.value = 2f;
                var note = Add(row, "Note", 0f).gameObject;
                note.AddComponent<TMP_Text>().text = "Restart needed";
                note.SetActive(last);
                Add(row, "PerformanceWarning", 0f).gameObject.SetActive(last);
                Add(row, "Value", 0f).gameObject.AddComponent<TMP_Text>().text = "2";
            }
            settings.Initialize();
            settings.OnTabOpen();
            return settings;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTabOpen()
        {
        }

        /// <summary>A row of the tab, with its label first.</summary>
        private static RectTransform Row(Transform parent, string label, float height)
        {
            var row = Add(parent, label, height);
            row.gameObject.AddComponent<SettingRow>();
            Add(row, "Label", 0f).gameObject.AddComponent<TMP_Text>().text = label;
            return row;
        }

        private static RectTransform Add(Transform parent, string name, float height)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.parent = parent;
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            return rect;
        }
    }

    /// <summary>The game's own part of each row of the menu.</summary>
    public class SettingRow : MonoBehaviour
    {
    }
}
