/*
 * Updates CS9010 controller firmware as one guarded sequence. It checks the file exists, polls
 * until the device is Ready, and reads the firmware version and status word with retries to form a
 * baseline state. It then takes exclusive access, uploads the file, resets the device, polls until
 * the reported state counts as installed, power cycles the PLC through a power-state file, and
 * verifies again. Failures come back as a FirmwareUpdateResult with a message, and the exclusive
 * token is released on every failure but kept after success. The readiness and version checks
 * answer only while the device is Ready.
 */
using System.Diagnostics;
using System.IO;
using Solsarel.Core.Files;
using Solsarel.Core.Updates;
using Solsarel.Industrial.Bus.Drivers;
using Microsoft.Extensions.Logging;


namespace Solsarel.M50.Desktop.Drivers;

/// <summary>
/// CS9010-specific firmware update implementation
/// Handles firmware updates for the CS9010 PLC/HMI controller
/// </summary>
public class Cs9010FirmwareUpdateService : IFirmwareUpdateService
{
    /// <summary>
    /// Limits in milliseconds. The two verify loops measure theirs with a Stopwatch, while the
    /// preflight wait counts only the sum of its own delays.
    /// </summary>
    private const int PREFLIGHT_READY_TIMEOUT_MS = 30000;
    private const int VERIFY_TIMEOUT_MS = 90000;
    private const int POST_POWER_CYCLE_VERIFY_TIMEOUT_MS = 30000;
    private const int POLL_DELAY_MS = 100;

    private readonly Cs9010Service _cs9010Service;
    private readonly IFileSystemPathProvider _pathProvider;
    private readonly IFileService _fileService;
    private readonly ILogger<Cs9010FirmwareUpdateService> _logger;

    public Cs9010FirmwareUpdateService(
        Cs9010Service cs9010Service,
        IFileSystemPathProvider pathProvider,
        IFileService fileService,
        ILogger<Cs9010FirmwareUpdateService> logger)
    {
        _cs9010Service = cs9010Service;
        _pathProvider = pathProvider;
        _fileService = fileService;
        _logger = logger;
    }

    /// <summary>
    /// Synchronous, unlike the TryReadObjectAsync reads the update sequence uses; callers below
    /// only use it once the state is Ready.
    /// </summary>
    public string GetCurrentFirmwareVersion() => _cs9010Service.ObjectDictionary.GetFirmwareVersionString();

    /// <summary>
    /// Event-based wait with no timeout of its own: the task completes on the first Ready
    /// notification, or is cancelled through the token. With a default token it can stay pending
    /// indefinitely.
    /// </summary>
    public Task WaitForReadyAsync(CancellationToken cancellationToken = default)
    {
        if (_cs9010Service.ConnectionState == Cs9010ConnectionState.Ready)
        {
            return Task.CompletedTask;
        }

        // Continuations run asynchronously so awaiting code does not resume inside the
        // ConnectionStateChanged invocation that completes the task.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        EventHandler<Cs9010ConnectionState>? handler = null;
        // The handler is declared as null first so the lambda can refer to itself and unsubscribe
        // on the first Ready.
        handler = (_, state) =>
        {
            if (state == Cs9010ConnectionState.Ready)
            {
                _cs9010Service.ConnectionStateChanged -= handler;
                tcs.TrySetResult();
            }
        };

        _cs9010Service.ConnectionStateChanged += handler;

        // Checking again after subscribing covers a switch to Ready between the first check and
        // the subscription, which would otherwise raise no event for this handler.
        if (_cs9010Service.ConnectionState == Cs9010ConnectionState.Ready)
        {
            _cs9010Service.ConnectionStateChanged -= handler;
            tcs.TrySetResult();
            return tcs.Task;
        }

        // Both completion paths use TrySet, so whichever of Ready or cancellation comes first wins
        // and the other is a no-op.
        if (cancellationToken.CanBeCanceled)
        {
            cancellationToken.Register(() =>
            {
                _cs9010Service.ConnectionStateChanged -= handler;
                tcs.TrySetCanceled(cancellationToken);
            });
        }

        return tcs.Task;
    }

