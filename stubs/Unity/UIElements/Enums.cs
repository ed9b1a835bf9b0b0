// Stand-in for the UIElements enums the plugin names (layout, text, picking, events, panels).
namespace UnityEngine.UIElements;

public enum DisplayStyle { Flex, None }
public enum Position { Relative, Absolute }
public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
public enum Wrap { NoWrap, Wrap, WrapReverse }
public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
public enum WhiteSpace { Normal, NoWrap }
public enum Overflow { Visible, Hidden }
public enum TextOverflow { Clip, Ellipsis }
public enum Visibility { Visible, Hidden }
public enum LengthUnit { Pixel, Percent }
public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
public enum PickingMode { Position, Ignore }
public enum TrickleDown { NoTrickleDown, TrickleDown }
/// <summary>
/// Values follow declaration order here, so DefaultActionAtTarget is 3, BubbleUp 4 and
/// DefaultAction 5; Unity numbers them BubbleUp 3, DefaultAction 4 and DefaultActionAtTarget 5.
/// </summary>
public enum PropagationPhase { None, TrickleDown, AtTarget, DefaultActionAtTarget, BubbleUp, DefaultAction }

[Flags]
public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }
public enum PanelRenderMode { ScreenSpaceOverlay, WorldSpace }
