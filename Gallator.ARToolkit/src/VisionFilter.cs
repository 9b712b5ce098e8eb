/*
 * Describes each vision filter as the values a shader gets, the label and text a person sees, and
 * the order in which one button cycles through them. VisionFilterEntry is one inspector row that
 * can switch a filter off or replace its description, and Defaults builds one offered row per
 * filter in All. Normal means no filter: it is not in All, an entry for it is never offered, and
 * the fallback of each lookup covers it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>What a filter does to the camera image.</summary>
    public static class VisionFilter
    {
        private static readonly Vector3 Red = new Vector3(1, 0, 0);
        private static readonly Vector3 Green = new Vector3(0, 1, 0);
        private static readonly Vector3 Blue = new Vector3(0, 0, 1);
        /// <summary>
        /// The weights sum to 1 (0.2126 + 0.7152 + 0.0722); Achromatopsia passes this same vector
        /// as all three rows.
        /// </summary>
        private static readonly Vector3 Luminance = new Vector3(0.2126f, 0.7152f, 0.0722f);

        /// <summary>Every filter the toolkit has.</summary>
        public static IReadOnlyList<VisionFilterKind> All { get; } =
            new[]
            {
                VisionFilterKind.Protanopia, VisionFilterKind.Deuteranopia, VisionFilterKind.Tritanopia,
                VisionFilterKind.Achromatopsia, VisionFilterKind.LowVision, VisionFilterKind.TunnelVision,
                VisionFilterKind.Cataract
            };

        /// <summary>What to do to a pixel.</summary>
        public static VisionFilterSettings Settings(VisionFilterKind kind)
        {
            switch (kind)
            {
                // The three colour-blindness cases pass vectors whose parts each sum to about 1,
                // for example 0.152286 + 1.052583 − 0.204868 ≈ 1.
                case VisionFilterKind.Protanopia:
                    return new VisionFilterSettings(
                        new Vector3(0.152286f, 1.052583f, -0.204868f),
                        new Vector3(0.114503f, 0.786281f, 0.099216f),
                        new Vector3(-0.003882f, -0.048116f, 1.051998f));
                case VisionFilterKind.Deuteranopia:
                    return new VisionFilterSettings(
                        new Vector3(0.367322f, 0.860646f, -0.227968f),
                        new Vector3(0.280085f, 0.672501f, 0.047413f),
                        new Vector3(-0.011820f, 0.042940f, 0.968881f));
                case VisionFilterKind.Tritanopia:
                    return new VisionFilterSettings(
                        new Vector3(1.255528f, -0.076749f, -0.178779f),
                        new Vector3(-0.078411f, 0.930809f, 0.147602f),
                        new Vector3(0.004733f, 0.691367f, 0.303900f));
                case VisionFilterKind.Achromatopsia:
                    return new VisionFilterSettings(Luminance, Luminance, Luminance);
                case VisionFilterKind.LowVision:
                    // These three keep the Red, Green, Blue rows and differ only in trailing
                    // arguments: one, then two with the first zero, then three with the middle
                    // zero.
                    return new VisionFilterSettings(Red, Green, Blue, 0.012f);
                case VisionFilterKind.TunnelVision:
                    return new VisionFilterSettings(Red, Green, Blue, 0f, 0.18f);
                case VisionFilterKind.Cataract:
                    return new VisionFilterSettings(Red, Green, Blue, 0.004f, 0f, 0.45f);
            }

            // Normal and any value without a case get the Red, Green, Blue rows and no trailing
            // arguments.
            return new VisionFilterSettings(Red, Green, Blue);
        }

        /// <summary>The name a toggle shows.</summary>
        public static string Name(VisionFilterKind kind)
        {
            switch (kind)
            {
                case VisionFilterKind.Protanopia: return "Red-blind";
                case VisionFilterKind.Deuteranopia: return "Green-blind";
                case VisionFilterKind.Tritanopia: return "Blue-blind";
                case VisionFilterKind.Achromatopsia: return "No colour";
                case VisionFilterKind.LowVision: return "Low vision";
                case VisionFilterKind.TunnelVision: return "Tunnel vision";
                case VisionFilterKind.Cataract: return "Cataract";
            }

            // Also the label for any value without its own case.
            return "Normal";
        }

        /// <summary>What the filter does, for anyone who does not know the name.</summary>
        public static string Description(VisionFilterKind kind)
        {
            switch (kind)
            {
                case VisionFilterKind.Protanopia:
                    return "Protanopia: red looks dark and like green. About 1 in 100 men.";
                case VisionFilterKind.Deuteranopia:
                    return "Deuteranopia: red and green look alike. The most common colour blindness.";
                case VisionFilterKind.Tritanopia:
                    return "Tritanopia: blue and green, yellow and pink look alike. Rare.";
                case VisionFilterKind.Achromatopsia:
                    return "Achromatopsia: no colours at all, only grey.";
                case VisionFilterKind.LowVision:
                    return "Low vision: everything is blurred, small text cannot be read.";
                case VisionFilterKind.TunnelVision:
                    return "Tunnel vision (glaucoma, retinitis pigmentosa): only the middle is seen.";
                case VisionFilterKind.Cataract:
                    return "Cataract: the view is hazy, pale and a little blurred.";
            }

            // An empty text makes VisionText.Line show the filter's name instead.
            return string.Empty;
        }

        /// <summary>The filter after the current one, for one-button cycling.</summary>
        public static VisionFilterKind Next(IReadOnlyList<VisionFilterKind> offered, VisionFilterKind current)
        {
            // With nothing offered, the cycle stays at Normal.
            if (offered == null || offered.Count == 0)
            {
                return VisionFilterKind.Normal;
            }

            if (current == VisionFilterKind.Normal)
            {
                // From Normal the cycle starts at the first offered filter.
                return offered[0];
            }

            for (int i = 0; i < offered.Count; i++)
            {
                if (offered[i] == current)
                {
                    // After the last offered filter comes Normal: with [Protanopia, Cataract] the
                    // cycle runs Normal, Protanopia, Cataract, Normal.
                    return i + 1 < offered.Count ? offered[i + 1] : VisionFilterKind.Normal;
                }
            }

            // A current filter that is not in the offered list resets to Normal rather than
            // jumping into the list.
            return VisionFilterKind.Normal;
        }
    }

    /// <summary>One row of the inspector: a filter, on or off, and what it is.</summary>
    [Serializable]
    public sealed class VisionFilterEntry
    {
        [SerializeField]
        private VisionFilterKind kind;

        /// <summary>
        /// Even when true, a row whose kind is Normal is not offered, as the Offered property
        /// checks.
        /// </summary>
        [SerializeField]
        private bool offered = true;

        /// <summary>
        /// Blank or whitespace falls back to the toolkit's text; otherwise the Description property
        /// returns it trimmed.
        /// </summary>
        [SerializeField]
        [TextArea(1, 3)]
        [Tooltip("Shown under the status line. Empty: the toolkit's text.")]
        private string description = string.Empty;

        /// <summary>Used when Unity creates the list.</summary>
        public VisionFilterEntry() { }

        /// <summary>A row with everything said.</summary>
        public VisionFilterEntry(VisionFilterKind kind, bool offered = true, string description = "")
        {
            this.kind = kind;
            this.offered = offered;
            // Null becomes empty, so the stored text is never null.
            this.description = description ?? string.Empty;
        }

        /// <summary>Which filter this is.</summary>
        public VisionFilterKind Kind => kind;

        /// <summary>Whether a person can ask for it.</summary>
        public bool Offered => offered && kind != VisionFilterKind.Normal;

        /// <summary>What the filter does: the person's words, or the toolkit's when they gave none.</summary>
        public string Description =>
            string.IsNullOrWhiteSpace(description) ? VisionFilter.Description(kind) : description.Trim();

        /// <summary>Every filter, offered.</summary>
        public static List<VisionFilterEntry> Defaults()
        {
            // One row per entry of All, in that order, each offered and with no text of its own,
            // so its Description is the toolkit's.
            var entries = new List<VisionFilterEntry>();
            foreach (VisionFilterKind kind in VisionFilter.All)
            {
                entries.Add(new VisionFilterEntry(kind));
            }

            return entries;
        }
    }
}
