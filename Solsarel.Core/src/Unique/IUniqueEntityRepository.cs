using System;
using System.Collections.Generic;
using DynamicData;

namespace Solsarel.Core.Unique
{
    /// <summary>
    /// An entity with an id that can be copied under a new id or a name made unique by an index.
    /// </summary>
    public interface IUniqueEntity<T>
    {
        int Id { get; }

        bool CouldCollide(T other);

        T GetUniqueCopy(int id, int subIndex);

        T GetCopyWithNewId(int id);
    }

    /// <summary>
    /// A store of unique entities, seen without their type.
    /// </summary>
    public interface IUniqueEntityRepository
    {
        event EventHandler EntitiesChanged;

        int Count { get; }

        int AddUniqueDefault();

        void RemoveById(int id);

        void Clear();

        /// <summary>
        /// The repositories whose entities this one refers to, or null.
        /// </summary>
        IReadOnlyCollection<IUniqueEntityRepository> GetDependsOn();
    }

    public interface IUniqueEntityRepository<T> : IUniqueEntityRepository where T : IUniqueEntity<T>
    {
        IObservableList<T> Entities { get; }

        int AddCopy(T entity);

        T GetById(int id);

        void Remove(T entity);

        bool ValidateEntity(T entity);
    }
}
