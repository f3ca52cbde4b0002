/*
 * Adds the mod's own rows to the game's graphics settings menu by cloning rows the game already
 * has and wiring the clones to config entries. Inject runs the toggle injection and the slider
 * injection separately. Each one finds a template control under a list root, climbs to its whole
 * row, clones it, strips the game's components and tags the clone with BorderHeimMarker so later
 * searches skip it. The binding arrays are kept in static fields for RefreshUI, which pushes saved
 * values back into the controls. One frame after injection, the toggle container and the scroll
 * content are grown so every row can be reached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Object = UnityEngine.Object;

namespace BorderHeim
{
    internal static class SettingsMenu
    {
        /// <summary>
        /// Cloned rows are named with these prefixes. Template searches also skip any control whose
        /// own name starts with one of them.
        /// </summary>
        private const string ToggleObjectPrefix = "BorderHeim_Toggle_";
        private const string SliderObjectPrefix = "BorderHeim_Slider_";

        /// <summary>
        /// Filled by InjectToggles and read by RefreshUI. If injection throws partway through, some
        /// bindings keep a null Toggle, which RefreshUI checks for.
        /// </summary>
        private static ToggleBinding[] _toggles;
        private static Toggle _toggle; // une case à cocher, pour recalculer le défilement

        /// <summary>
        /// Rows are cloned in the order of this array, and each clone is appended as the last
        /// sibling, so the on-screen order follows the array.
        /// </summary>
        private static ToggleBinding[] CreateToggleBindings()
        {
            return new[]
            {
                new ToggleBinding
                    {Id = "Outlines", Label = Lang.OutlinesToggle, Entry = Plugin.Enabled},
                new ToggleBinding
                    {Id = "CelShading", Label = Lang.CelToggle, Entry = Plugin.CelEnabled},
                new ToggleBinding
                    {Id = "SmoothTextures", Label = Lang.SmoothTextures, Entry = Plugin.SmoothTextures}
            };
        }

        /// <summary>
        /// Min and Max become the slider range. Step is the rounding grid in OnSliderChanged and
        /// also the tolerance for the default marker. Format builds the value label, for example
        /// Thickness 1.2 gives "[1.20 px]", Saturation 0.95 gives "[95 %]" and Brightness 0.25
        /// gives "[+0.25]", while Brightness 0 gives "[0.00]" with no sign.
        /// </summary>
        private static SliderBinding[] CreateSliderBindings()
        {
            return new[]
            {
                new SliderBinding
                {
                    Id = "Thickness",
                    Label = Lang.Thickness,
                    Entry = Plugin.Thickness,
                    Min = 0.5f,
                    Max = 1.5f,
                    Step = 0.05f,
                    Format = v => "[" + v.ToString("0.00") + " px]"
                },
                new SliderBinding
                {
                    Id = "CelSteps",
                    Label = Lang.CelSteps,
                    Entry = Plugin.CelSteps,
                    Min = 2f,
                    Max = 5f,
                    Step = 1f,
                    Format = v => "[" + Mathf.RoundToInt(v) + "]"
                },
                new SliderBinding
                {
                    Id = "Saturation",
                    Label = Lang.Saturation,
                    Entry = Plugin.Saturation,
                    Min = 0.5f,
                    Max = 1.5f,
                    Step = 0.05f,
                    Format = v => "[" + Mathf.RoundToInt(v * 100f) + " %]"
                },
                new SliderBinding
                {
                    Id = "Brightness",
                    Label = Lang.Brightness,
                    Entry = Plugin.Brightness,
                    Min = -1f,
                    Max = 1f,
                    Step = 0.05f,
                    Format = v => "[" + (v > 0 ? "+" : "") + v.ToString("0.00") + "]"
                },
                new SliderBinding
                {
                    Id = "Contrast",
                    Label = Lang.Contrast,
                    Entry = Plugin.Contrast,
                    Min = 0.5f,
                    Max = 1.5f,
                    Step = 0.05f,
                    Format = v => "[" + Mathf.RoundToInt(v * 100f) + " %]"
                }
            };
        }

        /// <summary>
        /// Each injection has its own try block, so a failure while adding toggles still lets the
        /// sliders be added, and the other way round. Only the exception message is logged.
        /// </summary>
        internal static void Inject(GraphicsSettings settings)
        {
            // Assigned before any slider label is built, so UpdateValueText appends this suffix
            // rather than the field's initial value.
            _defaultSuffix = Lang.Default;
            try
            {
                InjectToggles(settings);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Case BorderHeim non ajoutée au menu Graphismes : " + e.Message);
            }
            try
            {
                InjectSliders(settings);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Curseurs BorderHeim non ajoutés au menu Graphismes : " + e.Message);
            }
            // Syncs whichever bindings were created with the current config values.
            RefreshUI();
            // The new rows only have their final layout a frame later, so the scroll fix is
            // deferred.
            FixScroll(settings);
        }

        /// <summary>Rafraîchit l'état affiché des réglages (menu ouvert ou non).</summary>
        internal static void RefreshUI()
        {
            if (_toggles != null)
            {
                foreach (var b in _toggles)
                {
                    if (b.Toggle != null)
                    {
                        // Setting the value without notify keeps the listener from firing and
                        // writing the same value back into the config.
                        b.Toggle.SetIsOnWithoutNotify(b.Entry.Value);
                    }
                }
            }
            if (_sliders == null)
            {
                return;
            }
            foreach (var b in _sliders)
            {
                if (b.Slider == null)
                {
                    continue;
                }
                // The raw config value is shown here without step rounding. The label is then
                // rebuilt, including the default suffix.
                b.Slider.SetValueWithoutNotify(b.Entry.Value);
                b.UpdateValueText();
            }
        }

        private static void InjectToggles(GraphicsSettings settings)
        {
            // Tries the toggle grid first, then the general list, then the whole menu.
            // GetTransform returns null when a field is missing or holds neither a Component nor a
            // GameObject, so the chain falls through to the next option.
            var listRoot = GetTransform(settings, "m_toggleGridLayoutGroup")
                           ?? GetTransform(settings, "m_listRoot")
                           ?? settings.transform;
            // Nos propres cases sont exclues du modèle.
            var template = FindTemplate<Toggle>(listRoot, ToggleObjectPrefix);
            // The exception is caught and logged by Inject, and _toggles keeps whatever it held
            // before.
            if (template == null)
            {
                throw new Exception("aucune case à cocher modèle trouvée");
            }
            // Climbing to the row makes the clone carry both the label and the widget.
            var row = FindRow(template.transform, listRoot);
            _toggles = CreateToggleBindings();
            foreach (var binding in _toggles)
            {
                var clone = CloneRow(row, ToggleObjectPrefix + binding.Id);
                binding.Toggle = clone.GetComponentInChildren<Toggle>(true);
                // Replacing the event drops any listeners the clone carried over from the
                // template, so the clone no longer drives the game's own setting.
                binding.Toggle.onValueChanged = new Toggle.ToggleEvent();
                // The template row may have been disabled, so the clone is made interactable.
                binding.Toggle.interactable = true;
                // The value is set before the listener is attached, so loading it does not write
                // to the config.
                binding.Toggle.SetIsOnWithoutNotify(binding.Entry.Value);
                binding.Toggle.onValueChanged.AddListener(v =>
                {
                    // The config entry is only written when the value really differs.
                    if (binding.Entry.Value != v)
                    {
                        binding.Entry.Value = v;
                    }
                });
                SetLabel(clone, binding.Label);
                // After the loop this holds the last cloned toggle. FixScrollNow uses it to find
                // the scroll view and the bottom of the toggle block.
                _toggle = binding.Toggle;
            }
        }

        /// <summary>
        /// Filled by InjectSliders and read by RefreshUI, with the same null checks as _toggles.
        /// </summary>
        private static SliderBinding[] _sliders;

        private static void InjectSliders(GraphicsSettings settings)
        {
            // The search order differs from the toggle search: the list root is tried first, then
            // the vertical layout group.
            var listRoot = GetTransform(settings, "m_listRoot")
                           ?? GetTransform(settings, "m_verticalLayoutGroup")
                           ?? settings.transform;
            // Modèle : le dernier curseur visible, à défaut le premier curseur trouvé.
            var template = FindLastVisible<Slider>(listRoot, SliderObjectPrefix)
                           ?? FindTemplate<Slider>(listRoot, SliderObjectPrefix);
            if (template == null)
            {
                throw new Exception("aucun curseur modèle trouvé");
            }
            // All five clones are copies of this one row, which also serves as the reference for
            // HideExtras.
            var row = FindRow(template.transform, listRoot);

            // Chaque curseur est placé juste après le précédent.
            var anchor = row;
            _sliders = CreateSliderBindings();
            foreach (var binding in _sliders)
            {
                // CloneRow appends the clone at the end, and the next line moves it to just after
                // the anchor. For example, with the template at index 7 the clones land at 8, 9,
                // 10, 11 and 12, so the sliders stay together directly below the template.
                var clone = CloneRow(row, SliderObjectPrefix + binding.Id);
                clone.transform.SetSiblingIndex(anchor.GetSiblingIndex() + 1);
                anchor = clone.transform;
                binding.Slider = clone.GetComponentInChildren<Slider>(true);
                binding.Slider.onValueChanged = new Slider.SliderEvent();
                binding.Slider.interactable = true;
                // The template may be a whole-number slider, which would make fractional ranges
                // such as 0.5 to 1.5 unusable.
                binding.Slider.wholeNumbers = false;
                // Min and max are set before the value so that SetValueWithoutNotify is not
                // clamped to the template's old range.
                binding.Slider.minValue = binding.Min;
                binding.Slider.maxValue = binding.Max;
                binding.Slider.SetValueWithoutNotify(binding.Entry.Value);
                binding.Slider.onValueChanged.AddListener(v => OnSliderChanged(binding, v));
                // SetLabel writes into the first text component, so the last one is taken as the
                // value label, but only when there are at least two. Legacy Text is used only when
                // no TextMeshPro value label was found.
                var allTmp = clone.GetComponentsInChildren<TMP_Text>(true);
                var allLegacy = clone.GetComponentsInChildren<Text>(true);
                binding.ValueTmp = allTmp.Length > 1 ? allTmp[allTmp.Length - 1] : null;
                binding.ValueLegacy = binding.ValueTmp == null && allLegacy.Length > 1 ? allLegacy[allLegacy.Length - 1] : null;
                SetLabel(clone, binding.Label);
                // Hides the parts of the clone that most other slider rows keep switched off, and
                // any warning panels.
                HideExtras(clone, row);
                // The value label is written once here, since the template's old text was copied
                // along with the row.
                binding.UpdateValueText();
            }

            Plugin.Log.LogInfo(_sliders.Length + " curseurs BorderHeim ajoutés sous '" + row.name + "' (dans '" + row.parent.name + "').");
        }

        /// <summary>
        /// Rounds to the step and clamps before storing. For example, 0.973 with a step of 0.05
        /// gives 0.973 / 0.05 = 19.46, which rounds to 19, so 0.95 is stored, and CelSteps 3.6
        /// becomes 4. The slider handle itself keeps its raw position; only the config value and
        /// the label are snapped.
        /// </summary>
        private static void OnSliderChanged(SliderBinding binding, float value)
        {
            // Arrondi au pas du réglage : les valeurs restent joliment arrondies.
            // On n'écrit le réglage que s'il change réellement.
            float stepped = Mathf.Round(value / binding.Step) * binding.Step;
            // The clamp keeps a rounded value inside Min and Max.
            stepped = Mathf.Clamp(stepped, binding.Min, binding.Max);
            // An approximate comparison, so float noise from the rounding does not rewrite an
            // unchanged value.
            if (!Mathf.Approximately(binding.Entry.Value, stepped))
            {
                binding.Entry.Value = stepped;
            }
            binding.UpdateValueText();
        }

        // ------------------------------------------------------------------
        // Recherche des éléments du menu Graphismes
        // ------------------------------------------------------------------

        /// <summary>Lit un champ du menu, qu'il pointe vers un Component ou vers un GameObject.</summary>
        private static Transform GetTransform(object owner, string field)
        {
            object value;
            try
            {
                // Any failure to read the field, for example when it does not exist, is treated as
                // not found.
                value = Traverse.Create(owner).Field(field).GetValue();
            }
            catch
            {
                return null;
            }
            var c = value as Component;
            if (c != null)
            {
                return c.transform;
            }
            var go = value as GameObject;
            if (go != null)
            {
                return go.transform;
            }
            return null;
        }

        /// <summary>Modèle : premier élément sous la racine qui n'est pas un des nôtres.</summary>
        private static T FindTemplate<T>(Transform root, string ownPrefix) where T : Component
        {
            // Includes inactive objects and walks in hierarchy order, so the first suitable
            // control in the tree wins. The result is null when every control belongs to the mod.
            foreach (var candidate in root.GetComponentsInChildren<T>(true))
            {
                // Skips controls inside a row that carries the marker, and as a second check,
                // controls named with the mod's prefix.
                if (candidate.GetComponentInParent<BorderHeimMarker>() != null
                    || candidate.name.StartsWith(ownPrefix, StringComparison.Ordinal))
                {
                    continue;
                }
                return candidate;
            }
            return default(T);
        }

        /// <summary>Le modèle d'un curseur : dernier curseur dont toute la chaîne de parents
        /// jusqu'à la racine est active, en dehors des nôtres.</summary>
        private static T FindLastVisible<T>(Transform root, string ownPrefix) where T : Component
        {
            T last = default(T);
            foreach (var candidate in root.GetComponentsInChildren<T>(true))
            {
                if (candidate.GetComponentInParent<BorderHeimMarker>() != null
                    || candidate.name.StartsWith(ownPrefix, StringComparison.Ordinal))
                {
                    continue;
                }
                bool visible = true;
                // Only checks activeSelf up to the root, not including it, so a menu that is
                // currently closed does not make every candidate count as hidden.
                for (var t = candidate.transform; t != null && t != root; t = t.parent)
                {
                    if (!t.gameObject.activeSelf)
                    {
                        visible = false;
                        break;
                    }
                }
                // Each visible match overwrites the previous one, so the last visible slider in
                // hierarchy order is returned. The result is null when none is visible, and the
                // caller then falls back to FindTemplate.
                if (visible)
                {
                    last = candidate;
                }
            }
            return last;
        }

        /// <summary>On monte depuis le contrôle tant que le parent ne contient qu'un seul
        /// contrôle, ce qui donne la ligne entière (label + widget) au lieu du seul widget.</summary>
        private static Transform FindRow(Transform control, Transform root)
        {
            // The count uses the same control type as the starting control, so rows of the other
            // type do not affect the climb.
            var type = control.GetComponent<Toggle>() != null ? typeof(Toggle) : typeof(Slider);
            var current = control;
            // For example, with a slider inside "Widget" inside "Row" inside the list: Widget
            // holds one slider, so the walk climbs; Row holds one slider, so it climbs again; the
            // list holds many, so it stops and returns Row. The walk never climbs to the root or
            // above it.
            while (current.parent != null && current.parent != root && current.parent.GetComponentsInChildren(type, true).Length == 1)
            {
                current = current.parent;
            }
            return current;
        }

        private static GameObject CloneRow(Transform row, string name)
        {
            var parent = row.parent;
            // Running the injection again finds the previous clone by its name among the direct
            // children and removes it, so rows are not duplicated.
            var existing = parent.Find(name);
            if (existing != null)
            {
                Object.Destroy(existing.gameObject);
            }
            // Passing false keeps the template's local layout values inside the same parent.
            var clone = Object.Instantiate(row.gameObject, parent, false);
            clone.name = name;
            // A template found among inactive objects would otherwise give an invisible clone.
            clone.SetActive(true);
            clone.transform.SetAsLastSibling();
            // Removing the game's components here means the clone cannot run the game's menu code
            // on its own.
            StripGameLogic(clone);
            // Marqueur pour ne pas confondre nos lignes avec celles du jeu quand
            // le menu Graphismes est parcouru.
            clone.AddComponent<BorderHeimMarker>();
            // La disposition du parent est à recalculer pour tenir compte de la nouvelle ligne.
            if (parent is RectTransform parentRect)
            {
                // Without this rebuild the parent's layout would keep its old size until something
                // else triggers a rebuild.
                LayoutRebuilder.MarkLayoutForRebuild(parentRect);
            }
            return clone;
        }

        /// <summary>Supprime la logique du jeu : les composants venant de l'assemblage
        /// Valheim sont retirés, les autres sont gardés.</summary>
        private static void StripGameLogic(GameObject clone)
        {
            // The game's assembly is identified through the GameCamera type. Unity UI and
            // TextMeshPro components live in other assemblies, so Toggle, Slider and the text
            // components survive.
            var own = typeof(GameCamera).Assembly;
            foreach (var mb in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // A null entry, such as a missing script, is skipped.
                if (mb == null || mb.GetType().Assembly != own)
                {
                    continue;
                }
                try
                {
                    // Destroyed immediately, so the components are already gone when the caller
                    // looks up the Toggle or Slider and configures it in the same frame.
                    Object.DestroyImmediate(mb);
                }
                catch (Exception e)
                {
                    // A component that cannot be removed is only logged at debug level and stays
                    // on the clone.
                    Plugin.Log.LogDebug("Composant " + mb.GetType().Name + " gardé : " + e.Message);
                }
            }
        }

        /// <summary>Cache les parties qui ne sont pas dans le clone du modèle.</summary>
        private static void HideExtras(GameObject clone, Transform templateRow)
        {
            // Comparison rows are sibling rows that have the same number of children as the
            // template and contain a slider. The template, the new clone and the mod's other
            // clones are left out.
            var others = new List<Transform>();
            if (templateRow.parent != null)
            {
                foreach (Transform sibling in templateRow.parent)
                {
                    if (sibling == templateRow || sibling == clone.transform)
                    {
                        continue;
                    }
                    if (sibling.GetComponent<BorderHeimMarker>() != null)
                    {
                        continue;
                    }
                    // Seule une ligne de même structure que le modèle, avec un curseur,
                    // sert de frère de comparaison.
                    if (sibling.childCount != templateRow.childCount
                        || sibling.GetComponentInChildren<Slider>(true) == null)
                    {
                        continue;
                    }
                    others.Add(sibling);
                }
            }
            // With no comparison rows, only the warning panels are hidden.
            if (others.Count > 0)
            {
                HideConditional(clone.transform, others, 0);
            }
            // Panneaux d'avertissement du menu : une nouvelle ligne ne doit pas les afficher.
            foreach (var t in clone.GetComponentsInChildren<Transform>(true))
            {
                // Any descendant whose name contains "warn", in any letter case, is deactivated.
                if (t.name.IndexOf("warn", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    t.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>Retire un sous-arbre du modèle si la majorité des frères
        /// correspondants ne l'ont pas actif (conditions d'affichage).</summary>
        private static void HideConditional(Transform node, List<Transform> others, int depth)
        {
            // Children are matched to the comparison rows by index only, so this relies on the
            // rows sharing the same structure.
            for (int i = 0; i < node.childCount; i++)
            {
                var child = node.GetChild(i);
                if (!child.gameObject.activeSelf)
                {
                    continue;
                }
                int considered = 0;
                int inactive = 0;
                var sameIndex = new List<Transform>();
                foreach (var other in others)
                {
                    // A comparison row with fewer children does not count toward the vote for this
                    // index.
                    if (i >= other.childCount)
                    {
                        continue;
                    }
                    var candidate = other.GetChild(i);
                    considered++;
                    if (!candidate.gameObject.activeSelf)
                    {
                        inactive++;
                    }
                    else
                    {
                        sameIndex.Add(candidate);
                    }
                }
                // Hidden only on a strict majority. For example, if 2 of 3 counterparts are
                // inactive, 4 > 3 and the child is hidden; if 1 of 2 is inactive, 2 > 2 is false,
                // so the child stays.
                if (considered > 0 && inactive * 2 > considered)
                {
                    child.gameObject.SetActive(false);
                    continue;
                }
                // Only the active counterparts are carried into the recursion. The depth limit
                // stops the search after four levels.
                if (depth < 3 && sameIndex.Count > 0)
                {
                    HideConditional(child, sameIndex, depth + 1);
                }
            }
        }

        // ------------------------------------------------------------------
        // Défilement : la hauteur du contenu défilant est recalculée une image
        // plus tard, une fois la disposition finie.
        // ------------------------------------------------------------------

        internal static void FixScroll(GraphicsSettings settings)
        {
            // The plugin instance hosts the coroutine, so nothing happens without one.
            if (Plugin.Instance != null && settings != null)
            {
                Plugin.Instance.StartCoroutine(FixScrollNextFrame(settings));
            }
        }

        private static IEnumerator FixScrollNextFrame(GraphicsSettings settings)
        {
            // Waits one frame so the layout of the new rows is finished before it is measured.
            yield return null;
            try
            {
                FixScrollNow(settings);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Recalcul du défilement : " + e.Message);
            }
        }

        /// <summary>
        /// Agrandit le conteneur de nos cases et le contenu défilant pour que toutes
        /// les lignes visibles tiennent dedans ; les hauteurs ne sont jamais réduites.
        /// </summary>
        private static void FixScrollNow(GraphicsSettings settings)
        {
            // With no injected toggle there is nothing to anchor the measurement to.
            if (settings == null || _toggle == null)
            {
                return;
            }
            ScrollRect scroll = null;
            // Picks the scroll view whose content holds the mod's toggle.
            foreach (var rect in settings.GetComponentsInChildren<ScrollRect>(true))
            {
                if (rect.content != null && _toggle.transform.IsChildOf(rect.content))
                {
                    scroll = rect;
                    break;
                }
            }
            if (scroll == null)
            {
                return;
            }
            var content = scroll.content;
            // Forces the layout to update so the world corners read below are current.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            var corners = new Vector3[4];

            // 1) Le conteneur des cases à cocher doit descendre jusqu'à notre dernière ligne.
            var toggleContainer = FindRow(_toggle.transform, content).parent as RectTransform;
            if (toggleContainer != null && toggleContainer != content)
            {
                toggleContainer.GetWorldCorners(corners);
                // Corner 1 is the top-left and corner 0 the bottom-left. Dividing by the lossy
                // scale converts world distances into the container's local units, and a zero
                // scale falls back to 1.
                float top = corners[1].y;
                float scale = Mathf.Approximately(toggleContainer.lossyScale.y, 0f) ? 1f : toggleContainer.lossyScale.y;
                var toggleRow = FindRow(_toggle.transform, content) as RectTransform;
                if (toggleRow != null)
                {
                    toggleRow.GetWorldCorners(corners);
                    // Distance from the top of the container to the bottom of the last toggle row,
                    // plus an 8-unit margin. For example, a top of 500, a bottom of 260 and a
                    // scale of 2 give 240 / 2 + 8 = 128.
                    float want = (top - corners[0].y) / scale + 8f;
                    // The container is only ever grown, and the 0.5 tolerance avoids resizing it
                    // over rounding differences.
                    if (want > toggleContainer.rect.height + 0.5f)
                    {
                        var layoutElement = toggleContainer.GetComponent<LayoutElement>();
                        if (layoutElement == null)
                        {
                            layoutElement = toggleContainer.gameObject.AddComponent<LayoutElement>();
                        }
                        // The LayoutElement makes the parent layout group respect the new height,
                        // and the size is also set directly so it applies at once.
                        layoutElement.minHeight = want;
                        layoutElement.preferredHeight = want;
                        toggleContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, want);
                        // Rebuilt again so the content's children are measured after the container
                        // has grown.
                        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
                    }
                }
            }

            // 2) Hauteur du défilement : assez pour contenir tous les enfants actifs.
            content.GetWorldCorners(corners);
            // Finds the lowest bottom edge among the active direct children. With none, the bottom
            // equals the top and the desired height is just the 20-unit margin.
            float contentTop = corners[1].y;
            float contentBottom = contentTop;
            foreach (Transform childTransform in content)
            {
                var child = childTransform as RectTransform;
                if (child == null || !child.gameObject.activeInHierarchy)
                {
                    continue;
                }
                child.GetWorldCorners(corners);
                if (corners[0].y < contentBottom)
                {
                    contentBottom = corners[0].y;
                }
            }
            float contentScale = Mathf.Approximately(content.lossyScale.y, 0f) ? 1f : content.lossyScale.y;
            float desired = (contentTop - contentBottom) / contentScale + 20f;
            // Like the toggle container, the scroll content only grows, never shrinks.
            if (desired > content.rect.height + 0.5f)
            {
                content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, desired);
            }
        }

        private static void SetLabel(GameObject clone, string label)
        {
            // The first TextMeshPro text is treated as the row label. Legacy Text is only used
            // when the row has no TextMeshPro text at all.
            var tmp = clone.GetComponentsInChildren<TMP_Text>(true);
            if (tmp.Length > 0)
            {
                tmp[0].text = label;
            }
            else
            {
                var legacy = clone.GetComponentsInChildren<Text>(true);
                if (legacy.Length > 0)
                {
                    legacy[0].text = label;
                }
            }
        }

        /// <summary>
        /// Replaced by Inject on every injection.
        /// </summary>
        private static string _defaultSuffix = " (default)";

        /// <summary>
        /// Links one config switch to its cloned Toggle, which stays null until injection assigns
        /// it.
        /// </summary>
        private class ToggleBinding
        {
            public string Id;
            public string Label;
            public ConfigEntry<bool> Entry;
            public Toggle Toggle;
        }

        /// <summary>
        /// Slider, ValueTmp and ValueLegacy are filled during injection. The other fields come from
        /// CreateSliderBindings.
        /// </summary>
        private class SliderBinding
        {
            public string Id;
            public string Label;
            public ConfigEntry<float> Entry;
            public float Min;
            public float Max;
            public float Step;
            public Func<float, string> Format;
            public Slider Slider;
            public TMP_Text ValueTmp;
            public Text ValueLegacy;

            /// <summary>
            /// Formats the stored config value, not the slider's raw position. The suffix is added
            /// when the value lies within half a step of the entry's default, which for a step of
            /// 0.05 means within 0.025. When neither text target was found, nothing is shown.
            /// </summary>
            public void UpdateValueText()
            {
                var text = Format(Entry.Value);
                if (Mathf.Abs(Entry.Value - (float)Entry.DefaultValue) < Step * 0.5f)
                {
                    text += _defaultSuffix;
                }
                if (ValueTmp != null)
                {
                    ValueTmp.text = text;
                }
                else if (ValueLegacy != null)
                {
                    ValueLegacy.text = text;
                }
            }
        }
    }

    /// <summary>Marqueur pour reconnaître nos éléments dans le menu.</summary>
    internal class BorderHeimMarker : MonoBehaviour
    {
    }
}
