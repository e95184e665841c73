using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor;

namespace Unbroken.ValtaLor
{
    /// <summary>
    /// Manages the game badges, their active state and their images.
    /// </summary>
    public static class BadgeManager
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<IGameBadge, bool> badges = new System.Collections.Concurrent.ConcurrentDictionary<IGameBadge, bool>();

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<IGameBadge, System.Drawing.Image> images = new System.Collections.Concurrent.ConcurrentDictionary<IGameBadge, System.Drawing.Image>();

        /// <summary>
        /// Adds a badge to the list of application-wide badges.
        /// </summary>
        /// <param name="badge">The badge to add.</param>
        public static void AddBadge(IGameBadge badge, bool isActive = false)
        {
            // Skips badges with a missing or blank id, and any badge whose id is already
            // registered, even if it is a different instance. Duplicates are ignored without
            // raising anything.
            if (string.IsNullOrWhiteSpace(badge?.UniqueId) ||
                badges.Any(pair => pair.Key.UniqueId == badge.UniqueId) ||
                !badges.TryAdd(badge, isActive))
            {
                return;
            }

            // Records registration order, so the third badge added gets Index 2. ActiveBadges and
            // AllBadges sort by this value.
            badge.Index = badges.Count - 1;

            var imageFolder = Path.Combine(NamingHelper.RootFolder, "Images", "Badges");

            if (!Directory.Exists(imageFolder))
            {
                Directory.CreateDirectory(imageFolder);
            }

            var filename = Path.Combine(imageFolder, $"{badge.UniqueId}.png");

            if (File.Exists(filename))
            {
                try
                {
                    images.TryAdd(badge, System.Drawing.Image.FromFile(filename));
                }
                catch
                {
                    // An unreadable image file falls back to the default icon and is left on disk.
                    images.TryAdd(badge, badge.DefaultIcon);
                }
            }
            else
            {
                // Seeds the folder with the default icon so the file exists to be replaced. Later
                // runs load that file instead.
                badge.DefaultIcon.Save(filename);
                images.TryAdd(badge, badge.DefaultIcon);
            }

            if (isActive)
            {
                // A badge registered as inactive raises no event.
                OnBadgeToggled?.Invoke(badge, true);
            }
        }

        /// <summary>
        /// Invoked when a badge is toggled.
        /// </summary>
        public static event Action<IGameBadge, bool>? OnBadgeToggled;

        /// <summary>
        /// Gets a collection of all the active badges.
        /// </summary>
        public static IEnumerable<IGameBadge> ActiveBadges => badges
            .Where(x => x.Value)
            .Select(x => x.Key)
            .OrderBy(b => b.Index);

        /// <summary>
        /// Gets a collection of IDs of all active badges.
        /// </summary>
        public static IEnumerable<string> ActiveIds => ActiveBadges.Select(b => b.UniqueId);

        /// <summary>
        /// Gets a collection of all the badges and their active status.
        /// </summary>
        public static IReadOnlyCollection<KeyValuePair<IGameBadge, bool>> AllBadges => badges
            .OrderBy(x => x.Key.Index)
            .ToList();

        /// <summary>
        /// Toggles a badge between active and inactive.
        /// </summary>
        /// <param name="badge">The badge to toggle.</param>
        public static void ToggleBadge(IGameBadge? badge)
        {
            if (string.IsNullOrWhiteSpace(badge?.UniqueId))
            {
                return;
            }

            foreach (var b in badges)
            {
                // Matches by id rather than reference, so listeners get the registered instance.
                if (b.Key.UniqueId.Equals(badge.UniqueId))
                {
                    badges[b.Key] = !b.Value;
                    // b still holds the value read before the assignment above, so !b.Value is the
                    // new state that listeners receive.
                    OnBadgeToggled?.Invoke(b.Key, !b.Value);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the badge's image.
        /// </summary>
        /// <param name="badge">The badge to get the image for.</param>
        /// <returns>The badge's image.</returns>
        public static System.Drawing.Image GetImage(IGameBadge badge) => images[badge];
    }
}
