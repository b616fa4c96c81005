using System.Linq;
using DynamicData;

namespace Solsarel.Core.Unique
{
    public partial class InMemoryUniqueEntityRepository<T>
    {
        /// <summary>
        /// Replaces the entity with the same id, or adds it, and returns its id. The id counter is
        /// moved past the id so later new entities never take it.
        /// </summary>
        protected int AddOrUpdate(T entity)
        {
            var existing = EntityList.Items.FirstOrDefault(x => x.Id == entity.Id);
            if (existing != null)
            {
                EntityList.Replace(existing, entity);
            }
            else
            {
                EntityList.Add(entity);
            }

            lock (EntityList)
            {
                if (entity.Id >= idCounter_)
                {
                    SetIdCounter(entity.Id + 1);
                }
            }

            return entity.Id;
        }
    }
}
