// Stand-in for the Unity engine (ui): not Unity's code. Written from the toolkit's calls; inline style values, stored only.

namespace UnityEngine.UIElements
{
    public interface IStyle
    {
        StyleBackground backgroundImage { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor color { get; set; }
        StyleColor unityTextOutlineColor { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat opacity { get; set; }
        StyleFloat unityTextOutlineWidth { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength bottom { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength height { get; set; }
        StyleLength left { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength right { get; set; }
        StyleLength top { get; set; }
        StyleLength width { get; set; }
        StyleTranslate translate { get; set; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleBackground backgroundImage { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleColor color { get; set; }
        public StyleColor unityTextOutlineColor { get; set; }
        public StyleEnum<Align> alignItems { get; set; }
        public StyleEnum<Align> alignSelf { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleEnum<Visibility> visibility { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleFloat borderTopWidth { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleFloat unityTextOutlineWidth { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleLength height { get; set; }
        public StyleLength left { get; set; }
        public StyleLength letterSpacing { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleLength right { get; set; }
        public StyleLength top { get; set; }
        public StyleLength width { get; set; }
        public StyleTranslate translate { get; set; }
    }

    public enum StyleKeyword { Undefined, Null }
    public enum LengthUnit { Pixel, Percent }
    /// <summary>
    /// Unity's Align starts with Auto; without it here, an unset value (0) reads FlexStart instead
    /// of Auto.
    /// </summary>
    public enum Align { FlexStart, Center, FlexEnd }
    public enum DisplayStyle { Flex, None }
    /// <summary>
    /// The reverse directions Unity has are missing, so Row is 1 here rather than 2.
    /// </summary>
    public enum FlexDirection { Column, Row }
    /// <summary>
    /// Only FlexEnd exists, so a default StyleEnum&lt;Justify&gt; reads FlexEnd, while in Unity 0
    /// is FlexStart.
    /// </summary>
    public enum Justify { FlexEnd }
    public enum Position { Relative, Absolute }
    public enum Visibility { Visible, Hidden }

    public struct Length
    {
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public float value;
        public LengthUnit unit;
        public static implicit operator Length(float value) => new Length(value, LengthUnit.Pixel);
    }

    public struct Translate
    {
        public Translate(Length x, Length y) { this.x = x; this.y = y; }
        public Length x, y;
    }

    /// <summary>
    /// Keeps no unit, unlike Unity's Angle; Degrees stores the number as given.
    /// </summary>
    public struct Angle
    {
        public float value;
        public static Angle Degrees(float value) => new Angle { value = value };
    }

    public struct Background
    {
        public Sprite sprite;
        public static Background FromSprite(Sprite s) => new Background { sprite = s };
    }

    /// <summary>
    /// With no keyword field and only a float conversion, unlike Unity's StyleLength, it cannot
    /// hold Auto or Null and does not convert from Length or StyleKeyword.
    /// </summary>
    public struct StyleLength
    {
        public StyleLength(Length v) { value = v; }
        public Length value;
        public static implicit operator StyleLength(float v) => new StyleLength(v);
    }

    /// <summary>
    /// Unlike Unity's StyleFloat, it carries no keyword, so a value cannot be reset with
    /// StyleKeyword.Null.
    /// </summary>
    public struct StyleFloat
    {
        public float value;
        public static implicit operator StyleFloat(float v) => new StyleFloat { value = v };
    }

    public struct StyleColor
    {
        public Color value;
        public static implicit operator StyleColor(Color v) => new StyleColor { value = v };
    }

    public struct StyleBackground
    {
        public StyleBackground(Background v) { value = v; }
        public Background value;
    }

    public struct StyleTranslate
    {
        public Translate value;
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate { value = v };
    }

    public struct StyleEnum<T> where T : struct
    {
        public T value;
        public StyleKeyword keyword;
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T> { value = v };
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T> { keyword = k };
    }
}
