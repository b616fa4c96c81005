/*
 * Talks to one device through a packet transaction endpoint and keeps a local copy of its values
 * and state. Every request is a byte array that starts with a rolling packet id and a message-type
 * byte, sent by SendMessageAndWaitForResponseAsync; replies carry a signed 16-bit little-endian
 * code at offset 2 and optional payload after it. A connection state guarded by a lock gates the
 * public calls, which mostly return -5 unless the state is Ready, or ExclusiveAccess with a valid
 * token. Endpoint events drive the state: a connect starts the InitializeAsync retry loop, which
 * repeats Initialize until one pass succeeds and then sets Ready, and repeated timeouts send Ready
 * back through re-initialization. A timer polls process data while Ready, and an exclusive-access
 * token suspends polling and initialization for the boot-state file upload and download, then
 * re-runs initialization when released by its holder or by its own timer.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using Solsarel.Industrial.Bus;
using Solsarel.Industrial.Bus.Serial;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.IO.Ports;

using System.IO.Hashing;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace Solsarel.Industrial.Bus.Drivers
{
    /// <summary>
    /// One device session: its fields are touched from timer threads, endpoint event handlers and
    /// Task.Run work items, so changes to the packet counter, connection state, initialization flag
    /// and exclusive token go through the four locks below.
    /// </summary>
    public class Cs9010Service
    {
        /// <summary>
        /// Period of the poll timer. A poll waits up to 60 ms for its reply, so it can span about
        /// two ticks, and the _polling flag makes those extra ticks return early.
        /// </summary>
        private const int QueryIntervalMs = 30;
        /// <summary>
        /// Used in OnTransactionCompleted: once the count reaches 5 while the state is Ready, the
        /// service drops to Connected and initializes again. A reply with any status other than
        /// Timeout resets the count to zero.
        /// </summary>
        private const int MaxConsecutiveTimeoutsBeforeDisconnect = 5;
        /// <summary>
        /// Lifetime of an exclusive-access grant when BeginExclusiveAccess is called without a
        /// timeout; the one-shot timer releases the token when it expires.
        /// </summary>
        private static readonly TimeSpan DefaultExclusiveTimeout = TimeSpan.FromMinutes(2);

        private readonly IPacketTransactionEndpoint<ChecksumPacket> _transactionEndpoint;
        private readonly ILogger<Cs9010Service> _logger;
        /// <summary>
        /// Created with its interval but not started here; StartAutoPoll starts it.
        /// System.Timers.Timer raises Elapsed on thread-pool threads, so a tick can run at the same
        /// time as any other call on this service.
        /// </summary>
        private readonly System.Timers.Timer _autoPollTimer = new System.Timers.Timer(QueryIntervalMs);

        /// <summary>
        /// Serializes GetPacketId so that concurrent requests get different ids.
        /// </summary>
        private readonly object _packetCounterLock = new object();
        /// <summary>
        /// Guards writes in SetConnectionState and the ConnectionState getter. Several methods read
        /// _connectionState directly without taking this lock.
        /// </summary>
        private readonly object _connectionStateLock = new object();
        /// <summary>
        /// Guards _initializationInProgress, so at most one InitializeAsync loop runs at a time.
        /// </summary>
        private readonly object _initializationLock = new object();
        /// <summary>
        /// Guards _activeExclusiveToken and the exclusive timer. ReleaseExclusiveAccessInternal
        /// expects this lock to be held by its caller.
        /// </summary>
        private readonly object _exclusiveTokenLock = new object();

        /// <summary>
        /// Incremented in GetPacketId. As a byte in the default unchecked context it wraps from 255
        /// to 0, so ids repeat every 256 requests.
        /// </summary>
        private byte _packetIdCounter;
        /// <summary>
        /// True while a poll is in flight, so overlapping timer ticks return early. It is a plain
        /// field read and written by the timer callback.
        /// </summary>
        private bool _polling;
        private Cs9010ConnectionState _connectionState;
        private bool _initializationInProgress;
        /// <summary>
        /// Replaced at the start of each InitializeAsync run. Cancelling it ends that run's retry
        /// loop at its next check or delay, which BeginExclusiveAccess and a disconnect both do.
        /// </summary>
        private CancellationTokenSource? _initializationCts;
        /// <summary>
        /// Counts timeouts reported in a row by TransactionCompleted. It is reset by successful
        /// replies, unsolicited bus events, a disconnect, a new exclusive grant and a successful
        /// initialization.
        /// </summary>
        private int _consecutiveTimeouts;
        /// <summary>
        /// Non-null exactly while exclusive access is held. Callers' tokens are checked against its
        /// Id.
        /// </summary>
        private ExclusiveAccessToken? _activeExclusiveToken;
        /// <summary>
        /// One-shot timer that ends an exclusive grant. It is created in BeginExclusiveAccess and
        /// disposed and cleared on release.
        /// </summary>
        private System.Timers.Timer? _exclusiveAccessTimeoutTimer;

        /// <summary>
        /// Sends no request itself. It wires up the poll timer and the three endpoint events, and
        /// starts initialization at once if the endpoint already reports a connection.
        /// </summary>
        public Cs9010Service(IPacketTransactionEndpoint<ChecksumPacket> transactionEndpoint, ILogger<Cs9010Service> logger)
        {
            _transactionEndpoint = transactionEndpoint;
            _logger = logger;

            // AutoReset true keeps the timer firing every 30 ms until StopAutoPoll stops it.
            _autoPollTimer.AutoReset = true;
            _autoPollTimer.Elapsed += AutoPollTimerOnElapsed;

            _transactionEndpoint.ConnectionStatusChanged += OnConnectionStatusChanged;
            _transactionEndpoint.BusEvent += OnBusEvent;
            _transactionEndpoint.TransactionCompleted += OnTransactionCompleted;

            // If already connected at construction (events fired before we subscribed), catch up
            if (_transactionEndpoint.Connected)
            {
                // The state is set to Connected first, so the InitializeAsync started next moves
                // it through Initializing to Ready.
                SetConnectionState(Cs9010ConnectionState.Connected);
                // Runs on the thread pool and is never awaited, so exceptions are caught and
                // logged inside the lambda.
                Task.Run(async () =>
                {
                    try { await InitializeAsync(); }
                    catch (Exception ex) { _logger.LogError(ex, "Exception during initialization from constructor catch-up"); }
                });
            }
        }

        public event EventHandler<Cs9010ProcessData>? ProcessDataReceived;
        public event EventHandler<Cs9010ObjectDictionary>? ObjectDictionaryChanged;
        public event EventHandler<Cs9010ConnectionState>? ConnectionStateChanged;

        /// <summary>
        /// Set true only as the last step of a successful Initialize. It is cleared at the start of
        /// every pass, on disconnect and on timeout recovery.
        /// </summary>
        public bool Initialized { get; private set; }

        /// <summary>
        /// Gets the current connection/operation state of the service.
        /// </summary>
        public Cs9010ConnectionState ConnectionState
        {
            // Read under the same lock SetConnectionState writes under, so callers see either the
            // old or the new state.
            get { lock (_connectionStateLock) return _connectionState; }
        }

        /// <summary>
        /// Local image of the device objects. Initialize sends several of its values to the device,
        /// and every read, echoed write and poll stores device values back into it.
        /// </summary>
        public Cs9010ObjectDictionary ObjectDictionary { get; } = new Cs9010ObjectDictionary();
        /// <summary>
        /// One instance updated in place by each successful poll and passed as-is to
        /// ProcessDataReceived handlers.
        /// </summary>
        public Cs9010ProcessData ProcessData { get; private set; } = new Cs9010ProcessData();

        public bool Connected => _transactionEndpoint.Connected;

        /// <summary>
        /// Reflects only whether the timer is enabled. It stays true during ticks that return early
        /// because the state is not Ready or exclusive access is held.
        /// </summary>
        public bool AutoPolling => _autoPollTimer.Enabled;

        /// <summary>
        /// async void timer handler, so every exception is caught here. The checks run in order
        /// (poll in flight, exclusive access, not Ready), and each one skips the tick without
        /// stopping the timer.
        /// </summary>
        private async void AutoPollTimerOnElapsed(object? sender, ElapsedEventArgs e)
        {
            if (_polling)
                return;

            if (IsExclusiveAccessActive)
                return;

            if (ConnectionState != Cs9010ConnectionState.Ready)
                return;

            // Set before the await so that ticks arriving while this poll waits return early. The
            // finally block clears it even when the poll throws.
            _polling = true;
            try
            {
                // The poll's own result code is discarded. A failed poll shows up only as a
                // missing ProcessDataReceived event and, for timeouts, in the count kept by
                // OnTransactionCompleted.
                await TryReadProcessDataAsync(60);
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("Connection lost"))
            {
                // Connection was closed while we were waiting for a response - this is expected
                // during shutdown
                _logger.LogDebug("Auto-poll interrupted by connection close");
            }
            catch (Exception ex)
            {
                // Any other failure is logged, and polling continues on the next tick.
                _logger.LogWarning(ex, "Exception during auto-poll");
            }
            finally
            {
                _polling = false;
            }
        }

        /// <summary>
        /// Does nothing unless the state is Ready and no exclusive access is held, so a call made
        /// during initialization is dropped, not deferred. BeginExclusiveAccess stops the timer,
        /// and nothing in this class starts it again afterwards.
        /// </summary>
        public void StartAutoPoll()
        {
            if (IsExclusiveAccessActive)
                return;

            if (ConnectionState != Cs9010ConnectionState.Ready)
                return;

            if (!_autoPollTimer.Enabled)
                _autoPollTimer.Start();
        }

        /// <summary>
        /// Stops future ticks only. A poll already awaiting its reply runs to completion.
        /// </summary>
        public void StopAutoPoll()
        {
            _autoPollTimer.Stop();
        }

        /// <summary>
        /// Requests exclusive bus access, suspending auto-poll and normal operations.
        /// Call EndExclusiveAccess with the returned token when done.
        /// If the token is not released within the timeout (default 2 minutes), it is
        /// automatically released to prevent permanent bus lockout.
        /// </summary>
        /// <param name="timeout">Optional timeout. Defaults to 2 minutes.</param>
        /// <returns>A token if exclusive access was granted, null if not in Ready state</returns>
        public ExclusiveAccessToken? BeginExclusiveAccess(TimeSpan? timeout = null)
        {
            // The whole grant runs under the lock, so of two concurrent callers only one gets a
            // token and the other gets null.
            lock (_exclusiveTokenLock)
            {
                if (_activeExclusiveToken != null)
                {
                    _logger.LogWarning("BeginExclusiveAccess called but exclusive access already held");
                    return null;
                }

                // Only Ready can be taken over, so a request made during Initializing, Connected
                // or FirmwareUpload returns null.
                if (_connectionState != Cs9010ConnectionState.Ready)
                {
                    _logger.LogWarning("BeginExclusiveAccess called but not in Ready state. Current: {State}", _connectionState);
                    return null;
                }

                // The token keeps a reference to this service. The later state change, poll stop
                // and timer start all happen while the lock is still held, so
                // ConnectionStateChanged handlers run under _exclusiveTokenLock here.
                _activeExclusiveToken = new ExclusiveAccessToken(this);
                _logger.LogInformation("Exclusive access acquired. Token: {TokenId}", _activeExclusiveToken.Id);

                // Cancel any in-progress initialization
                _initializationCts?.Cancel();

                // Update state
                SetConnectionState(Cs9010ConnectionState.ExclusiveAccess);

                // Stop auto-poll while exclusive
                StopAutoPoll();

                // Reset timeout counter
                _consecutiveTimeouts = 0;

                // Start exclusive access timeout
                var exclusiveTimeout = timeout ?? DefaultExclusiveTimeout;
                // Disposes any timer left from an earlier grant before replacing it.
                _exclusiveAccessTimeoutTimer?.Dispose();
                // The interval is in milliseconds, so the default two minutes gives 120000.
                _exclusiveAccessTimeoutTimer = new System.Timers.Timer(exclusiveTimeout.TotalMilliseconds);
                _exclusiveAccessTimeoutTimer.AutoReset = false;
                // AutoReset false makes the timer fire once. The lambda reads
                // _activeExclusiveToken when it fires, passing that token's Id or null if access
                // has already been released.
                _exclusiveAccessTimeoutTimer.Elapsed += (s, e) => OnExclusiveAccessTimeout(_activeExclusiveToken?.Id);
                _exclusiveAccessTimeoutTimer.Start();

                // The same token must later be passed to EndExclusiveAccess and to the
                // token-taking methods.
                return _activeExclusiveToken;
            }
        }

        /// <summary>
        /// Called when exclusive access timeout expires - automatically releases the token
        /// </summary>
        private void OnExclusiveAccessTimeout(Guid? tokenId)
        {
            // Uses the same lock as EndExclusiveAccess, so a timeout racing an explicit release
            // releases at most once; the later call finds no token and does nothing.
            lock (_exclusiveTokenLock)
            {
                // Only release if this is still the same token that timed out
                if (_activeExclusiveToken != null && _activeExclusiveToken.Id == tokenId)
                {
                    _logger.LogWarning(
                        "Exclusive access token {TokenId} timed out after being held for {Duration}",
                        tokenId, _activeExclusiveToken.HeldFor);

                    // Releasing sets Connected and restarts initialization, so the holder's later
                    // calls with the token fail the IsTokenValid check.
                    ReleaseExclusiveAccessInternal();
                }
            }
        }

        /// <summary>
        /// Ends exclusive access and resumes normal operations.
        /// Must be called with the token from BeginExclusiveAccess.
        /// </summary>
        /// <param name="token">The token returned from BeginExclusiveAccess</param>
        public void EndExclusiveAccess(ExclusiveAccessToken token)
        {
            // A stale token, either from an earlier grant or one already released by the timer,
            // fails the Id comparison and is only logged at debug level.
            lock (_exclusiveTokenLock)
            {
                if (_activeExclusiveToken == null || _activeExclusiveToken.Id != token.Id)
                {
                    _logger.LogDebug("EndExclusiveAccess called with invalid or already-released token");
                    return;
                }

                _logger.LogInformation(
                    "Exclusive access released. Token: {TokenId}, held for: {Duration}",
                    token.Id, token.HeldFor);

                // Runs while the lock is still held, as ReleaseExclusiveAccessInternal requires.
                ReleaseExclusiveAccessInternal();
            }
        }

        /// <summary>
        /// Internal method to release exclusive access - must be called with _exclusiveTokenLock held
        /// </summary>
        private void ReleaseExclusiveAccessInternal()
        {
            // Stop the timeout timer
            _exclusiveAccessTimeoutTimer?.Dispose();
            // Cleared so a later BeginExclusiveAccess has no old timer to dispose.
            _exclusiveAccessTimeoutTimer = null;

            _activeExclusiveToken = null;

            // The state goes to Connected first, so the InitializeAsync started next moves through
            // Initializing to Ready, the only state in which normal calls and polling resume.
            SetConnectionState(Cs9010ConnectionState.Connected);

            // Re-run initialization to restore normal operation
            Task.Run(() => InitializeAsync());
        }

        /// <summary>
        /// Checks if the given token is valid (active exclusive access)
        /// </summary>
        internal bool IsTokenValid(ExclusiveAccessToken? token)
        {
            // A null token is rejected before the lock is taken.
            if (token == null)
                return false;

            lock (_exclusiveTokenLock)
            {
                // Validity is Id equality with the current grant, so a token from an earlier grant
                // never passes, even though it is still the same type.
                return _activeExclusiveToken != null && _activeExclusiveToken.Id == token.Id;
            }
        }

        /// <summary>
        /// Returns true if exclusive access is currently active
        /// </summary>
        public bool IsExclusiveAccessActive
        {
            get
            {
                lock (_exclusiveTokenLock)
                {
                    return _activeExclusiveToken != null;
                }
            }
        }

        /// <summary>
        /// Returns true if a firmware operation is in progress (ExclusiveAccess or FirmwareUpload).
        /// This is a convenience method for UI code that needs to check if the device is busy.
        /// </summary>
        public bool IsFirmwareOperationInProgress()
        {
            // The state is read once, so both comparisons test the same value.
            var state = ConnectionState;
            return state == Cs9010ConnectionState.ExclusiveAccess || state == Cs9010ConnectionState.FirmwareUpload;
        }

        /// <summary>
        /// Runs one configuration pass in a fixed order. It clears the enable bit, asks for Run
        /// state, writes the configured objects from ObjectDictionary, refreshes the gain and
        /// status objects by reading them, and sets Initialized. Each step except the first returns
        /// false on a negative code, and writes already sent are not undone. InitializeAsync calls
        /// this every 100 ms until it returns true.
        /// </summary>
        public async Task<bool> Initialize()
        {
            // Compile-time tag "Initialize@Cs9010Service", passed with every request of the pass
            // so that endpoint logs can attribute them.
            const string callerTag = nameof(Initialize) + "@" + nameof(Cs9010Service);

            _logger.LogDebug("Initialize() called, current state: {State}", _connectionState);

            // Don't initialize while exclusive access is held
            if (IsExclusiveAccessActive)
            {
                _logger.LogDebug("Initialize() returning false: exclusive access is active");
                // InitializeAsync already waits while exclusive access is held, so this covers a
                // grant that happens between that check and this call.
                return false; // Will be retried when exclusive access ends
            }

            // Cleared before the first request, so a pass that stops midway leaves Initialized
            // false.
            this.Initialized = false;

            // The result is ignored, so the pass continues even if clearing the enable bit fails.
            // The value sent is ObjectDictionary.ControlWord with only the enable bit cleared.
            await this.TryWriteEnableInternal(false, callerTag);

            // Only a negative code stops the pass; zero or a positive code continues.
            var result = await this.TryChangeStateAsync(CakeAppState.Run, callerTag);
            if (result < 0)
            {
                _logger.LogDebug("Initialize() returning false: TryChangeStateAsync failed with {Result}", result);
                return false;
            }

            // Each write sends the local ObjectDictionary value and, when the device echoes it
            // back, stores it again and raises ObjectDictionaryChanged. The write times out after
            // 250 ms.
            var writeResult = await this.TryWriteObjectAsyncInternal(Cs9010ObjectIndex.ControlWord, ObjectDictionary.ControlWord, callerTag);
            if (writeResult < 0)
                return false;
            writeResult = await this.TryWriteObjectAsyncInternal(Cs9010ObjectIndex.TargetTolerance, ObjectDictionary.TargetTolerance, callerTag);
            if (writeResult < 0)
                return false;
            writeResult = await this.TryWriteObjectAsyncInternal(Cs9010ObjectIndex.Kp, ObjectDictionary.Kp, callerTag);
            if (writeResult < 0)
                return false;
            writeResult = await this.TryWriteObjectAsyncInternal(Cs9010ObjectIndex.Ki, ObjectDictionary.Ki, callerTag);
            if (writeResult < 0)
                return false;
            writeResult = await this.TryWriteObjectAsyncInternal(Cs9010ObjectIndex.Kd, ObjectDictionary.Kd, callerTag);
            if (writeResult < 0)
                return false;

            writeResult = await this.TryWriteObjectAsyncInternal(Cs9010ObjectIndex.PwmControlBand, ObjectDictionary.PwmControlBand, callerTag);
            if (writeResult < 0)
                return false;
            writeResult = await this.TryWriteObjectAsyncInternal(Cs9010ObjectIndex.ValveTimeConstantMs, ObjectDictionary.ValveTimeConstantMs, callerTag);
            if (writeResult < 0)
                return false;
            // The delay objects use the MotorOnDelayMs-style property names of ObjectDictionary
            // against the shorter index names.
            writeResult = await this.TryWriteObjectAsyncInternal(Cs9010ObjectIndex.MotorOnDelay, ObjectDictionary.MotorOnDelayMs, callerTag);
            if (writeResult < 0)
                return false;
            writeResult = await this.TryWriteObjectAsyncInternal(Cs9010ObjectIndex.MotorOffDelay, ObjectDictionary.MotorOffDelayMs, callerTag);
            if (writeResult < 0)
                return false;
            writeResult = await this.TryWriteObjectAsyncInternal(Cs9010ObjectIndex.ValveInterlockDelay, ObjectDictionary.ValveInterlockDelayMs, callerTag);
            if (writeResult < 0)
                return false;
            writeResult = await this.TryWriteObjectAsyncInternal(Cs9010ObjectIndex.MotorIdleOffDelay, ObjectDictionary.MotorIdleOffDelayMs, callerTag);
            if (writeResult < 0)
                return false;

            // The read value is discarded here. TryReadObjectAsyncInternal has already stored it
            // in ObjectDictionary whenever the reply was long enough, so only the code is checked.
            var readResult = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.ProgramTarget, callerTag);
            if (readResult.Item1 < 0)
                return false;
            
            // The offset is read first, then the local EncoderCalibrationOffset value is written
            // back.
            var readOffsetResult = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.EncoderSensorOffset, callerTag);
            if (readOffsetResult.Item1 < 0)
                return false;
            writeResult = await this.TryWriteObjectAsyncInternal(Cs9010ObjectIndex.EncoderCalibrationOffset, ObjectDictionary.EncoderCalibrationOffset, callerTag);
            if (writeResult < 0)
                return false;

            // The spindle position and modulo limits are refreshed into ObjectDictionary one read
            // at a time, each with a 1000 ms timeout.
            var spindleResult = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.SpindlePosition, callerTag);
            if (spindleResult.Item1 < 0)
                return false;
            var spindlePosM1Result = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.SpindlePositionM1, callerTag);
            if (spindlePosM1Result.Item1 < 0)
                return false;
            var spindleModuloMaxResult = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.SpindleModuloMax, callerTag);
            if (spindleModuloMaxResult.Item1 < 0)
                return false;
            var spindleModuloMinResult = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.SpindleModuloMin, callerTag);
            if (spindleModuloMinResult.Item1 < 0)
                return false;

            var encoderResult = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.EncoderSensorPosition, callerTag);
            if (encoderResult.Item1 < 0)
                return false;

            // PWM parameters
            if (!await UpdateGainObjectsInternal(callerTag))
                return false;

            // The I/O, power, status and counter objects are refreshed the same way, and any
            // negative code ends the pass.
            var inputResult = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.Inputs, callerTag);
            if (inputResult.Item1 < 0)
                return false;
            var outputResult = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.Outputs, callerTag);
            if (outputResult.Item1 < 0)
                return false;

            var outputCurrentResult = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.OutputCurrent, callerTag);
            if (outputCurrentResult.Item1 < 0)
                return false;

            var outputVoltageResult = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.OutputVoltage, callerTag);
            if (outputVoltageResult.Item1 < 0)
                return false;

            var outputTempResult = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.OutputTemperature, callerTag);
            if (outputTempResult.Item1 < 0)
                return false;

            var motorRunTimeResult = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.MotorRunTimeSeconds, callerTag);
            if (motorRunTimeResult.Item1 < 0)
                return false;

            var encoderPowerStatusResult = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.EncoderPowerStatus, callerTag);
            if (encoderPowerStatusResult.Item1 < 0)
                return false;

            var inputPowerStatusResult = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.InputPowerStatus, callerTag);
            if (inputPowerStatusResult.Item1 < 0)
                return false;

            var statusWordResult = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.StatusWord, callerTag);
            if (statusWordResult.Item1 < 0)
                return false;

            var processDataMaskResult = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.ProcessDataMask, callerTag);
            if (processDataMaskResult.Item1 < 0)
                return false;

            var runTimeResult = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.RunTimeSeconds, callerTag);
            if (runTimeResult.Item1 < 0)
                return false;

            var bootCountResult = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.BootCount, callerTag);
            if (bootCountResult.Item1 < 0)
                return false;

            // This is the last request. Reaching Initialized = true means every checked step
            // returned a non-negative code.
            var firmwareVersionResult = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.FirmwareVersion, callerTag);
            if (firmwareVersionResult.Item1 < 0)
                return false;

            Initialized = true;
            _logger.LogInformation("Initialize() completed successfully");
            return true;
        }

        /// <summary>
        /// Updates PWM gain parameters to the device. Use this after loading new gain values.
        /// </summary>
        /// <returns>True if all parameters were updated successfully</returns>
        public async Task<bool> UpdateGainObjects([CallerMemberName] string callerMember = "", [CallerFilePath] string callerFile = "")
        {
            // The public entry point requires Ready. Initialize calls UpdateGainObjectsInternal
            // directly, since during a pass the state is Initializing and this check would fail.
            if (_connectionState != Cs9010ConnectionState.Ready)
                return false;
            return await UpdateGainObjectsInternal(FormatCallerTag(callerMember, callerFile));
        }

        /// <summary>
        /// Refreshes the gain-related objects in a fixed order and stops at the first negative
        /// code. The max duty count and the error and timing objects are read, while the min duty
        /// count and integral limit are written from ObjectDictionary.
        /// </summary>
        private async Task<bool> UpdateGainObjectsInternal(string? callerTag = null)
        {

            var result = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.PwmMaxDutyCount, callerTag);
            if (result.Item1 < 0)
                return false;

            // The write returns a bare int, so it is stored into the tuple's first field to reuse
            // the same negative check.
            result.Item1 = await this.TryWriteObjectAsyncInternal(Cs9010ObjectIndex.PwmMinDutyCount, ObjectDictionary.PwmMinimumDutyCount, callerTag);
            if (result.Item1 < 0)
                return false;

            result = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.SpindleError, callerTag);
            if (result.Item1 < 0)
                return false;

            result = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.SpindleErrorIntegral, callerTag);
            if (result.Item1 < 0)
                return false;
            result = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.SpindleErrorDerivative, callerTag);
            if (result.Item1 < 0)
                return false;

            result = await this.TryReadObjectAsyncInternal(Cs9010ObjectIndex.SpindleControlDt, callerTag);
            if (result.Item1 < 0)
                return false;
            result.Item1 = await this.TryWriteObjectAsyncInternal(Cs9010ObjectIndex.SpindleErrorIntegralLimit, ObjectDictionary.SpindleErrorIntegralLimit, callerTag);
            if (result.Item1 < 0)
                return false;

            return true;
        }

        // --- Connection event handlers ---

        private void OnConnectionStatusChanged(object? sender, bool connected)
        {
            if (connected)
            {
                // A connect always passes through Connected, and the initialization started next
                // moves the state on to Initializing and then Ready.
                SetConnectionState(Cs9010ConnectionState.Connected);
                // Fire and forget - don't block the event handler.
                // Check InitInProgress inside the task to avoid race conditions.
                Task.Run(async () =>
                {
                    try
                    {
                        await InitializeAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Exception during initialization from connection event");
                    }
                });
            }
            else
            {
                // Cancel any running init
                _initializationCts?.Cancel();
                // Cancelling makes the InitializeAsync loop exit at its next delay. That loop only
                // resets the state to Connected from Initializing, so Disconnected stays in place.
                SetConnectionState(Cs9010ConnectionState.Disconnected);
                Initialized = false;
                // Timeouts counted before the disconnect do not carry over into the next
                // connection.
                _consecutiveTimeouts = 0;
            }
        }

        /// <summary>
        /// Any unsolicited packet counts as proof that the device is alive and clears the timeout
        /// count.
        /// </summary>
        private void OnBusEvent(object? sender, BusEventArgs<ChecksumPacket> e)
        {
            // Unsolicited bus event (not from a transaction response).
            // Device events are transmitted on power-up too, so this is not a connection status change.
            _consecutiveTimeouts = 0;
            _logger.LogDebug("Unsolicited bus event: {Status}", e.Response.Status);
        }

        private void OnTransactionCompleted(object? sender, TransactionCompletedEventArgs<ChecksumPacket> e)
        {
            // Each timed-out transaction, including polls and initialization requests, raises the
            // count by one.
            if (e.Response.Status == PacketResponseStatus.Timeout)
            {
                _consecutiveTimeouts++;
                // Recovery starts only from Ready. During Initializing the count keeps rising but
                // starts nothing new, and a successful pass resets it. For example, five poll
                // timeouts in a row while Ready trigger recovery on the fifth.
                if (_consecutiveTimeouts >= MaxConsecutiveTimeoutsBeforeDisconnect
                    && _connectionState == Cs9010ConnectionState.Ready)
                {
                    _logger.LogWarning(
                        "Too many consecutive timeouts ({Count}), triggering re-initialization",
                        _consecutiveTimeouts);

                    // Force re-initialization to recover
                    Initialized = false;
                    // Leaving Ready makes further poll ticks and public calls return early while
                    // the new initialization runs.
                    SetConnectionState(Cs9010ConnectionState.Connected);

                    Task.Run(async () =>
                    {
                        try { await InitializeAsync(); }
                        catch (Exception ex) { _logger.LogError(ex, "Exception during re-initialization from timeout recovery"); }
                    });
                }
            }
            else
            {
                // Any non-timeout status, valid or not, breaks the run of timeouts.
                _consecutiveTimeouts = 0;
            }
        }

        // --- Connection state management ---

        private void SetConnectionState(Cs9010ConnectionState newState, [CallerMemberName] string callerMember = "")
        {
            // The compare-and-set runs under the lock, while logging and the event run after it is
            // released, so handlers never run under _connectionStateLock. Setting the current
            // state again raises nothing.
            bool changed = false;
            Cs9010ConnectionState oldState;
            lock (_connectionStateLock)
            {
                oldState = _connectionState;
                if (_connectionState != newState)
                {
                    _connectionState = newState;
                    changed = true;
                }
            }
            if (changed)
            {
                _logger.LogInformation(
                    "Connection state changed: {OldState} -> {NewState} (triggered by {Caller})",
                    oldState, newState, callerMember);
                // Handlers run on whichever thread changed the state: a timer, an endpoint event
                // or a thread-pool task.
                ConnectionStateChanged?.Invoke(this, newState);
            }
        }

        /// <summary>
        /// Retry loop around Initialize. The flag under _initializationLock makes a second
        /// concurrent call return at once, so starts from the constructor, a connect, timeout
        /// recovery and release can overlap without running two passes.
        /// </summary>
        private async Task InitializeAsync()
        {
            lock (_initializationLock)
            {
                if (_initializationInProgress)
                {
                    _logger.LogDebug("InitializeAsync already in progress, skipping");
                    return;
                }
                // The flag is set inside the lock and cleared in the finally block below, so an
                // exception from Initialize cannot leave it set.
                _initializationInProgress = true;
            }

            _logger.LogInformation("InitializeAsync starting");

            try
            {
                // Cancel any previous initialization
                _initializationCts?.Cancel();
                // Each run owns a fresh source, and BeginExclusiveAccess and a disconnect cancel
                // the one stored here.
                _initializationCts = new CancellationTokenSource();
                var token = _initializationCts.Token;

                SetConnectionState(Cs9010ConnectionState.Initializing);

                int attemptCount = 0;
                // Each pass waits 100 ms before the next. Cancellation is checked at the top of
                // the loop and also ends the delays through TaskCanceledException.
                while (!token.IsCancellationRequested)
                {
                    attemptCount++;

                    // Check if exclusive access was requested
                    if (IsExclusiveAccessActive)
                    {
                        _logger.LogDebug("InitializeAsync waiting: exclusive access active (attempt {Attempt})", attemptCount);
                        // Wait a bit and check again
                        try
                        {
                            // While exclusive access is held the loop only waits. It keeps
                            // counting attempts but does not call Initialize.
                            await Task.Delay(100, token);
                            continue;
                        }
                        catch (TaskCanceledException)
                        {
                            break;
                        }
                    }

                    // A pass runs to completion even if cancellation is requested during it. The
                    // token is checked only between passes.
                    if (await Initialize())
                    {
                        _logger.LogInformation("InitializeAsync succeeded after {Attempts} attempts", attemptCount);
                        _consecutiveTimeouts = 0;
                        // Ready is set only after a full successful pass, which lets polling and
                        // the public calls through.
                        SetConnectionState(Cs9010ConnectionState.Ready);
                        return;
                    }

                    // Log periodically if we're struggling
                    if (attemptCount % 10 == 0)
                    {
                        _logger.LogWarning("InitializeAsync: Initialize() failed {Attempts} times, retrying...", attemptCount);
                    }

                    // Wait before retrying
                    try
                    {
                        await Task.Delay(100, token);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                }

                _logger.LogInformation("InitializeAsync cancelled after {Attempts} attempts", attemptCount);

                // Return to Connected state if we were cancelled (only from Initializing)
                if (_connectionState == Cs9010ConnectionState.Initializing)
                {
                    // Leaves Disconnected or ExclusiveAccess, set by whoever cancelled this run,
                    // untouched.
                    SetConnectionState(Cs9010ConnectionState.Connected);
                }
            }
            finally
            {
                lock (_initializationLock)
                {
                    // Cleared on every exit path, including the early return after success.
                    _initializationInProgress = false;
                }
            }
        }

        private byte GetPacketId()
        {
            lock (_packetCounterLock)
            {
                // Returns the current value and then increments it, so the first request uses id
                // 0, the next 1, and after 255 the counter wraps to 0.
                return _packetIdCounter++;
            }
        }

        /// <summary>
        /// Builds tags such as "Foo@Bar" from member "Foo" and a file path ending in Bar.cs, with
        /// the directory and extension removed.
        /// </summary>
        private static string FormatCallerTag(string memberName, string filePath)
        {
            var fileName = Path.GetFileNameWithoutExtension(filePath);
            return $"{memberName}@{fileName}";
        }

        /// <summary>
        /// Sets the motor drive state (Manual = 0x00000001, Standby = 0x00000002).
        /// Returns the device error response, or -5 if unable to send.
        /// </summary>
        public Task<int> TrySetMotorState(bool state, [CallerMemberName] string callerMember = "", [CallerFilePath] string callerFile = "")
        {
            // appState, 0x000000xx
            uint value = state ? ObjectDictionary.ControlWord | (uint)ControlWordBits.MotorOn : ObjectDictionary.ControlWord | (uint)ControlWordBits.MotorOff;
            // No state check is made here. Both branches only OR a bit onto the stored ControlWord
            // and neither clears the other bit, and the stored word changes only when the device
            // echoes the written value.
            return TryWriteObjectAsyncInternal(Cs9010ObjectIndex.ControlWord, value, FormatCallerTag(callerMember, callerFile));
        }

        public Task<int> TryWriteEnable(bool enable, [CallerMemberName] string callerMember = "", [CallerFilePath] string callerFile = "")
        {
            // Refused unless Ready; Initialize uses TryWriteEnableInternal directly.
            if (_connectionState != Cs9010ConnectionState.Ready)
                return Task.FromResult(-5);
            return TryWriteEnableInternal(enable, FormatCallerTag(callerMember, callerFile));
        }

        /// <summary>
        /// Builds the new control word from the local ObjectDictionary copy, so other bits keep
        /// their last echoed values. Clearing ANDs with the inverted mask and setting ORs the mask.
        /// </summary>
        private Task<int> TryWriteEnableInternal(bool enable, string? callerTag = null)
        {
            // Control Enable Sets bit 7 of the control word.
            uint value = enable ? ObjectDictionary.ControlWord | (uint)ControlWordBits.Enable : ObjectDictionary.ControlWord & ~(uint)ControlWordBits.Enable;
            return TryWriteObjectAsyncInternal(Cs9010ObjectIndex.ControlWord, value, callerTag ?? nameof(TryWriteEnableInternal));
        }

        /// <summary>
        /// Enables or disables RAM test mode in the control word (bit 16).
        /// </summary>
        public Task<int> TryWriteRamTestEnable(bool enable, [CallerMemberName] string callerMember = "", [CallerFilePath] string callerFile = "")
        {
            // Clearing touches only bit 16.
            uint value = enable ? ObjectDictionary.ControlWord | (uint)ControlWordBits.TestRamEnable : ObjectDictionary.ControlWord & ~(uint)ControlWordBits.TestRamEnable;
            // No state check is made. The write goes out in any connection state.
            return TryWriteObjectAsyncInternal(Cs9010ObjectIndex.ControlWord, value, FormatCallerTag(callerMember, callerFile));
        }

        /// <summary>
        /// Controls RAM test valve drive: extend (bit 15) or retract (bit 14).
        /// Both can be set simultaneously or cleared together.
        /// </summary>
        public Task<int> TryWriteRamTestExtendRetract(bool extend, bool retract, [CallerMemberName] string callerMember = "", [CallerFilePath] string callerFile = "")
        {
            // Extend is bit 15 and retract bit 14. The two flags are applied independently.
            uint value = extend ? ObjectDictionary.ControlWord | (uint)ControlWordBits.TestRamExtend : ObjectDictionary.ControlWord & ~(uint)ControlWordBits.TestRamExtend;
            // The second line starts from the value produced by the first, so extend=true with
            // retract=false sets the extend bit and clears the retract bit, leaving every other
            // bit as stored.
            value = retract ? value | (uint)ControlWordBits.TestRamRetract : value & ~(uint)ControlWordBits.TestRamRetract;
            return TryWriteObjectAsyncInternal(Cs9010ObjectIndex.ControlWord, value, FormatCallerTag(callerMember, callerFile));
        }

        /// <summary>
        /// Extracts a signed error code from the PacketData at the given offset.
        /// </summary>
        private int GetIntErrorCodeFromUInt16(byte[] buffer, int offset)
        {

            Span<byte> span = new Span<byte>(buffer);
            return (Int16)(BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(offset, 2)));            
        }


        /// <summary>
        /// Arms event logging on the device.
        /// </summary>
        public Task<int> TryArmLog([CallerMemberName] string callerMember = "", [CallerFilePath] string callerFile = "")
        {
            // No state check is made. The bit is ORed onto the stored ControlWord, and once the
            // device echoes it back it is stored there, so later control-word writes built from
            // ObjectDictionary.ControlWord carry it too.
            uint value = ObjectDictionary.ControlWord | (uint)ControlWordBits.ArmLog;
            return TryWriteObjectAsyncInternal(Cs9010ObjectIndex.ControlWord, value, FormatCallerTag(callerMember, callerFile));
        }

        /// <summary>
        /// Sends a packed message for writing current PWM/control gains to non-volatile (firmware area) memory.
        /// </summary>
        public async Task<int> TryNonvolatileSaveGains([CallerMemberName] string callerMember = "", [CallerFilePath] string callerFile = "")
        {
            if (_connectionState != Cs9010ConnectionState.Ready)
                return -5;

            var callerTag = FormatCallerTag(callerMember, callerFile);
            // The request is only the id and type bytes, and it waits up to 20000 ms for the
            // reply.
            byte[] data = new byte[] { GetPacketId(), (byte)CakeMessageType.NonvolatileSaveObjects };
            var responsePacket = await SendMessageAndWaitForResponseAsync(new CakeMessage(data, 20000, callerTag));
            int errorCode = -5;
            if (responsePacket == null || !responsePacket.ChecksumOk)
            {
                return errorCode;
            }

            // Valid replies of 3 bytes or fewer keep the -5 default.
            if (responsePacket.PacketData.Length > 3)
            {
                errorCode = GetIntErrorCodeFromUInt16(responsePacket.PacketData, 2);
            }

            return errorCode;
        }


        /// <summary>
        /// Sends a packed message to the CAKE device and returns
        /// the data which was sent back to us by the device. This can be used to test the communications.
        /// </summary>
        /// <param name="testData">Data that we will try to send to device; the first two bytes are replaced by the packet id and command.</param>
        /// <returns>True means we heard back from the device, whether the echoed data matches, and the received payload</returns>
        public async Task<(bool, bool, byte[]?)> TryCommunicationTestAsync(byte[] testData, int timeoutMs = 1000, [CallerMemberName] string callerMember = "", [CallerFilePath] string callerFile = "")
        {
            if (_connectionState != Cs9010ConnectionState.Ready)
                return (false, false, null);

            // The first two bytes are overwritten with the id and message type, so shorter input
            // has no room for them.
            if (testData.Length < 2)
                return (false, false, null);

            // Works on a copy, so the caller's array keeps its original first two bytes.
            byte[] data = new byte[testData.Length];
            Array.Copy(testData, data, testData.Length);

            data[0] = GetPacketId();
            data[1] = (byte)CakeMessageType.ComTest;

            var callerTag = FormatCallerTag(callerMember, callerFile);

            var responsePacket = await SendMessageAndWaitForResponseAsync(new CakeMessage(data, timeoutMs, callerTag));

            if (responsePacket == null || !responsePacket.ChecksumOk)
            {
                return (false, false, null);
            }

            // The echo matches only if the lengths are equal and every byte, including the id and
            // type header, is the same.
            bool match = responsePacket.PacketDataLength == data.Length;
            if (match)
            {
                for (int i = 0; i < data.Length && match; i++)
                {
                    match = responsePacket.PacketData[i] == data[i];
                }
            }

            // The first flag is true for any valid reply, even when the echo differs. The payload
            // array is returned as received.
            return (true, match, responsePacket.PacketData);
        }


        /// <summary>
        /// Gets the current runtime status of the CAKE device.
        /// </summary>
        /// <returns>0 when process data was received, otherwise a negative error code</returns>
        public async Task<int> TryReadProcessDataAsync(int timeoutMs, [CallerMemberName] string callerMember = "", [CallerFilePath] string callerFile = "")
        {
            if (_connectionState != Cs9010ConnectionState.Ready)
                return -5;

            var callerTag = FormatCallerTag(callerMember, callerFile);
            // Two-byte request. The reply holds the code at 2, a status word at 4, a field mask at
            // 8, and then one 4-byte value for each set mask bit.
            byte[] data = new byte[] { GetPacketId(), (byte)CakeMessageType.ReadProcessData };
            var responsePacket = await SendMessageAndWaitForResponseAsync(new CakeMessage(data, timeoutMs, callerTag));
            int errorCode = -5;
            if (responsePacket == null || !responsePacket.ChecksumOk)
            {
                return errorCode;
            }

            // Payloads of 3 bytes or fewer keep -5, which fails the check below and ends as -1.
            if (responsePacket.PacketData.Length > 3)
            {
                errorCode = GetIntErrorCodeFromUInt16(responsePacket.PacketData, 2);
            }

            // The length is compared against the decoded error code. A negative code is rejected
            // and a positive one raises the bar. With code 0, the two header words at offsets 4
            // and 8 need at least 12 bytes.
            if (errorCode >= 0 && responsePacket.PacketData.Length >= errorCode + 12)
            {
                // Offset 4 skips the two header bytes and the 16-bit code.
                int offset = 4;

                Span<byte> span = new Span<byte>(responsePacket.PacketData);

                ProcessData.StatusWord = (StatusWordBits)BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(offset, 4));
                offset += 4;
                ProcessData.ProcessDataMask = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(offset, 4));
                offset += 4;
                // Fields appear in the fixed order of the checks below, and offset grows by 4 only
                // for fields present. For a mask with only Inputs and OutputCurrent, Inputs is
                // read at 12 and OutputCurrent at 16.
                ProcessDataMaskBits mask = (ProcessDataMaskBits)(ProcessData.ProcessDataMask);
                if (mask.HasFlag(ProcessDataMaskBits.SpindlePosition))
                {
                    int spindleRevRaw = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(offset, 4));
                    // Scales raw counts by 360/4096, so 1024 becomes 90.0 and 4096 becomes 360.0.
                    // The dictionary keeps the raw count.
                    ProcessData.UpdateSpindlePosition((double)spindleRevRaw * 360.0 / 4096.0);
                    ObjectDictionary.UpdateObject(Cs9010ObjectIndex.SpindlePosition, (uint)spindleRevRaw);
                    offset += 4;
                }
                if (mask.HasFlag(ProcessDataMaskBits.PwmDutyCount))
                {
                    ProcessData.PwmDutyCycle = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(offset, 4));
                    ObjectDictionary.UpdateObject(Cs9010ObjectIndex.PwmDutyCount, ProcessData.PwmDutyCycle);
                    offset += 4;
                }
                if (mask.HasFlag(ProcessDataMaskBits.Inputs))
                {
                    ProcessData.Inputs = (InputWordBits)BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(offset, 4));
                    ObjectDictionary.UpdateObject(Cs9010ObjectIndex.Inputs, (uint)ProcessData.Inputs);
                    offset += 4;
                }
                if (mask.HasFlag(ProcessDataMaskBits.Outputs))
                {
                    ProcessData.Outputs = (OutputWordBits)BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(offset, 4));
                    ObjectDictionary.UpdateObject(Cs9010ObjectIndex.Outputs, (uint)ProcessData.Outputs);
                    offset += 4;
                }
                if (mask.HasFlag(ProcessDataMaskBits.OutputCurrent))
                {
                    ProcessData.OutputCurrent = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(offset, 4));
                    ObjectDictionary.UpdateObject(Cs9010ObjectIndex.OutputCurrent, ProcessData.OutputCurrent);
                    offset += 4;
                }
                if (mask.HasFlag(ProcessDataMaskBits.OutputTemperature))
                {
                    ProcessData.OutputTemperature = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(offset, 4));
                    ObjectDictionary.UpdateObject(Cs9010ObjectIndex.OutputTemperature, ProcessData.OutputTemperature);
                    offset += 4;
                }
                if (mask.HasFlag(ProcessDataMaskBits.InputPowerStatus))
                {
                    ProcessData.InputPowerStatusWord = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(offset, 4));
                    ObjectDictionary.UpdateObject(Cs9010ObjectIndex.InputPowerStatus, ProcessData.InputPowerStatusWord);
                    offset += 4;
                }
                if (mask.HasFlag(ProcessDataMaskBits.EncoderPowerStatus))
                {
                    ProcessData.EncoderPowerStatusWord = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(offset, 4));
                    ObjectDictionary.UpdateObject(Cs9010ObjectIndex.EncoderPowerStatus, ProcessData.EncoderPowerStatusWord);
                    offset += 4;
                }
                if (mask.HasFlag(ProcessDataMaskBits.EncoderSensorPosition))
                {
                    // The signed count is stored in the dictionary as a uint bit pattern, so -1
                    // becomes 0xFFFFFFFF.
                    ProcessData.EncoderSensorPositionCounts = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(offset, 4));
                    ObjectDictionary.UpdateObject(Cs9010ObjectIndex.EncoderSensorPosition, (uint)ProcessData.EncoderSensorPositionCounts);
                    offset += 4;
                }
                if (mask.HasFlag(ProcessDataMaskBits.EncoderCalibrationOffset))
                {
                    ProcessData.EncoderCalibrationOffsetCounts = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(offset, 4));
                    // This is the last field in the order, so offset is not advanced after it.
                    ObjectDictionary.UpdateObject(Cs9010ObjectIndex.EncoderCalibrationOffset, (uint)ProcessData.EncoderCalibrationOffsetCounts);
                }

                // A non-negative device code is replaced by 0, so callers see 0 for every
                // successful decode.
                errorCode = 0;
                // Handlers get the shared ProcessData instance, which the next poll overwrites in
                // place.
                ProcessDataReceived?.Invoke(this, ProcessData);
            }
            else
            {
                // -1 covers both a negative device code and a payload too short for the two header
                // words.
                errorCode = -1;
            }

            return errorCode;
        }

        /// <summary>
        /// Reads go through in Ready, or in ExclusiveAccess with the current token. Every other
        /// state, including Initializing and FirmwareUpload, gets (-5, 0) without a request being
        /// sent.
        /// </summary>
        public Task<(int response, uint value)> TryReadObjectAsync(Cs9010ObjectIndex objectIndex, ExclusiveAccessToken? exclusiveToken = null, [CallerMemberName] string callerMember = "", [CallerFilePath] string callerFile = "")
        {
            // Allow normal reads when Ready, or exclusive reads with valid token
            var state = _connectionState;
            if (state == Cs9010ConnectionState.Ready)
            {
                return TryReadObjectAsyncInternal(objectIndex, FormatCallerTag(callerMember, callerFile));
            }
            if (state == Cs9010ConnectionState.ExclusiveAccess && IsTokenValid(exclusiveToken))
            {
                return TryReadObjectAsyncInternal(objectIndex, FormatCallerTag(callerMember, callerFile));
            }
            return Task.FromResult((-5, 0u));
        }

        /// <summary>
        /// Three-byte request (id, type, index) with a 1000 ms timeout. The reply holds the code at
        /// 2, a byte at 4 and the 4-byte little-endian value at 5 to 8.
        /// </summary>
        private async Task<(int response, uint value)> TryReadObjectAsyncInternal(Cs9010ObjectIndex objectIndex, string? callerTag = null)
        {
            byte[] data = new byte[3];
            data[0] = GetPacketId();
            data[1] = (byte)CakeMessageType.ReadObject;
            data[2] = (byte)objectIndex;
            var responsePacket = await SendMessageAndWaitForResponseAsync(new CakeMessage(data, 1000, callerTag));
            uint outputValue = 0;

            int errorCode = -5;
            if (responsePacket == null || !responsePacket.ChecksumOk)
            {
                _logger.LogDebug("TryReadObjectAsyncInternal({Object}) failed: no valid response", objectIndex);
                return (errorCode, outputValue);
            }

            if (responsePacket.PacketDataLength > 3)
            {
                errorCode = GetIntErrorCodeFromUInt16(responsePacket.PacketData, 2);
            }

            // Nine or more bytes are needed for the value. It is stored and
            // ObjectDictionaryChanged is raised whenever the payload is long enough, whatever the
            // code says.
            if (responsePacket.PacketDataLength > 8)
            {
                byte readId = responsePacket.PacketData[4];
                Span<byte> span = new Span<byte>(responsePacket.PacketData);
                outputValue = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(5, 4));

                ObjectDictionary.UpdateObject(objectIndex, outputValue);

                ObjectDictionaryChanged?.Invoke(this, ObjectDictionary);
            }

            return (errorCode, outputValue);
        }

        public Task<int> TryWriteObjectAsync(Cs9010ObjectIndex objectIndex, int value, ExclusiveAccessToken? exclusiveToken = null, [CallerMemberName] string callerMember = "", [CallerFilePath] string callerFile = "")
        {
            // Reinterprets the int's bits, so -1 is sent as 0xFFFFFFFF.
            return TryWriteObjectAsync(objectIndex, (uint)value, exclusiveToken, callerMember, callerFile);
        }

        public Task<int> TryWriteObjectAsync(Cs9010ObjectIndex objectIndex, uint value, ExclusiveAccessToken? exclusiveToken = null, [CallerMemberName] string callerMember = "", [CallerFilePath] string callerFile = "")
        {
            // The state is read once without the lock. The gating matches TryReadObjectAsync, and
            // refused writes return -5 without sending.
            var state = _connectionState;
            if (state == Cs9010ConnectionState.Ready)
            {
                return TryWriteObjectAsyncInternal(objectIndex, value, FormatCallerTag(callerMember, callerFile));
            }
            if (state == Cs9010ConnectionState.ExclusiveAccess && IsTokenValid(exclusiveToken))
            {
                return TryWriteObjectAsyncInternal(objectIndex, value, FormatCallerTag(callerMember, callerFile));
            }
            return Task.FromResult(-5);
        }

        private Task<int> TryWriteObjectAsyncInternal(Cs9010ObjectIndex objectIndex, int value, string? callerTag = null)
        {
            return TryWriteObjectAsyncInternal(objectIndex, (uint)value, callerTag);
        }

        /// <summary>
        /// Seven-byte request: id, type, index, then the value little-endian, so 0x12345678 is sent
        /// as 78 56 34 12 at offsets 3 to 6. Waits 250 ms.
        /// </summary>
        private async Task<int> TryWriteObjectAsyncInternal(Cs9010ObjectIndex objectIndex, uint value, string? callerTag = null)
        {
            byte[] data = new byte[7];
            Span<byte> dataSpan = new Span<byte>(data);
            data[0] = GetPacketId();
            data[1] = (byte)CakeMessageType.WriteObject;
            data[2] = (byte)objectIndex;
            BinaryPrimitives.WriteUInt32LittleEndian(dataSpan.Slice(3, 4), value);

            var message = new CakeMessage(data, 250, callerTag);


            var responsePacket = await SendMessageAndWaitForResponseAsync(message);
            int errorCode = -5;
            if (responsePacket == null || !responsePacket.ChecksumOk)
            {
                _logger.LogDebug("TryWriteObjectAsyncInternal({Object}, {Value}) failed: no valid response", objectIndex, value);
                return errorCode;
            }

            if (responsePacket.PacketDataLength > 3)
            {
                errorCode = GetIntErrorCodeFromUInt16(responsePacket.PacketData, 2);
            }

            // An echoed value that matches is stored and raises ObjectDictionaryChanged. A
            // mismatch returns -5 when the code is 0 and otherwise the device's own code, and the
            // dictionary is left unchanged.
            if (responsePacket.PacketDataLength > 7)
            {
                byte writeId = responsePacket.PacketData[4];
                Span<byte> span = new Span<byte>(responsePacket.PacketData);
                if (BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(5, 4)) != value)
                {
                    if (errorCode == 0)
                        return -5;
                }
                else
                {
                    ObjectDictionary.UpdateObject(objectIndex, value);
                    ObjectDictionaryChanged?.Invoke(this, ObjectDictionary);
                }
            }
            // Replies too short for an echo return only the code, without touching the dictionary.
            return errorCode;
        }

        public async Task<int> TryResetAsync(ExclusiveAccessToken? exclusiveToken = null, [CallerMemberName] string callerMember = "", [CallerFilePath] string callerFile = "")
        {
            // Same gating as the object reads and writes: Ready, or ExclusiveAccess with the
            // current token.
            var state = _connectionState;
            if (state != Cs9010ConnectionState.Ready)
            {
                if (state != Cs9010ConnectionState.ExclusiveAccess || !IsTokenValid(exclusiveToken))
                    return -5;
            }

            var callerTag = FormatCallerTag(callerMember, callerFile);

            // Only the id and type bytes are set, so the other five bytes go out as zero.
            byte[] data = new byte[7];
            Span<byte> dataSpan = new Span<byte>(data);
            data[0] = GetPacketId();
            data[1] = (byte)CakeMessageType.Reset;

            var message = new CakeMessage(data, 250, callerTag);

            var responsePacket = await SendMessageAndWaitForResponseAsync(message);
            int errorCode = -5;
            if (responsePacket == null || !responsePacket.ChecksumOk)
            {
                return errorCode;
            }

            if (responsePacket.PacketDataLength > 3)
            {
                errorCode = GetIntErrorCodeFromUInt16(responsePacket.PacketData, 2);
            }

            return errorCode;
        }


        /// <summary>
        /// No state check is made. Initialize and the file transfers call it, with Run and Boot
        /// respectively, from states in which the public gates would refuse.
        /// </summary>
        private async Task<int> TryChangeStateAsync(CakeAppState newstate, string? callerTag = null)
        {
            var message = new CakeMessage(
                new byte[] { GetPacketId(), (byte)CakeMessageType.ChangeState, (byte)newstate },
                1000,
                callerTag
                );

            var responsePacket = await SendMessageAndWaitForResponseAsync(message);
            int errorCode = -5;
            if (responsePacket == null || !responsePacket.ChecksumOk)
            {
                _logger.LogDebug("TryChangeStateAsync({NewState}) failed: no valid response", newstate);
                return errorCode;
            }

            if (responsePacket.PacketDataLength > 3)
            {
                errorCode = GetIntErrorCodeFromUInt16(responsePacket.PacketData, 2);
            }

            return errorCode;
        }

        /// <summary>
        /// Layout: id, type, read-only flag at 2, name length at 3, password little-endian at 4 to
        /// 7, ASCII name from 8, then a zero byte. A 5-character name gives a 14-byte request with
        /// the zero at index 13.
        /// </summary>
        private async Task<int> TryOpenFileAsync(string fileName, uint password, bool readOnly, string? callerTag = null)
        {
            int packetLength = fileName.Length + 8 + 1;
            byte[] data = new byte[packetLength];
            Span<byte> span = new Span<byte>(data);

            data[0] = GetPacketId();
            data[1] = (byte)CakeMessageType.FileOpen;
            data[2] = readOnly ? (byte)0x01 : (byte)0x00;
            // The name length must fit one byte. Both public callers reject names longer than 254
            // characters.
            data[3] = (byte)fileName.Length;
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(4, 4), password);

            // ASCII encoding gives one byte per character, replacing non-ASCII characters with
            // '?', so the byte count equals fileName.Length.
            byte[] fileNameBytes = System.Text.Encoding.ASCII.GetBytes(fileName);
            fileNameBytes.CopyTo(span.Slice(8, fileNameBytes.Length));
            data[packetLength - 1] = 0;

            var message = new CakeMessage(data, 5000, callerTag);
            var responsePacket = await SendMessageAndWaitForResponseAsync(message);

            int errorCode = -5;
            if (responsePacket == null || !responsePacket.ChecksumOk)
            {
                return errorCode;
            }

            if (responsePacket.PacketDataLength > 3)
            {
                errorCode = GetIntErrorCodeFromUInt16(responsePacket.PacketData, 2);
            }

            return errorCode;
        }


        /// <summary>
        /// Same layout as open without the flag byte, so the password sits at 3 to 6 and the name
        /// starts at 7. A 5-character name gives 13 bytes.
        /// </summary>
        private async Task<int> TryCloseFileAsync(string fileName, uint password, string? callerTag = null)
        {
            int packetLength = fileName.Length + 7 + 1;
            byte[] data = new byte[packetLength];
            Span<byte> span = new Span<byte>(data);

            data[0] = GetPacketId();
            data[1] = (byte)CakeMessageType.FileClose;
            data[2] = (byte)fileName.Length;
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(3, 4), password);

            byte[] fileNameBytes = System.Text.Encoding.ASCII.GetBytes(fileName);
            fileNameBytes.CopyTo(span.Slice(7, fileNameBytes.Length));
            data[packetLength - 1] = 0;

            var message = new CakeMessage(data, 10000, callerTag);

            var responsePacket = await SendMessageAndWaitForResponseAsync(message);

            int errorCode = -5;
            if (responsePacket == null || !responsePacket.ChecksumOk)
            {
                return errorCode;
            }

            if (responsePacket.PacketDataLength > 3)
            {
                errorCode = GetIntErrorCodeFromUInt16(responsePacket.PacketData, 2);
            }

            return errorCode;
        }


        /// <summary>
        /// Layout: id, type, 16-bit little-endian chunk length at 2, then the chunk.
        /// UploadFileAsync treats the returned code as the count of bytes accepted and compares it
        /// with the chunk length.
        /// </summary>
        private async Task<int> TryWriteFileAsync(byte[] dataToWrite, string? callerTag = null)
        {
            byte[] data = new byte[dataToWrite.Length + 4];
            Span<byte> span = new Span<byte>(data);

            data[0] = GetPacketId();
            data[1] = (byte)CakeMessageType.FileWrite;
            BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(2, 2), (ushort)(dataToWrite.Length));
            dataToWrite.CopyTo(span.Slice(4, dataToWrite.Length));

            var message = new CakeMessage(data, 30000, callerTag);

            var responsePacket = await SendMessageAndWaitForResponseAsync(message);

            int errorCode = -5;
            if (responsePacket == null || !responsePacket.ChecksumOk)
            {
                return errorCode;
            }

            if (responsePacket.PacketDataLength > 3)
            {
                errorCode = GetIntErrorCodeFromUInt16(responsePacket.PacketData, 2);
            }

            return errorCode;
        }

        /// <summary>
        /// Asks for at most maxLength bytes. The reply carries the code at 2, a 16-bit data length
        /// at 4 and the data from 6.
        /// </summary>
        private async Task<(int, byte[]?)> TryReadFileAsync(ushort maxLength, string? callerTag = null)
        {
            byte[] data = new byte[4];
            Span<byte> span = new Span<byte>(data);

            data[0] = GetPacketId();
            data[1] = (byte)CakeMessageType.FileRead;
            BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(2, 2), maxLength); // maximum return size

            var message = new CakeMessage(data, 30000, callerTag);

            var responsePacket = await SendMessageAndWaitForResponseAsync(message);

            int errorCode = -5;
            byte[]? fileData = null;
            if (responsePacket == null || !responsePacket.ChecksumOk)
            {
                return (errorCode, fileData);
            }

            if (responsePacket.PacketDataLength > 3)
            {
                errorCode = GetIntErrorCodeFromUInt16(responsePacket.PacketData, 2);
            }

            if (responsePacket.PacketDataLength > 5)
            {
                Span<byte> dataSpan = new Span<byte>(responsePacket.PacketData);
                UInt16 dataLength = BinaryPrimitives.ReadUInt16LittleEndian(dataSpan.Slice(4, 2));
                // errorCode equals the number of bytes received.
                if (responsePacket.PacketDataLength >= 6 + dataLength)
                {
                    fileData = new byte[dataLength];
                    Buffer.BlockCopy(responsePacket.PacketData, 6, fileData, 0, dataLength);
                }
            }

            return (errorCode, fileData);
        }

        /// <summary>
        /// No state check is made. The request uses the same layout as the close request, and the
        /// reply carries the CRC little-endian at 5 to 8 when it has at least 9 bytes. Waits 15000
        /// ms.
        /// </summary>
        public async Task<(int, uint)> TryGetFileCrcAsync(string fileName, uint password, [CallerMemberName] string callerMember = "", [CallerFilePath] string callerFile = "")
        {
            var callerTag = FormatCallerTag(callerMember, callerFile);
            int packetLength = fileName.Length + 7 + 1;
            byte[] data = new byte[packetLength];
            Span<byte> span = new Span<byte>(data);

            data[0] = GetPacketId();
            data[1] = (byte)CakeMessageType.FileCrc;
            data[2] = (byte)(fileName.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(3, 4), password);

            byte[] fileNameBytes = Encoding.ASCII.GetBytes(fileName);
            fileNameBytes.CopyTo(span.Slice(7, fileNameBytes.Length));
            data[packetLength - 1] = 0;

            var message = new CakeMessage(data, 15000, callerTag);

            var responsePacket = await SendMessageAndWaitForResponseAsync(message);

            int errorCode = -5;
            uint fileCrcValue = 0;
            if (responsePacket == null || !responsePacket.ChecksumOk)
            {
                return (errorCode, fileCrcValue);
            }

            if (responsePacket.PacketDataLength > 3)
            {
                errorCode = GetIntErrorCodeFromUInt16(responsePacket.PacketData, 2);
            }

            if (responsePacket.PacketDataLength > 8)
            {
                Span<byte> dataSpan = new Span<byte>(responsePacket.PacketData);
                fileCrcValue = BinaryPrimitives.ReadUInt32LittleEndian(dataSpan.Slice(5, 4));
            }

            return (errorCode, fileCrcValue);
        }

        private async Task<ChecksumPacket?> SendMessageAndWaitForResponseAsync(CakeMessage message)
        {
            // Wraps the bytes in a ChecksumPacket. The request cannot be cancelled, so it runs
            // until the reply or the message's timeout.
            var packet = new ChecksumPacket(message.Data, false);
            var response = await _transactionEndpoint.ExecuteTransactionAsync(packet, message.TimeoutMs, CancellationToken.None, message.CallerTag);

            // Every status other than Valid, including Timeout, becomes null, which each caller
            // turns into -5.
            if (response.Status == PacketResponseStatus.Valid)
            {
                return response.Packet;
            }
            return null;
        }

        /// <summary>
        /// Uploads a file to the device. Requires exclusive access (no other operations can be in progress).
        /// </summary>
        /// <param name="localfilepath">Path to local file</param>
        /// <param name="remotefilename">Remote filename</param>
        /// <param name="progress">Progress reporter (0-100)</param>
        /// <param name="exclusiveToken">Exclusive access token - required for firmware operations</param>
        /// <returns>Result tuple (errorCode, errorMessage)</returns>
        public async Task<(int response, string message)> UploadFileAsync(string localfilepath, string remotefilename, IProgress<int> progress, ExclusiveAccessToken? exclusiveToken = null, [CallerMemberName] string callerMember = "", [CallerFilePath] string callerFile = "")
        {
            // Needs ExclusiveAccess and the current token. The argument and file checks that
            // follow return before the state changes, so those failures leave the state alone.
            if (_connectionState != Cs9010ConnectionState.ExclusiveAccess || !IsTokenValid(exclusiveToken))
                return (-5, "UploadFileAsync requires exclusive access");

            var callerTag = FormatCallerTag(callerMember, callerFile);

            // File Open/Close for Boot Mode Only Boot Password
            uint password = 9010;

            if (string.IsNullOrEmpty(localfilepath) || string.IsNullOrEmpty(remotefilename))
                return (-5, "File paths must be specified");

            // Longer names are refused with -91, since the request's name length field is one
            // byte.
            if (remotefilename.Length > 254)
                return (-91, "Remote file name must be shorter than 254 characters");

            if (!File.Exists(localfilepath))
                return (-5, $"File not found: {localfilepath}");

            byte[] fileContents;
            try
            {
                fileContents = await File.ReadAllBytesAsync(localfilepath);
            }
            catch
            {
                return (-5, $"Unable to read file: {localfilepath}");
            }

            // Transition to FirmwareUpload state
            SetConnectionState(Cs9010ConnectionState.FirmwareUpload);

            try
            {
                // Requires exactly 0 from the change to Boot, so a positive code also counts as
                // failure here.
                var stateResult = await this.TryChangeStateAsync(CakeAppState.Boot, callerTag);
                if (stateResult != 0)
                    return (stateResult, $"Unable to change state to BOOT");

                var openResult = await this.TryOpenFileAsync(remotefilename, password, false, callerTag);
                if (openResult != 0)
                    return (openResult, $"Unable to open file: {openResult}");

                int writeError = 0;
                string writeMessage = "File write successful";
                int bytesWritten = 0;
                while (bytesWritten < fileContents.Length)
                {
                    // Chunks are at most 256 bytes, so a 600-byte file is sent as 256, 256 and 88.
                    int sendLength = fileContents.Length - bytesWritten > 256 ? 256 : fileContents.Length - bytesWritten;

                    int writeResult = -1;
                    int retries = 3;

                    // Up to three attempts per chunk, repeated while the result is negative or
                    // differs from the chunk length. The 50 ms pause follows only negative
                    // results, so a short positive count is retried at once.
                    while (retries-- > 0 && (writeResult < 0 || writeResult != sendLength))
                    {
                        writeResult = await this.TryWriteFileAsync(fileContents.AsSpan(bytesWritten, sendLength).ToArray(), callerTag);

                        if (writeResult < 0 && retries > 0)
                        {
                            _logger.LogWarning("Write packet failed at offset {Offset}, retrying ({RetriesLeft} left)",
                                bytesWritten, retries);
                            await Task.Delay(50);
                        }
                    }

                    // After three failed attempts the loop stops. The file is still closed before
                    // the error is returned.
                    if (writeResult < 0 || writeResult != sendLength)
                    {
                        writeError = writeResult;
                        writeMessage = $"Failed to write to file at offset {bytesWritten} after {3} retries: {writeError}";
                        break;
                    }

                    bytesWritten += sendLength;

                    // Integer percent of bytes sent: for 600 bytes it reports 42, then 85, then
                    // 100.
                    progress?.Report(bytesWritten * 100 / fileContents.Length);
                }

                // A close failure is returned in place of an earlier write error.
                var closeResult = await this.TryCloseFileAsync(remotefilename, password, callerTag);
                if (closeResult != 0)
                    return (closeResult, $"Unable to close file: {closeResult}");

                if (writeError < 0)
                    return (writeError, writeMessage);


                // Verify file CRC
                var crcResult = await this.TryGetFileCrcAsync(remotefilename, password);
                if (crcResult.Item1 < 0)
                    return (crcResult.Item1, $"Unable to read file CRC: {crcResult.Item1}");

                // local file CRC vs. target file CRC
                Crc32 hashAlgorithm = new Crc32();
                hashAlgorithm.Append(fileContents);
                // The four hash bytes become a uint through BitConverter, which uses the host byte
                // order, and the result is compared with the device's value.
                UInt32 localCRC = (UInt32)BitConverter.ToUInt32(hashAlgorithm.GetHashAndReset());

                if (localCRC != crcResult.Item2)
                {
                    _logger.LogError(
                        "CRC mismatch: Local=0x{LocalCrc:X8}, Device=0x{DeviceCrc:X8}, File={Filename}, Size={Size}",
                        localCRC, crcResult.Item2, remotefilename, fileContents.Length);
                    return (-5, $"CRC mismatch after upload Expected: {localCRC:x} Received: {crcResult.Item2:x} ");
                }


                // transition back to RUN state
                var runResult = await this.TryChangeStateAsync(CakeAppState.Run, callerTag);
                if (runResult != 0)
                    return (runResult, $"Unable to change state to RUN");

                return (0, $"File write successful");
            }
            finally
            {
                // Transition back to ExclusiveAccess state
                SetConnectionState(Cs9010ConnectionState.ExclusiveAccess);
            }
        }

        /// <summary>
        /// Downloads a file from the device. Requires exclusive access when the device is switched to BOOT state.
        /// </summary>
        /// <param name="remotefilename">Remote filename</param>
        /// <param name="useBootState">If true, switches device to BOOT state during download</param>
        /// <param name="progress">Progress reporter</param>
        /// <param name="exclusiveToken">Exclusive access token - required for firmware operations</param>
        /// <returns>Result tuple (errorCode, errorMessage, fileContents)</returns>
        public async Task<(int, string, byte[]?)> DownloadFileAsync(string remotefilename, bool useBootState = false, IProgress<int>? progress = null, ExclusiveAccessToken? exclusiveToken = null, [CallerMemberName] string callerMember = "", [CallerFilePath] string callerFile = "")
        {
            // Without useBootState no state or token check is made, and the state is not changed.
            var callerTag = FormatCallerTag(callerMember, callerFile);

            // File Open/Close for Boot Mode Only Boot Password
            uint password = 9010;

            if (string.IsNullOrEmpty(remotefilename))
                return (-5, "Remote file path must be specified", null);

            if (remotefilename.Length > 254)
                return (-91, "Remote file name must be shorter than 254 characters", null);

            // Only validate exclusive state if we'll be changing to BOOT state
            if (useBootState)
            {
                // Boot-state downloads need ExclusiveAccess and the current token. Only this path
                // switches to FirmwareUpload and back.
                if (_connectionState != Cs9010ConnectionState.ExclusiveAccess || !IsTokenValid(exclusiveToken))
                    return (-5, "DownloadFileAsync with useBootState requires exclusive access", null);

                // Transition to FirmwareUpload state
                SetConnectionState(Cs9010ConnectionState.FirmwareUpload);
            }

            try
            {
                if (useBootState)
                {
                    var stateResult = await this.TryChangeStateAsync(CakeAppState.Boot, callerTag);
                    if (stateResult != 0)
                        return (stateResult, $"Unable to change state to BOOT", null);
                }

                // Opened read-only, with the same password as the upload.
                var openResult = await this.TryOpenFileAsync(remotefilename, password, true, callerTag);
                if (openResult != 0)
                    return (openResult, $"Unable to open file: {openResult}", null);

                byte[] fileContents = new byte[0];
                int readError = 0;
                using (var memoryStream = new MemoryStream())
                {
                    int readBytes = 0;
                    while (true)
                    {
                        // Measure ReadFile response time as purely as possible
                        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

                        // Requests up to 256 bytes per read and appends whatever data comes back
                        // until the device signals the end.
                        var readResult = await this.TryReadFileAsync(256, callerTag);
                        // The read loop ends on a non-positive code or an empty or missing
                        // payload. A negative code is kept as a read error and reported after
                        // the file is closed.
                        if (readResult.Item1 < 0)
                        {
                            readError = readResult.Item1;
                            break;
                        }
                        // A code of 0, or a missing or empty payload, ends the loop as a normal
                        // end of file.
                        if (readResult.Item1 <= 0 || readResult.Item2 == null || readResult.Item2.Length == 0)
                            break;

                        memoryStream.Write(readResult.Item2, 0, readResult.Item2.Length);
                        readBytes += readResult.Item2.Length;

                        stopwatch.Stop();
                        // Reports the milliseconds one read round took, not a percentage as in
                        // UploadFileAsync.
                        progress?.Report((int)stopwatch.ElapsedMilliseconds);
                    }

                    fileContents = memoryStream.ToArray();
                }

                // The file is closed even after a read error, and a close failure takes precedence
                // over that error.
                var closeResult = await this.TryCloseFileAsync(remotefilename, password, callerTag);
                if (closeResult != 0)
                    return (closeResult, $"Unable to close file: {closeResult}", null);

                if (useBootState)
                {
                    // transition back to RUN state
                    var runResult = await this.TryChangeStateAsync(CakeAppState.Run, callerTag);
                    if (runResult != 0)
                        return (runResult, $"Unable to change state to RUN", null);
                }

                // The read error is reported only after the close and, in boot mode, the return to
                // Run have succeeded.
                if (readError < 0)
                    return (readError, $"Unable to read file: {readError}", null);

                return (0, $"File read successful", fileContents);
            }
            finally
            {
                // Restores ExclusiveAccess on every return path of a boot-state download.
                if (useBootState)
                {
                    // Transition back to ExclusiveAccess state
                    SetConnectionState(Cs9010ConnectionState.ExclusiveAccess);
                }
            }
        }
    }
}
