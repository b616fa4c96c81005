/*
 * Presents a TubeBend for display by turning its numbers into strings through an IStringFormatter
 * and keeping a reference to the source bend for later use.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Solsarel.Core.Extensions;

namespace Solsarel.M50.Desktop.Tech;

public partial class TubeBendNode : ObservableObject
{
    [ObservableProperty] private int _bendNumber;
    [ObservableProperty] private string _bendAngleDegrees = string.Empty;
    [ObservableProperty] private string _indexAngleDegrees = string.Empty;
    [ObservableProperty] private string _indexPosition = string.Empty;
    [ObservableProperty] private string _length = string.Empty;
    private TubeBend? _tubeBend;

    public TubeBend? TubeBend
    {
        get => _tubeBend;
        private set => SetProperty(ref _tubeBend, value);
    }

    public void SetTube(TubeBend value, IStringFormatter formatter)
    {
        BendNumber = value.BendNumber;

        Length = formatter.FormatLength(value.Length);
        BendAngleDegrees = formatter.FormatAngle(value.BendAngleDegrees);
        // The indexer position is a distance, so it goes through FormatLength, just as Length
        // does.
        IndexPosition = formatter.FormatLength(value.IndexerPosition);
        IndexAngleDegrees = formatter.FormatAngle(value.IndexerAngleDegrees);
        // The source bend is assigned after every text field, so a TubeBend change notification
        // arrives once the formatted strings already match it.
        TubeBend = value;
    }
}
