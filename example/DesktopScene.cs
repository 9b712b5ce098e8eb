using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using UnityStandIn;

namespace Gallator.ARToolkit.Example
{
    /// <summary>
    /// The desktop scene that the toolkit's setup tool would make, built as Unity loads a scene: every
    /// object and reference first, then the root is activated, which runs Awake and OnEnable.
    /// </summary>
    internal sealed class DesktopScene
    {
        public ARToolkitManager Manager;
        public InteractionController Interaction;
        public ARToolkitHUD Hud;
        public UIDocument Document;
        public Camera Camera;
        public DesktopCameraController CameraController;
        public Transform PlacedObjects;
        public GameObject DesktopRig;
        public GameObject ARSessionObject;
        public GameObject AROrigin;
        public Camera ARCamera;
        public ARPlaneManager Planes;
        public ARTrackedImageManager Images;
        public ARPointCloudManager PointClouds;

        /// <summary>Raised with each new toast the HUD shows.</summary>
        public event Action<string> Toast;
        string lastToast = string.Empty;

        /// <summary>The HUD view beside the program (copied from Gallator.ARToolkit/UI).</summary>
        static string ViewPath => Path.Combine(AppContext.BaseDirectory, "UI", "ARToolkitHUD.uxml");

        /// <summary>
        /// Boots the stand-in and builds the scene; <paramref name="configure"/> edits the config before
        /// the scene starts, as a project's config asset would hold it. <paramref name="phone"/> runs it on a
        /// phone (touch only) whose AR session is supported. <paramref name="image"/> adds an image target of that name,
        /// whose picture the webcam's frames show.
        /// </summary>
        public static DesktopScene Load(Action<ARToolkitConfig> configure = null, string webcam = null, bool phone = false,
            string image = null)
        {
            Engine.Boot();
            if (phone)
            {
                Engine.SetPlatform(true);
                XR.SetSupport(ARSessionState.Ready);
                Devices.Reset(false, false);
            }
            Texture2D picture = image != null ? Picture(image) : null;
            if (webcam != null) AddWebcam(webcam, picture);
            var scene = new DesktopScene();
            scene.Build(configure, picture);
            return scene;
        }

        void Build(Action<ARToolkitConfig> configure, Texture2D picture)
        {
            ToolkitTheme theme = CreateTheme();
            ARToolkitConfig config = CreateConfig(picture);
            configure?.Invoke(config);

            var root = new GameObject("[Toolkit]");
            root.SetActive(false);
            Manager = root.AddComponent<ARToolkitManager>();
            Interaction = root.AddComponent<InteractionController>();
            PlacedObjects = Child(root, "[Placed Objects]").transform;

            GameObject hud = Child(root, "[HUD]");
            Document = hud.AddComponent<UIDocument>();
            Document.visualTreeAsset = UiFiles.Load(ViewPath);
            hud.AddComponent<ScreenshotService>();
            Hud = hud.AddComponent<ARToolkitHUD>();
            Hud.Initialize(Manager, Interaction);

            DesktopRig = Child(root, "[Desktop Rig]");
            GameObject cameraObject = Child(DesktopRig, "Main Camera");
            cameraObject.tag = "MainCamera";
            Camera = cameraObject.AddComponent<Camera>();
            CameraController = cameraObject.AddComponent<DesktopCameraController>();
            var ground = Child(DesktopRig, "Virtual Ground").AddComponent<VirtualGround>();
            ground.Initialize(theme);
            var surface = Child(DesktopRig, "Placement Surface").AddComponent<DesktopPlacementSurface>();
            surface.Initialize(Camera, ground);
            var feed = Child(DesktopRig, "Webcam Background").AddComponent<WebcamBackground>();
            feed.Initialize(Camera, Manager);
            Child(DesktopRig, "Image Target Simulator").AddComponent<DesktopImageTargetSimulator>().Initialize(Manager);

            ARSessionObject = Child(root, "[AR Session]");
            ARSessionObject.AddComponent<ARSession>();
            AROrigin = Child(root, "[XR Origin]");
            var origin = AROrigin.AddComponent<XROrigin>();
            GameObject arCameraObject = Child(AROrigin, "AR Camera");
            arCameraObject.tag = "MainCamera";
            ARCamera = arCameraObject.AddComponent<Camera>();
            arCameraObject.AddComponent<ARCameraManager>();
            arCameraObject.AddComponent<ARCameraBackground>();
            origin.Camera = ARCamera;
            AROrigin.AddComponent<ARRaycastManager>();
            Planes = AROrigin.AddComponent<ARPlaneManager>();
            Planes.planePrefab = CreatePlanePrefab(theme);
            var arSurface = AROrigin.AddComponent<ARPlacementSurface>();
            Images = AROrigin.AddComponent<ARTrackedImageManager>();
            AROrigin.AddComponent<ImageTargetSpawner>().Initialize(Manager);
            PointClouds = AROrigin.AddComponent<ARPointCloudManager>();

            Manager.Initialize(config, theme, PlacedObjects, ARSessionObject, AROrigin, ARCamera, arSurface, Planes,
                DesktopRig, Camera, surface);
            Manager.SetDesktopParts(ground, feed);
            root.SetActive(true);
        }

