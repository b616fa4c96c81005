using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Industrial.Bus.Serial;

namespace Solsarel.M50.Desktop.ViewModels;

/// <summary>
/// The "Packets" tab: lists the transactions recorded by the packet capture service, with counts,
/// a status and type filter, pause, clear and export. Capture runs while the page is shown.
/// </summary>
public partial class PacketDiagnosticsVm : ViewModelBase
{
    /// <summary>
    /// The view's fourth filter entry. It follows the three PacketFilterMode values the view shares
    /// (All, Errors Only, Success Only); the enum's TransmitOnly/ReceiveOnly have no entry there.
    /// </summary>
    private const int WithRetriesFilterIndex = 3;

    private readonly PacketCaptureService _captureService;
    private readonly IDialogService _dialogService;
    private readonly IFileService _fileService;
    private readonly IFileSystemPathProvider _pathProvider;
    private readonly ILogger<PacketDiagnosticsVm> _logger;
    private readonly ObservableCollection<PacketTransactionViewModel> _transactions = new();
    private bool _paused;

    public PacketDiagnosticsVm(
        PacketCaptureService captureService,
        IDialogService dialogService,
        IFileService fileService,
        IFileSystemPathProvider pathProvider,
        ILogger<PacketDiagnosticsVm> logger)
    {
        _captureService = captureService;
        _dialogService = dialogService;
        _fileService = fileService;
        _pathProvider = pathProvider;
        _logger = logger;

        Source = new FlatTreeDataGridSource<PacketTransactionViewModel>(_transactions)
        {
            Columns =
            {
                new TextColumn<PacketTransactionViewModel, string>("Time", x => x.TimestampDisplay),
                new TextColumn<PacketTransactionViewModel, string>("Type", x => x.TypeDisplay),
                new TextColumn<PacketTransactionViewModel, string>("Id", x => x.PacketIdDisplay),
                new TextColumn<PacketTransactionViewModel, string>("Status", x => x.StatusDisplay),
                new TextColumn<PacketTransactionViewModel, string>("Attempts", x => x.AttemptsDisplay),
                new TextColumn<PacketTransactionViewModel, string>("Latency", x => x.LatencyDisplay),
                new TextColumn<PacketTransactionViewModel, string>("Description", x => x.DescriptionDisplay,
                    new GridLength(1, GridUnitType.Star)),
            }
        };
        Source.RowSelection!.SingleSelect = true;
        Source.RowSelection.SelectionChanged += (_, e) => SelectedTransaction = Source.RowSelection.SelectedItem;
    }

    public FlatTreeDataGridSource<PacketTransactionViewModel> Source { get; }

    [ObservableProperty] private long _totalCount;
    [ObservableProperty] private long _successCount;
    [ObservableProperty] private long _errorCount;
    [ObservableProperty] private string _averageLatency = string.Empty;
    [ObservableProperty] private int _selectedFilterIndex;
    [ObservableProperty] private string _typeFilter = string.Empty;
    [ObservableProperty] private string _pauseButtonText = "Pause";
    [ObservableProperty] private PacketTransactionViewModel? _selectedTransaction;

    partial void OnSelectedFilterIndexChanged(int value) => Reload();

    partial void OnTypeFilterChanged(string value) => Reload();

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        _captureService.TransactionUpdated += OnTransactionUpdated;
        _captureService.CaptureEnabled = !_paused;
        Reload();
    }

    public override async Task OnDeactivatedAsync()
    {
        // Capture is off by default; it runs only while this page is shown (and during a firmware
        // update, which switches it on itself).
        _captureService.CaptureEnabled = false;
        _captureService.TransactionUpdated -= OnTransactionUpdated;
        await base.OnDeactivatedAsync();
    }

    /// <summary>
    /// Raised on the bus threads at queue, start and completion; only completed transactions are
    /// listed, on the UI thread.
    /// </summary>
    private void OnTransactionUpdated(object? sender, PacketTransaction transaction)
    {
        if (!transaction.IsCompleted)
            return;

        Dispatcher.UIThread.Post(() =>
        {
            if (Matches(transaction))
                _transactions.Add(new PacketTransactionViewModel(transaction));
            UpdateStatistics();
        });
    }

    private bool Matches(PacketTransaction transaction)
    {
        var statusMatches = SelectedFilterIndex switch
        {
            (int)PacketFilterMode.ErrorsOnly => transaction.IsError,
            (int)PacketFilterMode.SuccessOnly => transaction.Status == TransactionStatus.Success,
            WithRetriesFilterIndex => transaction.TransmitAttempts.Count > 1,
            _ => true,
        };

        return statusMatches &&
               (string.IsNullOrWhiteSpace(TypeFilter) ||
                transaction.Type.ToString().Contains(TypeFilter.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Rebuilds the list from the capture buffer with the current filters.
    /// </summary>
    private void Reload()
    {
        _transactions.Clear();
        foreach (var transaction in _captureService.GetTransactions().Where(Matches))
            _transactions.Add(new PacketTransactionViewModel(transaction));
        UpdateStatistics();
    }

    private void UpdateStatistics()
    {
        var statistics = _captureService.GetStatistics();
        TotalCount = statistics.TotalTransactions;
        SuccessCount = statistics.SuccessfulTransactions;
        ErrorCount = statistics.TotalTransactions - statistics.SuccessfulTransactions;
        AverageLatency = $"{statistics.AverageLatencyMs:F2}ms";
    }

    [RelayCommand]
    private void Pause()
    {
        _paused = !_paused;
        _captureService.CaptureEnabled = !_paused;
        PauseButtonText = _paused ? "Resume" : "Pause";
    }

    /// <summary>
    /// Empties the list and the capture buffer; the counts are kept.
    /// </summary>
    [RelayCommand]
    private void Clear()
    {
        _captureService.ClearTransactions();
        Reload();
    }

    /// <summary>
    /// Empties the list and the capture buffer and resets the counts.
    /// </summary>
    [RelayCommand]
    private void ClearAll()
    {
        _captureService.ClearAll();
        Reload();
    }

    /// <summary>
    /// Writes the details of the listed transactions to a time-stamped text file in the programs
    /// directory.
    /// </summary>
    [RelayCommand]
    private async Task Export()
    {
        try
        {
            var exportFilePath = System.IO.Path.Combine(
                _pathProvider.GetDeTokenizedPath(_pathProvider.GetDirectory("programs").Path),
                $"packet_log_{DateTime.Now:yyyyMMdd_HHmmss}.txt");

            var text = new StringBuilder();
            foreach (var transaction in _transactions)
                text.AppendLine(transaction.DetailSummary);

            await _fileService.WriteAllTextAsync(exportFilePath, text.ToString(), new UTF8Encoding(false));
            await _dialogService.ShowMessage("Export Successful",
                $"Exported {_transactions.Count} transactions to {_fileService.GetFileInfo(exportFilePath).Name}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export packet log");
            await _dialogService.ShowMessage("Export Failed", $"Error: {_fileService.Problem(ex)}");
        }
    }
}
