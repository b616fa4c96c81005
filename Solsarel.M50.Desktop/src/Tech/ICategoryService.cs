/*
 * Declares asynchronous persistence for categories, addressed by id plus guid, by guid, or by a
 * string path. They form a hierarchy that is read through GetCategoryParent and
 * GetCategoryAndChildrenAsync. UpdateCategoriesAsync saves a whole list in one call.
 */
using Solsarel.Core;
using Solsarel.Data;
using Solsarel.Domain.Common;

namespace Solsarel.M50.Desktop.Tech
{
    public interface ICategoryService
    {
        public Task<Category?> GetCategoryByIdAsync(int id, Guid guid);
        public Task<Category?> GetCategoryByGuidAsync(Guid guid);

        public Task InsertCategoryAsync(Category category);
        public Task UpdateCategoryAsync(Category category);
        public Task UpdateCategoriesAsync(IList<Category> categories);
        public Task DeleteCategoryAsync(Category category);

        public Task<IList<Category>> GetCategoryAndChildrenAsync(string category);
        public Task<Category?> GetCategoryByPathAsync(string path);
        public Task<Category?> GetCategoryParent(Category category);
    }
}
