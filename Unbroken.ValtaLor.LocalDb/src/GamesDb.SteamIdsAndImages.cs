/*
 * Supplies the local games database's Steam mappings and per-game image selection. Each method
 * opens its own read-only context, and the context is disposed before the method returns. Image
 * selection loads all images for one game, then picks one region's images per image type, walking
 * region lists in order of preference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Unbroken.ValtaLor.LocalDb.DbModels;

namespace Unbroken.ValtaLor.LocalDb;

public static partial class GamesDb {

    /// <summary>
    /// Maps each game's DatabaseID to its SteamAppId, leaving out games without one; a null token
    /// means the query cannot be cancelled.
    /// </summary>
    public static async Task<Dictionary<int, int>> GetGameIdsToSteamAppIds(CancellationToken? cancelToken)
    {
      await using (LocalDbContext db = LocalDbContextFactory.CreateReadOnlyContext())
      {
        List<KeyValuePair<int, int>> list = await db.Games
          .Where(g => g.SteamAppId != null)
          .Select(g => new KeyValuePair<int, int>(g.DatabaseID, g.SteamAppId.Value))
          .ToListAsync(cancelToken ?? CancellationToken.None);
        Dictionary<int, int> dictionary = new Dictionary<int, int>();
        foreach (KeyValuePair<int, int> keyValuePair in list)
        {
          (int gameId, int steamAppId) = keyValuePair;
          // Indexer assignment rather than Add, so a repeated DatabaseID keeps its last pair
          // instead of throwing.
          dictionary[gameId] = steamAppId;
        }
        return dictionary;
      }
    }

    private static async Task<IEnumerable<DbGameImage>> GetImagesForGame(
      int valtaLorDbId,
      string region,
      CancellationToken? cancellationToken,
      IEnumerable<string> regionPriorities)
    {
      await using (LocalDbContext db = LocalDbContextFactory.CreateReadOnlyContext())
      {
        List<DbGameImage> gameImages = await db.GameImages
          .Where(i => i.DatabaseID == valtaLorDbId)
          .ToListAsync(cancellationToken ?? CancellationToken.None);

        // For example, "JP, USA,," becomes ["JP","USA"]. A null region gives an empty list.
        List<string> gameRegions = region?
          .Split(',')
          .Where(val => !string.IsNullOrWhiteSpace(val))
          .Select(val => val.Trim())
          .ToList() ?? new List<string>();

        List<string> orderedRegions = new List<string>();
        // Without priorities, only the game's own regions are tried here, and "World" is not
        // added.
        if (regionPriorities == null)
          orderedRegions = gameRegions.ToList();
        else
        {
          foreach (string priority in regionPriorities)
          {
            // IndexOf is case-sensitive. Removing the match keeps it from being appended again
            // below.
            int index = gameRegions.IndexOf(priority);
            if (index >= 0)
            {
              orderedRegions.Add(gameRegions[index]);
              gameRegions.RemoveAt(index);
            }
          }
          // With priorities ["USA","Europe"] and regions ["JP","USA"], the order becomes
          // ["USA","World","JP"].
          if (!orderedRegions.Contains("World"))
            orderedRegions.Add("World");
          orderedRegions.AddRange(gameRegions);
        }

        // An image type, once taken from some region, is never taken from a later one.
        HashSet<string> coveredTypes = new HashSet<string>();
        List<DbGameImage> selectedImages = new List<DbGameImage>();
        if (orderedRegions.Count > 0)
        {
          foreach (string imageRegion in orderedRegions)
          {
            // Types are marked covered only after the region is scanned, so several images of one
            // type from the same region are all kept.
            HashSet<string> regionTypes = new HashSet<string>();
            foreach (DbGameImage image in gameImages)
            {
              if ((!string.IsNullOrWhiteSpace(image.Region) ? image.Region : "World") == imageRegion && !coveredTypes.Contains(image.Type))
              {
                selectedImages.Add(image);
                regionTypes.Add(image.Type);
              }
            }
            foreach (string type in regionTypes)
              coveredTypes.Add(type);
          }
        }

        // Priority regions the game does not list still get a chance here, ahead of the fixed
        // fallback list.
        if (regionPriorities != null)
        {
          foreach (string imageRegion in regionPriorities)
          {
            HashSet<string> regionTypes = new HashSet<string>();
            foreach (DbGameImage image in gameImages)
            {
              if ((!string.IsNullOrWhiteSpace(image.Region) ? image.Region : "World") == imageRegion && !coveredTypes.Contains(image.Type))
              {
                regionTypes.Add(image.Type);
                selectedImages.Add(image);
              }
            }
            foreach (string type in regionTypes)
              coveredTypes.Add(type);
          }
        }

        // This set is not reset per region, but that is harmless because its types are merged into
        // coveredTypes anyway.
        HashSet<string> fallbackTypes = new HashSet<string>();
        foreach (string prioritizedRegion in GamesDb.prioritizedRegions)
        {
          foreach (DbGameImage image in gameImages)
          {
            if ((!string.IsNullOrWhiteSpace(image.Region) ? image.Region : "World") == prioritizedRegion && !coveredTypes.Contains(image.Type))
            {
              fallbackTypes.Add(image.Type);
              selectedImages.Add(image);
            }
          }
          foreach (string type in fallbackTypes)
            coveredTypes.Add(type);
        }

        // Images come out ordered by the region pass that selected them.
        return selectedImages;
      }
    }
}
