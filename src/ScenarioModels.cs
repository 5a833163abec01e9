/*
 * Declares the fixed value sets that scenario steps and their settings are tagged with: step
 * kinds, operator and condition kinds, pick orders, drag directions, pixel comparisons, reference
 * and sample kinds, input keys and text pick modes. It holds no logic. Each enum is consumed by
 * code elsewhere that reads and serializes scenarios.
 */
using System.Text.Json.Serialization;

namespace EvvoVio.Core;

/// <summary>
/// Members take implicit integer values in declaration order, so inserting one mid-list shifts
/// every later value wherever steps are stored or compared as numbers.
/// </summary>
public enum ScenarioStepType
{
    Click,
    Wait,
    Group,
    Operator,
    Condition,
    Text,
    Drag,
    If,
    While,
    For,
    Call,
    Input,
    PageMarker,
    GoToPage,
    DetectPage,
    ClickSeries,
    ConveyorCheck,
    RunEvent,
    EventTap,
    Pinch,
    EventTapNearest,
    RunFragment,
    TapFoundObject,
    Comment,
    FindObject,
    RandomTap,
    NumberPick,
    TapButton,
    TapCenter,
    Return,
    TextFromArray,
    TapExit,
    WindowCompact,
    WindowWork,
    SwitchPage,
    FollowSitePath
}

public enum OperatorKind
{
    Count,
    Duration,
    ColorFilterPrevious,
    ColorFilterNext
}

public enum ConditionKind
{
    Wait,
    Click
}

public enum NumberPickOrder { Smallest, Largest, First }

/// <summary>
/// As with the other enums here, an unset field defaults to the first member, so an unset direction
/// reads as Down.
/// </summary>
public enum DragDirection { Down, Up, Left, Right, Random }

public enum PixelComparison
{
    Equal,
    NotEqual,
    Less,
    LessOrEqual,
    Greater,
    GreaterOrEqual
}

public enum ObjectReferenceKind { Object, Folder }

public enum EventSampleKind { Image, Color }

public enum InputTokenKind
{
    Char,
    Backspace,
    Enter,
    Tab,
    Escape,
    Delete,
    Left,
    Right,
    Up,
    Down,
    Home,
    End,
    Clear,
    SelectAll
}

public enum TextPickMode { Sequential, Random }
