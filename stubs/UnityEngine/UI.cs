/*
 * Engine stand-in: the user interface. Toggles, sliders, texts, scroll views, events, and a plain
 * layout: each RectTransform has a height, and a parent stacks its active children downward from
 * its top, each taking its LayoutElement's preferred height where it has one, else its own.
 * Positions are worked out when read, so rebuilding the layout has nothing more to do.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine
{
    public readonly struct Rect
    {
        public Rect(float height)
        {
            this.height = height;
        }

        public float height { get; }
    }

    public sealed class RectTransform : Transform
    {
        private float _height;

        public enum Axis
        {
            Horizontal,
            Vertical
        }

        public Rect rect => new Rect(_height);

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            // A horizontal size is dropped and only the height is kept, where Unity resizes along
            // either axis.
            if (axis == Axis.Vertical)
            {
                _height = size;
            }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right; the root's top is at 0.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            float top = Top;
            float bottom = top - StackedHeight;
            fourCornersArray[0] = new Vector3(0f, bottom, 0f);
            fourCornersArray[1] = new Vector3(0f, top, 0f);
            fourCornersArray[2] = new Vector3(0f, top, 0f);
            fourCornersArray[3] = new Vector3(0f, bottom, 0f);
        }

        private float StackedHeight
        {
            get
            {
                var layout = GetComponent<LayoutElement>();
                return layout != null && layout.preferredHeight >= 0f ? layout.preferredHeight : _height;
            }
        }

        private float Top => parent is RectTransform above
            ? above.Top - above.Cast<Transform>().TakeWhile(sibling => sibling != this).OfType<RectTransform>()
                .Where(sibling => sibling.gameObject.activeSelf).Sum(sibling => sibling.StackedHeight)
            : 0f;
    }

    public sealed class Canvas : Behaviour
    {
        public static void ForceUpdateCanvases()
        {
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (var listener in _listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Setting isOn calls the listeners when it changes.</summary>
    public class Toggle : MonoBehaviour
    {
        private bool _isOn;

        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool interactable { get; set; } = true;

        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value)
                {
                    return;
                }
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => _isOn = value;

        public class ToggleEvent : UnityEvent<bool>
        {
        }
    }

    /// <summary>The value stays within the range, rounded when wholeNumbers is set; setting it calls the listeners when it changes.</summary>
    public class Slider : MonoBehaviour
    {
        private float _minValue;
        private float _maxValue = 1f;
        private bool _wholeNumbers;
        private float _value;

        public SliderEvent onValueChanged = new SliderEvent();

        public bool interactable { get; set; } = true;

        public float minValue
        {
            get => _minValue;
            set
            {
                _minValue = value;
                // The value is clamped again without calling the listeners, and maxValue and
                // wholeNumbers do the same; Unity's Slider calls them when such a change moves the
                // value.
                Set(_value, false);
            }
        }

        public float maxValue
        {
            get => _maxValue;
            set
            {
                _maxValue = value;
                Set(_value, false);
            }
        }

        public bool wholeNumbers
        {
            get => _wholeNumbers;
            set
            {
                _wholeNumbers = value;
                Set(_value, false);
            }
        }

        public float value
        {
            get => _value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            input = Mathf.Clamp(input, _minValue, _maxValue);
            if (_wholeNumbers)
            {
                input = Mathf.Round(input);
            }
            if (input == _value)
            {
                return;
            }
            _value = input;
            if (notify)
            {
                onValueChanged.Invoke(input);
            }
        }

        public class SliderEvent : UnityEvent<float>
        {
        }
    }

    public class Text : MonoBehaviour
    {
        public string text { get; set; }
    }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content { get; set; }
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minHeight { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    public static class LayoutRebuilder
    {
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
        }

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }
}
