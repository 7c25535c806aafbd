// Stand-in for the Unity engine: UI Toolkit inline styles. Values are stored only; there is no
// layout or rendering, and style.display is the one value the game reads back.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Unity also has None and Initial here; this stub offers only these three.
    /// </summary>
    public enum StyleKeyword { Undefined, Null, Auto }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    /// <summary>
    /// Unity also defines Row, ColumnReverse and RowReverse; this stub has only Column, and nothing
    /// lays it out anyway.
    /// </summary>
    public enum FlexDirection { Column }
    public enum Wrap { Wrap }
    public enum Align { FlexStart, Center }
    public enum Justify { Center }
    public enum PickingMode { Position, Ignore }
    public enum ScrollViewMode { Vertical }
    public enum LineCap { Round }

    public struct Length
    {
        public float value;
        internal bool percent;

        public static Length Percent(float v) => new Length { value = v, percent = true };
    }

    public struct Angle
    {
        public float value;

        public Angle(float v) { value = v; }
        public static Angle Degrees(float v) => new Angle(v);
    }

    public struct Rotate
    {
        public Angle angle;

        public Rotate(Angle a) { angle = a; }
    }

    public struct Scale
    {
        public Vector3 value;

        public Scale(Vector3 s) { value = s; }
    }

    public struct TransformOrigin
    {
        public Length x, y;

        public TransformOrigin(Length x, Length y) { this.x = x; this.y = y; }
    }

    public struct StyleLength
    {
        public Length value;
        public StyleKeyword keyword;

        public static implicit operator StyleLength(float v) => new StyleLength { value = new Length { value = v } };
        public static implicit operator StyleLength(Length v) => new StyleLength { value = v };
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength { keyword = k };
    }

    public struct StyleFloat
    {
        public float value;
        public StyleKeyword keyword;

        public static implicit operator StyleFloat(float v) => new StyleFloat { value = v };
    }

    public struct StyleColor
    {
        public Color value;
        public StyleKeyword keyword;

        public static implicit operator StyleColor(Color v) => new StyleColor { value = v };
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor { keyword = k };
    }

    public struct StyleBackground
    {
        public Texture2D texture;

        public StyleBackground(Texture2D v) { texture = v; }
    }

    public struct StyleRotate
    {
        public Rotate value;

        public static implicit operator StyleRotate(Rotate v) => new StyleRotate { value = v };
    }

    public struct StyleScale
    {
        public Scale value;
        public StyleKeyword keyword;

        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale { keyword = k };
    }

    public struct StyleTransformOrigin
    {
        public TransformOrigin value;

        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin { value = v };
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public T value;
        public StyleKeyword keyword;

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T> { value = v };
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public bool Equals(StyleEnum<T> other) => EqualityComparer<T>.Default.Equals(value, other.value) && keyword == other.keyword;
        public override bool Equals(object obj) => obj is StyleEnum<T> other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public interface IStyle
    {
        StyleBackground backgroundImage { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat opacity { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength bottom { get; set; }
        StyleLength height { get; set; }
        StyleLength left { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength right { get; set; }
        StyleLength top { get; set; }
        StyleLength width { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
    }

    public interface IResolvedStyle
    {
        /// <summary>
        /// Only display is offered, and the element answers with its inline value, so a value set
        /// by a style sheet or inherited from a parent never shows here, unlike Unity's resolved
        /// style.
        /// </summary>
        DisplayStyle display { get; }
    }

    /// <summary>The values set on one element.</summary>
    internal sealed class InlineStyle : IStyle
    {
        private StyleLength _left, _top;
        private bool _hasLeft, _hasTop;

        /// <summary>Whether left and top were given: the one placement known without a layout.</summary>
        internal bool Placed => _hasLeft && _hasTop;

        public StyleBackground backgroundImage { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleEnum<Align> alignItems { get; set; }
        public StyleEnum<Align> alignSelf { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleEnum<Visibility> visibility { get; set; }
        public StyleEnum<Wrap> flexWrap { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleFloat borderTopWidth { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength height { get; set; }
        /// <summary>
        /// Only a value with no keyword counts as given. Setting StyleKeyword.Null or Auto leaves
        /// the element unplaced, so its worldBound is NaN again and picking skips it.
        /// </summary>
        public StyleLength left { get => _left; set { _left = value; _hasLeft = value.keyword == StyleKeyword.Undefined; } }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength right { get; set; }
        public StyleLength top { get => _top; set { _top = value; _hasTop = value.keyword == StyleKeyword.Undefined; } }
        public StyleLength width { get; set; }
        public StyleRotate rotate { get; set; }
        public StyleScale scale { get; set; }
        public StyleTransformOrigin transformOrigin { get; set; }
    }

    public struct StyleSheetSet
    {
        private readonly VisualElement _owner;

        internal StyleSheetSet(VisualElement owner) { _owner = owner; }

        /// <summary>
        /// Sheets are only recorded and never applied to any element's style, unlike Unity. A null
        /// sheet is stored here, where Unity throws ArgumentNullException.
        /// </summary>
        public void Add(StyleSheet s) { if (!Contains(s)) _owner.sheets.Add(s); }
        public bool Contains(StyleSheet styleSheet) => _owner.sheets.Contains(styleSheet);
    }
}
