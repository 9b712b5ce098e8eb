using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Gallator.ARToolkit
{
    /// <summary>
    ///     Changes the camera image to show how people with colour blindness, low vision, tunnel vision or
    ///     cataract see, and offers eye heights for a <see cref="DesignSpace"/> walkthrough in its Virtual view.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Gallator AR Toolkit/Vision Simulator")]
    public sealed class VisionSimulator : ToolkitModule
    {
        [SerializeField] private List<VisionFilterEntry> filters = VisionFilterEntry.Defaults();

        [SerializeField]
        [Tooltip("An Eye button for a design walkthrough in the scene (Virtual view).")]
        private bool offerEyeHeights = true;

        /// <summary>
        /// The minimum keeps every eye height positive.
        /// </summary>
        [SerializeField] [Min(0.3f)] private float standingEyeHeight = 1.5f;
        [SerializeField] [Min(0.3f)] private float wheelchairEyeHeight = 1.2f;
        [SerializeField] [Min(0.3f)] private float childEyeHeight = 1f;

        private VisionFilterView view;
        private Button visionButton;
        private Button eyeButton;
        private DesignSpace design;

        /// <summary>What the image is being changed with.</summary>
        public VisionFilterKind Current { get; private set; }

        /// <summary>Who the eyes are at.</summary>
        public EyeHeight Eye { get; private set; }

        /// <summary>The filter, when one is shown.</summary>
        public VisionFilterView View => view;

        /// <summary>The filters a person can ask for, in inspector order, each once.</summary>
        public List<VisionFilterKind> OfferedFilters
        {
            get
            {
                var offered = new List<VisionFilterKind>();
                foreach (VisionFilterEntry entry in filters)
                {
                    // Null rows are skipped. A kind listed twice counts once, at its first
                    // position, and Next follows this order.
                    if (entry != null && entry.Offered && !offered.Contains(entry.Kind))
                    {
                        offered.Add(entry.Kind);
                    }
                }

                return offered;
            }
        }

        internal void SetFilters(IEnumerable<VisionFilterEntry> entries)
        {
            filters = new List<VisionFilterEntry>(entries);
        }

        protected override void OnModeReady(ToolkitMode mode)
        {
            ToolkitTheme theme = Manager.Theme;
            Material material = theme != null ? theme.VisionMaterial : null;
            // The theme's material is used first. Otherwise one is built from the shader by name.
            // If that shader is not found, material stays null and Create returns null.
            if (material == null)
            {
                var shader = Shader.Find("Gallator AR Toolkit/Vision Filter");
                if (shader != null)
                {
                    material = new Material(shader);
                }
            }

            view = VisionFilterView.Create(ViewCamera, material);
            // Create gives the view its own copy, so a material built here is not kept.
            if (theme == null || material != theme.VisionMaterial)
            {
                ObjectUtility.SafeDestroy(material);
            }
            if (view == null)
            {
                // Without a view the button still cycles and the info line updates, but the image
                // stays unchanged.
                Debug.LogWarning(
                    "[Gallator AR Toolkit] The theme has no vision filter material. Run Setup.",
                    this);
            }

            visionButton = AddHudButton(VisionText.Button(VisionFilterKind.Normal), NextFilter);

            // The eye button only appears when walkthroughs are on and a DesignSpace exists in the
            // scene.
            design = offerEyeHeights ? FindAnyObjectByType<DesignSpace>() : null;
            if (design != null)
            {
                eyeButton = AddHudButton(VisionText.EyeButton(Eye), NextEye);
                design.ViewChanged += OnDesignViewChanged;
            }

            // Reapplies Current, which survives a disable, so a filter chosen earlier shows at
            // once.
            SetFilter(Current);
        }

        protected override void OnDisable()
        {
            if (view != null)
            {
                // Destroying the view releases its camera colour request in its OnDestroy.
                Destroy(view.gameObject);
                view = null;
            }

            if (design != null)
            {
                design.ViewChanged -= OnDesignViewChanged;
                // Puts the design back at no offset so it is not left raised or lowered after the
                // module stops.
                design.Placement.HeightOffset = 0f;
                design = null;
            }

            visionButton = null;
            eyeButton = null;
            base.OnDisable();
        }

        /// <summary>Turns the next filter on.</summary>
        public void NextFilter() => SetFilter(VisionFilter.Next(OfferedFilters, Current));

        /// <summary>Shows a filter, with none off.</summary>
        public void SetFilter(VisionFilterKind kind)
        {
            Current = kind;
            if (view != null)
            {
                view.Apply(kind);
            }

            // Null clears the info line when no filter is shown.
            SetInfoLine(kind == VisionFilterKind.Normal ? null : VisionText.Line(kind, DescriptionOf(kind)));

            if (visionButton != null)
            {
                visionButton.text = VisionText.Button(kind);
                visionButton.EnableInClassList(ARToolkitHUD.ActiveButtonClass, kind != VisionFilterKind.Normal);
            }
        }

        /// <summary>Moves to the next eye height.</summary>
        public void NextEye() => SetEye((EyeHeight)(((int)Eye + 1) % 3));

        /// <summary>Who the eyes are at.</summary>
        public void SetEye(EyeHeight eye)
        {
            Eye = eye;
            ApplyEye();

            // The eye is still stored and applied. Its offset takes effect when the design
            // switches to Virtual, through OnDesignViewChanged.
            if (design != null && design.View != DesignView.Virtual && eye != EyeHeight.Standing)
            {
                Toast(VisionText.EyeNeedsVirtual);
            }
        }

        /// <summary>How far the design moves for an eye height.</summary>
        public float EyeOffset(EyeHeight eye)
        {
            float standing = standingEyeHeight;
            float eyeHeight = eye == EyeHeight.Child ? childEyeHeight
                : eye == EyeHeight.Wheelchair ? wheelchairEyeHeight
                : standingEyeHeight;
            // With the defaults: Wheelchair gives 1.5 − 1.2 = 0.3, Child gives 0.5 and Standing
            // gives 0.
            return EyeHeights.Offset(standing, eyeHeight);
        }

        private void OnDesignViewChanged(DesignView view) => ApplyEye();

        private void ApplyEye()
        {
            if (eyeButton != null)
            {
                eyeButton.text = VisionText.EyeButton(Eye);
                eyeButton.EnableInClassList(ARToolkitHUD.ActiveButtonClass, Eye != EyeHeight.Standing);
            }

            if (design != null)
            {
                // Only the Virtual view is offset. Other views always keep the design at 0.
                design.Placement.HeightOffset = design.View == DesignView.Virtual ? EyeOffset(Eye) : 0f;
            }
        }

        private string DescriptionOf(VisionFilterKind kind)
        {
            foreach (VisionFilterEntry entry in filters)
            {
                if (entry != null && entry.Kind == kind)
                {
                    return entry.Description;
                }
            }

            // Used for kinds with no row, such as Normal or a kind set directly through SetFilter.
            return VisionFilter.Description(kind);
        }
    }

    /// <summary>Where the eyes go for a walk through the design.</summary>
    public static class EyeHeights
    {
        /// <summary>How far the design moves for an eye height, against standing.</summary>
        public static float Offset(float standing, float eye) => standing - eye;
    }
}
