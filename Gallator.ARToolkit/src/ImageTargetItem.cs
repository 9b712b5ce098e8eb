/*
 * Holds one image target as serializable data: the texture to recognise, its printed width, and
 * the optional prefab, info label, poster media and route stop shown with it. Null-safe getters
 * hand callers an empty InfoLabelData, PosterMedia or RouteStop when a field is null. ResolvedName
 * and PhysicalSize derive the display name and the real-world size from the name, texture and
 * width. ConfigValidator reads these values to report missing or inconsistent content.
 */
using System;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// One recognisable image and what appears on top of it.
    /// </summary>
    [Serializable]
    public sealed class ImageTargetItem
    {
        [SerializeField]
        [Tooltip("The image to recognise. Use a detailed, high-contrast picture.")]
        Texture2D texture = null;

        [SerializeField]
        [Tooltip("Content shown on top of the image. Optional if an info label is set.")]
        GameObject prefab = null;

        [SerializeField]
        [Tooltip("Unique name. Leave empty to use the texture name.")]
        string name = string.Empty;

        /// <summary>
        /// [Min] limits the value only in the Inspector. The constructor stores any width as given,
        /// and ConfigValidator reports values at or below 0.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        [Tooltip("Real printed width of the image in meters (A4 portrait is about 0.21).")]
        float widthMeters = 0.2f;

        [SerializeField]
        InfoLabelData info = new InfoLabelData();

        [SerializeField]
        [Tooltip("Living poster: a video on the image and/or a sound, played while the image is seen.")]
        PosterMedia media = new PosterMedia();

        [SerializeField]
        [Tooltip("School route: the number of this stop and the way to the next one.")]
        RouteStop routeStop = new RouteStop();

        public ImageTargetItem()
        {
        }

        /// <summary>
        /// A null name and null info, media or route stop become empty defaults, so those fields
        /// are non-null after construction; texture and prefab may stay null.
        /// </summary>
        public ImageTargetItem(string name, Texture2D texture, float widthMeters,
            GameObject prefab, InfoLabelData info = null, PosterMedia media = null,
            RouteStop routeStop = null)
        {
            this.name = name ?? string.Empty;
            this.texture = texture;
            this.widthMeters = widthMeters;
            this.prefab = prefab;
            this.info = info ?? new InfoLabelData();
            this.media = media ?? new PosterMedia();
            this.routeStop = routeStop ?? new RouteStop();
        }

        public string Name => name ?? string.Empty;
        public Texture2D Texture => texture;
        public float WidthMeters => widthMeters;
        public GameObject Prefab => prefab;
        /// <summary>
        /// When the field is null, a fresh default is returned on every read and not stored, so
        /// changes made to that returned object are lost.
        /// </summary>
        public InfoLabelData Info => info ?? new InfoLabelData();
        public PosterMedia Media => media ?? new PosterMedia();

        /// <summary>
        /// The internal setters replace null with a default, which keeps the field non-null.
        /// </summary>
        internal void SetMedia(PosterMedia value)
        {
            media = value ?? new PosterMedia();
        }

        public RouteStop RouteStop => routeStop ?? new RouteStop();

        internal void SetRouteStop(RouteStop value)
        {
            routeStop = value ?? new RouteStop();
        }

        public string ResolvedName
        {
            get
            {
                // A name made only of whitespace counts as unset; otherwise surrounding spaces are
                // trimmed, so ' Map ' resolves to 'Map'. With neither a name nor a texture the
                // result is empty.
                if (!string.IsNullOrWhiteSpace(name))
                {
                    return name.Trim();
                }

                return texture != null ? texture.name : string.Empty;
            }
        }

        /// <summary>
        /// The width stays in meters and the height follows the texture's aspect ratio: a 0.2 m
        /// wide target with a 1000 x 1500 texture gives (0.2, 0.3).
        /// </summary>
        public Vector2 PhysicalSize
        {
            get
            {
                // Without a texture, or with a zero texture width, the size is treated as a
                // square, which avoids dividing by zero.
                if (texture == null || texture.width == 0)
                {
                    return new Vector2(widthMeters, widthMeters);
                }

                return new Vector2(
                    widthMeters,
                    widthMeters * texture.height / texture.width);
            }
        }
    }

    /// <summary>
    /// Title, body and show-on-start flag of an info label attached to a target or placeable.
    /// </summary>
    [Serializable]
    public sealed class InfoLabelData
    {
        [SerializeField]
        [Tooltip("Show the label as soon as the object appears.")]
        bool showOnStart = false;

        [SerializeField]
        string title = string.Empty;

        [SerializeField]
        [TextArea(2, 6)]
        string body = string.Empty;

        public InfoLabelData()
        {
        }

        public InfoLabelData(string title, string body, bool showOnStart = false)
        {
            this.title = title ?? string.Empty;
            this.body = body ?? string.Empty;
            this.showOnStart = showOnStart;
        }

        public string Title => title ?? string.Empty;
        public string Body => body ?? string.Empty;
        public bool ShowOnStart => showOnStart;

        /// <summary>
        /// A whitespace-only title and body count as no content. ConfigValidator checks this when a
        /// target has no prefab.
        /// </summary>
        public bool HasContent
        {
            get { return !string.IsNullOrWhiteSpace(title) || !string.IsNullOrWhiteSpace(body); }
        }
    }
}
