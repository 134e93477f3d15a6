/*
 * Installs, downloads and checks a game client folder, reporting through the OnStatus, OnProgress
 * and OnSyncProgress events as it goes. GetMissingClientItems inspects the folder layout.
 * InstallFromLocalAsync copies a local tree. DownloadClientAsync fetches one archive through the
 * shared ApiService, with retries, and unpacks it. SyncWithManifestAsync hashes each manifest
 * entry on disk and downloads only those that are absent or differ, resolving every path with
 * ResolveInside so it stays under the destination folder. Event handlers may be called from worker
 * threads during copying and parallel downloads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using GameLauncher.Models;

namespace GameLauncher.Services;

public class ClientService
{
    private readonly ApiService _api;
    private readonly LogService _log;
    public event Action<string>? OnStatus;
    public event Action<double>? OnProgress;
    /// <summary>
    /// Raised only by SyncWithManifestAsync, at most about four times a second apart from forced
    /// reports.
    /// </summary>
    public event Action<ClientSyncProgress>? OnSyncProgress;

    public ClientService(ApiService api, LogService log) { _api = api; _log = log; }

    public bool IsInstalled(string clientPath)
    {
        return GetMissingClientItems(clientPath).Count == 0;
    }

    /// <summary>
    /// A missing root short-circuits to just "client"; otherwise each check adds its own entry.
    /// Example: a folder with mods and bin/minecraft.jar but no config yields only "config",
    /// because bin also satisfies the runtime check.
    /// </summary>
    public List<string> GetMissingClientItems(string clientPath)
    {
        var missing = new List<string>();

        if (!Directory.Exists(clientPath))
        {
            missing.Add("client");
            return missing;
        }

        foreach (var dir in RequiredDirs)
        {
            if (!Directory.Exists(Path.Combine(clientPath, dir))) missing.Add(dir);
        }

        var hasJar = File.Exists(Path.Combine(clientPath, "minecraft.jar")) ||
                  File.Exists(Path.Combine(clientPath, "bin", "minecraft.jar"));
        if (!hasJar) missing.Add("minecraft.jar");

        // Any one of these four folders counts, so an empty bin folder is enough.
        var hasRuntime = Directory.Exists(Path.Combine(clientPath, "bin")) ||
                      Directory.Exists(Path.Combine(clientPath, "natives")) ||
                      Directory.Exists(Path.Combine(clientPath, "lib")) ||
                      Directory.Exists(Path.Combine(clientPath, "libraries"));
        if (!hasRuntime) missing.Add("bin/natives/lib");

        return missing;
    }

    /// <summary>
    /// Copies the whole tree under sourcePath into destPath on a thread-pool thread, overwriting
    /// same-named files and leaving extra files in destPath alone. Cancellation is checked before
    /// each file, so files already copied stay in place.
    /// </summary>
    public async Task InstallFromLocalAsync(string sourcePath, string destPath, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        OnStatus?.Invoke("📦 Установка клиента...");
    _log.Info($"Установка клиента из {sourcePath} в {destPath}");

        await Task.Run(() =>
        {
        Directory.CreateDirectory(destPath);
        var files = Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories);
        var total = files.Length;
        var done = 0;

        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            var relativePath = Path.GetRelativePath(sourcePath, file);
            var destFile = Path.Combine(destPath, relativePath);
            var destDir = Path.GetDirectoryName(destFile);
            if (destDir != null) Directory.CreateDirectory(destDir);

            File.Copy(file, destFile, true);
            done++;
            // Progress counts files, not bytes: with 4 files the second copy reports 50. An empty
            // source has no iterations, so total 0 is never divided by.
            var p = (double)done / total * 100;
            progress?.Report(p);
            OnProgress?.Invoke(p);
        }
        }, ct);

        OnStatus?.Invoke("✅ Клиент установлен");
    _log.Info("Клиент установлен успешно");
    }

    /// <summary>
    /// Tries up to three times, two seconds apart, and throws an Exception wrapping the last error
    /// when all attempts fail. A cancellation during an attempt is caught like any other error, and
    /// the following delay then throws because the token is already cancelled.
    /// </summary>
    public async Task DownloadClientAsync(string downloadUrl, string destPath, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        const int maxRetries = 3;
        const int delaySeconds = 2;
        
        Exception? lastException = null;
        
        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                var attemptMsg = attempt > 1 ? $" (Попытка {attempt}/{maxRetries})" : "";
                OnStatus?.Invoke("⬇️ Скачивание клиента..." + attemptMsg);
                _log.Info($"Скачивание клиента с {downloadUrl} (попытка {attempt}/{maxRetries})");

                var zipPath = Path.Combine(Path.GetTempPath(), "valtator-client.zip");
                await _api.DownloadFileAsync(downloadUrl, zipPath, new Progress<(double pct, long downloaded, long total)>(x =>
                {
                    OnStatus?.Invoke($"⬇️ {x.pct:F0}% ({FormatBytes(x.downloaded)} / {FormatBytes(x.total)})" + attemptMsg);
                    OnProgress?.Invoke(x.pct);
                    progress?.Report(x.pct);
                }), ct);

                OnStatus?.Invoke("📦 Распаковка...");
                _log.Info("Распаковка клиента");
                Directory.CreateDirectory(destPath);
                if (Directory.Exists(destPath))
                {
                    // ExtractToDirectory without an overwrite flag throws when a target file
                    // exists, so old files are deleted first; files that cannot be deleted are
                    // skipped silently, and folders are kept.
                    foreach (var file in Directory.GetFiles(destPath, "*", SearchOption.AllDirectories))
                    {
                        try { File.Delete(file); } catch { }
                    }
                }
                ZipFile.ExtractToDirectory(zipPath, destPath);
                File.Delete(zipPath);

                OnStatus?.Invoke("✅ Клиент скачан и установлен");
                _log.Info("Клиент скачан успешно");
                return;
            }
            catch (Exception ex)
            {
                lastException = ex;
                _log.Error($"Ошибка при попытке {attempt}/{maxRetries}: {ex.Message}");
                
                if (attempt < maxRetries)
                {
                    OnStatus?.Invoke($"⚠️ Ошибка, повтор через {delaySeconds} сек... (Попытка {attempt + 1}/{maxRetries})");
                    await Task.Delay(TimeSpan.FromSeconds(delaySeconds), ct);
                }
            }
        }
        
        var errorMsg = $"Не удалось скачать клиент после {maxRetries} попыток: {lastException?.Message}";
        OnStatus?.Invoke($"❌ {errorMsg}");
        _log.Error(errorMsg);
        throw new Exception(errorMsg, lastException);
    }

    /// <summary>
    /// Works in two phases: a sequential pass hashes every listed file and queues those that are
    /// absent or differ, then up to six queued files download at once. Files on disk that the
    /// manifest does not list are left alone. If a download fails, the exception leaves the method
    /// once the parallel loop stops, and the final status is not sent.
    /// </summary>
    public async Task SyncWithManifestAsync(ClientManifest manifest, string destPath,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        OnStatus?.Invoke("🔍 Проверка файлов...");
        _log.Info("Проверка клиента по манифесту");

        Directory.CreateDirectory(destPath);

        // Negative sizes count as zero here and in every counter below, so they cannot pull the
        // totals down.
        var totalBytes = manifest.Files.Sum(f => Math.Max(0, f.Size));
        long completedBytes = 0;
        long completedDownloadBytes = 0;
        var totalFiles = manifest.Files.Count;
        var processedFiles = 0;
        var filesToDownload = new List<ManifestFile>();
        // Keyed by manifest path, holding each in-flight file's expected size and bytes received;
        // this and the counters around it are changed only under progressLock.
        var activeDownloads = new Dictionary<string, (long total, long downloaded)>(StringComparer.OrdinalIgnoreCase);
        var progressLock = new object();
        var sw = Stopwatch.StartNew();
        long lastBytes = 0;
        var lastSec = 0d;
        var speedBps = 0d;
        var currentFile = "";
        var lastUiReport = DateTime.MinValue;

        // Takes a snapshot under the lock and raises the events outside it, so handlers never run
        // while holding progressLock. Calls within 250 ms of the last report are dropped unless
        // force is set, as at the start of each download and in the final report.
        void ReportUi(string filePath = "", bool downloading = false, bool force = false)
        {
            string msg;
            double pct;
            ClientSyncProgress data;
            lock (progressLock)
            {
                var now = DateTime.UtcNow;
                if (!force && (now - lastUiReport).TotalMilliseconds < 250)
                    return; // ограничиваем до 4 UI-обновлений в секунду
                lastUiReport = now;

                if (!string.IsNullOrWhiteSpace(filePath))
                    currentFile = filePath;

                // Each in-flight file counts at most its expected size toward the percentage,
                // while the unclamped received count feeds the speed. Example: totalBytes 1000,
                // completedBytes 400 and one active file of size 300 with 200 received give done
                // 600 and 60%.
                var live = activeDownloads.Values.Sum(x => Math.Min(x.total, Math.Max(0, x.downloaded)));
                var liveDownloaded = activeDownloads.Values.Sum(x => Math.Max(0, x.downloaded));
                var done = completedBytes + live;
                var doneDownloaded = completedDownloadBytes + liveDownloaded;
                var hasActive = activeDownloads.Count > 0;
                // With no byte sizes in the manifest the percentage falls back to file count, and
                // an empty manifest reports 100.
                pct = totalBytes > 0
                    ? Math.Min(100, (double)done / totalBytes * 100)
                    : (totalFiles == 0 ? 100 : (double)processedFiles / totalFiles * 100);

                var nowSec = sw.Elapsed.TotalSeconds;
                // Speed is resampled only after at least 0.4 s: 2 MB more received over 0.5 s
                // gives 4 MB/s. It drops to zero once nothing is downloading.
                if (hasActive && (nowSec - lastSec) >= 0.4)
                {
                    speedBps = (doneDownloaded - lastBytes) / Math.Max(0.001, nowSec - lastSec);
                    lastBytes = doneDownloaded;
                    lastSec = nowSec;
                }
                else if (!hasActive) speedBps = 0;

                var mode = hasActive || downloading ? "Скачивание" : "Проверка";
                var fileForUi = !string.IsNullOrWhiteSpace(currentFile)
                    ? currentFile
                    : activeDownloads.Keys.FirstOrDefault() ?? "";
                var suffix = string.IsNullOrEmpty(fileForUi) ? "" : " • " + Path.GetFileName(fileForUi);
                msg = $"{mode} {pct:F0}% • {FormatBytes(done)} / {FormatBytes(totalBytes)}{suffix}";
                data = new ClientSyncProgress(pct, done, totalBytes, doneDownloaded,
                    speedBps, processedFiles, totalFiles, fileForUi, hasActive || downloading);
            }

            OnStatus?.Invoke(msg);
            progress?.Report(pct);
            OnProgress?.Invoke(pct);
            OnSyncProgress?.Invoke(data);
        }

        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();

            lock (progressLock) currentFile = file.Path;
            ReportUi(file.Path);

            // A manifest path that resolves outside destPath throws InvalidDataException here,
            // ending the sync before any download starts.
            var localPath = ResolveInside(destPath, file.Path);
            var localDir = Path.GetDirectoryName(localPath);
            if (localDir != null) Directory.CreateDirectory(localDir);

            // A present file with a matching hash is counted as done at once; a missing or
            // mismatching one is queued.
            if (File.Exists(localPath) && await VerifyFileAsync(localPath, file.Hash))
            {
                lock (progressLock)
                {
                    completedBytes += Math.Max(0, file.Size);
                    processedFiles++;
                }
                ReportUi(file.Path);
                continue;
            }

            filesToDownload.Add(file);
        }

        if (filesToDownload.Count > 0)
        {
            const int maxParallel = 6;
            _log.Info($"Скачивание недостающих файлов: {filesToDownload.Count}, потоков: {maxParallel}");

            await Parallel.ForEachAsync(filesToDownload,
                new ParallelOptions { MaxDegreeOfParallelism = maxParallel, CancellationToken = ct },
                async (file, token) =>
                {
                    var localPath = ResolveInside(destPath, file.Path);
                    var localDir = Path.GetDirectoryName(localPath);
                    if (localDir != null) Directory.CreateDirectory(localDir);

                    // Data lands in a side file first, so the current local file is replaced only
                    // after the new copy passes the hash check.
                    var tempPath = localPath + ".download";

                    _log.Info($"Скачивание {file.Path}");
                    lock (progressLock)
                    {
                        currentFile = file.Path;
                        activeDownloads[file.Path] = (Math.Max(0, file.Size), 0);
                    }
                    ReportUi(file.Path, downloading: true, force: true);

                    try
                    {
                        await _api.DownloadFileAsync(file.Url, tempPath,
                            new Progress<(double pct, long downloaded, long total)>(p =>
                            {
                                lock (progressLock)
                                {
                                    currentFile = file.Path;
                                    // An IProgress callback may run after the file is removed on
                                    // completion or failure; it must not re-add a stale entry.
                                    if (activeDownloads.ContainsKey(file.Path))
                                        activeDownloads[file.Path] = (Math.Max(0, file.Size), Math.Max(0, p.downloaded));
                                }
                                ReportUi(file.Path, downloading: true);
                            }), token);

                        if (!await VerifyFileAsync(tempPath, file.Hash))
                        {
                            _log.Error($"SHA-256 mismatch: {file.Path}");
                            throw new Exception($"SHA-256 mismatch: {file.Path}");
                        }

                        // The size on disk, not the manifest size, goes into the downloaded total
                        // used for speed.
                        var downloadedBytes = new FileInfo(tempPath).Length;
                        // File.Move without the overwrite flag fails when the target exists, hence
                        // the delete first.
                        if (File.Exists(localPath)) File.Delete(localPath);
                        File.Move(tempPath, localPath);

                        lock (progressLock)
                        {
                            activeDownloads.Remove(file.Path);
                            completedBytes += Math.Max(0, file.Size);
                            completedDownloadBytes += Math.Max(0, downloadedBytes);
                            processedFiles++;
                            currentFile = file.Path;
                        }
                        ReportUi(file.Path);
                    }
                    catch
                    {
                        // The in-flight entry and the partial side file are removed before
                        // rethrowing, so the live totals stop counting this file.
                        lock (progressLock) activeDownloads.Remove(file.Path);
                        try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                        throw;
                    }
                });
        }

        lock (progressLock) currentFile = "";
        ReportUi(force: true);
        OnStatus?.Invoke("✅ Клиент синхронизирован");
        _log.Info("Клиент синхронизирован");
    }

    /// <summary>
    /// Uses MD5 for a 32-character hash and SHA-256 for any other length, and returns false for a
    /// missing file, a blank hash or any read error.
    /// </summary>
    public async Task<bool> VerifyFileAsync(string filePath, string expectedHash)
    {
        if (!File.Exists(filePath)) return false;
        if (string.IsNullOrWhiteSpace(expectedHash)) return false;

        try
        {
            using HashAlgorithm algo = expectedHash.Length == 32 ? MD5.Create() : SHA256.Create();

            using var stream = File.OpenRead(filePath);
            var bytes = await algo.ComputeHashAsync(stream);
            // BitConverter yields dash-separated uppercase pairs, so dashes are stripped and both
            // sides are lowercased before comparing.
            var actual = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            return actual == expectedHash.ToLowerInvariant();
        }
        catch { return false; }
    }

    private static readonly string[] RequiredDirs = { "config", "mods" };

    /// <summary>
    /// With baseDir C:\client, "mods\a.jar" resolves to C:\client\mods\a.jar, while "..\x" resolves
    /// to C:\x and throws; a rooted relativePath replaces the root in Path.Combine and is checked
    /// the same way. The appended separator keeps a sibling such as C:\client2 from passing the
    /// case-insensitive prefix test.
    /// </summary>
    private static string ResolveInside(string baseDir, string relativePath)
    {
        var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
        var full = Path.GetFullPath(Path.Combine(root, relativePath));
        var rootWithSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Путь вне папки клиента: {relativePath}");
        return full;
    }
    /// <summary>
    /// Uses 1024-based units with one decimal in the current culture: 1023 gives 1023 B, 1536 gives
    /// 1.5 KB, and anything from 1 MB up is shown in MB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / 1024.0 / 1024.0:F1} MB";
    }
}
