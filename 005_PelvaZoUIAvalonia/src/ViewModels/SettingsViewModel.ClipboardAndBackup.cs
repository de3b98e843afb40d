/*
 * Settings commands that copy the remote server's certificate fingerprint or access token to the
 * desktop clipboard, and that back up the database file. The copy commands report through
 * RemoteServerStatus and the backup command reports through StatusMessage and a notification. The
 * clipboard is reached only through the main window of a classic desktop lifetime.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Net.Http.Headers;

namespace PelvaZo.UI.Avalonia.ViewModels;

    public partial class SettingsViewModel : SettingsViewModelBase
    {
    [RelayCommand]
    private async Task CopyRemoteServerFingerprintAsync()
    {
        // A null or empty fingerprint ends the command with no status change.
        if (string.IsNullOrEmpty(RemoteServerCertFingerprint)) return;
        try
        {
            var clipboard = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Clipboard;
            // The clipboard is null outside a classic desktop lifetime or before a main window
            // exists; here that case does nothing and sets no status.
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(RemoteServerCertFingerprint);
                RemoteServerStatus = "Fingerprint copied to clipboard.";
            }
        }
        catch (Exception ex)
        {
            // A failure here is only logged, so RemoteServerStatus keeps its previous text.
            _logger.LogWarning(ex, "Failed to copy fingerprint.");
        }
    }

    [RelayCommand]
    private async Task CopyRemoteServerTokenAsync()
    {
        if (string.IsNullOrEmpty(RemoteServerToken)) return;
        try
        {
            var clipboard = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Clipboard;
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(RemoteServerToken);
                RemoteServerStatus = "Token copied to clipboard.";
            }
            else
            {
                // Unlike the fingerprint command, the token command tells the user when no
                // clipboard can be reached.
                RemoteServerStatus = "Clipboard unavailable.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to copy remote server token.");
            RemoteServerStatus = "Failed to copy token to clipboard.";
        }
    }

    [RelayCommand]
    private async Task BackupDatabaseAsync()
    {
        try
        {
            StatusMessage = "Creating database backup...";
            var dbPath = GetDatabasePath();
            // The suffix uses local time to the second, so a path ending ".db" gets a suffix such
            // as ".backup-yyyyMMdd-HHmmss" after it.
            var backupPath = dbPath + $".backup-{DateTime.Now:yyyyMMdd-HHmmss}";
            // The overwrite flag means two backups made within the same second share a path, and
            // the later one replaces the earlier.
            File.Copy(dbPath, backupPath, true);
            StatusMessage = $"Backup saved to {backupPath}";
            _notificationService.Show("Database backup created successfully.", NotificationType.Success, 3000);
        }
        catch (Exception ex)
        {
            // A failure is shown only in StatusMessage; no notification is raised and nothing is
            // logged.
            StatusMessage = $"Backup failed: {ex.Message}";
        }
    }
    }
