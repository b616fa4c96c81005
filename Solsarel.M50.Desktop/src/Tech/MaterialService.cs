/*
 * Manages materials and the link rows that place each material in a category, reading and writing
 * both through repositories and resolving category details through the category service. Records
 * are found by Id first, and by Guid when the Id row is missing or carries another Guid; link rows
 * follow the same rule. Name matching and search pull the full material table into memory before
 * filtering. Search results are paired with favorite flags from the favorite service.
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
    public class MaterialService : IMaterialService
    {
        private readonly IRepository<Material> _materialRepository;
        private readonly IRepository<MaterialCategory> _materialCategoryRepository;
        private readonly ICategoryService _categoryService;
        private readonly IFavoriteService _favoriteService;

        public MaterialService(IRepository<Material> materialRepository, IRepository<MaterialCategory> materialCategoryRepository,
            ICategoryService categoryService, IFavoriteService favoriteService)
        {
            _materialRepository = materialRepository;
            _materialCategoryRepository = materialCategoryRepository;
            _categoryService = categoryService;
            _favoriteService = favoriteService;
        }

        #region Material CRUD

        /// <summary>
        /// Returns the row with this Id only when its Guid agrees; in every other case the result
        /// is the row with the Guid, or null.
        /// </summary>
        public async Task<Material?> GetMaterialByIdAsync(int id, Guid guid)
        {
            var material = await _materialRepository.Table.FirstOrDefaultAsync(x => x.Id == id);
            if (material == null || material.Guid != guid)
            {
                material = await GetMaterialByGuidAsync(guid);
            }
            return material;
        }

        public async Task<Material?> GetMaterialByGuidAsync(Guid guid)
        {
            return await _materialRepository.Table.FirstOrDefaultAsync(x => x.Guid == guid);
        }

        /// <summary>
        /// Finds a material by name plus category path, both trimmed and compared ignoring case; a
        /// blank or null argument yields null before any query runs.
        /// </summary>
        public async Task<Material?> GetMaterialByNaturalKeyAsync(string? categoryPath, string name)
        {
            if (string.IsNullOrWhiteSpace(categoryPath) || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // The first material with both a matching name and a matching category path wins; a
            // name match whose category is missing or differs is skipped.
            var materials = await _materialRepository.Table.ToListAsync();
            foreach (var material in materials)
            {
                if (string.Equals(
                    material.Name?.Trim(),
                    name.Trim(),
                    StringComparison.OrdinalIgnoreCase))
                {
                    var matchingCategory = await GetMaterialCategoryAsync(material);
                    if (matchingCategory != null
                        && string.Equals(
                            matchingCategory.Path?.Trim(),
                            categoryPath.Trim(),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return material;
                    }
                }
            }

            return null;
        }

        public async Task InsertMaterialAsync(Material material)
        {
            await _materialRepository.InsertAsync(material);
        }

        public async Task UpdateMaterialAsync(Material material)
        {
            await _materialRepository.UpdateAsync(material);
        }

        public async Task DeleteMaterialAsync(Material material)
        {
            // The link row found for this material is deleted before the material row; when none
            // is found, only the material is deleted.
            var toRemove = await GetMaterialCategoryEntityAsync(material);
            if (toRemove != null)
            {
                await _materialCategoryRepository.DeleteAsync(toRemove);
            }
            await _materialRepository.DeleteAsync(material);
        }
        public async Task<IList<Material>> GetAllMaterialsAsync()
        {
            return await _materialRepository.Table.ToListAsync();
        }

        public async Task<IList<MaterialCategory>> GetAllMaterialCategoriesAsync()
        {
            return await _materialCategoryRepository.Table.ToListAsync();
        }

        /// <summary>
        /// Deletes only material rows; any category links for them stay in the link table.
        /// </summary>
        public async Task DeleteMaterialsAsync(IList<Material> materials)
        {
            await _materialRepository.DeleteAsync(materials);
        }
        /// <summary>
        /// A blank or null name keeps every material; otherwise Name must contain it ignoring case,
        /// so "steel" matches "Stainless Steel 304". Each kept material then costs one favorite
        /// lookup, and favoritesOnly drops those that are not favorites.
        /// </summary>
        public async Task<IList<FavoriteEntity<Material>>> SearchMaterialsAsync(string? name = null, bool favoritesOnly = false)
        {
            var materials = await _materialRepository.Table.ToListAsync().ConfigureAwait(false);
            var filtered = materials.Where(m => string.IsNullOrWhiteSpace(name) || m.Name?.Contains(name, StringComparison.OrdinalIgnoreCase) == true)
                                    .ToList();
            var result = new List<FavoriteEntity<Material>>(filtered.Count);
            foreach (var item in filtered)
            {
                var isFavorite = await _favoriteService.IsFavoriteAsync(item).ConfigureAwait(false);
                if (!favoritesOnly || isFavorite)
                    result.Add(new FavoriteEntity<Material>(item, isFavorite));
            }
            return (IList<FavoriteEntity<Material>>)result;
        }

        #endregion

        #region Material Category

        /// <summary>
        /// Null when no link exists for the material; otherwise the category service resolves the
        /// link's category by Id and Guid.
        /// </summary>
        public async Task<Category?> GetMaterialCategoryAsync(Material material)
        {
            var materialCategory = await GetMaterialCategoryEntityAsync(material);
            if (materialCategory == null)
            {
                return null;
            }
            return await _categoryService.GetCategoryByIdAsync(materialCategory.CategoryId, materialCategory.CategoryGuid);
        }

        /// <summary>
        /// The link found by material Id is used only when its material Guid also matches. Failing
        /// that, the link is searched by material Guid, and null means neither query found one.
        /// </summary>
        private async Task<MaterialCategory?> GetMaterialCategoryEntityAsync(Material m)
        {
            var materialCategory = await _materialCategoryRepository.Table.Where(x => x.MaterialId == m.Id).FirstOrDefaultAsync();
            if (materialCategory == null || materialCategory.MaterialGuid != m.Guid)
            {
                materialCategory = await _materialCategoryRepository.Table.Where(x => x.MaterialGuid == m.Guid).FirstOrDefaultAsync();
            }

            return materialCategory;
        }

        public async Task SetMaterialCategoryAsync(Material m, Category? category)
        {
            // A null category falls back to the root "Material" category, picked by exact,
            // case-sensitive path from the root and its children. If it is absent, an exception is
            // thrown and no link is written.
            if (category == null)
            {
                var matRootCategory = await _categoryService.GetCategoryAndChildrenAsync("Material");
                category = matRootCategory.FirstOrDefault(x => string.Equals(x.Path, "Material", StringComparison.Ordinal));
                if (category == null)
                {
                    throw new Exception("Material root category not found!");
                }
            }

            var materialCategory = await GetMaterialCategoryEntityAsync(m);
            // New links store the material's Id and Guid alongside the category's; existing links
            // are updated in place with only the category Id and Guid changed.
            if (materialCategory == null)
            {
                var materialCategoryModel = new MaterialCategory()
                {
                    MaterialId = m.Id,
                    MaterialGuid = m.Guid,
                    CategoryId = category.Id,
                    CategoryGuid = category.Guid
                };
                await _materialCategoryRepository.InsertAsync(materialCategoryModel);
            }
            else
            {
                materialCategory.CategoryId = category.Id;
                materialCategory.CategoryGuid = category.Guid;
                await _materialCategoryRepository.UpdateAsync(materialCategory);
            }
        }
        public async Task<bool> GetMaterialIsFavorite(Material material)
        {
            return await _favoriteService.IsFavoriteAsync(material);
        }

        public async Task SetMaterialIsFavorite(Material material, bool isFavorite)
        {
            await _favoriteService.SetFavoriteAsync(material, isFavorite);
        }

        #endregion
    }
}
