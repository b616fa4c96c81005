/*
 * Reads and writes the Linux sysfs backlight brightness file, converting between a percentage and
 * a raw level at ten to one. Writing runs bash to echo the level into the file, while reading goes
 * through the injected file service; both first check through that service that the file exists.
 * Reading falls back to 100 whenever the file is absent, empty, unparsable or throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Solsarel.Core.Files;
using Microsoft.Extensions.Logging;

namespace Solsarel.M50.Desktop.ViewModels;

public class LinuxLcdBrightnessController
{
    /// <summary>
    /// Both methods join this directory with "brightness", giving
    /// /sys/class/backlight/backlight/brightness.
    /// </summary>
    private const string LinuxBacklightBrightnessPath = "/sys/class/backlight/backlight/";
    private readonly IFileService _fileService;
    private readonly ILogger<LinuxLcdBrightnessController> _logger;

    public LinuxLcdBrightnessController(IFileService fileService, ILogger<LinuxLcdBrightnessController> logger)
    {
        _fileService = fileService;
        _logger = logger;
    }

    /// <summary>
    /// Установка яркости LCD
    /// </summary>
    /// <param name="brightnessPercentage">Процент яркости 10-100</param>
    /// <returns>Успешно или нет</returns>
    public bool SetBrightness(int brightnessPercentage)
    {
        // Only the lower bound is clamped here, so 3% becomes 10 and is written as 100.
        if (brightnessPercentage < 10)
        {
            brightnessPercentage = 10;
        }

        // Диапазон brightness=[10,950], по-этому приводим проценты к диапазону (1 к 10)
        var brightness = Math.Min(brightnessPercentage * 10, 950);
        // The level is the percentage times ten, capped at 950, e.g. 55% writes 550.
        var brightnessFilePath = Path.Combine(LinuxBacklightBrightnessPath, "brightness");
        // When the file is absent nothing runs; this is the only path that returns false.
        if (!_fileService.FileExists(brightnessFilePath))
        {
            return false;
        }

        try
        {
            // The write runs as a bash -c command whose echo redirects the level into the file,
            // and WaitForExit blocks the caller until the shell ends.
            var startInfo = new ProcessStartInfo
            {
                FileName = "/bin/bash",
                Arguments = $"-c \"echo {brightness} > {brightnessFilePath}\"",
                CreateNoWindow = true,
                UseShellExecute = false
            };
            using (var process = new Process())
            {
                process.StartInfo = startInfo;
                process.Start();
                process.WaitForExit();
            }
        }
        catch (Exception e)
        {
            // The message logs the clamped percentage, not the raw level.
            _logger.LogWarning(e, "Failed to set LCD brightness to {BrightnessPercentage}%", brightnessPercentage);
        }

        // Also reached after a caught exception, so true only means the file existed.
        return true;
    }

    /// <summary>
    /// Текущая яркость LCD
    /// </summary>
    /// <returns>Процент яркости 10-100</returns>
    public int GetCurrentBrightness()
    {
        var filePath = Path.Combine(LinuxBacklightBrightnessPath, "brightness");
        if (!_fileService.FileExists(filePath))
        {
            return 100;
        }

        try
        {
            var fileText = _fileService.ReadAllText(filePath, Encoding.UTF8);
            if (string.IsNullOrEmpty(fileText))
            {
                return 100;
            }

            // The default integer style accepts surrounding whitespace, so a trailing newline
            // still parses; integer division then maps 955 to 95.
            if (!int.TryParse(fileText, out var brightness))
            {
                return 100;
            }

            // Диапазон brightness=[10,950], по-этому приводим проценты к диапазону (1 к 10)
            return brightness / 10;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Failed to read current LCD brightness");
        }

        return 100;
    }
}
