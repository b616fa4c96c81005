/*
 * Declares asynchronous persistence for materials, shaped like the material profile contract:
 * lookup by id plus guid, by guid, or by category path plus name. It also covers saving, category
 * assignment, a favorite flag, and search results that carry favorite state.
 */
using Solsarel.Core;
using Solsarel.Data;
using Solsarel.Domain.Common;

namespace Solsarel.M50.Desktop.Tech
{
    // Provides persistence methods for materials.
    public interface IMaterialService
    {
        Task<Material?> GetMaterialByIdAsync(int id, Guid guid);
        Task<Material?> GetMaterialByGuidAsync(Guid guid);
        Task<Material?> GetMaterialByNaturalKeyAsync(string categoryPath, string name);

        Task InsertMaterialAsync(Material material);
        Task UpdateMaterialAsync(Material material);
        Task DeleteMaterialAsync(Material material);

        Task<IList<Material>> GetAllMaterialsAsync();
        Task<Category?> GetMaterialCategoryAsync(Material material);
        Task<IList<MaterialCategory>> GetAllMaterialCategoriesAsync();
        /// <summary>
        /// Unlike the die set and profile searches, the name filter here is required; only
        /// favoritesOnly has a default.
        /// </summary>
        Task<IList<FavoriteEntity<Material>>> SearchMaterialsAsync(string name, bool favoritesOnly = false);
        Task SetMaterialCategoryAsync(Material m, Category category);

        Task<bool> GetMaterialIsFavorite(Material material);
        Task SetMaterialIsFavorite(Material material, bool isFavorite);
    }
}
