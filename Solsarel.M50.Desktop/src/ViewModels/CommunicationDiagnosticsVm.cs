/*
 * Sends packets of random bytes through Cs9010Service.TryCommunicationTestAsync and counts sent,
 * received and timed-out packets for display. Activation stops the service's auto-polling. The
 * commands send either one packet or up to 50000 in sequence. During a bulk run, a one-second
 * timer hooked up in BindView derives a received-per-second rate on the UI thread, and
 * deactivation clears the running flag so the loop ends after its current packet.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Logging;
using Solsarel.Industrial.Bus.Drivers;
using System;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using Solsarel.M50.Desktop;

namespace Solsarel.M50.Desktop.ViewModels;

public partial class CommunicationDiagnosticsVm : ViewModelBase
{
    [ObservableProperty]
    private bool _hasError = false;
    
    [ObservableProperty]
    private int _packetCount = 0;
    
    [ObservableProperty]
    private int _rxPacketCount = 0;

    [ObservableProperty]
    private int _checkErrorPacketCount = 0;

    [ObservableProperty]
    private int _timeoutPacketCount = 0;

    [ObservableProperty]
    private int _errorPacketCount = 0;

    /// <summary>
    /// RxPacketCount at the previous timer tick, the baseline for the per-second rate.
    /// </summary>
    private int _rxPacketCountStats = 0;
    
    [ObservableProperty]
    private int rxPacketsPerSecond = 0;
    
    private readonly Cs9010Service _m50Service;

    private int _packetsToSend;
    private bool _testRunning;
    private byte[]? _currentData;
    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread.
    /// </summary>
    private System.Timers.Timer _statisticsTimer = new System.Timers.Timer(1000); // 1000ms = 1 second  
    private System.Random randomGenerator_ = new Random();

    public CommunicationDiagnosticsVm(Cs9010Service m50Service)
    {
        _m50Service = m50Service;
    }


    public override void BindView()
    {
        base.BindView();
        
        _statisticsTimer.Elapsed += StatisticsTimerOnElapsed;
    }

    public override void UnbindView()
    {
        _statisticsTimer.Elapsed -= StatisticsTimerOnElapsed;
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        _m50Service.StopAutoPoll();
    }

    private void StatisticsTimerOnElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        // Marshals to the UI thread because these observable properties feed bindings. Example:
        // 120 received at the last tick and 180 now gives a rate of 60 and a new baseline of 180.
        Dispatcher.UIThread.Post(() =>
        {
            RxPacketsPerSecond = RxPacketCount - _rxPacketCountStats;
            _rxPacketCountStats = RxPacketCount;
        });
    }


    public override async Task OnDeactivatedAsync()
    {
        _testRunning = false;
        await base.OnDeactivatedAsync();
    }

    [RelayCommand]
    private async Task SendSinglePacket()
    {
        ResetPacketStats();
        // With the limit at 1 and PacketCount reset to 0, exactly one packet goes out.
        _packetsToSend = 1;
        
        await SendRandomPacketAsync();
    }

    private void ResetPacketStats()
    {
        PacketCount = 0;
        RxPacketCount = 0;
        ErrorPacketCount = 0;
        TimeoutPacketCount = 0;
        CheckErrorPacketCount = 0;
        HasError = false;
        RxPacketsPerSecond = 0;
        _rxPacketCountStats = 0;
    }
    
    [RelayCommand]
    private async Task SendRandomPackets()
    {
        ResetPacketStats();
        _packetsToSend = 50000;
        _testRunning = true;
        _statisticsTimer.AutoReset = true;
        _statisticsTimer.Start();

        // Each packet is awaited before the next, so only one is in flight at a time.
        while (_testRunning && PacketCount < _packetsToSend)
        {
            await SendRandomPacketAsync();
        }
        _statisticsTimer.Stop();
        _testRunning = false;
    }

    // Helper method to compare byte arrays
    private bool ByteArraysEqual(byte[] a, byte[] b, int length)
    {
        // Either array being shorter than length counts as unequal; a length of 0 returns true.
        if (a.Length < length || b.Length < length)
            return false;

        for (int i = 0; i < length; i++)
        {
            if (a[i] != b[i])
                return false;
        }
        return true;
    }

    private async Task SendRandomPacketAsync()
    {
        // Counted before the limit check; if this overshoots the limit, the else branch undoes it
        // and ends the run.
        PacketCount++;
        if (PacketCount <= _packetsToSend)
        {
            const int dataSize = 506; // Size of the random data to send
            _currentData = new byte[dataSize];
            randomGenerator_.NextBytes(_currentData);
            _currentData[0] = 0x00;
            _currentData[1] = 0xFF;

            (bool success, bool checkError, byte[]? rxData) result =
                await _m50Service.TryCommunicationTestAsync(_currentData, 1000, caller:nameof(SendRandomPacketAsync));
            // An unsuccessful call is counted as a timeout; only successful calls count as
            // received.
            if (!result.success)
            {
                TimeoutPacketCount++;
            }
            else
            {
                RxPacketCount++;
                if (result.checkError != true)
                {
                    ErrorPacketCount++;
                }
            }
        }
        else
        {
            PacketCount--;
            _testRunning = false;
        }
    }
}
