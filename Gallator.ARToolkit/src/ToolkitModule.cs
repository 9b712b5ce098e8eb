using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Base for what an <see cref="ARToolkitManager"/> in the scene can do: a design space, a city
    /// challenge, a dive. Several modules in one scene is fine; each one does not know about the
    /// others.
    ///
    /// What a subclass shares with the framework: its own HUD controls (removed when it is
    /// disabled), whether the phone currently shows the camera (<see cref="IsAR"/>), and a
    /// <see cref="Toast"/>. There are no messages to send or order to keep; the manager is found
    /// by type.
    /// </summary>
    public abstract class ToolkitModule : MonoBehaviour
    {
        /// <summary>
        /// Cached on each enable by OnEnable; every accessor below falls back to null while no
        /// manager was found.
        /// </summary>
        private ARToolkitManager manager;
        private bool started;
        private bool warnedNoManager;
        private bool hasInfoLine;
        private bool hasSubtitle;
        private readonly List<VisualElement> hudItems = new List<VisualElement>();

        /// <summary>The toolkit this module plays in; found in the scene when the module is enabled.</summary>
        protected ARToolkitManager Manager => manager;

        /// <summary>The top bar built by the manager; the game's buttons are added with <see cref="AddHudButton"/>.</summary>
        protected ARToolkitHUD Hud => manager != null ? manager.Hud : null;

        /// <summary>Taps, aiming and locking, shared by every module; null without a manager.</summary>
        protected InteractionController Interaction => manager != null ? manager.Interaction : null;

        /// <summary>
        /// True from the call to <see cref="OnModeReady"/> until the module is disabled.
        /// </summary>
        public bool IsModeReady { get; private set; }

        /// <summary>AR view: the phone's camera is behind everything, and touches are taps on that picture.</summary>
        protected bool IsAR => manager != null && manager.Mode == ToolkitMode.AR;

        /// <summary>The camera to build tap rays with; null without a manager.</summary>
        protected Camera ViewCamera => manager != null ? manager.ActiveCamera : null;

        /// <summary>Called when the toolkit has a mode and the module is started and enabled; again after re-enabling.</summary>
        protected abstract void OnModeReady(ToolkitMode mode);

        protected virtual void OnEnable()
        {
            // Looked up again on every enable, so a manager added after a failed lookup is found
            // next time; the warning below is logged once per module.
            manager = FindManager();
            if (manager == null)
            {
                if (!warnedNoManager)
                {
                    warnedNoManager = true;
                    Debug.LogWarning($"[Gallator AR Toolkit] '{name}' needs an AR Toolkit in the scene " +
                                     "(Toolkit window > Scene > Create New AR Scene).", this);
                }
                return;
            }
            // Subscribed on every enable and unsubscribed in OnDisable, so enable and disable
            // pairs never stack handlers.
            manager.ModeChanged += OnModeChanged;
            // Before Start has run, Start does the readying, so OnModeReady never runs ahead of
            // it; after a re-enable this is where it runs again.
            if (started) TryReady();
        }

        protected virtual void Start()
        {
            started = true;
            TryReady();
        }

        protected virtual void OnDisable()
        {
            if (manager != null) manager.ModeChanged -= OnModeChanged;
            var hud = Hud;
            foreach (var item in hudItems)
            {
                if (hud != null) hud.RemoveModuleButton(item);
                else item.RemoveFromHierarchy();
            }
            hudItems.Clear();
            // Only lines this module last set to non-blank text are reset here.
            if (hud != null && hasInfoLine) hud.SetInfoLine(this, null);
            if (hud != null && hasSubtitle) hud.SetSubtitle(this, null);
            hasInfoLine = false;
            hasSubtitle = false;
            // Cleared so the next enable calls OnModeReady again.
            IsModeReady = false;
        }

        /// <summary>
        /// Adds a button to the toolkit's top bar. It is removed when the module is disabled.
        /// </summary>
        protected Button AddHudButton(string text, System.Action onClick)
        {
            var hud = Hud;
            Button button;
            if (hud != null)
            {
                button = hud.AddModuleButton(text, onClick);
            }
            else
            {
                // No HUD: the button is made anyway so callers can still use it.
                button = new Button(onClick) { text = text };
                button.AddToClassList("module-button");
            }
            // Tracked even when made without a HUD, so OnDisable still detaches it.
            hudItems.Add(button);
            return button;
        }

        /// <summary>
        /// Adds any visual element to the top bar (a stepper, say) and removes it with the module.
        /// </summary>
        protected void AddHudElement(VisualElement element)
        {
            if (element == null) return;
            var hud = Hud;
            // Without a HUD the element is only tracked, not added anywhere.
            if (hud != null) hud.AddModuleElement(element);
            hudItems.Add(element);
        }

        protected void RemoveHudButton(VisualElement button)
        {
            if (button == null) return;
            hudItems.Remove(button);
            var hud = Hud;
            if (hud != null) hud.RemoveModuleButton(button);
            else button.RemoveFromHierarchy();
        }

        protected void SetInfoLine(string text)
        {
            var hud = Hud;
            if (hud != null)
            {
                hud.SetInfoLine(this, text);
                // Blank text counts as cleared, so OnDisable skips the reset; without a HUD
                // nothing is set or recorded.
                hasInfoLine = !string.IsNullOrWhiteSpace(text);
            }
        }

        protected void SetSubtitle(string text)
        {
            var hud = Hud;
            if (hud != null)
            {
                hud.SetSubtitle(this, text);
                hasSubtitle = !string.IsNullOrWhiteSpace(text);
            }
        }

        /// <summary>
        /// A short message over the phone view. Also logged to the Console.
        /// </summary>
        protected void Toast(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            var hud = Hud;
            // While the HUD is inactive the toast is skipped, but the message is still logged.
            if (hud != null && hud.isActiveAndEnabled) hud.ShowToast(message);
            Debug.Log($"[Gallator AR Toolkit] {message}", this);
        }

        private void OnModeChanged(ToolkitMode mode)
        {
            // Before Start there is nothing built yet; Start readies once, with whatever mode
            // is current then.
            if (started) TryReady();
        }

        private void TryReady()
        {
            // IsModeReady makes this run at most once per enable: a later mode change does not
            // call OnModeReady again, and an Undetermined mode waits for the next ModeChanged.
            if (IsModeReady || manager == null || manager.Mode == ToolkitMode.Undetermined || !isActiveAndEnabled)
                return;
            IsModeReady = true;
            OnModeReady(manager.Mode);
        }

        private static ARToolkitManager FindManager()
        {
            // With several managers in the scene, any one of them may be returned.
            return FindAnyObjectByType<ARToolkitManager>();
        }
    }
}
