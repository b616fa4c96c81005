/*
 * Declares asynchronous persistence for die sets and the records tied to them: parameters for each
 * combination of die set, material and material profile, a pressure screw position, and
 * spring-back entries. Single lookups return nullable results. Search returns each match wrapped
 * with its favorite state. Favorite status can also be passed straight into the id and guid
 * lookups and the get-all call.
 */
using Solsarel.Core;
using Solsarel.Data;
using Solsarel.Domain.Bender;
using Solsarel.Domain.Common;
using Solsarel.M50.Desktop.Tech;

namespace Solsarel.M50.Desktop.Bender
{
    public interface IDieSetService
    {
        Task<DieSet?> GetDieSetByIdAsync(int id, Guid guid, bool isFavorite = false);
        Task<DieSet?> GetDieSetByGuidAsync(Guid guid, bool isFavorite = false);
        /// <summary>
        /// Identifies a die set by five values together rather than by id or guid: encoded profile,
        /// length unit abbreviation, centerline radius, angle and part number.
        /// </summary>
        Task<DieSet?> GetDieSetByNaturalKeyAsync(string encodedProfile, string lengthUnitAbbreviation, double centerlineRadius, double angle, string partNumber);

        Task InsertDieSetAsync(DieSet dieSet);
        Task UpdateDieSetAsync(DieSet dieSet);
        Task DeleteDieSetAsync(DieSet dieSet);
        Task DeleteDieSetsAsync(IList<DieSet> dieSets);

        Task<IList<DieSet>> GetAllDieSetsAsync(bool isFavorite = false);
        Task<bool> GetDieSetIsFavorite(DieSet dieSet);
        Task SetDieSetIsFavoriteAsync(DieSet dieSet, bool isFavorite);

        /// <summary>
        /// Each text and numeric filter defaults to null and favoritesOnly to false, so a call with
        /// no arguments passes no criteria.
        /// </summary>
        Task<IList<FavoriteEntity<DieSet>>> SearchDieSetsAsync(string? partNumber = null, string? profile = null, double? clr = null, double? angle = null, bool favoritesOnly = false);

        Task<DieSetMaterialProfileParameters?> GetDieSetMaterialProfileParametersAsync(DieSet dieSet, Material material, MaterialProfileEntity profile);
        Task UpdateDieSetMaterialProfileParametersAsync(DieSetMaterialProfileParameters parameters);

        Task<DieSetPressureScrewPosition?> GetDieSetPressureScrewPositionAsync(DieSet dieSet);
        Task SetDieSetPressureScrewPositionAsync(DieSet dieSet, DieSetPressureScrewPosition dps);

        Task InsertSpringBackEntryAsync(SpringBackEntry springBackEntry);
        Task UpdateSpringBackEntryAsync(SpringBackEntry springBackEntry);
        Task DeleteSpringBackEntryAsync(SpringBackEntry springBackEntry);
        Task<IList<SpringBackEntry>> GetAllSpringBackEntriesAsync();
        /// <summary>
        /// Takes the parameters record rather than a die set. A caller holding only a die set,
        /// material and profile first gets that record from
        /// GetDieSetMaterialProfileParametersAsync.
        /// </summary>
        Task<IList<SpringBackEntry>> GetSpringBackEntriesAsync(DieSetMaterialProfileParameters dieSetMaterialProfileParameters);
    }
}
