/*
 * Checks the server for a newer launcher build, downloads it as a ZIP, extracts the executable,
 * verifies its SHA-256 and hands the file swap to a VBScript before exiting. Callers run
 * CheckForUpdateAsync, then DownloadUpdateAsync with a download URL, then VerifyAndApplyUpdate
 * with the returned temp path and the expected hash; the class keeps no state between these calls.
 * Progress reaches the UI through the OnStatus and OnProgress events and the optional IProgress
 * passed to the download. Extraction and hash failures delete the temporary files involved and
 * throw, while a failed update check only logs and returns null.
 */
using GameLauncher.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace GameLauncher.Services
{
    public class AutoUpdater
    {
        private readonly ApiService _api;
        private readonly LogService _log;

        /// <summary>
        /// Receives readable status text for each stage, including the throttled download
        /// percentage and speed.
        /// </summary>
        public event Action<string>? OnStatus;
        public event Action<double>? OnProgress; // 0-100

        public AutoUpdater(ApiService api, LogService log)
        {
            _api = api;
            _log = log;
        }

        public async Task<LauncherUpdateInfo?> CheckForUpdateAsync(string currentVersion, string platform = "WINDOWS")
        {
            try
            {
                _log.Info($"Проверка обновления лаунчера: текущая версия {currentVersion}, платформа {platform}");
                // Any exception, including a network error, is logged and turned into null, so a
                // failed check returns null rather than throwing.
                var result = await _api.GetAsync<LauncherUpdateInfo>($"launcher/check-update?currentVersion={currentVersion}&platform={platform}");
                
                if (result != null)
                {
                    if (result.NeedsUpdate)
                        _log.Info($"Доступно обновление: {result.LatestVersion} (обязательное: {result.IsMandatory})");
                    else
                        _log.Info($"Обновлений не найдено");
                }
                
                return result;
            }
            catch (Exception ex)
            {
                _log.Error("Ошибка при проверке обновления лаунчера: " + ex.Message);
                return null;
            }
        }

        public async Task<string> DownloadUpdateAsync(string url, IProgress<(double percent, string speed)>? progress = null)
        {
            _log.Info($"Скачивание обновления лаунчера с {url}");
            OnStatus?.Invoke("⬇️ Скачивание обновления лаунчера...");
            
            // A fresh GUID in the name keeps repeated downloads from sharing a file.
            var tempZipPath = Path.Combine(Path.GetTempPath(), $"WL_Update_{Guid.NewGuid():N}.zip");
            
            if (File.Exists(tempZipPath))
            {
                try { File.Delete(tempZipPath); } catch { }
            }

            var startTime = DateTime.UtcNow;
            // lastDownloaded and lastUpdate are captured by the progress callback and updated on
            // each report, so each speed figure covers only the bytes since the previous report.
            long lastDownloaded = 0;
            DateTime lastUpdate = DateTime.UtcNow;

            // Errors from the download itself are not caught here and reach the caller unchanged.
            await _api.DownloadFileAsync(url, tempZipPath, new Progress<(double percent, long downloaded, long total)>(p =>
            {
                var now = DateTime.UtcNow;
                var elapsed = (now - lastUpdate).TotalSeconds;
                
                // Reports go out at most once per half second. Because lastUpdate starts at the
                // method start, the first report comes at least 0.5 s in. Example: 1,048,576 new
                // bytes over 0.5 s gives 2.0 MB/s.
                if (elapsed >= 0.5)
                {
                    var speedMbps = (p.downloaded - lastDownloaded) / elapsed / (1024.0 * 1024.0);
                    var speedText = FormatSpeed(speedMbps);
                    lastDownloaded = p.downloaded;
                    lastUpdate = now;
                    
                    OnStatus?.Invoke($"⬇️ {p.percent:F0}% ({speedText})");
                    OnProgress?.Invoke(p.percent);
                    progress?.Report((p.percent, speedText));
                }
            }));

            _log.Info($"ZIP скачан в {tempZipPath}");

            // Извлекаем .exe из ZIP
            OnStatus?.Invoke("📦 Извлечение .exe из архива...");
            var tempPath = Path.Combine(Path.GetTempPath(), $"WL_Update_{Guid.NewGuid():N}.exe");
            
            try
            {
                using (var zipFile = System.IO.Compression.ZipFile.OpenRead(tempZipPath))
                {
                    // Matches on the entry's file name only, ignoring its folder inside the
                    // archive and letter case, and takes the first such entry.
                    var exeEntry = zipFile.Entries.FirstOrDefault(e => 
                        e.Name.Equals("MiveLio.exe", StringComparison.OrdinalIgnoreCase));
                    
                    if (exeEntry == null)
                        throw new Exception("MiveLio.exe не найден в архиве");
                    
                    // Overwrites tempPath if a file already exists there.
                    exeEntry.ExtractToFile(tempPath, true);
                }
                
                // Удаляем ZIP
                try { File.Delete(tempZipPath); } catch { }
                
                _log.Info($"Обновление извлечено в {tempPath}");
                OnStatus?.Invoke("✅ Обновление готово к установке");
                return tempPath;
            }
            catch (Exception ex)
            {
                try { File.Delete(tempZipPath); } catch { }
                try { File.Delete(tempPath); } catch { }
                // Both temp files are deleted on a best-effort basis first. The original exception
                // is then replaced by a new one carrying only its message.
                throw new Exception($"Ошибка извлечения .exe: {ex.Message}");
            }
        }

        public async Task VerifyAndApplyUpdate(string tempPath, string expectedHash)
        {
            // Without an expected hash, the file is deleted and the update is refused rather than
            // applied unchecked.
            if (string.IsNullOrEmpty(expectedHash))
            {
                _log.Error("Не указан SHA-256 для обновления лаунчера");
                try { File.Delete(tempPath); } catch { }
                throw new Exception("Не удалось проверить файл обновления: отсутствует контрольная сумма.");
            }

            _log.Info($"Проверка целостности обновления: {tempPath}");
            OnStatus?.Invoke("🔍 Проверка целостности...");
            
            var actualHash = await ComputeSha256Async(tempPath);
            
            // ComputeSha256Async returns lowercase hex, so the expected value is trimmed and
            // compared case-insensitively; " AB01…" with a leading space matches "ab01…".
            if (!actualHash.Equals(expectedHash.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                var errorMsg = $"SHA-256 не совпадает! Ожидалось: {expectedHash}, получено: {actualHash}";
                _log.Error(errorMsg);
                try { File.Delete(tempPath); } catch { }
                throw new Exception($"Файл обновления повреждён. Попробуйте скачать снова.");
            }
            
            _log.Info("Хеш проверен успешно");
            OnStatus?.Invoke("✅ Файл проверен");

            // On success this does not return normally, since ApplyUpdateAsync ends the process.
            await ApplyUpdateAsync(tempPath);
        }

        private async Task ApplyUpdateAsync(string updateFilePath)
        {
            _log.Info("Запуск процесса обновления");
            OnStatus?.Invoke("🔄 Применение обновления...");

            // Получаем путь к текущему .exe
            var currentExePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(currentExePath))
                throw new Exception("Не удалось определить путь к текущему лаунчеру");

            _log.Info($"Текущий .exe: {currentExePath}");
            _log.Info($"Новый .exe: {updateFilePath}");

            // Проверяем что оба файла существуют
            if (!File.Exists(updateFilePath))
                throw new Exception($"Файл обновления не найден: {updateFilePath}");
            if (!File.Exists(currentExePath))
                throw new Exception($"Текущий .exe не найден: {currentExePath}");

            // Создаём временный VBScript для обновления
            var vbsPath = Path.Combine(Path.GetTempPath(), $"WL_Updater_{Guid.NewGuid():N}.vbs");
            // The log has a fixed name, so each update run appends to the same log; the script
            // opens it in append mode 8 and creates it if absent.
            var logPath = Path.Combine(Path.GetTempPath(), "WL_Update_Log.txt");
            
            // Экранируем пути для VBScript
            var escapedCurrentPath = currentExePath.Replace("\"", "\"\"");
            var escapedUpdatePath = updateFilePath.Replace("\"", "\"\"");

            // A running exe cannot be overwritten, so the script does the swap after this process
            // exits. It waits 3 s, which is longer than the 1 s delay before Exit. It then
            // force-kills every MiveLio.exe, copies over the old file, deletes the temp file,
            // restarts from the exe folder and deletes itself. A failed copy quits without
            // restarting.
            var vbsContent = $@"
' MiveLio Updater
Dim fso, logFile, shell, currentExe, newExe, workDir

Set fso = CreateObject(""Scripting.FileSystemObject"")
Set shell = CreateObject(""WScript.Shell"")

currentExe = ""{escapedCurrentPath}""
newExe = ""{escapedUpdatePath}""
logPath = ""{logPath}""

' Открываем лог файл
Set logFile = fso.OpenTextFile(logPath, 8, True)

Sub WriteLog(msg)
    logFile.WriteLine ""["" & Now & ""] "" & msg
End Sub

WriteLog ""=========================================""
WriteLog ""MiveLio Update""
WriteLog ""=========================================""
WriteLog ""Current EXE: "" & currentExe
WriteLog ""New EXE: "" & newExe
WriteLog """"

' [1/6] Ждем закрытия лаунчера
WriteLog ""[1/6] Waiting for launcher to close...""
WScript.Sleep 3000

' [2/6] Убиваем процесс если еще запущен
WriteLog ""[2/6] Stopping MiveLio.exe...""
On Error Resume Next
shell.Run ""taskkill /F /IM MiveLio.exe"", 0, True
On Error Goto 0
WScript.Sleep 1000

' [3/6] Проверяем файлы
WriteLog ""[3/6] Checking files...""
If Not fso.FileExists(newExe) Then
    WriteLog ""ERROR: Update file not found!""
    logFile.Close
    WScript.Quit 1
End If

If Not fso.FileExists(currentExe) Then
    WriteLog ""ERROR: Current exe not found!""
    logFile.Close
    WScript.Quit 1
End If

' [4/6] Копируем новый файл
WriteLog ""[4/6] Copying new file...""
On Error Resume Next
fso.CopyFile newExe, currentExe, True
If Err.Number <> 0 Then
    WriteLog ""ERROR: Failed to copy file: "" & Err.Description
    logFile.Close
    WScript.Quit 1
End If
On Error Goto 0
WriteLog ""Copy successful!""

' [5/6] Удаляем временный файл
WriteLog ""[5/6] Deleting temporary file...""
On Error Resume Next
fso.DeleteFile newExe, True
On Error Goto 0

' [6/6] Запускаем обновленный лаунчер
WriteLog ""[6/6] Starting updated launcher...""
workDir = fso.GetParentFolderName(currentExe)
WriteLog ""Working directory: "" & workDir

On Error Resume Next
shell.CurrentDirectory = workDir
shell.Run """""" & currentExe & """""", 1, False
If Err.Number <> 0 Then
    WriteLog ""ERROR: Failed to start launcher: "" & Err.Description
    WriteLog ""Trying alternative method...""
    shell.Run currentExe, 1, False
End If
On Error Goto 0

WScript.Sleep 2000

WriteLog """"
WriteLog ""Update completed!""
WriteLog ""End Time: "" & Now

logFile.Close

' Удаляем скрипт
On Error Resume Next
fso.DeleteFile WScript.ScriptFullName, True
On Error Goto 0
";

            // Записываем VBScript (UTF-8 без BOM)
            await File.WriteAllTextAsync(vbsPath, vbsContent, new UTF8Encoding(false));
            _log.Info($"VBScript создан: {vbsPath}");
            _log.Info($"Лог будет сохранён в: {logPath}");

            // Запускаем VBScript
            var vbsProcess = new ProcessStartInfo
            {
                FileName = "wscript.exe",
                Arguments = $"\"{vbsPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            // The script runs hidden under wscript and is not waited on, since it must keep
            // running after this process ends.
            Process.Start(vbsProcess);
            _log.Info("Процесс обновления запущен, завершение лаунчера через 1 секунду");
            OnStatus?.Invoke("✅ Обновление применяется...");

            // Environment.Exit ends the whole process here, so code after an awaited
            // VerifyAndApplyUpdate never runs on the success path.
            await Task.Delay(1000);
            Environment.Exit(0);
        }

        public async Task<string> ComputeSha256Async(string filePath)
        {
            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead(filePath);
            var hashBytes = await sha256.ComputeHashAsync(stream);
            // Formats the 32-byte digest as 64 lowercase hex characters; bytes AB 01 become
            // "AB-01", then "ab01".
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }

        private static string FormatSpeed(double mbps)
        {
            // Below 0.1 MB/s the speed is shown in KB/s, so 0.05 MB/s gives "51 KB/s"; otherwise
            // one decimal is shown, so 2.36 gives "2.4 MB/s".
            if (mbps < 0.1)
                return $"{(mbps * 1024):F0} KB/s";
            return $"{mbps:F1} MB/s";
        }
    }
}
