/*
 * Start program: stands in for the game. It loads the plug-ins from BepInEx/plugins as the loader
 * does, builds the game's scene, then runs the player's commands, one a line, from standard input
 * until quit or the end of input, when every object is destroyed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Object = UnityEngine.Object;

namespace Start
{
    internal static class Program
    {
        private static void Main()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Chainloader.LoadPlugins(Directory.GetFiles(Paths.PluginPath, "*.dll"));
            var camera = GameScene.Load();
            var post = camera.GetComponent<PostProcessingBehaviour>();
            GraphicsSettings tab = null;
            string line;
            while ((line = Console.ReadLine()?.Trim()) != null && line != "quit")
            {
                Console.WriteLine("> " + line);
                var words = line.Split(' ');
                var rest = line.Substring(words[0].Length).Trim();
                switch (words[0])
                {
                    case "frames":
                        EngineLoop.Run(int.Parse(words[1]));
                        break;
                    case "wait":
                        EngineLoop.RunFor(float.Parse(words[1]));
                        break;
                    case "show":
                        Show(camera);
                        break;
                    case "map":
                        Minimap.LargeMapOpen = !Minimap.LargeMapOpen;
                        break;
                    case "render":
                        camera.actualRenderingPath = words[1] == "forward" ? RenderingPath.Forward : RenderingPath.DeferredShading;
                        break;
                    case "hdr":
                        camera.allowHDR = words[1] == "on";
                        break;
                    case "quality":
                        QualitySettings.shadowDistance = float.Parse(words[1]);
                        QualitySettings.shadowCascades = int.Parse(words[2]);
                        QualitySettings.lodBias = float.Parse(words[3]);
                        break;
                    case "grading":
                        GameScene.SetGrading(post.profile, float.Parse(words[1]), float.Parse(words[2]), float.Parse(words[3]));
                        break;
                    case "profile":
                        post.profile = GameScene.NewProfile(float.Parse(words[1]), float.Parse(words[2]), float.Parse(words[3]));
                        break;
                    case "settings":
                        if (tab != null)
                        {
                            Object.Destroy(tab.gameObject);
                        }
                        tab = GraphicsSettings.Open();
                        EngineLoop.Step();
                        ShowTab(tab);
                        break;
                    case "close":
                        if (tab != null)
                        {
                            Object.Destroy(tab.gameObject);
                        }
                        break;
                    case "click":
                        var toggle = Control<Toggle>(tab, rest);
                        toggle.isOn = !toggle.isOn;
                        break;
                    case "slide":
                        int cut = rest.LastIndexOf(' ');
                        Control<Slider>(tab, rest.Substring(0, cut)).value = float.Parse(rest.Substring(cut + 1));
                        break;
                    case "language":
                        Localization.instance.SetLanguage(rest);
                        break;
                    default:
                        Console.WriteLine("Unknown command: " + words[0]);
                        break;
                }
            }
            EngineLoop.Quit();
        }

        /// <summary>What the player would see through the camera.</summary>
        private static void Show(Camera camera)
        {
            Console.WriteLine($"Camera: {camera.actualRenderingPath}, HDR {(camera.allowHDR ? "on" : "off")}, depth {camera.depthTextureMode}");
            var buffers = camera.GetCommandBuffers(CameraEvent.BeforeImageEffectsOpaque);
            if (buffers.Length == 0)
            {
                Console.WriteLine("No command buffer");
            }
            foreach (var buffer in buffers)
            {
                Console.WriteLine($"Buffer '{buffer.name}' at {CameraEvent.BeforeImageEffectsOpaque}:");
                foreach (var command in buffer.Commands)
                {
                    Console.WriteLine("  " + command);
                }
                foreach (var material in buffer.Commands.SelectMany(c => c.Args).OfType<Material>().Distinct())
                {
                    Console.WriteLine($"Material {material.shader.name}: "
                        + string.Join("; ", material.Properties.Select(p => Shader.IDToName(p.Key) + " = " + p.Value))
                        + "; keywords: " + string.Join(" ", material.EnabledKeywords));
                }
            }
            var grading = camera.GetComponent<PostProcessingBehaviour>().profile.colorGrading;
            var basic = grading.settings.basic;
            Console.WriteLine($"Colour grading: enabled {grading.enabled}, saturation {basic.saturation}, contrast {basic.contrast}, postExposure {basic.postExposure}");
            Console.WriteLine($"Quality: shadow distance {QualitySettings.shadowDistance}, cascades {QualitySettings.shadowCascades}, LOD bias {QualitySettings.lodBias}");
            foreach (var texture in Resources.FindObjectsOfTypeAll<Texture>())
            {
                Console.WriteLine($"Texture {texture.name}: {texture.filterMode}");
            }
        }

        /// <summary>Each row of the graphics tab in order, the toggle grid's first, then the heights.</summary>
        private static void ShowTab(GraphicsSettings tab)
        {
            var content = tab.GetComponentInChildren<ScrollRect>().content;
            // The game builds the toggle grid as the content's first child.
            var grid = (RectTransform)content.GetChild(0);
            foreach (Transform row in grid)
            {
                ShowRow(row);
            }
            foreach (Transform row in content)
            {
                if (row != grid)
                {
                    ShowRow(row);
                }
            }
            Console.WriteLine($"Toggle grid height {grid.rect.height}, content height {content.rect.height}");
        }

        private static void ShowRow(Transform row)
        {
            var texts = row.GetComponentsInChildren<TMP_Text>(true);
            var toggle = row.GetComponentInChildren<Toggle>(true);
            var slider = row.GetComponentInChildren<Slider>(true);
            var state = toggle != null ? (toggle.isOn ? "[x]" : "[ ]") : $"{slider.value} {texts[texts.Length - 1].text}";
            var hidden = row.Cast<Transform>().Where(part => !part.gameObject.activeSelf).Select(part => part.name).ToArray();
            Console.WriteLine($"  {texts[0].text} {state}" + (hidden.Length > 0 ? " (hidden: " + string.Join(", ", hidden) + ")" : ""));
        }

        /// <summary>The control of the tab's row that has this label.</summary>
        private static T Control<T>(GraphicsSettings tab, string label) where T : Component =>
            tab.GetComponentsInChildren<T>(true).First(control => control.transform.parent.GetComponentInChildren<TMP_Text>(true).text == label);
    }
}
