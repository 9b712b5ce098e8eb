/*
 * Places configured content on AR images as they are detected and keeps it in step with tracking.
 * Awake builds an ImageTargetLookup from the manager's config. It turns the ARTrackedImageManager
 * off when there is no config, no image library or no target; otherwise it points that manager at
 * the configured library. OnTrackablesChanged then works through each batch in order. Added images
 * are spawned through Spawn, updated ones are shown or hidden by tracking state, and removed ones
 * are destroyed and dropped from the spawned map.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Spawns configured content on tracked images.
    ///
    /// One instance is owned per ARTrackedImage. Later updates for the same image
    /// only toggle that instance's visibility with the tracking state.
    /// </summary>
    [RequireComponent(typeof(ARTrackedImageManager))]
    public sealed class ImageTargetSpawner : MonoBehaviour
    {
        /// <summary>
        /// Read in Awake, so it must be set in the Inspector, or through Initialize, before Awake
        /// runs.
        /// </summary>
        [SerializeField]
        private ARToolkitManager manager;

        /// <summary>
        /// Spawned instance for every currently tracked image.
        /// </summary>
        private readonly Dictionary<TrackableId, ToolkitObject> spawned =
            new Dictionary<TrackableId, ToolkitObject>();

        private ARTrackedImageManager imageManager;
        /// <summary>
        /// Built once in Awake; later changes to the config's targets are not picked up.
        /// </summary>
        private ImageTargetLookup lookup;

        /// <summary>Sets the manager that supplies the configuration and theme.</summary>
        internal void Initialize(ARToolkitManager toolkitManager)
        {
            manager = toolkitManager;
        }

        private void Awake()
        {
            imageManager = GetComponent<ARTrackedImageManager>();
            ARToolkitConfig config = manager != null ? manager.Config : null;
            lookup = new ImageTargetLookup(config != null ? config.ImageTargets : null);

            if (config == null || config.ImageLibrary == null || lookup.Count == 0)
            {
                imageManager.enabled = false;
                return;
            }

            if (imageManager.referenceLibrary != config.ImageLibrary)
            {
                // Assigned only when it differs, so a library that already matches is left as it
                // is.
                imageManager.referenceLibrary = config.ImageLibrary;
            }

            Debug.Log($"[Gallator AR Toolkit] Image tracking is on for {lookup.Count} image(s): " +
                      string.Join(", ", config.ImageTargets.Where(t => t != null).Select(t => t.ResolvedName)));
        }

        private void OnEnable()
        {
            imageManager.trackablesChanged.AddListener(OnTrackablesChanged);
        }

        private void OnDisable()
        {
            imageManager.trackablesChanged.RemoveListener(OnTrackablesChanged);
        }

        private void OnTrackablesChanged(ARTrackablesChangedEventArgs<ARTrackedImage> changes)
        {
            foreach (ARTrackedImage image in changes.added)
            {
                Spawn(image);
            }

            foreach (ARTrackedImage image in changes.updated)
            {
                // Images missing from the config never enter the map, and destroyed instances fail
                // the null check, so both are skipped.
                if (!spawned.TryGetValue(image.trackableId, out ToolkitObject instance) || instance == null)
                {
                    continue;
                }

                bool visible = image.trackingState == TrackingState.Tracking;
                // Acting only on a change means RaiseFound fires once each time an image returns
                // to Tracking, not on every update; Limited or None tracking hides the content.
                if (instance.gameObject.activeSelf != visible)
                {
                    instance.gameObject.SetActive(visible);
                    if (visible && lookup.TryGet(image.referenceImage.name, out ImageTargetItem found))
                    {
                        ImageTargetEvents.RaiseFound(found, instance);
                    }
                }
            }

            foreach (KeyValuePair<TrackableId, ARTrackedImage> removal in changes.removed)
            {
                if (spawned.TryGetValue(removal.Key, out ToolkitObject instance))
                {
                    ObjectUtility.SafeDestroy(instance != null ? instance.gameObject : null);
                    // The entry is dropped even when its instance was already destroyed.
                    spawned.Remove(removal.Key);
                }
            }
        }

        private void Spawn(ARTrackedImage image)
        {
            string name = image.referenceImage.name;
            if (!lookup.TryGet(name, out ImageTargetItem item))
            {
                Debug.LogWarning($"[Gallator AR Toolkit] Image '{name}' is tracked but not in the config.", this);
                return;
            }

            // Prefer the size reported by tracking; otherwise use the configured physical size.
            Vector2 size = image.size.x > 0f ? image.size : item.PhysicalSize;
            // Receives the image's transform, the chosen size, and the theme and scale limits of
            // the same manager.
            ToolkitObject instance = ToolkitObjectFactory.SpawnImageContent(
                item, image.transform, size, manager.Theme, manager.Config.ScaleLimits);
            spawned[image.trackableId] = instance;
            // Found is raised on the first spawn as well as on each later return to Tracking.
            ImageTargetEvents.RaiseFound(item, instance);
        }
    }
}
