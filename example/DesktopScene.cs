using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;
using UnityStandIn;

namespace Gallator.ARToolkit.Example
{
    /// <summary>
    /// The desktop scene that the toolkit's setup tool would make, built as Unity loads a scene: every
    /// object and reference first, then the root is activated, which runs Awake and OnEnable.
    /// </summary>
    internal sealed class DesktopScene
    {
        public GameObject Root;
        public ARToolkitManager Manager;
        public InteractionController Interaction;
        public ARToolkitHUD Hud;
        public UIDocument Document;
        public Camera Camera;
        public DesktopCameraController CameraController;
        public ARToolkitConfig Config;
        public ToolkitTheme Theme;
        public Transform PlacedObjects;
        public GameObject DesktopRig;

        /// <summary>The HUD view beside the program (copied from 001_GallatorARToolkit/UI).</summary>
        public static string ViewPath => Path.Combine(AppContext.BaseDirectory, "UI", "ARToolkitHUD.uxml");

        /// <summary>
        /// Boots the stand-in and builds the scene; <paramref name="configure"/> edits the config before
        /// the scene starts, as a project's config asset would hold it.
        /// </summary>
        public static DesktopScene Load(Action<ARToolkitConfig> configure = null)
        {
            Engine.Boot();
            var scene = new DesktopScene();
            scene.Build(configure);
            return scene;
        }

        void Build(Action<ARToolkitConfig> configure)
        {
            Theme = CreateTheme();
            Config = CreateConfig();
            configure?.Invoke(Config);

            Root = new GameObject("[Toolkit]");
            Root.SetActive(false);
            Manager = Root.AddComponent<ARToolkitManager>();
            Interaction = Root.AddComponent<InteractionController>();
            PlacedObjects = Child(Root, "[Placed Objects]").transform;

            GameObject hud = Child(Root, "[HUD]");
            Document = hud.AddComponent<UIDocument>();
            Document.visualTreeAsset = UiFiles.Load(ViewPath);
            hud.AddComponent<ScreenshotService>();
            Hud = hud.AddComponent<ARToolkitHUD>();
            Hud.Initialize(Manager, Interaction);

            DesktopRig = Child(Root, "[Desktop Rig]");
            GameObject cameraObject = Child(DesktopRig, "Main Camera");
            cameraObject.tag = "MainCamera";
            Camera = cameraObject.AddComponent<Camera>();
            CameraController = cameraObject.AddComponent<DesktopCameraController>();
            var ground = Child(DesktopRig, "Virtual Ground").AddComponent<VirtualGround>();
            ground.Initialize(Theme);
            var surface = Child(DesktopRig, "Placement Surface").AddComponent<DesktopPlacementSurface>();
            surface.Initialize(Camera, ground);
            var feed = Child(DesktopRig, "Webcam Background").AddComponent<WebcamBackground>();
            feed.Initialize(Camera, Manager);
            Child(DesktopRig, "Image Target Simulator").AddComponent<DesktopImageTargetSimulator>().Initialize(Manager);

            Manager.Initialize(Config, Theme, PlacedObjects, null, null, null, null, null, DesktopRig, Camera, surface);
            Manager.SetDesktopParts(ground, feed);
            Root.SetActive(true);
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
            Material Plain(string name) => new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name = name };
            theme.SetMaterials(Plain("Ground"), Plain("Highlight"), Plain("Image Target"), Plain("Label Background"));
            return theme;
        }

        /// <summary>
        /// A config with blank placeholder prefabs (art is missing): two floor objects and a picture for
        /// the wall. Prefabs lie under an inactive holder, as assets that are not in the scene.
        /// </summary>
        static ARToolkitConfig CreateConfig()
        {
            var prefabs = new GameObject("[Prefabs]");
            prefabs.SetActive(false);
            GameObject Prefab(string name, PrimitiveType shape, Vector3 scale)
            {
                GameObject prefab = GameObject.CreatePrimitive(shape);
                prefab.name = name;
                prefab.transform.SetParent(prefabs.transform, false);
                prefab.transform.localScale = scale;
                return prefab;
            }

            var config = ScriptableObject.CreateInstance<ARToolkitConfig>();
            config.SetContent(new List<PlaceableItem>
            {
                new PlaceableItem("Box", Prefab("Box", PrimitiveType.Cube, new Vector3(0.3f, 0.3f, 0.3f))),
                new PlaceableItem("Lamp", Prefab("Lamp", PrimitiveType.Cylinder, new Vector3(0.2f, 0.4f, 0.2f))),
                new PlaceableItem("Picture", Prefab("Picture", PrimitiveType.Quad, new Vector3(0.4f, 0.3f, 1f)),
                    placeOn: PlaceOn.Wall),
            }, new List<ImageTargetItem>());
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
