/*
 * Drives a communication test against the device service and keeps live counters for the view.
 * Each send builds a random packet, passes it to the service's communication test and updates the
 * sent, received, timeout and error counts. A single send or a run of up to 50000 sends can be
 * started, and the run stops when the page is deactivated. During a run, a one-second timer turns
 * the change in the received count into a packets-per-second rate. Activating the page stops the
 * service's automatic polling.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Industrial.Bus.Drivers;
using Microsoft.Extensions.Logging;
using System.Timers;
using System.Threading;
using Avalonia.Threading;

namespace Solsarel.M50.Desktop.ViewModels;

public partial class CommunicationDiagnosticsVm : ViewModelBase
{
    private readonly Cs9010Service _m50Service;
    /// <summary>
    /// Fires every 1000 ms once started; it runs only between Start and Stop in SendRandomPackets.
    /// </summary>
    private readonly System.Timers.Timer _statisticsTimer = new System.Timers.Timer(1000);
    private readonly Random randomGenerator_ = new Random();

    public CommunicationDiagnosticsVm(Cs9010Service m50Service)
    {
        _m50Service = m50Service;
    }

    public override void BindView()
    {
        base.BindView();
        // The handler is attached only while a view is bound, and UnbindView removes it again so
        // the timer holds no reference to an unbound view.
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

    private void StatisticsTimerOnElapsed(object? sender, ElapsedEventArgs e)
    {
        // Runs on a thread-pool thread once a second; the rate is the received count minus the
        // count saved at the previous tick. The update is posted to the UI thread, where the count
        // itself changes.
        Dispatcher.UIThread.Post(() =>
        {
            RxPacketsPerSecond = RxPacketCount - _rxPacketCountStats;
            _rxPacketCountStats = RxPacketCount;
        });
    }

    public override async Task OnDeactivatedAsync()
    {
        // Clearing the flag ends the SendRandomPackets loop once the packet in flight has
        // completed.
        _testRunning = false;
        await base.OnDeactivatedAsync();
    }

    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private int _packetCount;
    [ObservableProperty] private int _rxPacketCount;
    [ObservableProperty] private int _checkErrorPacketCount;
    [ObservableProperty] private int _timeoutPacketCount;
    [ObservableProperty] private int _errorPacketCount;
    /// <summary>
    /// Holds the received count at the previous timer tick, for example 1000; if the count is now
    /// 1200, the rate becomes 200 and this becomes 1200.
    /// </summary>
    private int _rxPacketCountStats;
    [ObservableProperty] private int rxPacketsPerSecond;
        

    [RelayCommand]
    private async Task SendSinglePacket()
    {
        ResetPacketStats();
        // With a target of 1, the single call raises PacketCount from 0 to 1, which is within the
        // target, so exactly one packet goes out.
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
        // The rate baseline is reset with the count, so the first tick of a new run does not yield
        // a negative rate.
        _rxPacketCountStats = 0;

    }

    private int _packetsToSend;
    private bool _testRunning;
    private byte[] _currentData;
    [RelayCommand]
    private async Task SendRandomPackets()
    {
        ResetPacketStats();
        _packetsToSend = 50000;
        _testRunning = true;
        _statisticsTimer.AutoReset = true;
        _statisticsTimer.Start();
        // Each call raises PacketCount by one, so the loop stops after 50000 sends or as soon as
        // _testRunning is cleared.
        while (_testRunning && PacketCount < _packetsToSend)
            await SendRandomPacketAsync();
        _statisticsTimer.Stop();
        _testRunning = false;
    }
    bool ByteArraysEqual(byte[] a, byte[] b, int length)
    {
        // Ensure both arrays are at least the minimum length to check
        if (a.Length < length || b.Length < length) {
            return false;
        }

        // Compare the first length bytes
        for (int i = 0; i < length; i++) {
            if (a[i] != b[i]) {
                return false;
            }
        }

        return true;
    }

    private async Task SendRandomPacketAsync()
    {
        // The count is raised before the check; if it then exceeds the target, the else branch
        // takes the increment back and ends the run.
        if (++PacketCount <= _packetsToSend)
        {
            const int packetSize = 506;
            _currentData = new byte[packetSize];
            randomGenerator_.NextBytes(_currentData);
            // Byte 0 is zeroed and byte 1 carries the ComTest message type, and the remaining 504
            // bytes stay random.
            _currentData[0] = 0;
            _currentData[1] = (byte)CakeMessageType.ComTest;
            var (sendSuccess, responseReceived, _) = await _m50Service.TryCommunicationTestAsync(_currentData, 1000);
            if (!sendSuccess) //timeout
                TimeoutPacketCount++;
            else
            {
                // A successful send counts as received, and it is also counted as an error when no
                // response came back.
                RxPacketCount++;
                if (!responseReceived)
                    ErrorPacketCount++;
            }

        }
        else
        {
            PacketCount--;
            _testRunning = false;
        }
    }
}