    /// <summary>
    /// Returns true only when the device is Ready, both strings parse as System.Version, and
    /// current &gt;= minimum. Comparison is numeric per component, so "1.10" passes a minimum of
    /// "1.9". An omitted component counts lower than zero, so "1.2" fails a minimum of "1.2.0".
    /// </summary>
    public bool IsFirmwareValid(string minimumVersion)
    {
        if (_cs9010Service.ConnectionState != Cs9010ConnectionState.Ready)
        {
            _logger.LogDebug("Firmware validity check blocked - device not in Ready state (current: {State})",
                _cs9010Service.ConnectionState);
            return false;
        }

        var currentVersion = GetCurrentFirmwareVersion();

        if (!Version.TryParse(currentVersion, out var current))
        {
            _logger.LogWarning("Failed to parse current firmware version: {CurrentVersion}", currentVersion);
            return false;
        }

        if (!Version.TryParse(minimumVersion, out var minimum))
        {
            _logger.LogWarning("Failed to parse minimum firmware version: {MinimumVersion}", minimumVersion);
            return false;
        }

        var isValid = current >= minimum;
        _logger.LogDebug("Firmware version check: current={CurrentVersion}, minimum={MinimumVersion}, valid={IsValid}",
            currentVersion, minimumVersion, isValid);

        return isValid;
    }

    /// <summary>
    /// Compares exact strings case-insensitively, with no ordering, so a newer version on the
    /// device or "1.2" against "1.2.0" still reports an update as needed. A device that is not
    /// Ready reports false.
    /// </summary>
    public bool IsUpdateNeeded(string requiredVersion)
    {
        if (_cs9010Service.ConnectionState != Cs9010ConnectionState.Ready)
        {
            _logger.LogDebug("Firmware update pre-flight blocked - device not in Ready state (current: {State})",
                _cs9010Service.ConnectionState);
            return false;
        }

        var currentVersion = GetCurrentFirmwareVersion();
        var needed = !string.Equals(currentVersion, requiredVersion, StringComparison.OrdinalIgnoreCase);

        _logger.LogDebug(
            "Firmware update pre-flight: current={CurrentVersion}, required={RequiredVersion}, updateNeeded={Needed}",
            currentVersion, requiredVersion, needed);

        return needed;
    }

    /// <summary>
    /// Retries an async operation with exponential backoff
    /// </summary>
    private async Task<T> RetryOperationAsync<T>(
        Func<Task<T>> operation,
        Func<T, bool> isSuccess,
        string operationName,
        int maxRetries = 3,
        int initialDelayMs = 100)
    {
        // With the defaults, a failing operation runs at most 3 times, waiting 100 ms and then 200
        // ms, with no wait after the last attempt. A failed result from the last attempt is
        // returned, not thrown, so callers must test it again. An exception on the last attempt is
        // rethrown.
        var delayMs = initialDelayMs;

        for (var attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                var result = await operation();

                if (isSuccess(result))
                {
                    if (attempt > 1)
                    {
                        _logger.LogInformation(
                            "{OperationName} succeeded on attempt {Attempt}/{MaxRetries}",
                            operationName, attempt, maxRetries);
                    }
                    return result;
                }

                if (attempt < maxRetries)
                {
                    _logger.LogWarning(
                        "{OperationName} failed on attempt {Attempt}/{MaxRetries}, retrying in {Delay}ms",
                        operationName, attempt, maxRetries, delayMs);
                    await Task.Delay(delayMs);
                    delayMs *= 2; // Exponential backoff
                }
                else
                {
                    _logger.LogError(
                        "{OperationName} failed after {MaxRetries} attempts",
                        operationName, maxRetries);
                    return result;
                }
            }
            catch (Exception ex)
            {
                if (attempt < maxRetries)
                {
                    _logger.LogWarning(ex,
                        "{OperationName} threw exception on attempt {Attempt}/{MaxRetries}, retrying in {Delay}ms",
                        operationName, attempt, maxRetries, delayMs);
                    await Task.Delay(delayMs);
                    delayMs *= 2; // Exponential backoff
                }
                else
                {
                    _logger.LogError(ex,
                        "{OperationName} threw exception after {MaxRetries} attempts",
                        operationName, maxRetries);
                    throw;
                }
            }
        }

