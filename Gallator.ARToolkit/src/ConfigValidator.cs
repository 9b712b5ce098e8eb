/*
 * Checks a toolkit config, or its parts passed separately, and collects readable issues instead of
 * throwing. The config overload reports a single error for a missing config; otherwise it forwards
 * the config's fields to the parts overload. That overload runs the placeable, image target and
 * limit checks in that order and gathers their results into one list. Each check is a lazy
 * iterator that yields Error or Warning issues, and callers can pass the list to HasErrors to see
 * whether anything blocks use.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Gallator.ARToolkit
{
    /// <summary>
    /// Validates toolkit content and returns the issues found.
    /// </summary>
    public static class ConfigValidator
    {
        /// <summary>
        /// Widths at or above this value in meters draw a warning, not an error: 0.21 passes, while
        /// 21 is reported as '21 m wide'.
        /// </summary>
        const float LargeImageWidthMeters = 1.0f;

        public static IReadOnlyList<ConfigIssue> Validate(ARToolkitConfig config)
        {
            if (config == null)
            {
                return new[]
                {
                    new ConfigIssue(IssueSeverity.Error, "No toolkit config is assigned.")
                };
            }

            return Validate(config.Placeables, config.ImageTargets,
                config.MaxPlacedObjects, config.ScaleLimits);
        }

        /// <summary>
        /// Null lists are treated as empty. A missing placeable list yields only the 'no placeable
        /// objects' warning, and a missing target list yields no target issues. The order of the
        /// AddRange calls fixes the order of issues: placeables, then targets, then limits.
        /// </summary>
        public static IReadOnlyList<ConfigIssue> Validate(
            IReadOnlyList<PlaceableItem> placeables,
            IReadOnlyList<ImageTargetItem> imageTargets,
            int maxPlacedObjects,
            Vector2 scaleLimits)
        {
            var issues = new List<ConfigIssue>();
            issues.AddRange(ValidatePlaceables(placeables ?? new PlaceableItem[0]));
            issues.AddRange(ValidateImageTargets(imageTargets ?? new ImageTargetItem[0]));
            issues.AddRange(ValidateLimits(maxPlacedObjects, scaleLimits));
            return issues;
        }

        /// <summary>
        /// True when at least one issue is an Error. Warnings alone, or an empty sequence, give
        /// false.
        /// </summary>
        public static bool HasErrors(IEnumerable<ConfigIssue> issues)
        {
            return issues.Any(issue => issue.Severity == IssueSeverity.Error);
        }

        static IEnumerable<ConfigIssue> ValidatePlaceables(IReadOnlyList<PlaceableItem> placeables)
        {
            // An empty list is only a warning, and the per-item and duplicate checks are skipped.
            if (placeables.Count == 0)
            {
                yield return Warning(
                    "No placeable objects. Add at least one in the Content tab to use tap-to-place.");
                yield break;
            }

            for (int i = 0; i < placeables.Count; i++)
            {
                PlaceableItem item = placeables[i];
                // Labels are 1-based, so the first entry reads 'Placeable #1'.
                string label = $"Placeable #{i + 1}";

                // A null entry and an entry without a prefab get the same error. The continue
                // skips the scale check, which would otherwise read from a null item.
                if (item == null || item.Prefab == null)
                {
                    yield return Error($"{label} has no prefab.");
                    continue;
                }

                if (item.DefaultScale <= 0f)
                {
                    yield return Error($"{label} '{item.ResolvedName}' must have a scale above 0.");
                }
            }

            // Null entries are left out here, but entries without a prefab still take part under
            // their display name; names that resolve to empty are dropped by FindDuplicates.
            // Duplicate placeable names are only a warning, unlike duplicate image target names.
            foreach (string duplicate in FindDuplicates(
                         placeables.Where(p => p != null).Select(p => p.ResolvedName)))
            {
                yield return Warning(
                    $"More than one placeable is called '{duplicate}'. HUD buttons will look the same.");
            }
        }

        static IEnumerable<ConfigIssue> ValidateImageTargets(IReadOnlyList<ImageTargetItem> targets)
        {
            for (int i = 0; i < targets.Count; i++)
            {
                ImageTargetItem item = targets[i];
                string label = $"Image target #{i + 1}";

                if (item == null || item.Texture == null)
                {
                    yield return Error($"{label} has no image.");
                    continue;
                }

                // The zero and large-width checks exclude each other through else-if, while the
                // content check below runs in every case.
                if (item.WidthMeters <= 0f)
                {
                    yield return Error(
                        $"{label} '{item.ResolvedName}' must have a printed width above 0 meters.");
                }
                else if (item.WidthMeters >= LargeImageWidthMeters)
                {
                    yield return Warning(
                        $"{label} '{item.ResolvedName}' is set to {item.WidthMeters:0.##} m wide. " +
                        "Enter the real printed width (A4 is about 0.21 m).");
                }

                // A target must show something. It is an error when it has no prefab, an info
                // label whose title and body are both blank, and neither video nor audio.
                if (item.Prefab == null && !item.Info.HasContent && !item.Media.HasAny)
                {
                    yield return Error(
                        $"{label} '{item.ResolvedName}' needs a prefab, an info label, a video or a sound.");
                }
            }

            // Targets without a texture are left out because they already got the 'no image'
            // error. Duplicates here are errors, not warnings.
            foreach (string duplicate in FindDuplicates(
                         targets.Where(t => t != null && t.Texture != null).Select(t => t.ResolvedName)))
            {
                yield return Error(
                    $"More than one image target is called '{duplicate}'. Names must be unique.");
            }

            foreach (ConfigIssue issue in ValidateRoute(targets))
            {
                yield return issue;
            }
        }

        /// <summary>
        /// Only non-null targets with Order above 0 count as stops, sorted by Order. Targets
        /// without a texture are not filtered out here.
        /// </summary>
        static IEnumerable<ConfigIssue> ValidateRoute(IReadOnlyList<ImageTargetItem> targets)
        {
            var stops = targets.Where(t => t != null && t.RouteStop.IsStop)
                .OrderBy(t => t.RouteStop.Order).ToList();

            // Each repeated number is reported once: two stops numbered 2 give a single error for
            // 2.
            foreach (int duplicate in stops.GroupBy(t => t.RouteStop.Order)
                         .Where(g => g.Count() > 1).Select(g => g.Key))
            {
                yield return Error(
                    $"More than one route stop has the number {duplicate}. Give every stop its own number.");
            }

            // The loop stops one short of the end, so the highest-numbered stop needs no
            // directions. With stops 1, 2 and 3, only 1 and 2 are checked.
            for (int i = 0; i < stops.Count - 1; i++)
            {
                if (!stops[i].RouteStop.HasDirections)
                {
                    yield return Warning(
                        $"Route stop {stops[i].RouteStop.Order} '{stops[i].ResolvedName}' does not say " +
                        "how to get to the next stop (Next Hint or Arrow).");
                }
            }
        }

        static IEnumerable<ConfigIssue> ValidateLimits(int maxPlacedObjects, Vector2 scaleLimits)
        {
            if (maxPlacedObjects < 1)
            {
                yield return Error("Max placed objects must be at least 1.");
            }

            // x is the minimum and y the maximum scale: (0.5, 3) and (1, 1) pass, while (2, 1) or
            // (0, 1) fail.
            if (scaleLimits.x <= 0f || scaleLimits.y <= 0f || scaleLimits.x > scaleLimits.y)
            {
                yield return Error("Scale limits must be positive and min must not be larger than max.");
            }
        }

        /// <summary>
        /// Null and empty names are ignored. Each repeated name is returned once however often it
        /// appears, compared case-sensitively, so 'Cube' and 'cube' are not duplicates.
        /// </summary>
        static IEnumerable<string> FindDuplicates(IEnumerable<string> names)
        {
            return names
                .Where(name => !string.IsNullOrEmpty(name))
                .GroupBy(name => name)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key);
        }

        static ConfigIssue Error(string message)
        {
            return new ConfigIssue(IssueSeverity.Error, message);
        }

        static ConfigIssue Warning(string message)
        {
            return new ConfigIssue(IssueSeverity.Warning, message);
        }
    }
}
