/*
 * Provides image-target events on the desktop, either through WebcamImageTracking on the live
 * camera image or through floor images in front of the origin. Start lays out the floor images
 * when the config asks for them. It creates the webcam tracker when the feed is enabled and a
 * camera exists, and subscribes UpdateFloorTargets to the feed state so the floor row hides while
 * the feed runs. Update checks every half second whether each floor image is within 4 m and inside
 * the camera frustum, raising the found event when an image turns from unseen to seen. OnDestroy
 * unsubscribes and destroys the per-image materials.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Desktop stand-in for image targets. While the webcam feed runs, <see cref="WebcamImageTracking"/>
    /// recognises the markers in the camera image. Otherwise the configured images lie in a row on the
    /// floor and raise the found event when one of them comes into the camera view.
    /// </summary>
    public sealed class DesktopImageTargetSimulator : MonoBehaviour
    {
        /// <summary>
        /// Gap in meters between neighbouring images in the row.
        /// </summary>
        private const float Spacing = 0.15f;
        private const float RowDistance = 0.6f;
        /// <summary>
        /// Lifts the images a millimetre so they sit just above a floor at local height 0.
        /// </summary>
        private const float HeightAboveGround = 0.001f;
        /// <summary>
        /// Checked against unscaled time, so detection continues while Time.timeScale is 0.
        /// </summary>
        private const float SeenCheckSeconds = 0.5f;
        private const float SeenDistance = 4f;

        [SerializeField] private ARToolkitManager manager;

        /// <summary>
        /// Material copies made here and destroyed in OnDestroy.
        /// </summary>
        private readonly List<Material> createdMaterials = new List<Material>();
        private readonly List<SimulatedImage> simulated = new List<SimulatedImage>();
        /// <summary>
        /// Reused buffer that CalculateFrustumPlanes fills each check instead of allocating a new
        /// array.
        /// </summary>
        private readonly Plane[] frustum = new Plane[6];
        private Transform floorTargets;
        private float nextSeenCheck;
        /// <summary>
        /// Stays null when the feed is off or TryCreate returns null; the floor images then stay
        /// visible.
        /// </summary>
        private WebcamImageTracking liveTracking;

        /// <summary>Whether the webcam feed currently recognises images in the camera image.</summary>
        public bool IsRecognisingWebcamImages => liveTracking != null && liveTracking.IsActive;

        /// <summary>
        /// Start reads the manager, so this must run before Start unless the field is set in the
        /// Inspector.
        /// </summary>
        internal void Initialize(ARToolkitManager toolkitManager) => manager = toolkitManager;

        private void Start()
        {
            // Without a manager or config nothing is built; Update then returns early because the
            // list is empty.
            if (manager == null || manager.Config == null)
            {
                return;
            }

            if (manager.Config.DesktopSimulateImageTargets)
            {
                // Built even when the webcam will hide them, so they can reappear once the feed
                // stops.
                CreateFloorTargets();
            }

            WebcamBackground feed = manager.CameraFeed;

            if (feed != null && feed.IsEnabledInConfig && manager.ActiveCamera != null)
            {
                liveTracking = WebcamImageTracking.TryCreate(gameObject, manager, feed, manager.ActiveCamera);

                if (liveTracking != null)
                {
                    // Subscribed only with live tracking; OnDestroy checks the same condition
                    // before unsubscribing.
                    feed.StateChanged += UpdateFloorTargets;
                }
            }

            // Applies the initial visibility before any feed state change arrives.
            UpdateFloorTargets();
        }

        private void OnDestroy()
        {
            if (liveTracking != null && manager != null && manager.CameraFeed != null)
            {
                manager.CameraFeed.StateChanged -= UpdateFloorTargets;
            }

            foreach (Material material in createdMaterials)
            {
                ObjectUtility.SafeDestroy(material);
            }

            createdMaterials.Clear();
        }

        private void Update()
        {
            // nextSeenCheck starts at 0, so the first check happens on the first frame with images
            // and a camera.
            if (simulated.Count == 0 || Time.unscaledTime < nextSeenCheck || manager == null || manager.ActiveCamera == null)
            {
                return;
            }

            nextSeenCheck = Time.unscaledTime + SeenCheckSeconds;
            Camera viewCamera = manager.ActiveCamera;
            GeometryUtility.CalculateFrustumPlanes(viewCamera, frustum);
            // While the row is hidden every image counts as unseen, so images already in view are
            // found again once the row reappears.
            bool showing = ShowsFloorImages;

            foreach (SimulatedImage image in simulated)
            {
                bool seen = showing && image.Content != null &&
                            Vector3.Distance(viewCamera.transform.position, image.Bounds.center) <= SeenDistance &&
                            GeometryUtility.TestPlanesAABB(frustum, image.Bounds);

                // An image counts as found when it comes into the camera view.
                if (seen && !image.IsSeen)
                {
                    // Raised only on the unseen-to-seen change; an image that stays in view does
                    // not raise it again, but one that leaves and returns does.
                    ImageTargetEvents.RaiseFound(image.Item, image.Content);
                }

                image.IsSeen = seen;
            }
        }

        /// <summary>True while the floor images are shown at all.</summary>
        internal bool ShowsFloorImages => floorTargets != null && floorTargets.gameObject.activeInHierarchy;

        /// <summary>Whether the floor image of that name is currently inside the camera view.</summary>
        internal bool IsSeen(string imageName)
        {
            foreach (SimulatedImage image in simulated)
            {
                // Linear search by ResolvedName: with duplicate names the first match answers, and
                // an unknown name gives false.
                if (image.Item.ResolvedName == imageName)
                {
                    return image.IsSeen;
                }
            }

            return false;
        }

        private void UpdateFloorTargets()
        {
            if (floorTargets != null)
            {
                // The floor images stand in for what the camera cannot read: while the
                // webcam feed runs, they are hidden.
                bool webcamRecognising = liveTracking != null && manager.CameraFeed != null && manager.CameraFeed.IsRunning;
                // Hiding the parent makes ShowsFloorImages false, which clears every IsSeen in the
                // next check.
                floorTargets.gameObject.SetActive(!webcamRecognising);
            }
        }

        /// <summary>
        /// Two passes: the first sums widths plus spacing, the second lays images left to right
        /// starting at minus half that total. Two 0.2 m images give total 0.7, x starts at -0.35,
        /// centres at -0.25 and 0.1.
        /// </summary>
        private void CreateFloorTargets()
        {
            floorTargets = new GameObject("Simulated Images").transform;
            floorTargets.SetParent(transform, false);
            IReadOnlyList<ImageTargetItem> targets = manager.Config.ImageTargets;
            float total = 0f;

            foreach (ImageTargetItem target in targets)
            {
                if (target != null && target.Texture != null)
                {
                    // The same null and texture filter as the second pass, so the total matches
                    // the laid-out images.
                    total += target.PhysicalSize.x + Spacing;
                }
            }

            float x = -total * 0.5f;

            foreach (ImageTargetItem target in targets)
            {
                if (target == null || target.Texture == null)
                {
                    continue;
                }

                Vector2 size = target.PhysicalSize;
                Vector3 position = new Vector3(x + size.x * 0.5f, HeightAboveGround, RowDistance);
                CreateSimulatedTarget(target, position, size);
                x += size.x + Spacing;
            }
        }

        private void CreateSimulatedTarget(ImageTargetItem target, Vector3 position, Vector2 size)
        {
            Transform root = new GameObject("Simulated Image - " + target.ResolvedName).transform;
            root.SetParent(floorTargets, false);
            root.localPosition = position;

            GameObject surface = GameObject.CreatePrimitive(PrimitiveType.Quad);
            surface.name = "Image";
            ObjectUtility.SafeDestroy(surface.GetComponent<Collider>());
            surface.transform.SetParent(root, false);
            // A quad faces along local Z; turning it 90 degrees about X lays it flat facing up.
            surface.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // After the turn local Y runs along world Z, so the image height becomes its depth on
            // the floor.
            surface.transform.localScale = new Vector3(size.x, size.y, 1f);

            // Without a theme material the quad keeps the primitive's default material and shows
            // no image.
            Material baseMaterial = manager.Theme != null ? manager.Theme.ImageTargetMaterial : null;

            if (baseMaterial != null)
            {
                // Each image gets its own copy so the textures do not overwrite each other on a
                // shared material.
                Material instance = new Material(baseMaterial) { mainTexture = target.Texture };
                createdMaterials.Add(instance);
                surface.GetComponent<MeshRenderer>().sharedMaterial = instance;
            }

            // The content is sized by the physical size of the image.
            ToolkitObject content = ToolkitObjectFactory.SpawnImageContent(
                target,
                root,
                size,
                manager.Theme,
                manager.Config.ScaleLimits);

            // Bounds are fixed in world space at creation: a 0.02 m thick slab matching the image
            // footprint.
            simulated.Add(new SimulatedImage
            {
                Item = target,
                Content = content,
                Bounds = new Bounds(root.position, new Vector3(size.x, 0.02f, size.y))
            });
        }

        /// <summary>
        /// Mutable holder so Update can write IsSeen back in place for each image.
        /// </summary>
        private sealed class SimulatedImage
        {
            public ImageTargetItem Item;
            public ToolkitObject Content;
            public Bounds Bounds;
            public bool IsSeen;
        }
    }
}
