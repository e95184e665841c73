using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Unbroken.ValtaLor.LocalDb.DbModels;
using Unbroken.ValtaLor.LocalDb.Models;

namespace Unbroken.ValtaLor.LocalDb
{
	public static partial class GamesDb {

		public static async Task<string> GetValidPlatformNameAsync(string name, CancellationToken? cancelToken = null) {
			var clean = name.Trim();
			// Lookups use the scrape value of the name, so an alias can resolve before the tables
			// are searched.
			name = GetPlatformScrapeValueFunc(clean);
			var normalizedName = name.ToLowerInvariant();

			var context = LocalDbContextFactory.CreateReadOnlyContext();

			try {
				// Names are compared lowercased on both sides. The returned name is trimmed.
				var platform = await context.Platforms.FirstOrDefaultAsync(p => p.Name.ToLower() == normalizedName, cancelToken ?? CancellationToken.None);

				if (platform != null)
					return platform.Name.Trim();

				var alternateNames = await context.PlatformAlternateNames.Where(p => p.Alternate.ToLower() == normalizedName).Take(2).ToListAsync(cancelToken ?? CancellationToken.None);

				// An empty string means the platform is unknown. PlatformsMatchAsync relies on
				// this.
				if (alternateNames.Count == 0)
					return string.Empty;

				// When two alternate-name rows match, the name is ambiguous, so the alternate text
				// itself is returned instead of picking one platform. Take(2) only detects that
				// ambiguity without loading every row.
				return alternateNames.Count == 1 ? alternateNames[0].Name.Trim() : alternateNames[0].Alternate.Trim();
			}
			finally {
				// The context is disposed even when the query throws or is cancelled.
				await context.DisposeAsync();
			}
		}

		public static async Task<bool> PlatformsMatchAsync(string platform1, string platform2, bool convertScrapeAs = true, CancellationToken? cancelToken = null) {
			if (string.IsNullOrEmpty(platform1))
				return false;

			if (string.IsNullOrEmpty(platform2))
				return false;

			platform1 = platform1.Trim();
			platform2 = platform2.Trim();

			if (platform1.Length == 0 || platform2.Length == 0)
				return false;

			// An exact case-insensitive match avoids the two database lookups.
			if (platform1.Equals(platform2, StringComparison.OrdinalIgnoreCase))
				return true;

			string p1ValidName;
			string p2ScrapeName;
			// Without conversion, the resolved names are just the trimmed inputs, so only the
			// direct comparison applies.
			if (convertScrapeAs) {
				p1ValidName = await GetValidPlatformNameAsync(platform1);
				p2ScrapeName = await GetValidPlatformNameAsync(platform2);
			}
			else {
				p1ValidName = platform1;
				p2ScrapeName = platform2;
			}

			// Each raw name is compared with the other's resolved name, then the two resolved
			// names are compared. An empty resolved name means the lookup found nothing, so it
			// must not take part in a comparison.
			if (!string.IsNullOrWhiteSpace(p2ScrapeName) && platform1.Equals(p2ScrapeName, StringComparison.OrdinalIgnoreCase))
				return true;

			if (!string.IsNullOrWhiteSpace(p1ValidName) && platform2.Equals(p1ValidName, StringComparison.OrdinalIgnoreCase))
				return true;

			if (!string.IsNullOrWhiteSpace(p1ValidName) && !string.IsNullOrWhiteSpace(p2ScrapeName) && p1ValidName.Equals(p2ScrapeName, StringComparison.OrdinalIgnoreCase))
				return true;

			return false;
		}
	}
}
