/*
 * Start-up and settings file: the keys written on a first start, an edited file read back, the
 * shader bundle's failures, and the delayed save.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace BorderHeim.Tests
{
    /// <summary>
    /// Each test starts the plug-in itself, so it can first prepare the config file or the shader
    /// bundle and then check what the start wrote, loaded or logged. The shader fields and the
    /// change event are static, so tests that alter them restore them in a finally block, and the
    /// bundle's text is written back the same way.
    /// </summary>
    public class StartupTests : PluginTest
    {
        /// <summary>
        /// The bundle beside the plug-in's assembly is the real file, so edits to it must be
        /// undone.
        /// </summary>
        private static readonly string BundlePath = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), Plugin.BundleFileName);

        [Fact]
        public void FirstStartWritesEveryKeyAtItsDefaultAndLoadsBothShaders()
        {
            Start();

            // Only lines that are not comments and contain " = " count, giving the 21 keys of a
            // first start.
            var keys = File.ReadAllLines(ConfigPath).Where(line => !line.StartsWith("#") && line.Contains(" = ")).ToArray();
            Assert.Equal(21, keys.Length);
            Assert.Contains("Opacité = 0.9", keys);
            Assert.Contains("Couleur = 000000FF", keys);
            Assert.Equal(Plugin.OutlineShaderName, Plugin.OutlineShader.name);
            Assert.Equal(Plugin.CelShaderName, Plugin.CelShader.name);
            Assert.Contains("[Info: BorderHeim] BorderHeim 1.1.0 par ZenbeDor chargé.", Output.ToString());
            Assert.DoesNotContain("non appliqué", Output.ToString());
        }

        [Fact]
        public void StartOnAnEditedFileKeepsUnknownKeysAndDropsTheOldToggleKey()
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigPath, "[1 - Général]\nTouche on/off = F8\n\n[9 - Autre]\nGardé = oui\n\n[2 - Contour]\nOpacité = 0.5\nÉpaisseur = 9\n");

            Start();

            Assert.Equal(0.5f, Plugin.Opacity.Value);
            // The edited value 9 is read as 1.5, the top of its range, and that clamped value is
            // written back.
            Assert.Equal(1.5f, Plugin.Thickness.Value);
            var text = File.ReadAllText(ConfigPath);
            Assert.DoesNotContain("Touche on/off", text);
            // The unknown section survives the rewrite, its key after a blank line.
            Assert.Contains("[9 - Autre]\n\nGardé = oui", text);
            Assert.Contains("Épaisseur = 1.5", text);
        }

        [Fact]
        public void AMissingOrUnreadableBundleOrShaderIsLoggedAndLeavesThatShaderNull()
        {
            var bundle = File.ReadAllText(BundlePath);
            try
            {
                File.Delete(BundlePath);
                // These static fields keep shaders from an earlier start, so they are cleared for
                // the null checks to mean anything.
                Plugin.OutlineShader = Plugin.CelShader = null;
                Start();
                Assert.Contains("[Error: BorderHeim] Fichier 'borderheim' introuvable", Output.ToString());
                Assert.Null(Plugin.OutlineShader);
                Assert.Null(Plugin.CelShader);
                // The game is ended between starts so the next start loads afresh.
                EngineLoop.Quit();

                File.WriteAllText(BundlePath, "not a bundle");
                Start();
                Assert.Contains("Impossible de charger", Output.ToString());
                Assert.Null(Plugin.OutlineShader);
                EngineLoop.Quit();

                // A bundle holding only the outline shader loads that one and reports the cel
                // shader as absent.
                File.WriteAllText(BundlePath, "Shader: " + Plugin.OutlineShaderName + "\n");
                Start();
                Assert.Equal(Plugin.OutlineShaderName, Plugin.OutlineShader.name);
                Assert.Null(Plugin.CelShader);
                Assert.Contains("Shader 'Hidden/BorderHeim/CelShading' absent du bundle", Output.ToString());
            }
            finally
            {
                File.WriteAllText(BundlePath, bundle);
            }
        }

        [Fact]
        public void ABurstOfChangesIsWrittenOnceASecondAfterTheLast()
        {
            // A listener that throws is subscribed before the start; the save still happens, and
            // its message is logged as a warning.
            Action failing = () => throw new InvalidOperationException("écouteur en panne");
            Plugin.OutlineChanged += failing;
            try
            {
                Start();
                Plugin.Opacity.Value = 0.5f;
                EngineLoop.RunFor(0.6f);
                Plugin.Thickness.Value = 1.2f;
                // 1.2 s after the first change but only 0.6 s after the last, nothing is written;
                // another 0.6 s passes the one-second delay.
                EngineLoop.RunFor(0.6f);
                Assert.Contains("Opacité = 0.9", File.ReadAllText(ConfigPath));

                EngineLoop.RunFor(0.6f);
                var saved = File.ReadAllText(ConfigPath);
                Assert.Contains("Opacité = 0.5", saved);
                Assert.Contains("Épaisseur = 1.2", saved);
                Assert.Contains("[Warning: BorderHeim] Mise à jour des réglages : écouteur en panne", Output.ToString());

                File.Delete(ConfigPath);
                // With nothing pending, no save runs, so the deleted file stays gone.
                EngineLoop.RunFor(1.2f);
                Assert.False(File.Exists(ConfigPath));
            }
            finally
            {
                Plugin.OutlineChanged -= failing;
            }
        }

        [Fact]
        public void AChangeStillPendingIsWrittenWhenThePluginIsDestroyed()
        {
            var plugin = Start();
            Plugin.Opacity.Value = 0.7f;

            UnityEngine.Object.Destroy(plugin.gameObject);

            // The file is read right after the destroy, with no frame run, so the pending change
            // must be written during destruction.
            Assert.Contains("Opacité = 0.7", File.ReadAllText(ConfigPath));
        }
    }
}
