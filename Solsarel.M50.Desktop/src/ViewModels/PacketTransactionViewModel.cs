/*
 * Turns a packet transaction into display strings once, at construction. Later changes to the
 * transaction do not show in these strings, while DetailSummary is asked from the transaction on
 * every read.
 */
using Solsarel.Industrial.Bus.Serial;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Solsarel.M50.Desktop.ViewModels;

/// <summary>Display-friendly wrapper around a <see cref="PacketTransaction"/>.</summary>
public class PacketTransactionViewModel : ObservableObject
{
    public PacketTransaction Transaction { get; }

    public string TimestampDisplay { get; }
    public string TypeDisplay { get; }
    public string PacketIdDisplay { get; }
    public string StatusDisplay { get; }
    public string AttemptsDisplay { get; }
    public string LatencyDisplay { get; }
    public string DescriptionDisplay { get; }
    public bool IsError { get; }

    public string DetailSummary => Transaction.GetDetailSummary();

    public PacketTransactionViewModel(PacketTransaction transaction)
    {
        Transaction = transaction;
        // Shows only the time of day, to milliseconds, and no date.
        TimestampDisplay = transaction.StartTime.ToString("HH:mm:ss.fff");
        TypeDisplay = transaction.Type.ToString();
        // A transaction without a packet id shows "-".
        PacketIdDisplay = transaction.PacketId.HasValue ? $"{transaction.PacketId.Value}" : "-";
        StatusDisplay = transaction.Status.ToString();
        AttemptsDisplay = transaction.TransmitAttempts.Count.ToString();
        // Latency held in microseconds is shown in milliseconds with two decimals, for example
        // 1500 becomes "1.50ms". No latency gives an empty string.
        LatencyDisplay = transaction.LatencyMicroseconds.HasValue
            ? $"{transaction.LatencyMicroseconds.Value / 1_000.0:F2}ms"
            : string.Empty;
        DescriptionDisplay = transaction.Description ?? string.Empty;
        IsError = transaction.IsError;
    }
}
