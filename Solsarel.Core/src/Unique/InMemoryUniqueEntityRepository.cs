/*
 * Keeps entities in a DynamicData SourceList, exposes them as a read-only observable list, and
 * raises EntitiesChanged on each change to the list. New entities take ids from a counter guarded
 * by a lock on the list. AddCopy and AddUniqueDefault ask the entity for copies with that id and
 * rising sub-ids until the candidate no longer clashes with stored entities, then pass it to
 * AddOrUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicData;
namespace Solsarel.Core.Unique
{
    public partial class InMemoryUniqueEntityRepository<T> : IUniqueEntityRepository<T>, IUniqueEntityRepository where T : IUniqueEntity<T>, new()
	{
		protected SourceList<T> EntityList { get; private set; } = new SourceList<T>();

		public event EventHandler EntitiesChanged;

		private IObservableList<T> entities_;

		public IObservableList<T> Entities => entities_ ?? (entities_ = EntityList.AsObservableList());

        private int idCounter_ = 1;
        public InMemoryUniqueEntityRepository()
		{
			// Each change set published by the list raises EntitiesChanged once.
			EntityList.Connect().Subscribe(_ => EntitiesChanged?.Invoke(this, new EventArgs()));
		}

		public void NotifyEntitiesChanged()
		{
			EntitiesChanged?.Invoke(this, new EventArgs());
		}

		private void SetIdCounter(int value)
		{
			lock (EntityList)
			{
				idCounter_ = value;
			}
		}

		private int GetNextId()
		{
			int val = 1;
			lock (EntityList)
			{
				// The post-increment hands out the current value and advances the counter, so ids
				// start at 1 and each call gets a new one.
				val = idCounter_++;
			}
			return val;
		}

		public int Count => Entities.Count;

		/// <summary>
		/// A null entity returns -1. Otherwise an id is taken even when the entity is stored
		/// unchanged, and copies are tried only while the candidate equals a stored entity that
		/// could collide; the lazy Where is re-run on each check.
		/// </summary>
		public virtual int AddCopy(T entity)
		{
			if (entity == null)
			{
				return -1;
			}

			var existingEquivalents = EntityList.Items.Where(ei => ei.CouldCollide(entity));
			int newId = GetNextId();
			int startingSubEntityId = 1;
			T toAdd = entity;
			while (existingEquivalents.Contains(toAdd))
			{
				toAdd = entity.GetUniqueCopy(newId, startingSubEntityId++);
			}

			return AddOrUpdate(toAdd);
		}

		/// <summary>
		/// Each try copies a fresh default entity with the same id and the next sub-id, repeating
		/// while any stored entity could collide with it.
		/// </summary>
		public virtual int AddUniqueDefault()
		{
			int newId = GetNextId();
			int startingSubEntityId = 1;
			T toAdd;
			IEnumerable<T> existingEquivalents;
			do
			{
				var rawNew = new T();
				toAdd = rawNew.GetUniqueCopy(newId, startingSubEntityId++);
				existingEquivalents = EntityList.Items.Where(x => x.CouldCollide(toAdd));
			} while (existingEquivalents.Count() > 0);

			return AddOrUpdate(toAdd);
		}

		public T GetById(int id)
		{
			return Entities.Items.FirstOrDefault(x => x.Id == id);
		}

        public void Remove(T entity)
        {
            var er = EntityList.Items.FirstOrDefault(x => x.Id == entity.Id);
            if (er != null)
            {
                EntityList.Remove(er);
            }
        }

        public void RemoveById(int id)
		{
			var er = EntityList.Items.FirstOrDefault(x => x.Id == id);
			if (er != null)
			{
               EntityList.Remove(er);
            }
		}

        public void Clear()
        {
            EntityList.Clear();
        }

		public bool ValidateEntity(T entity)
		{
			// Uses Contains, so the result depends on T's equality rather than on the id.
			return EntityList.Items.Contains(entity);
		}

		public virtual IReadOnlyCollection<IUniqueEntityRepository> GetDependsOn()
		{
			return null;
		}
	}
}
