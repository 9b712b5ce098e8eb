namespace Gallator.ARToolkit
{
    /// <summary>
    /// Línea de una puerta según su estado. Estando fuera la banda queda vacía.
    /// </summary>
    public static class PortalText
    {
        /// <summary>
        /// Returns null for Outside and for any unlisted state, which clears the info band instead
        /// of showing an empty line.
        /// </summary>
        public static string Line(PortalState state)
        {
            switch (state)
            {
                case PortalState.Inside:
                    return "Portal: inside. Turn around to see the room through the door.";
                case PortalState.Behind:
                    return "Portal: go around to the front and walk through the door.";
                default:
                    return null;
            }
        }
    }
}
