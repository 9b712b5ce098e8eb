/*
 * Enumerations for the toolkit's modes and its scan, floor, story, round and filter states, plus
 * simulation options. None has explicit values, so members number from 0 in declaration order, and
 * the first member of each is the enum's default value. Reordering members changes their integer
 * values, and Unity stores serialized enum fields as those integers.
 */
namespace Gallator.ARToolkit
{
    /// <summary>
    /// None is 0, so an unset field means nothing is being built.
    /// </summary>
    public enum CityBuild
    {
        None,
        Tree,
        BikeLane,
        BusStop
    }

    public enum EyeHeight
    {
        Standing,
        Wheelchair,
        Child
    }

    public enum FillKind
    {
        Water,
        Smoke,
        Objects
    }

    public enum FloorSource
    {
        Scan,
        Plane,
        VirtualGround,
        Fallback
    }

    /// <summary>
    /// Members run Unknown, Candidate, Trusted, so a new floor starts as Unknown by default.
    /// </summary>
    public enum FloorState
    {
        Unknown,
        Candidate,
        Trusted
    }

    public enum IssueSeverity
    {
        Warning,
        Error
    }

    public enum MappingState
    {
        Checking,
        Verified,
        Assumed,
        Unverifiable
    }

    /// <summary>
    /// Auto is the default, so no override applies unless a field is set explicitly.
    /// </summary>
    public enum ModeOverride
    {
        Auto,
        ForceAR,
        ForceDesktop
    }

    public enum ObstacleKind
    {
        Other,
        Table,
        Seat,
        Wall
    }

    public enum PlaceOn
    {
        Floor,
        Wall
    }

    public enum PlacementMode
    {
        AtAppStart,
        TapToPlace
    }

    public enum PortalState
    {
        Outside,
        Inside,
        Behind
    }

    public enum RoundState
    {
        Waiting,
        Playing,
        Won,
        Lost
    }

    public enum RouteArrow
    {
        None,
        Left,
        Right,
        Straight,
        Up,
        Down,
        Back
    }

    /// <summary>
    /// ScanVerdict is internal, so only code inside the toolkit assembly can use it.
    /// </summary>
    internal enum ScanVerdict
    {
        Unknown,
        Matches,
        Shifted,
        Moved
    }

    public enum StoryAction
    {
        Say,
        WalkTo,
        TurnToUser,
        PlayAnimation,
        Wait,
        Show,
        Hide
    }

    public enum StoryAdvance
    {
        Auto,
        Tap,
        UserNear
    }

    public enum StoryPhase
    {
        NotStarted,
        Acting,
        WaitingForTap,
        WaitingForUser,
        Finished
    }

    /// <summary>
    /// Undetermined is 0, so a fresh field reads as "mode not yet chosen" rather than as AR or
    /// Desktop.
    /// </summary>
    public enum ToolkitMode
    {
        Undetermined,
        AR,
        Desktop
    }

    public enum TreeState
    {
        Healthy,
        Burning,
        Burnt
    }

    public enum VisionFilterKind
    {
        Normal,
        Protanopia,
        Deuteranopia,
        Tritanopia,
        Achromatopsia,
        LowVision,
        TunnelVision,
        Cataract
    }

    public enum Weather
    {
        Mild,
        Sunny,
        Hot,
        Rain
    }
}
