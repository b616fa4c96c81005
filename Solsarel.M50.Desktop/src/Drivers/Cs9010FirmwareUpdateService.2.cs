/*
 * Updates the CS9010 driver's firmware and answers version questions about it. UpdateFirmwareAsync
 * checks that the file exists and then waits for Ready. It reads the version object and the status
 * word, takes exclusive access, uploads the file and resets the device. It then polls the status
 * word until the primary-bank flag flips, power cycles the PLC through a state file and checks for
 * the flip again. Each single device call goes through RetryOperationAsync, which retries with a
 * doubling delay. The exclusive token is released on every failure path and kept only after
 * success.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solsarel.Core.Files;
using Solsarel.Core.Updates;
using Solsarel.Industrial.Bus.Drivers;
using Microsoft.Extensions.Logging;

namespace Solsarel.M50.Desktop.Drivers;

/// <summary>
/// Lets the system update the firmware of the CS9010 driver
/// </summary>
public class Cs9010FirmwareUpdateService(
    Cs9010Service cs9010Service,
    IFileSystemPathProvider pathProvider,
    IFileService fileService,
    ILogger<Cs9010FirmwareUpdateService> logger) : IFirmwareUpdateService
{
    /// <summary>
    /// Version string read from the driver's object dictionary; IsFirmwareValid parses it as a
    /// Version and IsUpdateNeeded compares it as text.
    /// </summary>
    public string GetCurrentFirmwareVersion() => cs9010Service.ObjectDictionary.GetFirmwareVersionString();

    /// <summary>
    /// Waits until the driver reaches Cs9010ConnectionState.Ready, or the token is cancelled.
    /// Returns immediately if already Ready.
    /// </summary>
    public Task WaitForReadyAsync(CancellationToken cancellationToken = default)
    {
        if (cs9010Service.ConnectionState == Cs9010ConnectionState.Ready) return Task.CompletedTask;

        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the thread
        // that raises ConnectionStateChanged or runs the cancellation callback.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // Assigned null first so the lambda can refer to itself and unsubscribe once Ready is
        // seen.
        EventHandler<Cs9010ConnectionState> handler = null!;
        handler = (_, state) =>
        {
            if (state == Cs9010ConnectionState.Ready)
            {
                cs9010Service.ConnectionStateChanged -= handler;
                // TrySetResult rather than SetResult because the event, the re-check below and
                // cancellation can race; the first one to complete the task wins and the others do
                // nothing.
                tcs.TrySetResult();
            }
        };

        cs9010Service.ConnectionStateChanged += handler;

        // Re-check after registering — State could have flipped between the first check and the subscribe
        if (cs9010Service.ConnectionState == Cs9010ConnectionState.Ready)
        {
            cs9010Service.ConnectionStateChanged -= handler;
            tcs.TrySetResult();
            return tcs.Task;
        }

        // A default token can never cancel, so no registration is made and the task waits until
        // Ready. If the token is already cancelled, Register runs the callback at once.
        if (cancellationToken.CanBeCanceled)
        {
            cancellationToken.Register(() =>
            {
                cs9010Service.ConnectionStateChanged -= handler;
                tcs.TrySetCanceled(cancellationToken);
            });
        }

        return tcs.Task;
    }

    /// <summary>
    /// Checks if firmware version meets minimum requirements (for startup validation)
    /// </summary>
    public bool IsFirmwareValid(string minimumVersion)
    {
        // Returns false rather than throwing, so a caller cannot tell "not Ready" apart from "too
        // old" or "unparseable".
        if (cs9010Service.ConnectionState != Cs9010ConnectionState.Ready)
        {
            logger.LogDebug("Firmware validity check blocked - device not in Ready state (current: {State})", cs9010Service.ConnectionState);
            return false;
        }

        var currentVersion = GetCurrentFirmwareVersion();

        // Version.TryParse needs two to four numeric parts: "1.4.2" parses, while "v1.4" or
        // "1.4.2-beta" fail and make the check return false.
        if (!Version.TryParse(currentVersion, out var current))
        {
            logger.LogWarning("Failed to parse current firmware version: {CurrentVersion}", currentVersion);
            return false;
        }

        if (!Version.TryParse(minimumVersion, out var minimum))
        {
            logger.LogWarning("Failed to parse minimum firmware version: {MinimumVersion}", minimumVersion);
            return false;
        }

        // Version compares part by part, so 1.10 >= 1.9 is true, unlike a string compare. A
        // missing part counts as lower, so "1.4" is less than "1.4.0" and would fail a minimum of
        // "1.4.0".
        var isValid = current >= minimum;
        logger.LogDebug("Firmware version check: current={CurrentVersion}, minimum={MinimumVersion}, valid={IsValid}", 
            currentVersion, minimumVersion, isValid);

        return isValid;
    }

    /// <summary>
    /// Checks if firmware update is needed (for update operations)
    /// </summary>
    public bool IsUpdateNeeded(string requiredVersion)
    {
        if (cs9010Service.ConnectionState != Cs9010ConnectionState.Ready)
        {
            logger.LogDebug("Firmware update pre-flight blocked - device not in Ready state (current: {State})", cs9010Service.ConnectionState);
            return false;
        }

        var currentVersion = GetCurrentFirmwareVersion();
        // Exact text match ignoring case, not an ordering: a newer or an older device version both
        // count as needing an update, and "1.4" against "1.4.0" also does.
        var updateNeeded = !string.Equals(currentVersion, requiredVersion, StringComparison.OrdinalIgnoreCase);

        logger.LogDebug("Firmware update pre-flight: current={CurrentVersion}, required={RequiredVersion}, updateNeeded={Needed}",
            currentVersion, requiredVersion, updateNeeded);

        return updateNeeded;
    }

    /// <summary>
    /// Runs the operation up to maxRetries times and treats a false isSuccess or a thrown exception
    /// as a failed attempt. With the defaults it waits 100 ms and then 200 ms between the three
    /// attempts. It returns the last failed result or rethrows the last exception.
    /// </summary>
    private async Task<T> RetryOperationAsync<T>(
        Func<Task<T>> operation,
        Func<T, bool> isSuccess,
        string operationName,
        int maxRetries = 3,
        int initialDelayMs = 100)
    {
        var attempt = 0;
        var delayMs = initialDelayMs;

        while (attempt < maxRetries)
        {
            attempt++;
            try
            {
                var result = await operation();
                if (isSuccess(result))
                {
                    if (attempt > 1)
                    {
                        logger.LogInformation("{OperationName} succeeded on attempt {Attempt}/{MaxRetries}",
                            operationName, attempt, maxRetries);
                    }
                    return result;
                }

                // No delay follows the final attempt; the loop ends through the return or the
                // throw below.
                if (attempt < maxRetries)
                {
                    logger.LogWarning("{OperationName} failed on attempt {Attempt}/{MaxRetries}, retrying in {Delay}ms",
                        operationName, attempt, maxRetries, delayMs);
                    await Task.Delay(delayMs);
                    delayMs *= 2; // Exponential backoff
                }
                else
                {
                    logger.LogError("{OperationName} failed after {MaxRetries} attempts", operationName, maxRetries);
                    // A failed result is handed back instead of thrown, so callers check its code
                    // themselves.
                    return result; // Return the last failed result
                }
            }
            catch (Exception ex)
            {
                if (attempt < maxRetries)
                {
                    logger.LogWarning(ex, "{OperationName} threw exception on attempt {Attempt}/{MaxRetries}, retrying in {Delay}ms",
                        operationName, attempt, maxRetries, delayMs);
                    await Task.Delay(delayMs);
                    delayMs *= 2; // Exponential backoff
                }
                else
                {
                    logger.LogError(ex, "{OperationName} threw exception after {MaxRetries} attempts", operationName, maxRetries);
                    // A bare throw keeps the original exception and stack trace for the caller's
                    // own catch.
                    throw;
                }
            }
        }

        // Reached only when maxRetries is zero or negative, because the loop body then never runs.
        throw new InvalidOperationException($"{operationName} should not reach this point");
    }

    public async Task<FirmwareUpdateResult> UpdateFirmwareAsync(string firmwareFilePath, IProgress<int>? progress = null, IProgress<string>? statusMessage = null)
    {
        logger.LogInformation("Starting firmware update from {FirmwareFilePath}", firmwareFilePath);
        logger.LogInformation("Connection state before update: {ConnectionState}", cs9010Service.ConnectionState);
        // A missing file fails before any device access or exclusive lock is taken.
        var firmwareFileInfo = fileService.GetFileInfo(firmwareFilePath);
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

        // Wait for the device to reach Ready state.
        if (!await WaitForReadyAsync(PreflightReadyTimeoutMs))
        {
            // The int overload polls ConnectionState every PollDelayMs for up to 30,000 ms. It
            // gives false on timeout instead of throwing.
            logger.LogWarning("Preflight failed: device never reached Ready within {TimeoutMs}ms (state: {ConnectionState})",
                PreflightReadyTimeoutMs, cs9010Service.ConnectionState);
            return new FirmwareUpdateResult
            {
                Success = false,
                ErrorMessage = $"Device not ready for firmware update. Current state: {cs9010Service.ConnectionState}",
                FirmwarePath = firmwareFilePath
            };
        }

        statusMessage?.Report("Querying current version...");
        logger.LogInformation("About to read firmware version, connection state: {ConnectionState}", cs9010Service.ConnectionState);
        // The version value is only logged; only the result code decides whether the update goes
        // on.
        var (response, value) = await RetryOperationAsync(
            async () => await cs9010Service.TryReadObjectAsync(Cs9010ObjectIndex.SerialNumberUpper),
            result => result.response == 0,
            "Read firmware version");
        logger.LogInformation("Read firmware version result: response={Response}, value={Value}", response, value);
        if (response != 0)
        {
            logger.LogWarning("Failed to read firmware version. Response code: {Response}", response);
            return new FirmwareUpdateResult
            {
                Success = false,
                ErrorMessage = "Unable to read current firmware version",
                FirmwarePath = firmwareFilePath
            };
        }
        statusMessage?.Report("Querying current flash bank...");
        // Read before exclusive access is taken; its bank flag becomes the baseline for both
        // verification loops.
        var (resultCode3, statusWord) = await RetryOperationAsync(
            async () => await cs9010Service.TryReadObjectAsync(Cs9010ObjectIndex.StatusWord1),
            result => result.response == 0,
            "Read flash bank status");
        if (resultCode3 != 0)
        {
            return new FirmwareUpdateResult
            {
                Success = false,
                ErrorMessage = "Unable to read current flash bank",
                FirmwarePath = firmwareFilePath
            };
        }
        // Pre-update baseline. Success later means IsPrimaryCpuBankActive differs from this value.
        var oldStatusWordBits = (StatusWordBits)statusWord;

        // A null token means exclusive access was not granted. From here on, every device call
        // passes the token, and the finally block releases it on failure.
        var exclusiveToken = cs9010Service.BeginExclusiveAccess();
        if (exclusiveToken is null)
        {
            logger.LogWarning("Could not acquire exclusive access for firmware update");
            return new FirmwareUpdateResult
            {
                Success = false,
                ErrorMessage = "Could not acquire exclusive access to device",
                FirmwarePath = firmwareFilePath
            };
        }

        logger.LogInformation("Acquired exclusive access, connection state: {ConnectionState}", cs9010Service.ConnectionState);

        // Set only just before the success return, so an early return or an exception leaves it
        // false and the token is released.
        bool success = false;
        try
        {
            statusMessage?.Report("Writing firmware file...");
            logger.LogInformation("About to upload firmware file, connection state: {ConnectionState}", cs9010Service.ConnectionState);
            // Three attempts with waits of 200 ms and then 400 ms. The device stores the upload
            // under the fixed name "firmware.henx", whatever the local file is called.
            var (response1, uploadMsg) = await RetryOperationAsync(
                async () => await cs9010Service.UploadFileAsync(firmwareFileInfo.FullName, "firmware.henx", progress, exclusiveToken),
                uploadResult => uploadResult.response == 0,
                "Upload firmware file",
                maxRetries: 3,
                initialDelayMs: 200);
            logger.LogInformation("Upload result: response={Response}, message={Message}, connection state: {ConnectionState}", response1, uploadMsg, cs9010Service.ConnectionState);
            if (response1 != 0)
            {
                logger.LogWarning("Firmware upload failed");
                return new FirmwareUpdateResult
                {
                    Success = false,
                    ErrorMessage = "Firmware file " + firmwareFileInfo.Name + " failed to apply: " + uploadMsg,
                    FirmwarePath = firmwareFilePath
                };
            }

            logger.LogInformation("Firmware upload succeeded, continuing to reset");

            statusMessage?.Report("Resetting device to begin flashing...");
            logger.LogInformation("About to reset device, connection state: {ConnectionState}", cs9010Service.ConnectionState);
            // Reset uses the default three attempts with 100 ms and 200 ms waits; only a result of
            // 0 counts as success.
            var resetResult = await RetryOperationAsync(
                async () => await cs9010Service.TryResetAsync(exclusiveToken),
                result => result == 0,
                "Reset device");
            logger.LogInformation("Reset result: {ResetResult}, connection state: {ConnectionState}", resetResult, cs9010Service.ConnectionState);

            if (resetResult != 0)
            {
                logger.LogWarning("Device reset failed during firmware update");
                return new FirmwareUpdateResult
                {
                    Success = false,
                    ErrorMessage = "Unable to reset device",
                    FirmwarePath = firmwareFilePath
                };
            }

            logger.LogInformation("Reset succeeded, waiting for device to flash and restart");

            statusMessage?.Report("Waiting for device to restart...");
            // The budget counts only PollDelayMs pauses: 30,000 / 100 gives at most 300 polls, and
            // time spent inside each read adds to the real wall time.
            var maxReinitWaitMs = 30000;
            var reinitWaitedMs = 0;
            do
            {
                // Not retried. A non-zero result is expected while the device restarts, so the
                // loop just keeps polling.
                var (result, newStatusWord) = await cs9010Service.TryReadObjectAsync(Cs9010ObjectIndex.StatusWord1, exclusiveToken);

                if (result == 0)
                {
                    var newStatusWordBits = (StatusWordBits)newStatusWord;
                    bool active1 = newStatusWordBits.HasFlag(StatusWordBits.IsPrimaryCpuBankActive);
                    bool active2 = oldStatusWordBits.HasFlag(StatusWordBits.IsPrimaryCpuBankActive);

                    // The bank flag is compared with the pre-update value: for example set before
                    // and clear now means the new image booted from the other bank.
                    if (active1 != active2)
                    {
                        logger.LogInformation("Firmware update verified - flash bank swapped");

                        // Its bool result is ignored here; only the read after the power cycle
                        // decides the outcome.
                        await LogFirmwareVersionAsync("Post-reset", exclusiveToken);

                        statusMessage?.Report("Power cycling device...");
                        // Returns without cycling if the power-state file is missing, and
                        // verification below still runs.
                        await PowerCyclePlcAsync();

                        if (!await VerifyAfterPowerCycleAsync(oldStatusWordBits, exclusiveToken))
                        {
                            return new FirmwareUpdateResult
                            {
                                Success = false,
                                ErrorMessage = "Firmware update applied, but device did not verify correctly after power cycle",
                                FirmwarePath = firmwareFilePath
                            };
                        }

                        success = true;
                        return new FirmwareUpdateResult
                        {
                            Success = true,
                            FirmwarePath = firmwareFilePath
                        };
                    }
                }

                // Also reached when the read fails or the bank flag still matches the baseline.
                await Task.Delay(PollDelayMs);
                reinitWaitedMs += PollDelayMs;
            } while (reinitWaitedMs < maxReinitWaitMs);

            logger.LogWarning("Firmware update verification timed out");
            return new FirmwareUpdateResult
            {
                Success = false,
                ErrorMessage = "Firmware file " + firmwareFileInfo.Name + " failed to apply. Device did not report correct flash bank.",
                FirmwarePath = firmwareFilePath
            };
        }
        catch (Exception ex)
        {
            // Catches exceptions rethrown by RetryOperationAsync after its last attempt, plus any
            // from the polling reads, and turns them into a failed result; the finally block still
            // releases the token.
            logger.LogError(ex, "Exception during firmware update");
            return new FirmwareUpdateResult
            {
                Success = false,
                ErrorMessage = "Exception during firmware update: " + ex.Message,
                FirmwarePath = firmwareFilePath
            };
        }
        finally
        {
            // Release exclusive access for failure cases, but keep it for success cases since the program will restart
            if (!success)
            {
                logger.LogInformation("Releasing exclusive access due to firmware update failure");
                // Releasing here lets normal device access resume after a failed attempt.
                exclusiveToken.Release();
            }
            else
            {
                logger.LogInformation("Keeping exclusive access held - program will restart after successful firmware update");
            }
        }
    }

    /// <summary>
    /// Power-cycles the PLC by writing the plc-power-state file with 'disabled' then 'enabled'.
    /// </summary>
    private async Task PowerCyclePlcAsync()
    {
        // The file is looked up by key and the path is detokenized before the existence check, so
        // the check applies to the resolved path.
        var fileInfo = pathProvider.GetPathForFile("plc-power-state");
        var plcPowerFilePath = pathProvider.GetDeTokenizedPath(fileInfo.Path);
        var plcPowerFileInfo = fileService.GetFileInfo(plcPowerFilePath);
        if (!plcPowerFileInfo.Exists)
        {
            logger.LogWarning("PLC power state file missing, cannot power cycle: {FilePath}", plcPowerFilePath);
            return;
        }

        logger.LogInformation("Power cycling PLC via {FilePath}", plcPowerFilePath);
        // Written with File directly rather than fileService. The order disabled, a 2000 ms pause,
        // then enabled is the whole power cycle, and it returns without any check that the PLC
        // came back.
        await File.WriteAllTextAsync(plcPowerFilePath, "disabled");
        await Task.Delay(2000);
        await File.WriteAllTextAsync(plcPowerFilePath, "enabled");
    }

    private const int PreflightReadyTimeoutMs = 30_000;
    private const int VerifyTimeoutMs = 30_000;
    private const int PostPowerCycleVerifyTimeoutMs = 30_000;
    /// <summary>
    /// Shared step for all three polling loops; with a 30,000 ms budget each loop makes up to 300
    /// polls.
    /// </summary>
    private const int PollDelayMs = 100;

    /// <summary>
    /// Polls ConnectionState instead of subscribing to the event and returns false on timeout,
    /// which UpdateFirmwareAsync turns into a failed result.
    /// </summary>
    private async Task<bool> WaitForReadyAsync(int timeoutMs)
    {
        var waitedMs = 0;
        while (waitedMs < timeoutMs)
        {
            var state = cs9010Service.ConnectionState;
            if (state == Cs9010ConnectionState.Ready)
            {
                logger.LogInformation("Preflight: device reached Ready after {WaitedMs}ms", waitedMs);
                return true;
            }
            // waitedMs moves in steps of 100, so this logs at 0, 1000, 2000 ms and so on, once per
            // second of waiting.
            if (waitedMs % 1000 == 0)
            {
                logger.LogInformation("Preflight: waiting for Ready (state: {State}, waited: {WaitedMs}ms)", state, waitedMs);
            }
            await Task.Delay(PollDelayMs);
            waitedMs += PollDelayMs;
        }
        return false;
    }

    /// <summary>
    /// Polls StatusWord1 after the power cycle until the device responds and the
    /// flash bank swap is confirmed. Status-word read is the presence signal.
    /// </summary>
    private async Task<bool> VerifyAfterPowerCycleAsync(
        StatusWordBits oldStatusWordBits,
        ExclusiveAccessToken exclusiveToken)
    {
        logger.LogInformation("Post-cycle verify: waiting for device response");
        var waitedMs = 0;
        // The token is still held from UpdateFirmwareAsync, so these reads go through the same
        // exclusive session across the power cycle.
        while (waitedMs < PostPowerCycleVerifyTimeoutMs)
        {
            var (readResult, newStatusWord) = await cs9010Service.TryReadObjectAsync(
                Cs9010ObjectIndex.StatusWord1, exclusiveToken);
            if (readResult == 0)
            {
                var newStatusWordBits = (StatusWordBits)newStatusWord;
                bool now = newStatusWordBits.HasFlag(StatusWordBits.IsPrimaryCpuBankActive);
                bool was = oldStatusWordBits.HasFlag(StatusWordBits.IsPrimaryCpuBankActive);
                if (now != was)
                {
                    logger.LogInformation("Post-cycle verify: flash bank swap confirmed");
                    // A bank swap alone is not enough: the version read must also succeed for
                    // verification to pass.
                    return await LogFirmwareVersionAsync("Post-power-cycle", exclusiveToken);
                }
                // Logged on every poll where the read works but the flag still matches the
                // baseline, up to once per 100 ms.
                logger.LogWarning("Post-cycle verify: status word read but bank swap not confirmed yet");
            }
            await Task.Delay(PollDelayMs);
            waitedMs += PollDelayMs;
        }

        logger.LogWarning("Post-cycle verify timed out after {TimeoutMs}ms", PostPowerCycleVerifyTimeoutMs);
        return false;
    }

    /// <summary>
    /// Reads the firmware version object and logs the result at Information.
    /// Used as a version-trace checkpoint across the update flow.
    /// </summary>
    private async Task<bool> LogFirmwareVersionAsync(string stageLabel, ExclusiveAccessToken exclusiveToken)
    {
        // Uses RetryOperationAsync's defaults. An exception on the third attempt propagates to the
        // caller, which inside UpdateFirmwareAsync is its catch block.
        var (response, value) = await RetryOperationAsync(
            async () => await cs9010Service.TryReadObjectAsync(Cs9010ObjectIndex.SerialNumberUpper, exclusiveToken),
            result => result.response == 0,
            "Read firmware version (" + stageLabel + ")");
        if (response != 0)
        {
            logger.LogWarning("{StageLabel}: failed to read firmware version (response {Response})", stageLabel, response);
            return false;
        }
        logger.LogInformation("{StageLabel}: firmware version read ok (value: {Value})", stageLabel, value);
        return true;
    }
}
