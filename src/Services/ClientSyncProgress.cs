/*
 * Defines an immutable snapshot of client sync progress, combining byte totals, file counts,
 * current speed and the file being handled.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using GameLauncher.Models;
using Polly;
using Polly.Retry;
using SocketIOClient;

namespace GameLauncher.Services
{
    public sealed record ClientSyncProgress(
        double Percent,
        long CompletedBytes,
        long TotalBytes,
        long DownloadedBytes,
        double SpeedBytesPerSecond,
        int ProcessedFiles,
        int TotalFiles,
        string CurrentFile,
        bool IsDownloadingFile);
}
