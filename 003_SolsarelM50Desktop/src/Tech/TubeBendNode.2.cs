using CommunityToolkit.Mvvm.ComponentModel;

namespace Solsarel.M50.Desktop.Tech;

public partial class TubeBendNode : ObservableObject
{
    private TubeBend _tubeBend;

    public TubeBend TubeBend
    {
        get => _tubeBend;
        private set => SetProperty(ref _tubeBend, value);
    }

    [ObservableProperty] private int _bendNumber;

    [ObservableProperty] private string _bendAngleDegrees = string.Empty;

    [ObservableProperty] private string _indexAngleDegrees = string.Empty;

    [ObservableProperty] private string _indexPosition = string.Empty;

    [ObservableProperty] private string _length = string.Empty;

    /// <summary>
    /// Formats each value of the bend for display and assigns TubeBend last, so anyone watching
    /// TubeBend already sees the matching text fields.
    /// </summary>
    public void SetTube(TubeBend value, IStringFormatter formatter)
    {
        BendNumber = value.BendNumber;
        Length = formatter.FormatLength(value.Length);
        BendAngleDegrees = formatter.FormatAngle(value.BendAngleDegrees);
        IndexPosition = formatter.FormatLength(value.IndexerPosition);
        IndexAngleDegrees = formatter.FormatAngle(value.IndexerAngleDegrees);
        TubeBend = value;
    }
}
