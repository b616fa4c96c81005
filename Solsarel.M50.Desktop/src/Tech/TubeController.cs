/*
 * Holds the open part and its active bend. Each public mutator returns at once when no part is
 * open; otherwise it edits the Tube or TubeBend in place and calls PublishAsync. That method
 * rebuilds the state under a lock by resolving material, profile and die sets from the library,
 * swaps it into ActiveState, raises StateChanged after the lock is released and, while control is
 * enabled, sends the active bend to the drive. SetTube must run first. Saving compares the live
 * part against a deep copy taken at load or at the last save.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Solsarel.Core.Extensions;
using Solsarel.Core.Files;
using Solsarel.Domain.Bender;
using Solsarel.Domain.Common;
using Solsarel.M50.Desktop.Bender;

namespace Solsarel.M50.Desktop.Tech;

/// <summary>
/// Owns the open part (Tube) and its active bend. Every change rebuilds ActiveState (material,
/// profile, die sets, their stock parameters, springback, load angle, pressure screw and target
/// angle) and raises StateChanged. While control is enabled (the Bends screen is shown) the active
/// bend is handed to the drive through the BendProgramController.
/// </summary>
public partial class TubeController : ObservableObject
{
    private readonly IFileSerializationHandler<Tube> _tubeSerializer;
    private readonly IMaterialService _materialService;
    private readonly IMaterialProfileService _materialProfileService;
    private readonly IDieSetService _dieSetService;
    private readonly BendProgramController _bendProgramController;
    private readonly ILogger<TubeController>? _logger;
    /// <summary>
    /// Serialises BuildStateAsync and the ActiveState swap so overlapping publishes cannot
    /// interleave their awaits; it is not held while StateChanged runs or while the drive is
    /// contacted.
    /// </summary>
    private readonly SemaphoreSlim _stateLock = new(1, 1);

    /// <summary>The part as last loaded or saved; CheckAndSaveTubeAsync saves only when it differs.</summary>
    private Tube? _savedTube;
    /// <summary>
    /// Set by EnableControl; PublishAsync reads it to decide whether each new state goes to the
    /// drive.
    /// </summary>
    private bool _controlEnabled;

    public TubeController(
        IFileSerializationHandler<Tube> tubeSerializer,
        IMaterialService materialService,
        IMaterialProfileService materialProfileService,
        IDieSetService dieSetService,
        BendProgramController bendProgramController,
        ILogger<TubeController>? logger = null)
    {
        _tubeSerializer = tubeSerializer;
        _materialService = materialService;
        _materialProfileService = materialProfileService;
        _dieSetService = dieSetService;
        _bendProgramController = bendProgramController;
        _logger = logger;
    }

    /// <summary>Tube is null until a part is set.</summary>
    public TubeControllerState ActiveState { get; private set; } = new();

    public event EventHandler<TubeControllerState>? StateChanged;

    public async Task SetTube(Tube tube)
    {
        // A deep copy, because the live tube is edited in place; a shared reference would always
        // compare equal, and CheckAndSaveTubeAsync would then never save.
        _savedTube = tube.GetDeepCopy();
        // The first bend becomes active, or none when the part has no bends.
        await PublishAsync(tube, tube.Bends.FirstOrDefault());
    }

    /// <summary>
    /// Saves the open part to its file when it has one and has changed since it was loaded or last
    /// saved.
    /// </summary>
    public async Task CheckAndSaveTubeAsync()
    {
        var tube = ActiveState.Tube;
        // Skips the save when no part is open, when the part has no file, or when it value-equals
        // the copy from the last load or save.
        if (tube?.FileInfo == null || (_savedTube != null && tube.ValueEquals(_savedTube)))
        {
            return;
        }

        // Stamped before SaveAsync, and the new copy is taken after, so these stamps alone do not
        // make the next comparison differ.
        tube.SchemaVersion = Tube.CurrentSchemaVersion;
        tube.LastModified = DateTime.UtcNow;
        await _tubeSerializer.SaveAsync(tube, tube.FileInfo.FullName);
        _savedTube = tube.GetDeepCopy();
    }

    public Task SelectNextBend() => SelectBendByOffset(1);

    public Task SelectPreviousBend() => SelectBendByOffset(-1);

    private async Task SelectBendByOffset(int offset)
    {
        var tube = ActiveState.Tube;
        if (tube == null || tube.Bends.Count == 0)
        {
            return;
        }

        // With no active bend the first bend is chosen, whatever the offset. Example: active bend
        // at index 2 of 3 with offset 1 gives 3, which is out of range, so the selection stays
        // where it is; at index 0 with offset -1 it also stays.
        var index = ActiveState.Bend == null ? 0 : tube.Bends.IndexOf(ActiveState.Bend) + offset;
        if (index < 0 || index >= tube.Bends.Count)
        {
            return;
        }

        await PublishAsync(tube, tube.Bends[index]);
    }

    /// <summary>
    /// Enabled: the active bend goes to the drive now and after every change. Disabled: the drive
    /// is disabled.
    /// </summary>
    public async Task EnableControl(bool enable)
    {
        // Stored before any await, so a publish that runs meanwhile already sees the new setting.
        _controlEnabled = enable;
        if (enable)
        {
            await SendProgramAsync(ActiveState);
        }
        else
        {
            // Disabling stops the drive even when no bend is active.
            await _bendProgramController.StopAsync();
        }
    }

    public async Task SetActiveBendDieSet(DieSet? dieSet)
    {
        var bend = ActiveState.Bend;
        if (ActiveState.Tube == null || bend == null)
        {
            return;
        }

        // Id 0, an empty Guid and a null fingerprint together mean no override; BuildStateAsync
        // then uses the part's default die set for this bend.
        bend.OverrideDieSetId = dieSet?.Id ?? 0;
        bend.OverrideDieSetGuid = dieSet?.Guid ?? Guid.Empty;
        // The fingerprint keeps the die set's natural key, so ResolveDieSetAsync can still find it
        // when the Id and Guid no longer resolve.
        bend.OverrideDieSetFingerprint = dieSet == null ? null : GetFingerprint(dieSet);
        await PublishAsync(ActiveState.Tube, bend);
    }

    public async Task SetTubeDefaultDieSet(DieSet? dieSet)
    {
        var tube = ActiveState.Tube;
        if (tube == null)
        {
            return;
        }

        tube.DefaultDieSetId = dieSet?.Id ?? 0;
        tube.DefaultDieSetGuid = dieSet?.Guid ?? Guid.Empty;
        tube.DefaultDieSetFingerprint = dieSet == null ? null : GetFingerprint(dieSet);
        await PublishAsync(tube, ActiveState.Bend);
    }

    public async Task SetTubeMaterial(Material? material)
    {
        var tube = ActiveState.Tube;
        if (tube == null)
        {
            return;
        }

        tube.MaterialId = material?.Id ?? 0;
        tube.MaterialGuid = material?.Guid ?? Guid.Empty;
        // The category path is looked up now so the fingerprint can later match by category and
        // name; a material without a category records an empty path.
        tube.MaterialFingerprint = material == null
            ? null
            : new MaterialFingerprint
            {
                CategoryPath = (await _materialService.GetMaterialCategoryAsync(material))?.Path ?? string.Empty,
                Name = material.Name
            };
        await PublishAsync(tube, ActiveState.Bend);
    }

    public async Task SetTubeMaterialProfile(MaterialProfileEntity? profile)
    {
        var tube = ActiveState.Tube;
        if (tube == null)
        {
            return;
        }

        tube.MaterialProfileId = profile?.Id ?? 0;
        tube.MaterialProfileGuid = profile?.Guid ?? Guid.Empty;
        tube.MaterialProfileFingerprint = profile == null
            ? null
            : new MaterialProfileFingerprint
            {
                CategoryPath = (await _materialProfileService.GetMaterialProfileCategoryAsync(profile))?.Path ?? string.Empty,
                EncodedProfile = profile.EncodedProfile
            };
        await PublishAsync(tube, ActiveState.Bend);
    }

    /// <summary>
    /// Bend commands find their bend by BendNumber, not by list position, and leave the active bend
    /// as it is; an unknown number does nothing.
    /// </summary>
    [RelayCommand]
    public Task SetBendLength(TubeControllerBendCommandArgs<double> args) => ChangeBend(args.BendNumber, bend => bend.Length = args.Argument);

    [RelayCommand]
    public Task SetBendAngle(TubeControllerBendCommandArgs<double> args) => ChangeBend(args.BendNumber, bend => bend.BendAngleDegrees = args.Argument);

    [RelayCommand]
    public Task SetBendIndexAngle(TubeControllerBendCommandArgs<double> args) => ChangeBend(args.BendNumber, bend => bend.IndexerAngleDegrees = args.Argument);

    [RelayCommand]
    public Task SetBendIndexPosition(TubeControllerBendCommandArgs<double> args) => ChangeBend(args.BendNumber, bend => bend.IndexerPosition = args.Argument);

    /// <summary>A null argument removes the override.</summary>
    [RelayCommand]
    public Task SetBendOverrideSpringBackAngle(TubeControllerBendCommandArgs<double?> args) => ChangeBend(args.BendNumber, bend => bend.OverrideSpringBackAngleDegrees = args.Argument);

    [RelayCommand]
    public Task SetBendOverrideLoadAngle(TubeControllerBendCommandArgs<double?> args) => ChangeBend(args.BendNumber, bend => bend.OverrideLoadAngleDegrees = args.Argument);

    [RelayCommand]
    public Task SetBendNote(TubeControllerBendCommandArgs<string> args) => ChangeBend(args.BendNumber, bend => bend.Note = args.Argument);

    [RelayCommand]
    public async Task SetTubeDescription(string description)
    {
        var tube = ActiveState.Tube;
        if (tube == null)
        {
            return;
        }

        tube.Description = description;
        await PublishAsync(tube, ActiveState.Bend);
    }

    /// <summary>Every bend programmed at BendAngle gets SpringAngle as its springback override.</summary>
    public async Task SetMultipleBendsOverrideSpringBackAngle(TubeControllerMultipleBendSpringBackCommandArgs args)
    {
        var tube = ActiveState.Tube;
        if (tube == null)
        {
            return;
        }

        // Bends are matched by FuzzyEquals, an approximate comparison, rather than by exact ==.
        foreach (var bend in tube.Bends.Where(b => b.BendAngleDegrees.FuzzyEquals(args.BendAngle)))
        {
            bend.OverrideSpringBackAngleDegrees = args.SpringAngle;
        }

        await PublishAsync(tube, ActiveState.Bend);
    }

    /// <summary>Reads the library again (stock parameters, springback table) for the active bend.</summary>
    public async Task RebuildStateParameters()
    {
        if (ActiveState.Tube == null)
        {
            return;
        }

        await PublishAsync(ActiveState.Tube, ActiveState.Bend);
    }

    /// <summary>Swaps the two bends' places and numbers.</summary>
    public async Task SwapBendsInActiveTube(TubeBend first, TubeBend second)
    {
        var tube = ActiveState.Tube;
        if (tube == null)
        {
            return;
        }

        var firstIndex = tube.Bends.IndexOf(first);
        var secondIndex = tube.Bends.IndexOf(second);
        if (firstIndex < 0 || secondIndex < 0)
        {
            return;
        }

        // Slots and numbers are both swapped so BendNumber keeps following list order; the active
        // bend stays the same object at its new place.
        tube.Bends[firstIndex] = second;
        tube.Bends[secondIndex] = first;
        (first.BendNumber, second.BendNumber) = (second.BendNumber, first.BendNumber);
        await PublishAsync(tube, ActiveState.Bend);
    }

    /// <summary>The bends after it move up one number; a removed active bend passes to its neighbour.</summary>
    public async Task RemoveBendFromActiveTube(TubeBend bend)
    {
        var tube = ActiveState.Tube;
        var index = tube?.Bends.IndexOf(bend) ?? -1;
        if (tube == null || index < 0)
        {
            return;
        }

        tube.Bends.RemoveAt(index);
        // Renumbers from 1, so BendNumber equals position + 1 again.
        for (var i = 0; i < tube.Bends.Count; i++)
        {
            tube.Bends[i].BendNumber = i + 1;
        }

        // Example: removing the active bend at index 2 of 4 leaves 3, and Min(2, 2) picks the bend
        // that moved into index 2; removing it from index 2 of 3 picks index 1; removing the only
        // bend gives Min(0, -1) = -1, and ElementAtOrDefault returns null.
        var activeBend = ActiveState.Bend == bend
            ? tube.Bends.ElementAtOrDefault(Math.Min(index, tube.Bends.Count - 1))
            : ActiveState.Bend;
        await PublishAsync(tube, activeBend);
    }

    /// <summary>
    /// Adds the bend at the end. The state is published before this returns; the first bend of a
    /// part becomes the active one.
    /// </summary>
    public void AddNewBendToActiveTube(TubeBend bend)
    {
        var tube = ActiveState.Tube;
        if (tube == null)
        {
            return;
        }

        tube.Bends.Add(bend);
        PublishAsync(tube, ActiveState.Bend ?? bend).GetAwaiter().GetResult();
    }

    private async Task ChangeBend(int bendNumber, Action<TubeBend> change)
    {
        var tube = ActiveState.Tube;
        var bend = tube?.Bends.FirstOrDefault(b => b.BendNumber == bendNumber);
        if (tube == null || bend == null)
        {
            return;
        }

        // The edit lands on the bend inside the live tube, which the current ActiveState also
        // references, so the old state shows it before the new one is published.
        change(bend);
        await PublishAsync(tube, ActiveState.Bend);
    }

    private async Task PublishAsync(Tube tube, TubeBend? bend)
    {
        TubeControllerState state;
        await _stateLock.WaitAsync();
        try
        {
            state = await BuildStateAsync(tube, bend);
            ActiveState = state;
        }
        finally
        {
            _stateLock.Release();
        }

        // Raised after the lock is released, so a handler can start another publish without
        // waiting on this one.
        StateChanged?.Invoke(this, state);
        if (_controlEnabled)
        {
            await SendProgramAsync(state);
        }
    }

    private async Task SendProgramAsync(TubeControllerState state)
    {
        // With no active bend there is nothing to run, so the drive is stopped.
        if (state.Bend == null)
        {
            await _bendProgramController.StopAsync();
            return;
        }

        // Sends the bend number, the programmed angle, the springback and the load angle as
        // separate values; TargetAngle is not sent.
        var response = await _bendProgramController.RunAsync(new BendProgram(state.Bend.BendNumber, state.Bend.BendAngleDegrees, state.SpringAngle, state.LoadAngle));
        // A nonzero response is only logged; the state stays published and nothing is thrown.
        if (response != 0)
        {
            _logger?.LogWarning("The drive did not take bend {BendNumber} ({Response})", state.Bend.BendNumber, response);
        }
    }

    private async Task<TubeControllerState> BuildStateAsync(Tube tube, TubeBend? bend)
    {
        var unresolved = new List<UnresolvedReference>();

        Material? material = null;
        // Resolution is tried only when the part names a material by Id or by a populated
        // fingerprint; otherwise the material stays null with no unresolved entry.
        if (tube.MaterialId != 0 || tube.MaterialFingerprint?.IsPopulated == true)
        {
            // First the Id with its Guid check, then the natural key of category path and name
            // from the fingerprint.
            material = await _materialService.GetMaterialByIdAsync(tube.MaterialId, tube.MaterialGuid)
                       ?? await _materialService.GetMaterialByNaturalKeyAsync(tube.MaterialFingerprint?.CategoryPath ?? string.Empty, tube.MaterialFingerprint?.Name ?? string.Empty);
            if (material == null)
            {
                unresolved.Add(Unresolved("Material", ("Category", tube.MaterialFingerprint?.CategoryPath), ("Name", tube.MaterialFingerprint?.Name)));
            }
        }

        MaterialProfileEntity? profile = null;
        if (tube.MaterialProfileId != 0 || tube.MaterialProfileFingerprint?.IsPopulated == true)
        {
            profile = await _materialProfileService.GetMaterialProfileByIdAsync(tube.MaterialProfileId, tube.MaterialProfileGuid)
                      ?? await _materialProfileService.GetMaterialProfileByNaturalKeyAsync(tube.MaterialProfileFingerprint?.CategoryPath ?? string.Empty, tube.MaterialProfileFingerprint?.EncodedProfile ?? string.Empty);
            if (profile == null)
            {
                unresolved.Add(Unresolved("Profile", ("Category", tube.MaterialProfileFingerprint?.CategoryPath), ("Profile", tube.MaterialProfileFingerprint?.EncodedProfile)));
            }
        }

        var defaultDieSet = await ResolveDieSetAsync(tube.DefaultDieSetId, tube.DefaultDieSetGuid, tube.DefaultDieSetFingerprint, "Die Set", unresolved);
        // A bend without its own override reuses the default die set object, so the reference
        // comparison below can reuse the default parameters instead of querying again.
        var bendDieSet = bend != null && (bend.OverrideDieSetId != 0 || bend.OverrideDieSetFingerprint?.IsPopulated == true)
            ? await ResolveDieSetAsync(bend.OverrideDieSetId, bend.OverrideDieSetGuid, bend.OverrideDieSetFingerprint, $"Die Set of bend {bend.BendNumber}", unresolved)
            : defaultDieSet;

        // Parameters exist only when the die set, material and profile have all resolved; if any
        // one is missing they are null.
        var defaultParameters = await GetParametersAsync(defaultDieSet, material, profile);
        var bendParameters = bendDieSet == defaultDieSet ? defaultParameters : await GetParametersAsync(bendDieSet, material, profile);

        // Precedence: the bend's springback override, else interpolation in the bend die set's
        // table at the programmed angle, else 0 when there is no bend or no parameters. Example:
        // rows 45→1.0 and 90→2.0 with a bend angle of 60 give 1.0 + 15/45 × 1.0 ≈ 1.33.
        var springAngle = bend?.OverrideSpringBackAngleDegrees
                          ?? (bend != null && bendParameters != null
                              ? InterpolateSpringAngle(await _dieSetService.GetSpringBackEntriesAsync(bendParameters), bend.BendAngleDegrees)
                              : 0);
        // Same order for the load angle: the bend's override, then the stock parameters, then 0.
        var loadAngle = bend?.OverrideLoadAngleDegrees ?? bendParameters?.LoadAngleDegrees ?? 0;

        var screw = bendParameters?.PressureScrewPosition;
        var nut = bendParameters?.PressureScrewNutPosition;
        // Screw and nut each fall back on their own to the die set's pressure screw position when
        // the parameters lack them; a value still missing ends as 0.
        if ((screw == null || nut == null) && bendDieSet != null)
        {
            var screwPosition = await _dieSetService.GetDieSetPressureScrewPositionAsync(bendDieSet);
            screw ??= screwPosition?.Screw;
            nut ??= screwPosition?.Nut;
        }

        // TargetAngle is the programmed angle plus springback, so 90 with 2.5 gives 92.5; the
        // override flags report whether the bend's own values, not the library, supplied the two
        // angles.
        return new TubeControllerState
        {
            Tube = tube,
            Bend = bend,
            Material = material,
            Profile = profile,
            DefaultDieSet = defaultDieSet,
            BendDieSet = bendDieSet,
            DefaultDieSetMaterialProfileParameters = defaultParameters,
            BendDieSetMaterialProfileParameters = bendParameters,
            SpringAngle = springAngle,
            OverrideSpringAngle = bend?.OverrideSpringBackAngleDegrees != null,
            LoadAngle = loadAngle,
            OverrideLoadAngle = bend?.OverrideLoadAngleDegrees != null,
            PressureScrewPosition = screw ?? 0,
            PressureScrewNutPosition = nut ?? 0,
            TargetAngle = (bend?.BendAngleDegrees ?? 0) + springAngle,
            UnresolvedReferences = unresolved
        };
    }

    private async Task<DieSet?> ResolveDieSetAsync(int id, Guid guid, DieSetFingerprint? fingerprint, string header, List<UnresolvedReference> unresolved)
    {
        // Neither an Id nor a populated fingerprint means the die set is simply unset: null, with
        // no unresolved entry.
        if (id == 0 && fingerprint?.IsPopulated != true)
        {
            return null;
        }

        var dieSet = await _dieSetService.GetDieSetByIdAsync(id, guid);
        // The natural-key search needs a populated fingerprint; an Id-only reference that fails is
        // reported with empty identity values.
        if (dieSet == null && fingerprint?.IsPopulated == true)
        {
            dieSet = await _dieSetService.GetDieSetByNaturalKeyAsync(fingerprint.EncodedProfile, fingerprint.LengthUnitAbbreviation, fingerprint.CenterlineRadius, fingerprint.Angle, fingerprint.PartNumber);
        }

        if (dieSet == null)
        {
            unresolved.Add(Unresolved(header, ("Part Number", fingerprint?.PartNumber), ("Profile", fingerprint?.EncodedProfile)));
        }

        return dieSet;
    }

    private async Task<DieSetMaterialProfileParameters?> GetParametersAsync(DieSet? dieSet, Material? material, MaterialProfileEntity? profile)
    {
        if (dieSet == null || material == null || profile == null)
        {
            return null;
        }

        return await _dieSetService.GetDieSetMaterialProfileParametersAsync(dieSet, material, profile);
    }

    /// <summary>
    /// Linear between the two table rows around the bend angle; outside the table the nearest
    /// row's spring angle; 0 with no rows.
    /// </summary>
    private static double InterpolateSpringAngle(IList<SpringBackEntry> entries, double bendAngle)
    {
        // Sorted by bend angle, so the table rows can arrive in any order.
        var sorted = entries.OrderBy(e => e.BendAngle).ToList();
        if (sorted.Count == 0)
        {
            return 0;
        }

        if (bendAngle <= sorted[0].BendAngle)
        {
            return sorted[0].SpringAngle;
        }

        for (var i = 1; i < sorted.Count; i++)
        {
            var upper = sorted[i];
            if (bendAngle <= upper.BendAngle)
            {
                var lower = sorted[i - 1];
                var span = upper.BendAngle - lower.BendAngle;
                // Two rows at the same bend angle give a zero span; the upper row's value is used
                // so nothing is divided by zero.
                return span <= 0
                    ? upper.SpringAngle
                    : lower.SpringAngle + (bendAngle - lower.BendAngle) / span * (upper.SpringAngle - lower.SpringAngle);
            }
        }

        // Above the last row, for example 120 against rows ending at 90→2.0, the result is 2.0
        // with no extrapolation.
        return sorted[^1].SpringAngle;
    }

    /// <summary>
    /// Captures the same fields that ResolveDieSetAsync passes to GetDieSetByNaturalKeyAsync.
    /// </summary>
    private static DieSetFingerprint GetFingerprint(DieSet dieSet) => new()
    {
        EncodedProfile = dieSet.EncodedProfile,
        LengthUnitAbbreviation = dieSet.LengthUnitAbbreviation,
        CenterlineRadius = dieSet.CenterlineRadius,
        Angle = dieSet.Angle,
        PartNumber = dieSet.PartNumber
    };

    /// <summary>
    /// A null value becomes an empty string, so every identity row has text to show.
    /// </summary>
    private static UnresolvedReference Unresolved(string header, params (string Label, string? Value)[] rows) => new()
    {
        Header = header,
        IdentityRows = rows.Select(r => new UnresolvedReferenceIdentityRow { Label = r.Label, Value = r.Value ?? string.Empty }).ToList()
    };
}