        // Reached only when maxRetries is below 1, because the loop body then never runs.
        throw new InvalidOperationException($"{operationName} should not reach this point");
    }

    public async Task<FirmwareUpdateResult> UpdateFirmwareAsync(
        string firmwareFilePath,
        IProgress<int>? progress = null,
        IProgress<string>? statusMessage = null)
    {
        _logger.LogInformation("Starting firmware update from {FirmwareFilePath}", firmwareFilePath);
        _logger.LogInformation("Connection state before update: {ConnectionState}", _cs9010Service.ConnectionState);

        // A missing file fails the update before any device access.
        var firmwareFileInfo = _fileService.GetFileInfo(firmwareFilePath);
        if (!firmwareFileInfo.Exists)
        {
            return new FirmwareUpdateResult
            {
                Success = false,
                ErrorMessage = "Firmware file not found: " + firmwareFilePath,
                FirmwarePath = firmwareFilePath
            };
        }

        statusMessage?.Report("Preparing for firmware update...");

        // Uses the private polling overload, which gives up after 30 s, rather than the
        // event-based wait.
        if (!await WaitForReadyAsync(PREFLIGHT_READY_TIMEOUT_MS))
        {
            _logger.LogWarning(
                "Preflight failed: device never reached Ready within {TimeoutMs}ms (state: {ConnectionState})",
                PREFLIGHT_READY_TIMEOUT_MS,
                _cs9010Service.ConnectionState);

            return new FirmwareUpdateResult
            {
                Success = false,
                ErrorMessage = $"Device not ready for firmware update. Current state: {_cs9010Service.ConnectionState}",
                FirmwarePath = firmwareFilePath
            };
        }

        statusMessage?.Report("Querying current version...");

        // Read current state with retry
        _logger.LogInformation("About to read firmware version, connection state: {ConnectionState}", _cs9010Service.ConnectionState);

        // Response code 0 is the only success. These baseline reads are outside the try below, so
        // an exception on the final attempt propagates to the caller instead of becoming a failed
        // result.
        var currentFirmwareQueryResult = await RetryOperationAsync(
            async () => await _cs9010Service.TryReadObjectAsync(Cs9010ObjectIndex.FirmwareVersion),
            result => result.response == 0,
            "Read firmware version",
            maxRetries: 3,
            initialDelayMs: POLL_DELAY_MS);

        _logger.LogInformation(
            "Read firmware version result: response={Response}, value={Value}",
            currentFirmwareQueryResult.response,
            currentFirmwareQueryResult.value);

        if (currentFirmwareQueryResult.response != 0)
        {
            _logger.LogWarning("Failed to read firmware version. Response code: {Response}", currentFirmwareQueryResult.response);
            return new FirmwareUpdateResult
            {
                Success = false,
                ErrorMessage = "Unable to read current firmware version",
                FirmwarePath = firmwareFilePath
            };
        }

        statusMessage?.Report("Querying current flash bank...");

        // The status word is read as the flash bank information and, with the version, forms the
        // baseline against which post-reset states are judged.
        var flashBankInfo = await RetryOperationAsync(
            async () => await _cs9010Service.TryReadObjectAsync(Cs9010ObjectIndex.StatusWord),
            result => result.response == 0,
            "Read flash bank status",
            maxRetries: 3,
            initialDelayMs: POLL_DELAY_MS);

        if (flashBankInfo.response != 0)
        {
            return new FirmwareUpdateResult
            {
                Success = false,
                ErrorMessage = "Unable to read current flash bank",
                FirmwarePath = firmwareFilePath
            };
        }

        var initialFirmwareState = new Cs9010FirmwareState(currentFirmwareQueryResult.value, (StatusWordBits)flashBankInfo.value);

        // A null token means exclusive access is unavailable. After this point every exit passes
        // through the finally block, which decides whether the token is released.
        var exclusiveToken = _cs9010Service.BeginExclusiveAccess();
        if (exclusiveToken == null)
        {
            _logger.LogWarning("Could not acquire exclusive access for firmware update");
            return new FirmwareUpdateResult
            {
                Success = false,
                ErrorMessage = "Could not acquire exclusive access to device",
                FirmwarePath = firmwareFilePath
            };
        }

        _logger.LogInformation("Acquired exclusive access, connection state: {ConnectionState}", _cs9010Service.ConnectionState);

        // Set only on the single success path, so every other return or exception releases the
        // token.
        bool success = false;
        try
        {
            statusMessage?.Report("Writing firmware file...");

            _logger.LogInformation("About to upload firmware file, connection state: {ConnectionState}", _cs9010Service.ConnectionState);

            // Write firmware file with retry
            var uploadResult = await RetryOperationAsync(
                async () => await _cs9010Service.UploadFileAsync(firmwareFileInfo.FullName, "firmware.henx", progress: progress, exclusiveToken: exclusiveToken),
                result => result.response == 0,
                "Upload firmware file",
                maxRetries: 3,
                initialDelayMs: 200);

            _logger.LogInformation(
                "Upload result: response={Response}, message={Message}, connection state: {ConnectionState}",
                uploadResult.response,
                uploadResult.message,
                _cs9010Service.ConnectionState);

            if (uploadResult.response != 0)
            {
                _logger.LogWarning("Firmware upload failed");
                return new FirmwareUpdateResult
                {
                    Success = false,
                    ErrorMessage = "Firmware file " + firmwareFileInfo.Name + " failed to apply: " + uploadResult.message,
                    FirmwarePath = firmwareFilePath
                };
            }

            _logger.LogInformation("Firmware upload succeeded, continuing to reset");

            statusMessage?.Report("Resetting device to begin flashing...");

            _logger.LogInformation("About to reset device, connection state: {ConnectionState}", _cs9010Service.ConnectionState);

            // Reset device with retry
            var resetResult = await RetryOperationAsync(
                async () => await _cs9010Service.TryResetAsync(exclusiveToken),
                result => result == 0,
                "Reset device",
                maxRetries: 3,
                initialDelayMs: POLL_DELAY_MS);

            _logger.LogInformation("Reset result: {ResetResult}, connection state: {ConnectionState}", resetResult, _cs9010Service.ConnectionState);

            if (resetResult != 0)
            {
                _logger.LogWarning("Device reset failed during firmware update");
                return new FirmwareUpdateResult
                {
                    Success = false,
                    ErrorMessage = "Unable to reset device",
                    FirmwarePath = firmwareFilePath
                };
            }

            _logger.LogInformation("Reset succeeded, waiting for device to flash and restart");

            statusMessage?.Report("Waiting for device to restart...");

            // Wait for device to verify firmware has been updated
            var verificationTimer = Stopwatch.StartNew();
            while (verificationTimer.ElapsedMilliseconds < VERIFY_TIMEOUT_MS)
            {
                var firmwareState = await TryReadFirmwareStateAsync(exclusiveToken);
                // Cs9010FirmwareStateVerification decides from the baseline and the new state
                // whether the new firmware counts as installed.
                if (firmwareState != null && Cs9010FirmwareStateVerification.IsInstalledState(initialFirmwareState, firmwareState.Value))
                {
                    var installedState = firmwareState.Value;
                    _logger.LogInformation(
                        "Firmware update verified - version {OldVersion:X8} -> {NewVersion:X8}, bank {OldBank} -> {NewBank}",
                        initialFirmwareState.FirmwareVersion,
                        installedState.FirmwareVersion,
                        initialFirmwareState.IsBankTwo ? 2 : 1,
                        installedState.IsBankTwo ? 2 : 1);

                    statusMessage?.Report("Power cycling device...");
                    // If the power-state file is missing this only logs, and the post-cycle
                    // verification still runs.
                    await PowerCyclePlcAsync();

                    // Second check: the device must report a stable state matching the installed
                    // one within 30 s, or the update fails even though it was applied.
                    if (!await VerifyAfterPowerCycleAsync(installedState, exclusiveToken))
                    {
                        return new FirmwareUpdateResult
                        {
                            Success = false,
                            ErrorMessage = "Firmware update applied, but device did not verify correctly after power cycle",
                            FirmwarePath = firmwareFilePath
                        };
                    }

                    // Set before returning so the finally block keeps the exclusive token held.
                    success = true;
                    return new FirmwareUpdateResult { Success = true, FirmwarePath = firmwareFilePath };
                }
                await Task.Delay(POLL_DELAY_MS);
            }

            _logger.LogWarning("Firmware update verification timed out");
            return new FirmwareUpdateResult
            {
                Success = false,
                ErrorMessage = "Firmware file " + firmwareFileInfo.Name + " failed to apply. Device did not report a valid updated firmware state.",
                FirmwarePath = firmwareFilePath
            };
        }
        catch (Exception ex)
        {
            // Exceptions from the upload, reset, verify loops and power-cycle file writes all end
            // here as a failed result. _fileService.Problem supplies the message text.
            _logger.LogError(ex, "Exception during firmware update");
            return new FirmwareUpdateResult
            {
                Success = false,
                ErrorMessage = "Exception during firmware update: " + _fileService.Problem(ex),
                FirmwarePath = firmwareFilePath
            };
        }
        finally
        {
            // Only release exclusive access if firmware update failed
            // If success, app is about to restart to load new firmware
            if (!success)
            {
                _logger.LogInformation("Releasing exclusive access due to firmware update failure");
                // Each failure path, including the catch above, passes here once, so the token is
                // released exactly once per failed update.
                exclusiveToken.Release();
            }
            else
            {
                _logger.LogInformation("Keeping exclusive access held - program will restart after successful firmware update");
            }
        }
    }

    private async Task PowerCyclePlcAsync()
    {
        // The file location comes from the path provider under the key "plc-power-state" and is
        // detokenized into a concrete path before use.
        var dynamicPath = _pathProvider.GetPathForFile("plc-power-state");
        var plcPowerFilePath = _pathProvider.GetDeTokenizedPath(dynamicPath.Path);

        if (!_fileService.GetFileInfo(plcPowerFilePath).Exists)
        {
            _logger.LogWarning("PLC power state file missing, cannot power cycle: {FilePath}", plcPowerFilePath);
            return;
        }

        _logger.LogInformation("Power cycling PLC via {FilePath}", plcPowerFilePath);
        // Writes "disabled", waits 2 s, then writes "enabled". A write exception is not caught
        // here and reaches the caller's catch.
        await File.WriteAllTextAsync(plcPowerFilePath, "disabled");
        await Task.Delay(2000);
        await File.WriteAllTextAsync(plcPowerFilePath, "enabled");
    }

    /// <summary>
    /// Counts only accumulated delays, not elapsed time, so the real wait can exceed timeoutMs.
    /// With 100 ms steps, waitedMs hits multiples of 1000 every tenth poll, so progress is logged
    /// about once a second, starting at 0.
    /// </summary>
    private async Task<bool> WaitForReadyAsync(int timeoutMs)
    {
        var waitedMs = 0;
        while (waitedMs < timeoutMs)
        {
            var state = _cs9010Service.ConnectionState;
            if (state == Cs9010ConnectionState.Ready)
            {
                _logger.LogInformation("Preflight: device reached Ready after {WaitedMs}ms", waitedMs);
                return true;
            }

            if (waitedMs % 1000 == 0)
            {
                _logger.LogInformation("Preflight: waiting for Ready (state: {State}, waited: {WaitedMs}ms)", state, waitedMs);
            }

            await Task.Delay(POLL_DELAY_MS);
            waitedMs += POLL_DELAY_MS;
        }

        return false;
    }

    private async Task<Cs9010FirmwareState?> TryReadFirmwareStateAsync(ExclusiveAccessToken? exclusiveToken)
    {
        // The status word is read before the version. Any nonzero response returns null with no
        // retry. Exceptions are not caught, so in the verify loops they end the update through the
        // caller's catch.
        var statusResult = await _cs9010Service.TryReadObjectAsync(Cs9010ObjectIndex.StatusWord, exclusiveToken);
        if (statusResult.response != 0)
        {
            return null;
        }

        var versionResult = await _cs9010Service.TryReadObjectAsync(Cs9010ObjectIndex.FirmwareVersion, exclusiveToken);
        if (versionResult.response != 0)
        {
            return null;
        }
        return new Cs9010FirmwareState(versionResult.value, (StatusWordBits)statusResult.value);
    }

    private async Task<bool> VerifyAfterPowerCycleAsync(Cs9010FirmwareState installedState, ExclusiveAccessToken exclusiveToken)
    {
        _logger.LogInformation("Post-cycle verify: waiting for device response");

        var verificationTimer = Stopwatch.StartNew();
        // An unexpected but readable state only logs a warning and keeps polling. The method
        // returns true only when IsStableAfterPowerCycle accepts a state within 30 s.
        while (verificationTimer.ElapsedMilliseconds < POST_POWER_CYCLE_VERIFY_TIMEOUT_MS)
        {
            var firmwareState = await TryReadFirmwareStateAsync(exclusiveToken);
            if (firmwareState != null)
            {
                if (Cs9010FirmwareStateVerification.IsStableAfterPowerCycle(installedState, firmwareState.Value))
                {
                    _logger.LogInformation("Post-cycle verify: firmware version and bank confirmed");
                    return true;
                }

                _logger.LogWarning("Post-cycle verify: device responded with an unexpected firmware state");
            }

            await Task.Delay(POLL_DELAY_MS);
        }

        _logger.LogWarning("Post-cycle verify timed out after {TimeoutMs}ms", POST_POWER_CYCLE_VERIFY_TIMEOUT_MS);
        return false;
    }
}