        /// <summary>A camera of the given name whose frames are a plain grey picture, with the picture held up in the middle.</summary>
        static void AddWebcam(string name, Texture2D picture)
        {
            Webcams.AddDevice(name, false, 640, 480);
            var frame = new Color32[640 * 480];
            Array.Fill(frame, new Color32(128, 128, 128, 255));
            Color32[] pixels = picture?.GetPixels32();
            for (int y = 0; pixels != null && y < picture.height; y++)
                Array.Copy(pixels, y * picture.width, frame, (y + 120) * 640 + 160, picture.width);
            Webcams.SetFrame(name, frame);
        }

        /// <summary>A 320 x 240 picture with the detail image recognition needs: random grey rectangles.</summary>
        internal static Texture2D Picture(string name)
        {
            var random = new System.Random(1234);
            var pixels = new Color[320 * 240];
            Array.Fill(pixels, new Color(0.5f, 0.5f, 0.5f));
            for (int r = 0; r < 400; r++)
            {
                int w = random.Next(4, 41), h = random.Next(4, 41), x0 = random.Next(320 - w), y0 = random.Next(240 - h);
                float grey = (float)random.NextDouble();
                for (int y = y0; y < y0 + h; y++)
                    for (int x = x0; x < x0 + w; x++) pixels[y * 320 + x] = new Color(grey, grey, grey);
            }
            var texture = new Texture2D(320, 240, TextureFormat.RGBA32, false) { name = name };
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        /// <summary>Runs frames; each new toast the HUD shows is raised as <see cref="Toast"/>.</summary>
        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Engine.Step();
                var toast = Document.rootVisualElement.Q<Label>("toast");
                bool shown = toast != null && toast.ClassListContains("visible");
                if (shown && toast.text != lastToast) Toast?.Invoke(toast.text);
                lastToast = shown ? toast.text : string.Empty;
            }
        }

        /// <summary>
        /// Frames run after each input: the toolkit rebuilds its status line every 0.25 s (15 frames),
        /// so what the input changed shows before the next one.
        /// </summary>
        const int SettleFrames = 20;

        /// <summary>A left click at a screen point (pixels, 0,0 at the bottom left).</summary>
        public void Click(Vector2 at)
        {
            Devices.MoveMouse(at);
            Frames(1);
            Hold(Mouse.current.leftButton, 2);
            Frames(SettleFrames);
        }

        /// <summary>A one-finger tap at a screen point, as on a phone.</summary>
        public void Tap(Vector2 at)
        {
            Devices.BeginTouch(1, at);
            Frames(2);
            Devices.EndTouch(1);
            Frames(SettleFrames);
        }

        /// <summary>Presses a mouse button (left, right or middle) at one point and releases it at another.</summary>
        public void Drag(Vector2 from, Vector2 to, string buttonName = "left")
        {
            ButtonControl button = buttonName == "right" ? Mouse.current.rightButton
                : buttonName == "middle" ? Mouse.current.middleButton : Mouse.current.leftButton;
            Devices.MoveMouse(from);
            Frames(1);
            Devices.Press(button);
            Frames(1);
            for (int step = 1; step <= 20; step++)
            {
                Devices.MoveMouse(from + (to - from) * (step / 20f));
                Frames(1);
            }
            Devices.Release(button);
            Frames(SettleFrames);
        }

        /// <summary>Wheel notches (one frame each, as the toolkit counts them), optionally with Shift held.</summary>
        public void Scroll(int notches, bool shift = false)
        {
            if (shift) Devices.Press(Keyboard.current.leftShiftKey);
            for (int i = 0; i < Mathf.Abs(notches); i++)
            {
                Devices.Scroll(Mathf.Sign(notches) * 120f);
                Frames(1);
            }
            if (shift) Devices.Release(Keyboard.current.leftShiftKey);
            Frames(SettleFrames);
        }

        /// <summary>Holds a key by its name (q, delete, leftShift ...) for some seconds; 0 is a single press.</summary>
        public void Hold(string key, float seconds)
        {
            string member = char.ToLowerInvariant(key[0]) + key.Substring(1) + "Key";
            object control = typeof(Keyboard).GetProperty(member)?.GetValue(Keyboard.current)
                ?? typeof(Keyboard).GetField(member)?.GetValue(Keyboard.current);
            Hold(control as ButtonControl ?? throw new ArgumentException("unknown key " + key),
                Math.Max(1, Mathf.RoundToInt(seconds * 60f)));
            Frames(SettleFrames);
        }

        void Hold(ButtonControl button, int frames)
        {
            Devices.Press(button);
            Frames(frames);
            Devices.Release(button);
            Frames(1);
        }

        /// <summary>Clicks a HUD button by its name, as a user clicks it.</summary>
        public void ClickButton(string name)
        {
            var button = Document.rootVisualElement.Q<Button>(name);
            if (button == null) throw new ArgumentException("the HUD has no button " + name);
            Ui.Click(button);
            Frames(SettleFrames);
        }

