/*
 * Marks entities as favourites with Favorite rows matched on the entity's Guid. SetFavoriteAsync
 * inserts a row only when IsFavoriteAsync finds none, so repeated calls add nothing more, and
 * clearing deletes every row with that Guid. Lookups by Id fall back to Guid in the same way as
 * the other services.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Solsarel.Core;
using Solsarel.Data;
using Solsarel.Domain.Common;
using LinqToDB;

namespace Solsarel.M50.Desktop.Tech
{
    /// <summary>
    /// Keeps one Favorite row per favourite entity, identified by the entity's Guid.
    /// </summary>
    public class FavoriteService : IFavoriteService
    {
        private readonly IRepository<Favorite> _favoriteRepository;

        public FavoriteService(IRepository<Favorite> favoriteRepository)
        {
            _favoriteRepository = favoriteRepository;
        }

        /// <summary>
        /// An Id match whose Guid differs is dropped and the Guid is searched instead; null only
        /// when neither finds a row.
        /// </summary>
        public async Task<Favorite?> GetFavoriteByIdAsync(int id, Guid guid)
        {
            var favorite = await _favoriteRepository.Table.FirstOrDefaultAsync(x => x.Id == id);
            if (favorite == null || favorite.Guid != guid)
            {
                favorite = await GetFavoriteByGuidAsync(guid);
            }
            return favorite;
        }

        public async Task<Favorite?> GetFavoriteByGuidAsync(Guid guid)
        {
            return await _favoriteRepository.Table.FirstOrDefaultAsync(x => x.Guid == guid);
        }

        /// <summary>
        /// Returns the table itself, so callers add their own filters and the query runs in the
        /// database when enumerated.
        /// </summary>
        public IQueryable<Favorite> GetFavoritesQuery()
        {
            return _favoriteRepository.Table;
        }

        public async Task<bool> IsFavoriteAsync(Entity entity)
        {
            // Read into a local so the query expression captures a plain Guid rather than the
            // entity.
            var entityGuid = entity.Guid;
            return await _favoriteRepository.Table.AnyAsync(x => x.EntityGuid == entityGuid);
        }

        public async Task SetFavoriteAsync(Entity entity, bool isFavorite)
        {
            var entityGuid = entity.Guid;
            if (!isFavorite)
            {
                _favoriteRepository.Delete(x => x.EntityGuid == entityGuid);
                return;
            }

            // Inserting only when absent keeps one row per entity; EntityId is stored too, but
            // every check here uses EntityGuid alone.
            if (!await IsFavoriteAsync(entity))
            {
                await _favoriteRepository.InsertAsync(new Favorite { EntityId = entity.Id, EntityGuid = entityGuid });
            }
        }
    }
}
