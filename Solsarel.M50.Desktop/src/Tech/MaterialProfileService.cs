/*
 * Stores material profiles and their category links through two repositories, and wraps search
 * results with favorite flags. Each profile is tied to a category through a
 * MaterialProfileCategory link row that holds both the profile's and the category's Id and Guid.
 * Category details are then fetched from the category service using that link. Text-based matching
 * loads the whole profile table and filters in memory. Deleting one profile removes its link
 * first, and setting a category either updates the existing link or inserts a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Solsarel.Core;
using Solsarel.Data;
using Solsarel.Domain;
using Solsarel.Domain.Common;
using LinqToDB;

namespace Solsarel.M50.Desktop.Tech
{
    public class MaterialProfileService : IMaterialProfileService
    {
        private readonly IRepository<MaterialProfileEntity> _materialProfileRepository;
        private readonly IRepository<MaterialProfileCategory> _materialProfileCategoryRepository;
        private readonly ICategoryService _categoryService;
        private readonly IFavoriteService _favoriteService;

        public MaterialProfileService(IRepository<MaterialProfileEntity> materialRepository, IRepository<MaterialProfileCategory> materialCategoryRepository,
            ICategoryService categoryService, IFavoriteService favoriteService)
        {
            _materialProfileRepository = materialRepository;
            _materialProfileCategoryRepository = materialCategoryRepository;
            _categoryService = categoryService;
            _favoriteService = favoriteService;
        }

        #region MaterialProfileEntity CRUD

        /// <summary>
        /// The row found by Id is accepted only when its Guid also equals the given one; otherwise
        /// the Guid alone decides. So a row found as Id 7 but carrying a different Guid is ignored,
        /// and the profile with the requested Guid is returned, or null if none has it.
        /// </summary>
        public async Task<MaterialProfileEntity?> GetMaterialProfileByIdAsync(int id, Guid guid)
        {
            var materialProfile = await _materialProfileRepository.Table.FirstOrDefaultAsync(x => x.Id == id);
            if (materialProfile == null || materialProfile.Guid != guid)
            {
                materialProfile = await GetMaterialProfileByGuidAsync(guid);
            }
            return materialProfile;
        }

        public async Task<MaterialProfileEntity?> GetMaterialProfileByGuidAsync(Guid guid)
        {
            return await _materialProfileRepository.Table.FirstOrDefaultAsync(x => x.Guid == guid);
        }

        /// <summary>
        /// Matches a profile by encoded profile and category path together, both trimmed and
        /// compared ignoring case; a null or whitespace argument returns null without querying.
        /// </summary>
        public async Task<MaterialProfileEntity?> GetMaterialProfileByNaturalKeyAsync(string? categoryPath, string encodedProfile)
        {
            if (string.IsNullOrWhiteSpace(categoryPath) || string.IsNullOrWhiteSpace(encodedProfile))
            {
                return null;
            }

            // Profiles are scanned in the order the table returns them, and the first whose
            // encoded profile and category path both match is returned.
            var profiles = await _materialProfileRepository.Table.ToListAsync();
            foreach (var profile in profiles)
            {
                if (string.Equals(
                    profile.EncodedProfile?.Trim(),
                    encodedProfile.Trim(),
                    StringComparison.OrdinalIgnoreCase))
                {
                    // The category is resolved only for profiles whose encoded profile already
                    // matches, since each resolution runs further link and category lookups.
                    var matchingCategory = await GetMaterialProfileCategoryAsync(profile);
                    if (matchingCategory != null
                        && string.Equals(
                            matchingCategory.Path?.Trim(),
                            categoryPath.Trim(),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return profile;
                    }
                }
            }

            return null;
        }

        public async Task InsertMaterialProfileAsync(MaterialProfileEntity material)
        {
            await _materialProfileRepository.InsertAsync(material);
        }

        public async Task UpdateMaterialProfileAsync(MaterialProfileEntity material)
        {
            await _materialProfileRepository.UpdateAsync(material);
        }

        public async Task DeleteMaterialProfileAsync(MaterialProfileEntity material)
        {
            // The link row found for this profile is deleted before the profile row; when no link
            // is found, only the profile is deleted.
            var toRemove = await GetMaterialProfileCategoryEntityAsync(material);
            if (toRemove != null)
            {
                await _materialProfileCategoryRepository.DeleteAsync(toRemove);
            }
            await _materialProfileRepository.DeleteAsync(material);
        }
        public async Task<IList<MaterialProfileEntity>> GetAllMaterialProfilesAsync()
        {
            return await _materialProfileRepository.Table.ToListAsync();
        }

        public async Task<IList<MaterialProfileCategory>> GetAllMaterialProfileCategoriesAsync()
        {
            return await _materialProfileCategoryRepository.Table.ToListAsync();
        }

        /// <summary>
        /// Only profile rows are deleted here; their category links stay in the link table.
        /// </summary>
        public async Task DeleteMaterialProfilesAsync(IList<MaterialProfileEntity> materials)
        {
            await _materialProfileRepository.DeleteAsync(materials);
        }

        /// <summary>
        /// A null or whitespace filter matches everything. Otherwise a profile is kept when its
        /// description and encoded profile contain the given texts, ignoring case, and a null field
        /// never matches a non-empty filter.
        /// </summary>
        public async Task<IList<FavoriteEntity<MaterialProfileEntity>>> SearchMaterialProfilesAsync(string? description = null, string? profile = null,
            bool favoritesOnly = false)
        {
            var materialProfiles = await _materialProfileRepository.Table.ToListAsync().ConfigureAwait(false);
            var filtered = materialProfiles.Where(m => string.IsNullOrWhiteSpace(description) || m.Description?.Contains(description, StringComparison.OrdinalIgnoreCase) == true)
                                        .Where(m => string.IsNullOrWhiteSpace(profile) || m.EncodedProfile?.Contains(profile, StringComparison.OrdinalIgnoreCase) == true)
                                        .ToList();
            var result = new List<FavoriteEntity<MaterialProfileEntity>>(filtered.Count);
            foreach (var item in filtered)
            {
                // The favorite service is called once per filtered profile. With favoritesOnly,
                // non-favorites are dropped after this check, so the result can be shorter than
                // the filtered count that sizes it.
                var isFavorite = await _favoriteService.IsFavoriteAsync(item).ConfigureAwait(false);
                if (!favoritesOnly || isFavorite)
                    result.Add(new FavoriteEntity<MaterialProfileEntity>(item, isFavorite));
            }
            return (IList<FavoriteEntity<MaterialProfileEntity>>)result;
        }

        #endregion

        #region MaterialProfile Category

        /// <summary>
        /// Returns null when the profile has no category link; otherwise the category is resolved
        /// from the link's category Id and Guid.
        /// </summary>
        public async Task<Category?> GetMaterialProfileCategoryAsync(MaterialProfileEntity materialProfile)
        {
            var mc = await GetMaterialProfileCategoryEntityAsync(materialProfile);
            if (mc == null)
            {
                return null;
            }
            return await _categoryService.GetCategoryByIdAsync(mc.CategoryId, mc.CategoryGuid);
        }

        /// <summary>
        /// The link found by profile Id is kept only if its profile Guid matches. Otherwise the
        /// link carrying the profile's Guid is used, and null means neither query found one.
        /// </summary>
        private async Task<MaterialProfileCategory?> GetMaterialProfileCategoryEntityAsync(MaterialProfileEntity m)
        {
            var mc = await _materialProfileCategoryRepository.Table.Where(x => x.MaterialProfileId == m.Id).FirstOrDefaultAsync();
            if (mc == null || mc.MaterialProfileGuid != m.Guid)
            {
                mc = await _materialProfileCategoryRepository.Table.Where(x => x.MaterialProfileGuid == m.Guid).FirstOrDefaultAsync();
            }

            return mc;
        }

        /// <summary>
        /// A null category means the root "Profile" category, matched by exact, case-sensitive
        /// path; if none exists an exception is thrown before anything is written.
        /// </summary>
        public async Task SetMaterialProfileCategoryAsync(MaterialProfileEntity m, Category? category)
        {
            if (category == null)
            {
                // The root and its children are fetched, and only the entry whose path is exactly
                // "Profile" is taken.
                var matRootCategory = await _categoryService.GetCategoryAndChildrenAsync("Profile");
                category = matRootCategory.FirstOrDefault(x => string.Equals(x.Path, "Profile", StringComparison.Ordinal));
                if (category == null)
                {
                    throw new Exception("Profile root category not found!");
                }
            }

            var mc = await GetMaterialProfileCategoryEntityAsync(m);
            // A new link stores the profile's current Id and Guid so later lookups can find it by
            // either; an existing link keeps its profile keys and only its category keys change.
            if (mc == null)
            {
                mc = new MaterialProfileCategory()
                {
                    MaterialProfileId = m.Id,
                    MaterialProfileGuid = m.Guid,
                    CategoryId = category.Id,
                    CategoryGuid = category.Guid
                };
                await _materialProfileCategoryRepository.InsertAsync(mc);
            }
            else
            {
                mc.CategoryId = category.Id;
                mc.CategoryGuid = category.Guid;
                await _materialProfileCategoryRepository.UpdateAsync(mc);
            }
        }
        /// <summary>
        /// Favorite state is read and written only through the favorite service; this class holds
        /// no favorite data itself.
        /// </summary>
        public async Task<bool> GetMaterialProfileIsFavorite(MaterialProfileEntity materialProfile)
        {
            return await _favoriteService.IsFavoriteAsync(materialProfile);
        }

        public async Task SetMaterialProfileIsFavorite(MaterialProfileEntity materialProfile, bool isFavorite)
        {
            await _favoriteService.SetFavoriteAsync(materialProfile, isFavorite);
        }

        #endregion
    }
}
