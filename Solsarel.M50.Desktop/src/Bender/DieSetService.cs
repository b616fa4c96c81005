/*
 * Wraps the die set repositories with lookup, search, favourite and CRUD operations for die sets,
 * their per-material-and-profile parameters, pressure screw positions and spring-back entries.
 * Rows are linked by both integer id and Guid. Lookups by id either verify the Guid or fall back
 * on it, and newly created related rows store both keys. Favourite status lives in the favourite
 * service and is matched by Guid. Asking for the parameters of a die set, material and profile
 * inserts a row when none exists, so that read can write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Solsarel.Core;
using Solsarel.Core.Extensions;
using Solsarel.Domain.Bender;
using Solsarel.Domain.Common;
using Solsarel.Domain.Exchange.Tolerance;
using Solsarel.Data;
using Solsarel.M50.Desktop.Tech;
using LinqToDB;

namespace Solsarel.M50.Desktop.Bender
{
    public class DieSetService(
        IRepository<DieSet> dieSetRepository,
        IRepository<DieSetMaterialProfileParameters> dieSetMaterialProfileParametersRepository,
        IRepository<DieSetPressureScrewPosition> dieSetPressureScrewPositionRepository,
        IRepository<SpringBackEntry> springBackEntryRepository,
        IFavoriteService favoriteService) : IDieSetService
    {
        private readonly IRepository<DieSet> _dieSetRepository = dieSetRepository;

        private readonly IRepository<DieSetMaterialProfileParameters> _dieSetMaterialProfileParametersRepository =
            dieSetMaterialProfileParametersRepository;

        private readonly IRepository<SpringBackEntry> _springBackEntryRepository = springBackEntryRepository;

        private readonly IRepository<DieSetPressureScrewPosition> _dieSetPressureScrewPositionRepository =
            dieSetPressureScrewPositionRepository;

        private readonly IFavoriteService _favoriteService = favoriteService;

        /// <summary>
        /// Finds the row by id but trusts it only if its Guid also matches; otherwise the Guid
        /// alone decides. For example, id 5 holding another die set falls back to
        /// GetDieSetByGuidAsync(guid). With isFavorite true, a found die set that is not a
        /// favourite yields null.
        /// </summary>
        public async Task<DieSet?> GetDieSetByIdAsync(int id, Guid guid, bool isFavorite = false)
        {
            var entity = await _dieSetRepository
                .Table
                .FirstOrDefaultAsync(x => x.Id == id);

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
        /// Returns the first die set with this Guid, or null; with isFavorite true a non-favourite
        /// counts as not found.
        /// </summary>
        public async Task<DieSet?> GetDieSetByGuidAsync(Guid guid, bool isFavorite = false)
        {
            var entity =
                await _dieSetRepository.Table.FirstOrDefaultAsync(x => x.Guid == guid);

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
        /// Finds a die set by profile, unit, part number, radius and angle instead of by key. Blank
        /// strings return null before the table is read. Otherwise every die set is loaded and
        /// tested in memory, and the first one passing all checks is returned.
        /// </summary>
        public async Task<DieSet?> GetDieSetByNaturalKeyAsync(
            string encodedProfile,
            string lengthUnitAbbreviation,
            double centerlineRadius,
            double angle,
            string partNumber)
        {
            if (string.IsNullOrWhiteSpace(encodedProfile) ||
                string.IsNullOrWhiteSpace(lengthUnitAbbreviation) ||
                string.IsNullOrWhiteSpace(partNumber))
            {
                return null;
            }

            var candidates = await _dieSetRepository.Table
                .ToListAsync();

            foreach (var candidate in candidates)
            {
                // Strings are compared after trimming and ignoring case, so " ABC " matches "abc";
                // a null candidate field never matches, since the input is known to be non-blank.
                if (!string.Equals(candidate.EncodedProfile?.Trim(), encodedProfile.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!string.Equals(candidate.LengthUnitAbbreviation?.Trim(), lengthUnitAbbreviation.Trim(),
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!string.Equals(candidate.PartNumber?.Trim(), partNumber.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Radius and angle are compared through ToleranceMath with fixed arguments rather
                // than by exact equality.
                if (!ToleranceMath.RoundAndFuzzyEqual(candidate.CenterlineRadius, centerlineRadius, 0.002, 4))
                {
                    continue;
                }

                if (!ToleranceMath.AngularEqual(candidate.Angle, angle, 0.05))
                {
                    continue;
                }

                return candidate;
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

        /// <summary>
        /// The favourite mark is cleared first, while the die set row still exists.
        /// </summary>
        public async Task DeleteDieSetAsync(DieSet dieSet)
        {
            await _favoriteService.SetFavoriteAsync(dieSet, false);
            await _dieSetRepository.DeleteAsync(dieSet);
        }

        /// <summary>
        /// Removes the given die sets in one repository call; favourite state is not changed here.
        /// </summary>
        public async Task DeleteDieSetsAsync(IList<DieSet> dieSets)
        {
            await _dieSetRepository.DeleteAsync(dieSets);
        }

        /// <summary>
        /// Part number and profile are filtered in the query, with the profile matched exactly.
        /// Radius and angle are filtered afterwards in memory, each with a tolerance of 5% of the
        /// requested value, so clr 10 is checked with FuzzyEquals at tolerance 0.5. Every remaining
        /// die set is then flagged, and favoritesOnly removes the non-favourites last.
        /// </summary>
        public async Task<IList<FavoriteEntity<DieSet>>> SearchDieSetsAsync(
            string? partNumber = null,
            string? profile = null,
            double? clr = null,
            double? angle = null,
            bool favoritesOnly = false)
        {
            var query = _dieSetRepository.Table;
            // A null part number becomes an empty substring, so the Contains filter is still
            // applied rather than skipped.
            var partNumberFilter = partNumber ?? string.Empty;
            query = query.Where(x => x.PartNumber.Contains(partNumberFilter));

            if (profile != null)
            {
                query = query.Where(x => x.EncodedProfile == profile);
            }

            var dieSetList = await query.ToListAsync().ConfigureAwait(false);

            if (clr != null)
            {
                dieSetList = dieSetList.Where(dieSet => dieSet.CenterlineRadius.FuzzyEquals(clr.Value, clr.Value * 0.05)).ToList();
            }
            if (angle != null)
            {
                // The tolerance scales with the request: angle 90 gives 4.5, and angle 0 gives 0.
                dieSetList = dieSetList.Where(dieSet => dieSet.Angle.FuzzyEquals(angle.Value, angle.Value * 0.05)).ToList();
            }

            // Favourites are matched to die sets by Guid.
            var favoriteGuids = (await _favoriteService.GetFavoritesQuery().Select(x => x.EntityGuid).ToListAsync()).ToHashSet();

            // The favourite Guids are fetched once into a set, so each die set's flag is a set
            // lookup rather than a query.
            var dieSetFavoriteList = dieSetList.Select(dieSet => new FavoriteEntity<DieSet> { Entity = dieSet, IsFavorite = favoriteGuids.Contains(dieSet.Guid) }).ToList();
            if (favoritesOnly)
            {
                dieSetFavoriteList = dieSetFavoriteList.Where(d => d.IsFavorite).ToList();
            }
            return dieSetFavoriteList;
        }

        /// <summary>
        /// With isFavorite true, an inner join keeps only die sets whose Guid is among the
        /// favourites, once per matching favourite row.
        /// </summary>
        public async Task<IList<DieSet>> GetAllDieSetsAsync(bool isFavorite = false)
        {
            IQueryable<DieSet> query = _dieSetRepository.Table;

            if (isFavorite)
            {
                query = query.Join(
                    _favoriteService.GetFavoritesQuery(),
                    dieSet => dieSet.Guid,
                    favorite => favorite.EntityGuid,
                    (dieSet, favorite) => dieSet);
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

        /// <summary>
        /// Materialises every row with this Guid and returns the first one, or null when there is
        /// none.
        /// </summary>
        public async Task<DieSetMaterialProfileParameters?> GetDieSetMaterialProfileParametersByGuidAsync(Guid guid)
        {
            var results = await _dieSetMaterialProfileParametersRepository
                .Table
                .Where(x => x.Guid == guid)
                .ToListAsync();

            return results.FirstOrDefault();
        }

        public async Task<DieSetMaterialProfileParameters?> GetDieSetMaterialProfileParametersByIdAsync(int id)
        {
            var results = await _dieSetMaterialProfileParametersRepository
                .Table
                .Where(x => x.Id == id)
                .ToListAsync();

            return results.FirstOrDefault();
        }

        /// <summary>
        /// Tries the die set's id first and keeps that row only if its stored Guid matches. A
        /// missing row gives null here, which also differs from the Guid, so both cases fall back
        /// to a Guid lookup.
        /// </summary>
        public async Task<DieSetPressureScrewPosition?> GetDieSetPressureScrewPositionAsync(DieSet dieSet)
        {
            var position = await _dieSetPressureScrewPositionRepository.Table
                .FirstOrDefaultAsync(x => x.DieSetId == dieSet.Id);

            return position?.DieSetGuid != dieSet.Guid
                ? await _dieSetPressureScrewPositionRepository.Table.FirstOrDefaultAsync(x =>
                    x.DieSetGuid == dieSet.Guid)
                : position;
        }

        /// <summary>
        /// When no position exists, dps is stamped with the die set's id and Guid and inserted;
        /// otherwise dps is updated as passed, without setting its die set keys.
        /// </summary>
        public async Task SetDieSetPressureScrewPositionAsync(DieSet dieSet, DieSetPressureScrewPosition dps)
        {
            var dieSetPressureScrewPosition = await GetDieSetPressureScrewPositionAsync(dieSet);

            if (dieSetPressureScrewPosition == null)
            {
                dps.DieSetId = dieSet.Id;
                dps.DieSetGuid = dieSet.Guid;

                await _dieSetPressureScrewPositionRepository.InsertAsync(dps);
            }
            else
            {
                await _dieSetPressureScrewPositionRepository.UpdateAsync(dps);
            }
        }

        /// <summary>
        /// Matches on all three Guids, not ids, and returns the first hit or null.
        /// </summary>
        private async Task<DieSetMaterialProfileParameters?> ResolveDieSetMaterialProfileParametersByGuids(
            Guid dieSetGuid, Guid materialGuid, Guid materialProfileGuid)
        {
            return await _dieSetMaterialProfileParametersRepository
                .Table
                .Where(x =>
                    x.MaterialGuid == materialGuid && x.DieSetGuid == dieSetGuid &&
                    x.MaterialProfileGuid == materialProfileGuid)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Get-or-create. When no row exists for this die set, material and profile, a new row is
        /// inserted and returned, carrying each one's id and Guid plus the die set's length unit,
        /// so later calls find it.
        /// </summary>
        public async Task<DieSetMaterialProfileParameters> GetDieSetMaterialProfileParametersAsync(DieSet dieSet,
            Material material, MaterialProfileEntity profile)
        {
            var dieSetMaterialProfileParameters =
                await ResolveDieSetMaterialProfileParametersByGuids(dieSet.Guid, material.Guid, profile.Guid);

            if (dieSetMaterialProfileParameters != null)
            {
                return dieSetMaterialProfileParameters;
            }

            dieSetMaterialProfileParameters = new DieSetMaterialProfileParameters
            {
                DieSetId = dieSet.Id,
                DieSetGuid = dieSet.Guid,
                MaterialId = material.Id,
                MaterialGuid = material.Guid,
                MaterialProfileId = profile.Id,
                MaterialProfileGuid = profile.Guid,
                LengthUnitAbbreviation = dieSet.LengthUnitAbbreviation
            };

            await _dieSetMaterialProfileParametersRepository.InsertAsync(dieSetMaterialProfileParameters);

            return dieSetMaterialProfileParameters;
        }

        public async Task UpdateDieSetMaterialProfileParametersAsync(
            DieSetMaterialProfileParameters dieSetMaterialProfileParameters)
        {
            await _dieSetMaterialProfileParametersRepository.UpdateAsync(dieSetMaterialProfileParameters);
        }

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

        /// <summary>
        /// An entry matches if either its parameters id or its parameters Guid matches.
        /// </summary>
        public async Task<IList<SpringBackEntry>> GetSpringBackEntriesAsync(
            DieSetMaterialProfileParameters dieSetMaterialProfileParameters)
        {
            return await _springBackEntryRepository.Table.Where(x =>
                x.DieSetMaterialProfileParametersId == dieSetMaterialProfileParameters.Id ||
                x.DieSetMaterialProfileParametersGuid == dieSetMaterialProfileParameters.Guid).ToListAsync();
        }
    }
}
