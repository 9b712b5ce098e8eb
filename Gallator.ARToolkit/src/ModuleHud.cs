/*
 * Keeps module buttons and owner-keyed text lines in its own lists, then mirrors them into named
 * UXML parts once Bind looks those parts up. The lists stay the source of truth, so items and
 * texts set before binding, or when a part is missing, are not lost. The strip and each label are
 * hidden while they have nothing to show. If binding finds no strip while buttons exist, one
 * warning is logged per instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// HUD parts for project modules: a button strip, an info line and a subtitle.
    /// Buttons and texts added before <see cref="Bind"/> are kept and shown once the parts are found.
    /// </summary>
    internal sealed class ModuleHud
    {
        public const string StripName = "module-buttons";
        public const string InfoLineName = "info-line";
        public const string SubtitleName = "subtitle";
        public const string ButtonClass = "module-button";

        private VisualElement strip;
        private Label infoLine;
        private Label subtitle;
        /// <summary>
        /// Set by Bind even when no root or strip is found, so later Adds can tell "not yet bound"
        /// apart from "bound but no strip" and warn only in the second case.
        /// </summary>
        private bool bound;
        private bool warned;
        private readonly List<VisualElement> items = new List<VisualElement>();
        /// <summary>
        /// Holds at most one entry per owner, because Set removes the owner's old entry before
        /// adding a new one.
        /// </summary>
        private readonly List<KeyValuePair<object, string>> infoLines = new List<KeyValuePair<object, string>>();
        private readonly List<KeyValuePair<object, string>> subtitles = new List<KeyValuePair<object, string>>();

        public bool HasParts => strip != null;
        public bool IsBound => bound;
        public IReadOnlyList<VisualElement> Items => items;
        /// <summary>
        /// Without a bound label, the text is rebuilt from the stored lines, so callers see the
        /// same result either way.
        /// </summary>
        public string InfoText => infoLine != null ? infoLine.text : Join(infoLines);
        public string SubtitleText => subtitle != null ? subtitle.text : Last(subtitles);

        public void Bind(VisualElement root)
        {
            bound = true;
            // A null root leaves every part null. The stored items and texts remain and the
            // getters fall back to the lists.
            strip = root != null ? root.Q<VisualElement>(StripName) : null;
            infoLine = root != null ? root.Q<Label>(InfoLineName) : null;
            subtitle = root != null ? root.Q<Label>(SubtitleName) : null;

            if (strip != null)
            {
                // Items added before Bind are attached here in the order they were added.
                foreach (VisualElement item in items)
                    strip.Add(item);
            }
            else if (items.Count > 0)
            {
                WarnOnce();
            }

            RefreshStrip();
            RefreshTexts();
        }

        public Button AddButton(string text, Action onClick)
        {
            Button button = new Button(onClick) { text = text };
            button.AddToClassList(ButtonClass);
            Add(button);
            return button;
        }

        public void Add(VisualElement element)
        {
            // A null element or one already added is ignored, so each element sits in the list and
            // the strip only once.
            if (element == null || items.Contains(element))
                return;
            items.Add(element);
            // Before Bind the element is only stored. After Bind with no strip it stays stored and
            // the one-time warning fires.
            if (strip != null)
                strip.Add(element);
            else if (bound)
                WarnOnce();
            RefreshStrip();
        }

        public void Remove(VisualElement element)
        {
            if (element == null)
                return;
            items.Remove(element);
            // Detaches the element from any parent, even if it was never in this list.
            element.RemoveFromHierarchy();
            RefreshStrip();
        }

        public void SetInfoLine(object owner, string text)
        {
            Set(infoLines, owner, text);
            RefreshTexts();
        }

        public void SetSubtitle(object owner, string text)
        {
            Set(subtitles, owner, text);
            RefreshTexts();
        }

        void RefreshStrip()
        {
            // Hides the strip while it has no items, so an empty bar never shows.
            if (strip != null)
                HudView.SetShown(strip, items.Count > 0);
        }

        void RefreshTexts()
        {
            if (infoLine != null)
            {
                infoLine.text = Join(infoLines);
                HudView.SetShown(infoLine, infoLine.text.Length > 0);
            }

            if (subtitle != null)
            {
                subtitle.text = Last(subtitles);
                HudView.SetShown(subtitle, subtitle.text.Length > 0);
            }
        }

        void WarnOnce()
        {
            if (warned)
                return;
            warned = true;
            UnityEngine.Debug.LogWarning("[Gallator AR Toolkit] ARToolkitHUD.uxml has no module parts (" +
                                         StripName + ", " + InfoLineName + ", " + SubtitleName +
                                         "), so project modules run without their HUD buttons. " +
                                         "Re-import the toolkit package.");
        }

        /// <summary>
        /// A null owner falls back to the list itself as its key, so all null-owner calls share one
        /// entry. Removing first and then appending moves the owner to the end. For example, A sets
        /// "x", B sets "y", then A sets "z": the list becomes B:y, A:z and the subtitle shows "z".
        /// Blank or whitespace-only text only clears that owner's entry.
        /// </summary>
        static void Set(List<KeyValuePair<object, string>> lines, object owner, string text)
        {
            owner = owner ?? lines;
            // Owner keys are typed as object, so == compares references.
            lines.RemoveAll(pair => pair.Key == owner);
            if (!string.IsNullOrWhiteSpace(text))
                lines.Add(new KeyValuePair<object, string>(owner, text.Trim()));
        }

        static string Join(List<KeyValuePair<object, string>> lines)
        {
            if (lines.Count == 0)
                return string.Empty;
            string[] texts = new string[lines.Count];
            for (int i = 0; i < lines.Count; i++)
                texts[i] = lines[i].Value;
            // Info lines are stacked one per line in the order their owners last set them.
            return string.Join("\n", texts);
        }

        static string Last(List<KeyValuePair<object, string>> lines)
        {
            // The subtitle shows only the owner that set text most recently.
            return lines.Count > 0 ? lines[lines.Count - 1].Value : string.Empty;
        }
    }
}
