/*
 * Declares asynchronous persistence for material profiles: lookup, insert, update, delete,
 * listing, category assignment and a favorite flag per profile. A profile's category is read and
 * set through separate calls, and all material profile categories can be listed at once. Search
 * returns each match wrapped with its favorite state.
 */
using Solsarel.Core;
using Solsarel.Data;
using Solsarel.Domain.Common;

namespace Solsarel.M50.Desktop.Tech
{
    // Provides persistence methods for material profiles.
    public interface IMaterialProfileService
    {
        Task<MaterialProfileEntity?> GetMaterialProfileByIdAsync(int id, Guid guid);
        Task<MaterialProfileEntity?> GetMaterialProfileByGuidAsync(Guid guid);
        /// <summary>
        /// Identifies a profile by its category path together with its encoded profile, not by id
        /// or guid.
        /// </summary>
        Task<MaterialProfileEntity?> GetMaterialProfileByNaturalKeyAsync(string categoryPath, string encodedProfile);

        Task InsertMaterialProfileAsync(MaterialProfileEntity materialProfile);
        Task UpdateMaterialProfileAsync(MaterialProfileEntity materialProfile);
        Task DeleteMaterialProfileAsync(MaterialProfileEntity materialProfile);

        Task<IList<MaterialProfileEntity>> GetAllMaterialProfilesAsync();
        Task<Category?> GetMaterialProfileCategoryAsync(MaterialProfileEntity materialProfile);
        Task<IList<MaterialProfileCategory>> GetAllMaterialProfileCategoriesAsync();
        /// <summary>
        /// Both text filters default to null and favoritesOnly to false.
        /// </summary>
        Task<IList<FavoriteEntity<MaterialProfileEntity>>> SearchMaterialProfilesAsync(string? description = null, string? profile = null, bool favoritesOnly = false);
        Task SetMaterialProfileCategoryAsync(MaterialProfileEntity m, Category category);

        Task<bool> GetMaterialProfileIsFavorite(MaterialProfileEntity materialProfile);
        Task SetMaterialProfileIsFavorite(MaterialProfileEntity materialProfile, bool isFavorite);
    }
}
