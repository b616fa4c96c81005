/*
 * Favorite records are fetched by id plus guid or by guid, exposed as a composable IQueryable, and
 * read or toggled for any Entity.
 */
using Solsarel.Core;
using Solsarel.Data;
using Solsarel.Domain.Common;

namespace Solsarel.M50.Desktop.Tech
{
    // Provides persistence methods for favorites.
    public interface IFavoriteService
    {
        Task<Favorite?> GetFavoriteByIdAsync(int id, Guid guid);
        Task<Favorite?> GetFavoriteByGuidAsync(Guid guid);

        IQueryable<Favorite> GetFavoritesQuery();
        Task<bool> IsFavoriteAsync(Entity entity);
        Task SetFavoriteAsync(Entity entity, bool isFavorite);
    }
}
