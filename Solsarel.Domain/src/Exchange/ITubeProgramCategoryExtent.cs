/*
 * Maps a tube program to its category, which may be null, and a category to its tube program
 * Guids.
 */
using System;
using System.Collections.Generic;

namespace Solsarel.Domain.Exchange
{
    public interface ITubeProgramCategoryExtent
    {
        Guid? GetTubeProgramCategory(Guid tubeProgramGuid);
        IReadOnlyCollection<Guid> GetTubeProgramGuidsForCategory(Guid categoryGuid);
    }
}
