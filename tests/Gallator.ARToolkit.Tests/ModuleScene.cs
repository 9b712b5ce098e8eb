using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Gallator.ARToolkit.Example;
using UnityEngine;
using UnityEngine.UIElements;
using UnityStandIn;

namespace Gallator.ARToolkit.Tests
{
    /// <summary>Modules as a Unity user's scene holds them, added to the start's scene.</summary>
    internal static class ModuleScene
    {
        /// <summary>
        /// A new object in <paramref name="scene"/> carrying T (and what T requires); <paramref name="content"/>
        /// builds its children and fields before the object is activated, as the scene file holds them.
        /// </summary>
        public static T Add<T>(DesktopScene scene, Action<T> content = null) where T : Component
        {
            var holder = new GameObject(typeof(T).Name);
            holder.SetActive(false);
            T module = holder.AddComponent<T>();
            content?.Invoke(module);
            holder.SetActive(true);
            return module;
        }

        /// <summary>A blank placeholder (a 0.2 m cube with its collider; art is missing) under a parent, carrying C.</summary>
        public static C Part<C>(Component parent, string name, Vector3 localPosition) where C : Component
        {
            GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = name;
            part.transform.SetParent(parent.transform, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = Vector3.one * 0.2f;
            return part.GetComponent<C>() ?? part.AddComponent<C>();
        }

        /// <summary>The screen point (pixels) where the scene's camera sees a world point.</summary>
        public static Vector2 ScreenPoint(DesktopScene scene, Vector3 world)
        {
            Camera camera = scene.Camera;
            Vector3 p = (camera.projectionMatrix * camera.worldToCameraMatrix).MultiplyPoint(world);
            return new Vector2((p.x + 1f) * 0.5f * camera.pixelWidth, (p.y + 1f) * 0.5f * camera.pixelHeight);
        }

        /// <summary>Clicks where the scene's camera sees a world point.</summary>
        public static void ClickAt(DesktopScene scene, Vector3 world) => scene.Click(ScreenPoint(scene, world));

        /// <summary>Clicks the first top-bar button whose text starts with <paramref name="text"/>, as a user clicks it.</summary>
        public static void ClickModuleButton(DesktopScene scene, string text)
        {
            Ui.Click(scene.Hud.Modules.Items.OfType<Button>().First(b => b.text.StartsWith(text)));
            scene.Frames(10);
        }

        /// <summary>Every text shown in a module's HUD layer (named after its class), joined by " | ".</summary>
        public static string HudText(DesktopScene scene, Component module)
        {
            var texts = new List<string>();
            void Collect(VisualElement e)
            {
                if (e.style.display.value == DisplayStyle.None) return;
                if (e is TextElement t) texts.Add(t.text);
                foreach (VisualElement child in (List<VisualElement>)Children.GetValue(e)) Collect(child);
            }
            Collect(scene.Document.rootVisualElement.Q(module.GetType().Name));
            return string.Join(" | ", texts);
        }

        static readonly FieldInfo Children = typeof(VisualElement).GetField("children", BindingFlags.Instance | BindingFlags.NonPublic);
    }
}
