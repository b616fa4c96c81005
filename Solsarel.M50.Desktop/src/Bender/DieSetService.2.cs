/*
 * Stores and looks up die sets and the records tied to them (material-profile parameters, pressure
 * screw positions, spring-back entries), each through its own repository, with favorite flags kept
 * by the favorite service. Lookups that start from an Id fall back to the Guid when no row has
 * that Id or the row found carries a different Guid, so the Guid decides identity. Natural-key
 * lookup loads every die set and compares in memory. Search filters part number and profile in the
 * query, then filters radius and angle in memory, then tags each result with its favorite state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Solsarel.Core;
using Solsarel.Core.Extensions;
using Solsarel.Data;
using Solsarel.Domain.Bender;
using Solsarel.Domain.Common;
using Solsarel.Domain.Exchange.Tolerance;
using LinqToDB;
namespace Solsarel.M50.Desktop.Bender;

public class DieSetService : IDieSetService
{
    private readonly IRepository<DieSet> _dieSetRepository;
    private readonly IRepository<DieSetMaterialProfileParameters> _dieSetMaterialProfileParametersRepository;
    private readonly IRepository<SpringBackEntry> _springBackEntryRepository;
    private readonly IRepository<DieSetPressureScrewPosition> _dieSetPressureScrewPositionRepository;

    private readonly Tech.IFavoriteService _favoriteService;

    public DieSetService(IRepository<DieSet> dieSetRepository, IRepository<DieSetMaterialProfileParameters> dieSetMaterialProfileParametersRepository, IRepository<DieSetPressureScrewPosition> dieSetPressureScrewPositionRepository, IRepository<SpringBackEntry> springBackEntryRepository, Tech.IFavoriteService favoriteService)
    {
        _dieSetRepository = dieSetRepository;
        _dieSetMaterialProfileParametersRepository = dieSetMaterialProfileParametersRepository;
        _dieSetPressureScrewPositionRepository = dieSetPressureScrewPositionRepository;
        _springBackEntryRepository = springBackEntryRepository;
        _favoriteService = favoriteService;
    }


    /// <summary>
    /// An Id hit counts only if its Guid also matches; otherwise the Guid lookup runs with the same
    /// isFavorite flag. When isFavorite is true, a die set that exists but is not a favorite yields
    /// null.
    /// </summary>
    public async Task<DieSet> GetDieSetByIdAsync(int id, Guid guid, bool isFavorite = false)
    {
        var entity = await _dieSetRepository.Table.FirstOrDefaultAsync(x => x.Id == id);
        if (entity == null || entity.Guid != guid)
        {
            return await GetDieSetByGuidAsync(guid, isFavorite);
        }

        if (isFavorite && !await _favoriteService.IsFavoriteAsync(entity))
        {
            return null;
        }
        return entity;
    }

    /// <summary>
    /// Returns null both when no die set has the Guid and, with isFavorite set, when the one found
    /// is not a favorite.
    /// </summary>
    public async Task<DieSet> GetDieSetByGuidAsync(Guid guid, bool isFavorite = false)
    {
        var entity = await _dieSetRepository.Table.FirstOrDefaultAsync(x => x.Guid == guid);
        if (entity == null)
        {
            return null;
        }
        if (isFavorite && !await _favoriteService.IsFavoriteAsync(entity))
        {
            return null;
        }
        return entity;
    }

    /// <summary>
    /// Blank profile, unit or part number returns null without touching the database. Otherwise the
    /// whole table is loaded, because trimming and case-insensitive comparison happen in C#; the
    /// first die set in load order that matches wins.
    /// </summary>
    public async Task<DieSet?> GetDieSetByNaturalKeyAsync(string encodedProfile, string lengthUnitAbbreviation, double centerlineRadius, double angle, string partNumber)
    {
        if (string.IsNullOrWhiteSpace(encodedProfile) || string.IsNullOrWhiteSpace(lengthUnitAbbreviation) || string.IsNullOrWhiteSpace(partNumber))
        {
            return null;
        }

        var allDieSets = await _dieSetRepository.Table.ToListAsync();

        foreach (var dieSet in allDieSets)
        {
            // Stored values may be null; the null-conditional Trim then gives null, which never
            // equals the trimmed argument, so such rows are skipped.
            var profileMatch = string.Equals(dieSet.EncodedProfile?.Trim(), encodedProfile.Trim(), StringComparison.OrdinalIgnoreCase);
            if (!profileMatch)
            {
                continue;
            }

            var unitMatch = string.Equals(dieSet.LengthUnitAbbreviation?.Trim(), lengthUnitAbbreviation.Trim(), StringComparison.OrdinalIgnoreCase);
            if (!unitMatch)
            {
                continue;
            }

            // Profile and unit mismatches skip early, but part number, radius and angle must all
            // agree at once. The radius check takes a tolerance of 0.002 and 4 digits, and the
            // angle check takes a tolerance of 0.05.
            var partMatch = string.Equals(dieSet.PartNumber?.Trim(), partNumber.Trim(), StringComparison.OrdinalIgnoreCase);

            var radiusMatch = ToleranceMath.RoundAndFuzzyEqual(dieSet.CenterlineRadius, centerlineRadius, 0.002, 4);
            var angleMatch = ToleranceMath.AngularEqual(dieSet.Angle, angle, 0.05);
            if (partMatch && radiusMatch && angleMatch)
            {
                return dieSet;
            }
        }

        return null;
    }

    public async Task InsertDieSetAsync(DieSet dieSet)
    {
        await _dieSetRepository.InsertAsync(dieSet);
    }

    public async Task UpdateDieSetAsync(DieSet dieSet)
    {
        await _dieSetRepository.UpdateAsync(dieSet);
    }

    public async Task DeleteDieSetAsync(DieSet dieSet)
    {
        // The favorite is cleared before the row is deleted, so no favorite record is left
        // pointing at this die set.
        await _favoriteService.SetFavoriteAsync(dieSet, false);
        await _dieSetRepository.DeleteAsync(dieSet);
    }

    public async Task DeleteDieSetsAsync(IList<DieSet> dieSets)
    {
        // Favorites are not cleared for these die sets, unlike the single-item delete.
        await _dieSetRepository.DeleteAsync(dieSets);
    }

    public async Task<IList<FavoriteEntity<DieSet>>> SearchDieSetsAsync(
        string partNumber,
        string? profile = null,
        double? clr = null,
        double? angle = null,
        bool favoritesOnly = false)
    {
        var query = _dieSetRepository.Table;
        // Part number is a substring match, so an empty string keeps every die set. Profile, when
        // given, must equal the stored encoded profile exactly.
        query = query.Where(x => x.PartNumber.Contains(partNumber));

        if (profile != null)
        {
            query = query.Where(x => x.EncodedProfile == profile);
        }

        var dieSetList = await query.ToListAsync().ConfigureAwait(false);

        if (clr != null)
        {
            // The tolerance scales with the requested value, for example a requested radius of 10
            // gives a tolerance of 0.5. The angle filter below uses the same 5 percent rule.
            dieSetList = dieSetList.Where(dieSet => dieSet.CenterlineRadius.FuzzyEquals(clr.Value, clr.Value * 0.05)).ToList();
        }
        if (angle != null)
        {
            dieSetList = dieSetList.Where(dieSet => dieSet.Angle.FuzzyEquals(angle.Value, angle.Value * 0.05)).ToList();
        }

        // Favorites are limited to those whose entity type is the DieSet type name, then matched
        // to die sets by Guid.
        var favorites = (await _favoriteService.GetFavoritesAsync()).Where(x => x.EntityType == typeof(DieSet).Name);

        var dieSetFavoriteList = dieSetList.Select(dieSet => new FavoriteEntity<DieSet> { Entity = dieSet, IsFavorite = favorites.Any(f => f.EntityGuid == dieSet.Guid) }).ToList();
        // Filtering favorites after tagging lets the same list serve both the all-results and
        // favorites-only cases.
        if (favoritesOnly)
        {
            dieSetFavoriteList = dieSetFavoriteList.Where(d => d.IsFavorite).ToList();
        }
        return dieSetFavoriteList;
    }

    public async Task<IList<DieSet>> GetAllDieSetsAsync(bool isFavorite = false)
    {
        var query = _dieSetRepository.Table;
        if (isFavorite)
        {
            // This path matches die-set favourites on Id rather than Guid, so it can differ from the
            // Guid-based checks elsewhere.
            var dieSetTypeName = typeof(DieSet).Name;
            var favorites = _favoriteService.GetFavoritesQuery();
            query = query
                .Where(dieSet => favorites.Any(favorite => favorite.EntityType == dieSetTypeName && favorite.EntityId == dieSet.Id));
        }
        return await query.ToListAsync();
    }

    public async Task<bool> GetDieSetIsFavorite(DieSet dieSet)
    {
        return await _favoriteService.IsFavoriteAsync(dieSet);
    }

    public async Task SetDieSetIsFavoriteAsync(DieSet dieSet, bool isFavorite)
    {
        await _favoriteService.SetFavoriteAsync(dieSet, isFavorite);
    }

    public async Task<DieSetMaterialProfileParameters?> GetDieSetMaterialProfileParametersByGuidAsync(Guid guid)
    {
        // All rows with this Guid are fetched, and the first is returned, or null if there are
        // none.
        var entity = await _dieSetMaterialProfileParametersRepository.Table.Where(x => x.Guid == guid).ToListAsync();
        return entity.FirstOrDefault();
    }

    public async Task<DieSetMaterialProfileParameters?> GetDieSetMaterialProfileParametersByIdAsync(int id)
    {
        var entity = await _dieSetMaterialProfileParametersRepository.Table.Where(x => x.Id == id).ToListAsync();
        return entity.FirstOrDefault();
    }

    public async Task<DieSetPressureScrewPosition?> GetDieSetPressureScrewPositionAsync(DieSet dieSet)
    {
        var entity = await _dieSetPressureScrewPositionRepository.Table.FirstOrDefaultAsync(x => x.DieSetId == dieSet.Id);
        // Same Id-then-Guid fallback as die sets: a row found by die set Id is kept only if it
        // also carries the die set's Guid.
        if (entity == null || entity.DieSetGuid != dieSet.Guid)
        {
            return await _dieSetPressureScrewPositionRepository.Table.FirstOrDefaultAsync(x => x.DieSetGuid == dieSet.Guid);
        }
        return entity;
    }

    public async Task SetDieSetPressureScrewPositionAsync(DieSet dieSet, DieSetPressureScrewPosition dps)
    {
        // Decides between insert and update by looking up the die set's existing position with the
        // Id-then-Guid fallback.
        var entity = await GetDieSetPressureScrewPositionAsync(dieSet);
        if (entity == null)
        {
            // Only a new row is stamped with the die set's Id and Guid before insert.
            dps.DieSetId = dieSet.Id;
            dps.DieSetGuid = dieSet.Guid;
            await _dieSetPressureScrewPositionRepository.InsertAsync(dps);
        }
        else
        {
            // The row found above is not used here; dps itself is updated, so it must already
            // carry the stored row's key.
            await _dieSetPressureScrewPositionRepository.UpdateAsync(dps);
        }
    }

    private async Task<DieSetMaterialProfileParameters?> ResolveDieSetMaterialProfileParametersByGuids(Guid dieSetGuid, Guid materialGuid, Guid materialProfileGuid)
    {
        // Matching uses only the three Guids, not the Ids, so rows whose Ids differ are still
        // found.
        var entity = await _dieSetMaterialProfileParametersRepository.Table
            .Where(x =>
                x.MaterialGuid == materialGuid && x.DieSetGuid == dieSetGuid &&
                x.MaterialProfileGuid == materialProfileGuid
            ).FirstOrDefaultAsync();
        return entity;
    }


    /// <summary>
    /// Get-or-create: when no parameters row exists for this die set, material and profile, one is
    /// inserted and returned, so even a read can write to the database.
    /// </summary>
    public async Task<DieSetMaterialProfileParameters> GetDieSetMaterialProfileParametersAsync(DieSet dieSet, Material material, MaterialProfileEntity profile)
    {
        var entity = await ResolveDieSetMaterialProfileParametersByGuids(dieSet.Guid, material.Guid, profile.Guid);
        if (entity != null)
        {
            return entity;
        }
        // The new row records both Id and Guid of each parent, and takes its length unit from the
        // die set.
        var dsmpp = new DieSetMaterialProfileParameters
        {
            DieSetId = dieSet.Id,
            DieSetGuid = dieSet.Guid,
            MaterialId = material.Id,
            MaterialGuid = material.Guid,
            MaterialProfileId = profile.Id,
            MaterialProfileGuid = profile.Guid,
            LengthUnitAbbreviation = dieSet.LengthUnitAbbreviation
        };

        await _dieSetMaterialProfileParametersRepository.InsertAsync(dsmpp);
        return dsmpp;
    }

    public async Task UpdateDieSetMaterialProfileParametersAsync(DieSetMaterialProfileParameters dieSetMaterialProfileParameters)
    {
        await _dieSetMaterialProfileParametersRepository.UpdateAsync(dieSetMaterialProfileParameters);
    }

    //spring back entries
    public async Task InsertSpringBackEntryAsync(SpringBackEntry springBackEntry)
    {
        await _springBackEntryRepository.InsertAsync(springBackEntry);
    }

    public async Task UpdateSpringBackEntryAsync(SpringBackEntry springBackEntry)
    {
        await _springBackEntryRepository.UpdateAsync(springBackEntry);
    }

    public async Task DeleteSpringBackEntryAsync(SpringBackEntry springBackEntry)
    {
        await _springBackEntryRepository.DeleteAsync(springBackEntry);
    }

    public async Task<IList<SpringBackEntry>> GetAllSpringBackEntriesAsync()
    {
        return await _springBackEntryRepository.Table.ToListAsync();
    }

    public async Task<IList<SpringBackEntry>> GetSpringBackEntriesAsync(DieSetMaterialProfileParameters dieSetMaterialProfileParameters)
    {
        // Matches either by parameters Id or by parameters Guid.
        return await _springBackEntryRepository.Table.Where(x =>
            x.DieSetMaterialProfileParametersId == dieSetMaterialProfileParameters.Id
            || x.DieSetMaterialProfileParametersGuid == dieSetMaterialProfileParameters.Guid).ToListAsync();
    }
}
