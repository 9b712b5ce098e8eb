namespace Gallator.ARToolkit
{
    /// <summary>
    /// What the design space's View button and its warning say, so the phone says what it is
    /// showing.
    /// </summary>
    public static class DesignText
    {
        public const string VirtualWarning =
            "Virtual view: you cannot see the room now. Walk slowly. Hold the View button to see the room.";

        public const string Peeking = "Showing the room";

        /// <summary>
        /// Names the view being shown, not the one a tap switches to: the AR view reads "View: AR".
        /// </summary>
        public static string ViewButton(DesignView view)
        {
            return view == DesignView.AR ? "View: AR" : "View: Virtual";
        }
    }
}
