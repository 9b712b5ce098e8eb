/*
 * Turns its GameObject into an info card with a title and body when the scene starts. If a
 * ToolkitObject already exists on the object, that one is reused. A blank title falls back to the
 * object's name.
 */
using UnityEngine;

namespace Gallator.ARToolkit
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Gallator AR Toolkit/Info Card")]
    public sealed class InfoCard : MonoBehaviour
    {
        [SerializeField] private InfoLabelData info = new InfoLabelData();

        /// <summary>
        /// Never null, even if the serialized field was cleared.
        /// </summary>
        public InfoLabelData Info => info ?? new InfoLabelData();
        public ToolkitObject ToolkitObject { get; private set; }

        public void SetInfo(string title, string body, bool showOnStart = false)
        {
            info = new InfoLabelData(title, body, showOnStart);
        }

        private void Start()
        {
            // With no theme passed in, Attach looks up the theme on the scene's ARToolkitManager.
            Attach(null);
        }

        internal ToolkitObject Attach(ToolkitTheme theme)
        {
            // Attach creates the card at most once per component and returns the same object on
            // later calls.
            if(ToolkitObject != null)
            {
                return ToolkitObject;
            }
            var existing = GetComponent<ToolkitObject>();
            if(existing != null)
            {
                ToolkitObject = existing;
                return existing;
            }
            if(theme == null)
            {
                var manager = FindAnyObjectByType<ARToolkitManager>();
                theme = manager != null ? manager.Theme : null;
            }
            ToolkitObject = ToolkitObjectFactory.AttachInfoCard(
                gameObject,
                InfoCardText.Title(Info.Title, name),
                Info,
                theme);
            return ToolkitObject;
        }
    }

    internal static class InfoCardText
    {
        /// <summary>
        /// Returns the trimmed title unless it is blank, otherwise the trimmed object name; a null
        /// name gives an empty string.
        /// </summary>
        public static string Title(string title, string objectName)
        {
            if(!string.IsNullOrWhiteSpace(title))
            {
                return title.Trim();
            }
            return (objectName ?? string.Empty).Trim();
        }
    }
}