        /// <summary>Moves a HUD slider by its name to a value, as a user drags it.</summary>
        public void Slide(string name, float value)
        {
            var slider = Document.rootVisualElement.Q<Slider>(name);
            if (slider == null) throw new ArgumentException("the HUD has no slider " + name);
            slider.value = value;
            Frames(SettleFrames);
        }

        static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        static ToolkitTheme CreateTheme()
        {
            var theme = ScriptableObject.CreateInstance<ToolkitTheme>();
            // Plain materials on the shaders the toolkit names; nothing is drawn here.
            Material Plain(string name, string shader = "Universal Render Pipeline/Unlit") =>
                new Material(Shader.Find(shader)) { name = name };
            const string Own = "Gallator AR Toolkit/";
            theme.SetMaterials(Plain("Ground"), Plain("Highlight"), Plain("Image Target"), Plain("Label Background"));
            Material occluder = Plain("Occluder", Own + "Occluder"), surfaceDepth = Plain("Surface Depth", Own + "Surface Depth");
            theme.SetOccluderMaterial(occluder);
            theme.SetSurfaceDepthMaterial(surfaceDepth);
            theme.SetRoomScanShaders(occluder.shader, surfaceDepth.shader);
            Material obstacle = Plain("Obstacle", Own + "Obstacle");
            theme.SetObstacleAssets(obstacle, Plain("Obstacle Edge"), obstacle.shader);
            Material vision = Plain("Vision", Own + "Vision Filter"), fill = Plain("Fill", Own + "Fill");
            theme.SetModuleAssets(vision, vision.shader, fill, fill.shader);
            Material depthClear = Plain("Depth Clear", Own + "Depth Clear");
            theme.SetPortalAssets(depthClear, depthClear.shader);
            return theme;
        }

        /// <summary>The plane prefab: a grid fill and an edge line, on materials with the surface stencil.</summary>
        static GameObject CreatePlanePrefab(ToolkitTheme theme)
        {
            var prefab = new GameObject("AR Plane");
            prefab.SetActive(false);
            Material Stencilled(string name)
            {
                var material = new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name = name };
                material.SetFloat("_StencilBit", 0f);
                return material;
            }
            Material fill = Stencilled("Plane Fill");
            fill.mainTexture = GridTextureFactory.Create(128, 2, theme.GridLineColor, theme.GridFillColor);
            prefab.AddComponent<MeshFilter>();
            prefab.AddComponent<MeshRenderer>().sharedMaterial = fill;
            prefab.AddComponent<LineRenderer>().sharedMaterial = Stencilled("Plane Edge");
            prefab.AddComponent<ARPlaneMeshVisualizer>();
            return prefab;
        }

        /// <summary>
        /// A config with blank placeholder prefabs (art is missing): two floor objects and a picture for
        /// the wall. Prefabs lie under an inactive holder, as assets that are not in the scene.
        /// </summary>
        static ARToolkitConfig CreateConfig(Texture2D picture)
        {
            var prefabs = new GameObject("[Prefabs]");
            prefabs.SetActive(false);
            // A prefab rests on its pivot: the primitive, centred on its own, is raised onto it (or, for
            // the wall, brought out in front of it).
            GameObject Prefab(string name, PrimitiveType shape, Vector3 scale, bool onWall = false)
            {
                var prefab = new GameObject(name);
                prefab.transform.SetParent(prefabs.transform, false);
                GameObject primitive = GameObject.CreatePrimitive(shape);
                primitive.transform.SetParent(prefab.transform, false);
                primitive.transform.localScale = scale;
                Vector3 low = primitive.GetComponent<Renderer>().bounds.min;
                primitive.transform.localPosition = onWall ? new Vector3(0f, 0f, -low.z) : new Vector3(0f, -low.y, 0f);
                return prefab;
            }

            var config = ScriptableObject.CreateInstance<ARToolkitConfig>();
            config.SetContent(new List<PlaceableItem>
            {
                new PlaceableItem("Box", Prefab("Box", PrimitiveType.Cube, new Vector3(0.3f, 0.3f, 0.3f))),
                new PlaceableItem("Lamp", Prefab("Lamp", PrimitiveType.Cylinder, new Vector3(0.2f, 0.4f, 0.2f))),
                new PlaceableItem("Picture", Prefab("Picture", PrimitiveType.Cube, new Vector3(0.4f, 0.3f, 0.02f), onWall: true),
                    placeOn: PlaceOn.Wall),
            }, picture == null ? new List<ImageTargetItem>() : new List<ImageTargetItem>
            {
                new ImageTargetItem(picture.name, picture, 0.2f, null, new InfoLabelData(picture.name, "An image target.")),
            });
            return config;
        }

        /// <summary>
        /// Sets a serialized field that has no setter in the code, as Unity's loader sets it from the asset.
        /// </summary>
        public static void SetSerialized(object target, string field, object value)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (info == null) continue;
                info.SetValue(target, value);
                return;
            }
            throw new ArgumentException(target.GetType().Name + " has no field " + field);
        }
    }
}
