/*
 * Entity gives stored records an integer Id, a Guid and a modification time. FavoriteEntity pairs
 * one with a favorite flag, and its two-argument constructor satisfies the required Entity
 * property.
 */
using System;
using System.Reflection.Metadata;

namespace Solsarel.Core;

public abstract class Entity
{
    public int Id { get; set; }

    public Guid Guid { get; set; }

    public DateTime LastModified { get; set; }
}

public class FavoriteEntity<T> where T : Entity
{
    public FavoriteEntity()
    {
    }

    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public FavoriteEntity(T entity, bool isFavorite)
    {
        Entity = entity;
        IsFavorite = isFavorite;
    }

    public required T Entity { get; set; }

    public bool IsFavorite { get; set; }
}
