// Stand-in for the Unity engine: the UI Toolkit controls the game builds. A Button runs its click
// on a ClickEvent; a field's value setter sends a ChangeEvent, SetValueWithoutNotify does not.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;

        public Button(Action clickEvent)
        {
            focusable = true;
            clicked += clickEvent;
            // A disabled button ignores the click, as the game expects of buttons it greys out.
            RegisterCallback<ClickEvent>(_ => { if (enabledInHierarchy) clicked?.Invoke(); });
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; }
    }

    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content = new VisualElement();

        /// <summary>
        /// The mode argument is ignored here, while Unity sets the scroll view's mode from it.
        /// </summary>
        public ScrollView(ScrollViewMode m)
        {
            // Added before contentContainer is redirected, so it sits in the scroll view itself.
            Insert(0, _content);
        }

        public override VisualElement contentContainer => _content.parent == this ? _content : this;
        public Vector2 scrollOffset { get; set; }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T v);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType _value;

        protected BaseField(string label)
        {
            this.label = label;
            focusable = true;
        }

        public string label { get; }

        public virtual TValueType value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value)) return;
                _value = value;
                // Only newValue is filled in, so previousValue keeps its default, whereas Unity's
                // ChangeEvent also carries the previous value.
                SendEvent(new ChangeEvent<TValueType> { newValue = value });
            }
        }

        public void SetValueWithoutNotify(TValueType v) => _value = v;
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
    }

    public abstract class TextInputBaseField<T> : BaseField<T>, ITextEdition
    {
        protected TextInputBaseField(string label) : base(label) { }

        public int maxLength { get; set; } = -1;
        public bool multiline { get; set; }
        public ITextEdition textEdition => this;
        string ITextEdition.placeholder { get; set; }

        /// <summary>Text selection is not modelled: there is no caret to select with.</summary>
        public void SelectAll() { }
    }

    public class TextField : TextInputBaseField<string>
    {
        public TextField() : base(null) { SetValueWithoutNotify(""); }

        public override string value
        {
            get => base.value;
            set => base.value = value != null && maxLength >= 0 && value.Length > maxLength ? value.Substring(0, maxLength) : value;
        }
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle(string label) : base(label)
        {
            RegisterCallback<ClickEvent>(_ => { if (enabledInHierarchy) value = !value; });
        }
    }

    public class PopupField<T> : BaseField<T>
    {
        private readonly List<T> _choices;

        protected PopupField(string label, List<T> choices, int defaultIndex) : base(label)
        {
            _choices = choices;
            if (defaultIndex >= 0 && defaultIndex < choices.Count) SetValueWithoutNotify(choices[defaultIndex]);
        }

        public int index => _choices.IndexOf(value);
        public List<T> choices => _choices;
    }

    public class DropdownField : PopupField<string>
    {
        public DropdownField(List<string> choices, int defaultIndex) : base(null, choices, defaultIndex) { }
        public DropdownField(string label, List<string> choices, int defaultIndex) : base(label, choices, defaultIndex) { }
    }

    public class Slider : BaseField<float>
    {
        /// <summary>
        /// The start and end bounds are ignored, so the value is never clamped to a range here,
        /// unlike Unity's Slider, which keeps them as its low and high values and clamps to them.
        /// </summary>
        public Slider(string label, float start = 0, float end = 10) : base(label) { }
    }
}
