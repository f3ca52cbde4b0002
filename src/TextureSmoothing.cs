/*
 * Switches point-filtered textures to bilinear or trilinear filtering while SmoothTextures is on,
 * and restores them when it is turned off. Apply starts or stops a single scanning coroutine on
 * the plugin instance. The loop walks every loaded texture in per-frame batches, examines each
 * texture only the first time its instance id is seen, and records original filter modes in
 * Changed. Restore puts those modes back and clears both collections, so a later Apply rescans
 * everything.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BorderHeim
{
    /// <summary>
    /// Valheim propose les pixels rugueux, mais cet utilitaire ajoute le mode
    /// lisse pour les personnes qui préfèrent les textures floues.
    ///
    /// Modifie le filtrage de toutes les textures chargées dans le jeu quand
    /// le réglage « SmoothTextures » est actif, puis les restaure en le
    /// désactivant.  Utilise un balayage périodique (Resources.FindObjectsOfTypeAll)
    /// pour traiter aussi les textures chargées plus tard.
    /// </summary>
    internal static class TextureSmoothing
    {
        // Rebalayage adaptatif : accéléré quand de nouvelles textures apparaissent,
        // ralenti quand le jeu est stable.  Le réveil de la caméra du jeu
        // déclenche aussi un balayage rapide.
        private const float MinInterval = 20f;
        /// <summary>
        /// After a scan that smooths nothing, the wait doubles, going 20, 40, 80 and then staying
        /// at 120 seconds.
        /// </summary>
        private const float MaxInterval = 120f;
        /// <summary>
        /// Number of textures examined before yielding a frame.
        /// </summary>
        private const int BatchPerFrame = 400;
        /// <summary>
        /// Original filter mode for each texture that was changed; Restore reads from here.
        /// </summary>
        private static readonly Dictionary<Texture, FilterMode> Changed = new Dictionary<Texture, FilterMode>();
        /// <summary>
        /// Instance ids already examined, whether or not they were smoothed.
        /// </summary>
        private static readonly HashSet<int> Seen = new HashSet<int>();
        private static Coroutine _loop;
        private static bool _rescanNow;

        /// <summary>
        /// Calling Apply repeatedly while the setting is on keeps a single loop running. Turning
        /// the setting off stops the loop before restoring.
        /// </summary>
        internal static void Apply()
        {
            var instance = Plugin.Instance;
            if (instance == null)
            {
                return;
            }
            if (Plugin.SmoothTextures.Value)
            {
                if (_loop == null)
                {
                    _loop = instance.StartCoroutine(Loop());
                }
                return;
            }
            if (_loop != null)
            {
                instance.StopCoroutine(_loop);
                _loop = null;
            }
            Restore();
        }

        /// <summary>Appelé au réveil de la caméra du jeu : rebalaye bientôt les textures neuves.</summary>
        internal static void RescanSoon()
        {
            _rescanNow = true;
        }

        private static IEnumerator Loop()
        {
            float interval = MinInterval;
            while (true)
            {
                _rescanNow = false;
                var textures = Resources.FindObjectsOfTypeAll<Texture>();
                int done = 0;
                int smoothed = 0;
                for (int i = 0; i < textures.Length; i++)
                {
                    var texture = textures[i];
                    // Seen.Add returns true only for a new id, so each texture is examined once
                    // per enabled period.
                    if (texture != null && Seen.Add(texture.GetInstanceID()) && Smooth(texture))
                    {
                        smoothed++;
                    }
                    done++;
                    if (done >= BatchPerFrame)
                    {
                        done = 0;
                        yield return null;
                    }
                }
                if (smoothed > 0)
                {
                    Plugin.Log.LogInfo("Textures lissées : " + smoothed + " de plus (" + Changed.Count + " au total).");
                    interval = MinInterval;
                }
                else
                {
                    interval = Mathf.Min(interval * 2f, MaxInterval);
                }
                float wakeAt = Time.realtimeSinceStartup + interval;
                // Uses real time, so the wait is not affected by the game's time scale. RescanSoon
                // ends the wait early.
                while (Time.realtimeSinceStartup < wakeAt && !_rescanNow)
                {
                    yield return null;
                }
                if (_rescanNow)
                {
                    // A requested rescan resets the back-off.
                    interval = MinInterval;
                }
            }
        }

        /// <summary>Passe une texture en filtrage lissé (mémorise l'état d'origine).</summary>
        private static bool Smooth(Texture texture)
        {
            // Render textures and textures that are already filtered are left untouched and are
            // not recorded.
            if (texture is RenderTexture)
            {
                return false;
            }
            if (texture.filterMode != FilterMode.Point)
            {
                return false;
            }
            Changed[texture] = texture.filterMode;
            // Textures with mipmaps get trilinear filtering; the others get bilinear.
            texture.filterMode = texture.mipmapCount > 1 ? FilterMode.Trilinear : FilterMode.Bilinear;
            return true;
        }

        private static void Restore()
        {
            int restored = 0;
            foreach (var pair in Changed)
            {
                // Textures destroyed since they were smoothed compare equal to null and are
                // skipped.
                if (pair.Key == null)
                {
                    continue;
                }
                pair.Key.filterMode = pair.Value;
                restored++;
            }
            Changed.Clear();
            Seen.Clear();
            if (restored > 0)
            {
                Plugin.Log.LogInfo("Textures remises en pixel : " + restored + ".");
            }
        }
    }
}
