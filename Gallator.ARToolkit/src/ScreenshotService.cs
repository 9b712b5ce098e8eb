/*
 * Builds screenshot folder and file names, saves a PNG of the screen with the HUD hidden, and
 * formats an object's position, rotation and scale as two lines of text. A capture hides the HUD,
 * waits until the frame has rendered, grabs the screen, writes the file and reports the outcome
 * through callbacks. A finally block always restores the HUD and clears the busy flag.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Gallator.ARToolkit
{
    public static class ScreenshotPaths
    {
        const string FolderName = "Screenshots";

        public static string CreateFileName(DateTime timestamp)
        {
            // Name is a fixed prefix, then the date and 24-hour time to the second, formatted with
            // the invariant culture so the digits do not depend on the device locale.
            return "ARToolkit_" + timestamp.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".png";
        }

        /// <summary>
        /// Mobile saves under persistentDataPath. Otherwise the folder goes in the parent of
        /// dataPath, which in the editor is the project folder above Assets, with
        /// persistentDataPath as the fallback when that parent is empty.
        /// </summary>
        public static string GetDirectory(bool isMobile, string dataPath, string persistentDataPath)
        {
            if (isMobile)
                return Path.Combine(persistentDataPath, FolderName);

            string projectRoot = Path.GetDirectoryName(dataPath);
            return Path.Combine(string.IsNullOrEmpty(projectRoot) ? persistentDataPath : projectRoot, FolderName);
        }
    }

    /// <summary>
    /// Saves a PNG screenshot with the HUD hidden during the capture.
    /// </summary>
    public sealed class ScreenshotService : MonoBehaviour
    {
        /// <summary>
        /// True while a capture runs. Capture calls made during that time are ignored.
        /// </summary>
        bool capturing;

        public void Capture(Action<bool> setHudVisible, Action<string> onSaved, Action<string> onFailed)
        {
            if (!capturing)
                StartCoroutine(CaptureRoutine(setHudVisible, onSaved, onFailed));
        }

        IEnumerator CaptureRoutine(Action<bool> setHudVisible, Action<string> onSaved, Action<string> onFailed)
        {
            capturing = true;
            setHudVisible?.Invoke(false);
            // Waiting for the end of the frame lets the hidden-HUD frame finish rendering before
            // the screen is read.
            yield return new WaitForEndOfFrame();

            Texture2D image = null;
            try
            {
                image = ScreenCapture.CaptureScreenshotAsTexture();
                string directory = ScreenshotPaths.GetDirectory(
                    Application.isMobilePlatform,
                    Application.dataPath,
                    Application.persistentDataPath);
                Directory.CreateDirectory(directory);
                string path = Path.Combine(directory, ScreenshotPaths.CreateFileName(DateTime.Now));
                File.WriteAllBytes(path, image.EncodeToPNG());
                Debug.Log("[Gallator AR Toolkit] Screenshot saved: " + path);
                onSaved?.Invoke(path);
            }
            catch (Exception exception)
            {
                Debug.LogError("[Gallator AR Toolkit] Screenshot failed: " + exception);
                // The full exception goes to the log. The callback gets only its message.
                onFailed?.Invoke(exception.Message);
            }
            finally
            {
                // Runs on success or failure: the texture is released, the HUD comes back and new
                // captures are allowed again.
                ObjectUtility.SafeDestroy(image);
                setHudVisible?.Invoke(true);
                capturing = false;
            }
        }
    }

    public static class TransformFormatter
    {
        public static string Format(Vector3 position, float yawDegrees, float scaleMultiplier)
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            // Repeat wraps the yaw into [0, 360) and % 360 catches values that round up. For
            // example, -90 gives 270, and 359.7 rounds to 360 and becomes 0.
            int rotation = Mathf.RoundToInt(Mathf.Repeat(yawDegrees, 360f)) % 360;
            return string.Format(culture,
                "Position  X {0:0.00}  Y {1:0.00}  Z {2:0.00} m\nRotation {3}°    Scale {4:0.00}x",
                position.x, position.y, position.z, rotation, scaleMultiplier);
        }

        /// <summary>
        /// Shows only X and Z for position, with height above the surface in place of Y.
        /// </summary>
        public static string Format(Vector3 position, float heightAboveSurface,
            float yawDegrees, float scaleMultiplier)
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            int rotation = Mathf.RoundToInt(Mathf.Repeat(yawDegrees, 360f)) % 360;
            // Heights within 5 mm of the surface are shown as exactly 0.00.
            float height = Mathf.Abs(heightAboveSurface) < 0.005f ? 0f : heightAboveSurface;
            return string.Format(culture,
                "Position  X {0:0.00}  Z {1:0.00} m    Height above surface {2:0.00} m\n" +
                "Rotation {3}°    Scale {4:0.00}x",
                position.x, position.z, height, rotation, scaleMultiplier);
        }
    }
}
