/*
 * Stores categories through a repository, where each category's Path uses "/" separators to place
 * it in a tree. Lookups go by Id with a Guid check, by Guid, or by exact Path. Subtree and parent
 * queries work only on path strings: children are found by prefix and the parent by cutting the
 * last segment, not through a parent key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Solsarel.Data;
using Solsarel.Domain.Common;
using LinqToDB;

namespace Solsarel.M50.Desktop.Tech
{
    /// <summary>
    /// Stores categories, addressed by "/"-separated paths. Deleting a category removes its link
    /// rows through the cascading foreign keys.
    /// </summary>
    public class CategoryService : ICategoryService
    {
        private readonly IRepository<Category> _categoryRepository;

        public CategoryService(IRepository<Category> categoryRepository)
        {
            _categoryRepository = categoryRepository;
        }

        /// <summary>
        /// Falls back to a Guid lookup when no row has the Id or that row's Guid differs, so an Id
        /// pointing at another category is not trusted; the result is null only when both lookups
        /// fail.
        /// </summary>
        public async Task<Category?> GetCategoryByIdAsync(int id, Guid guid)
        {
            // As for materials, an Id match counts only when the Guid agrees.
            var category = await _categoryRepository.Table.FirstOrDefaultAsync(x => x.Id == id);
            if (category == null || category.Guid != guid)
            {
                category = await GetCategoryByGuidAsync(guid);
            }
            return category;
        }

        public async Task<Category?> GetCategoryByGuidAsync(Guid guid)
        {
            return await _categoryRepository.Table.FirstOrDefaultAsync(x => x.Guid == guid);
        }

        public async Task InsertCategoryAsync(Category category)
        {
            await _categoryRepository.InsertAsync(category);
        }

        public async Task UpdateCategoryAsync(Category category)
        {
            await _categoryRepository.UpdateAsync(category);
        }

        /// <summary>
        /// Each update is awaited before the next starts; an exception stops the loop before the
        /// remaining categories.
        /// </summary>
        public async Task UpdateCategoriesAsync(IList<Category> categories)
        {
            foreach (var category in categories)
            {
                await _categoryRepository.UpdateAsync(category);
            }
        }

        public async Task DeleteCategoryAsync(Category category)
        {
            await _categoryRepository.DeleteAsync(category);
        }

        public async Task<IList<Category>> GetCategoryAndChildrenAsync(string category)
        {
            // The trailing "/" stops a sibling such as "Steels" from matching "Steel": the query
            // returns "Steel" itself plus every path starting "Steel/", at any depth.
            var childPrefix = category + "/";
            return await _categoryRepository.Table
                .Where(x => x.Path == category || x.Path.StartsWith(childPrefix))
                .ToListAsync();
        }

        public async Task<Category?> GetCategoryByPathAsync(string path)
        {
            return await _categoryRepository.Table.FirstOrDefaultAsync(x => x.Path == path);
        }

        public async Task<Category?> GetCategoryParent(Category category)
        {
            // A root category has no "/" and so no parent.
            var separator = category.Path.TrimEnd('/').LastIndexOf('/');
            return separator < 0 ? null : await GetCategoryByPathAsync(category.Path.Substring(0, separator));
        }
    }
}
