/*
 * Starts the game client as a Java child process and can stop it, start a separate server jar, and
 * copy a client tree into place. LaunchSync checks for the jar and a Java executable, builds the
 * command line with BuildLaunchArgs, then starts the process with its output piped back through
 * OnLog. Only the latest client process is held in _gameProcess, which Stop reads. LaunchAsync and
 * StartServerAsync do their work on the calling thread and return a finished task; only
 * InstallClientAsync runs on the thread pool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using GameLauncher.Models;

namespace GameLauncher.Services
{
    public class GameService
    {
        private readonly string _gameDir;
        private readonly string _clientDir;
        /// <summary>
        /// Holds the most recently launched client; null before the first launch and after Stop.
        /// </summary>
        private Process _gameProcess;

        public event Action<string> OnLog;
        public event Action OnGameStarted;
        public event Action OnGameStopped;

        public GameService()
        {
            _gameDir = LauncherSettings.LauncherDir;
            _clientDir = LauncherSettings.DefaultClientDir;
        }

        /// <summary>
        /// The parent of clientDir becomes the game directory; a root path with no parent falls
        /// back to clientDir itself.
        /// </summary>
        public GameService(string clientDir)
        {
            _gameDir = Path.GetDirectoryName(clientDir) ?? clientDir;
            _clientDir = clientDir;
        }

        /// <summary>
        /// Only the jar at the client root counts, not one under bin.
        /// </summary>
        public bool IsClientInstalled()
        {
            var minecraftJar = Path.Combine(_clientDir, "minecraft.jar");
            return File.Exists(minecraftJar);
        }

        public Task<bool> LaunchAsync(User user, string serverIp = "")
        {
            return Task.FromResult(LaunchSync(user, serverIp));
        }

        /// <summary>
        /// Logs the reason and returns false when the jar or Java is missing or the start throws;
        /// true means only that the process started, not that the game loaded.
        /// </summary>
        private bool LaunchSync(User user, string serverIp = "")
        {
            if (!IsClientInstalled())
            {
                OnLog?.Invoke("❌ Клиент не установлен. Скопируй папку QuavoLio в AppData/GameLauncher/");
                return false;
            }

            var javaPath = FindJava();
            if (javaPath == null)
            {
                OnLog?.Invoke("❌ Java не найдена. Установи Java 8 (x64)");
                return false;
            }

            OnLog?.Invoke($"✅ Java найдена: {javaPath}");
            OnLog?.Invoke($"🚀 Запуск игры для {user.Username}...");
            OnLog?.Invoke($"📁 Рабочая папка: {_clientDir}");

            var args = BuildLaunchArgs(user, javaPath, serverIp);
            OnLog?.Invoke($"🔧 Аргументы запуска: {args}");

            var startInfo = new ProcessStartInfo
            {
                FileName = javaPath,
                Arguments = args,
                WorkingDirectory = _clientDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            // The previous process is released and its reference overwritten, so Stop can only
            // reach the most recently launched client.
            _gameProcess?.Dispose();
            _gameProcess = new Process { StartInfo = startInfo };

            // Handlers are attached before Start; output lines arrive on background threads, so
            // OnLog subscribers may run off the UI thread.
            _gameProcess.OutputDataReceived += (_, e) => {
                if (!string.IsNullOrEmpty(e.Data))
                    OnLog?.Invoke($"[CLIENT] {e.Data}");
            };
            _gameProcess.ErrorDataReceived += (_, e) => {
                if (!string.IsNullOrEmpty(e.Data))
                    OnLog?.Invoke($"[CLIENT ERROR] {e.Data}");
            };
            _gameProcess.Exited += (_, _) => {
                OnLog?.Invoke("🛑 Игра завершена");
                OnGameStopped?.Invoke();
            };
            // Without this, Exited would never fire and OnGameStopped would not be raised.
            _gameProcess.EnableRaisingEvents = true;

            try
            {
                OnLog?.Invoke("🎮 Запускаю процесс клиента...");
                _gameProcess.Start();
                // These must follow Start, and the Data handlers above receive nothing until they
                // are called.
                _gameProcess.BeginOutputReadLine();
                _gameProcess.BeginErrorReadLine();
                OnGameStarted?.Invoke();
                OnLog?.Invoke("✅ Клиент запущен успешно");
                return true;
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"❌ Ошибка запуска: {ex.Message}");
                OnLog?.Invoke($"❌ Детали: {ex}");
                return false;
            }
        }

        public void Stop()
        {
            // When the process has already exited, the reference is kept rather than cleared; the
            // next launch releases it.
            if (_gameProcess != null && !_gameProcess.HasExited)
            {
                // Kill also raises Exited, so OnGameStopped fires here too; the handler added last
                // then releases the process.
                _gameProcess.Exited += (sender, _) => ((Process)sender!).Dispose();
                // Kill does not wait for the process to end; because the field is cleared right
                // after, a later launch will not dispose this instance.
                _gameProcess.Kill();
                _gameProcess = null;
            }
        }

        public Task<bool> StartServerAsync(string serverDir)
        {
            return Task.FromResult(StartServerSync(serverDir));
        }

        /// <summary>
        /// Starts the server jar in its own console window with a 1024 MB maximum heap; the process
        /// is not kept, so this class cannot stop it or read its output.
        /// </summary>
        private bool StartServerSync(string serverDir)
        {
            var jar = Path.Combine(serverDir, "minecraft_server.jar");
            if (!File.Exists(jar))
            {
                OnLog?.Invoke("❌ minecraft_server.jar не найден");
                return false;
            }

            var javaPath = FindJava();
            if (javaPath == null)
            {
                OnLog?.Invoke("❌ Java не найдена");
                return false;
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = javaPath,
                Arguments = "-Xmx1024M -jar minecraft_server.jar nogui",
                WorkingDirectory = serverDir,
                UseShellExecute = true,
                CreateNoWindow = false
            };

            try
            {
                Process.Start(startInfo);
                OnLog?.Invoke("✅ Vanilla сервер запущен");
                return true;
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"❌ Ошибка запуска сервера: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Runs the copy on the thread pool with no cancellation; same-named files in the client
        /// folder are overwritten.
        /// </summary>
        public Task InstallClientAsync(string sourcePath, IProgress<double> progress = null)
        {
            return Task.Run(() => InstallClientSync(sourcePath, progress));
        }

        private void InstallClientSync(string sourcePath, IProgress<double> progress = null)
        {
            OnLog?.Invoke("📦 Установка клиента...");

            if (!Directory.Exists(_clientDir))
                Directory.CreateDirectory(_clientDir);

            var files = Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories);
            int total = files.Length;
            int current = 0;

            foreach (var file in files)
            {
                var relativePath = Path.GetRelativePath(sourcePath, file);
                var destPath = Path.Combine(_clientDir, relativePath);
                var destDir = Path.GetDirectoryName(destPath);

                if (destDir != null && !Directory.Exists(destDir))
                    Directory.CreateDirectory(destDir);

                File.Copy(file, destPath, true);
                current++;
                // Progress is by file count, so 3 of 12 files reports 25; an empty source reports
                // nothing.
                progress?.Report((double)current / total * 100);
            }

            OnLog?.Invoke($"✅ Клиент установлен в {_clientDir}");
        }

        /// <summary>
        /// Produces one space-separated string: heap options, the quoted root jar as classpath, the
        /// main class, the username, then an optional host and port. Returns an empty string when
        /// the jar is missing.
        /// </summary>
        private string BuildLaunchArgs(User user, string javaPath, string serverIp)
        {
            // Build the command: java -Xmx1024M -Xms512M -cp "minecraft.jar" net.minecraft.client.Minecraft username [server] [port]
            var minecraftJar = Path.Combine(_clientDir, "minecraft.jar");
            OnLog?.Invoke($"📦 Minecraft JAR: {minecraftJar}");
            OnLog?.Invoke($"👤 Пользователь: {user.Username}");
            if (!string.IsNullOrEmpty(serverIp))
                OnLog?.Invoke($"🌐 Автоподключение к серверу: {serverIp}");

            if (!File.Exists(minecraftJar))
            {
                OnLog?.Invoke($"❌ Файл не найден: {minecraftJar}");
                return "";
            }
            
            var args = new List<string>
            {
                "-Xmx1024M",
                "-Xms512M",
                $"-cp \"{minecraftJar}\"",
                "net.minecraft.client.Minecraft",
                user.Username
            };

            // Add server and port if specified
            if (!string.IsNullOrEmpty(serverIp))
            {
                // Example: "host:25570" adds host and 25570, while "host" alone adds the default
                // port 25565. Only the first two colon-separated parts are used.
                var serverParts = serverIp.Split(':');
                args.Add(serverParts[0]);
                args.Add(serverParts.Length > 1 ? serverParts[1] : "25565");
                OnLog?.Invoke($"🔗 Сервер: {serverParts[0]}:{(serverParts.Length > 1 ? serverParts[1] : "25565")}");
            }
            
            return string.Join(" ", args);
        }

        /// <summary>
        /// Lists the lib jars first and the root jar last, each quoted and joined with semicolons,
        /// the Windows classpath separator.
        /// </summary>
        private string BuildClasspath()
        {
            var jars = new List<string>();
            var libDir = Path.Combine(_clientDir, "lib");

            if (Directory.Exists(libDir))
                jars.AddRange(Directory.GetFiles(libDir, "*.jar"));

            // Add minecraft.jar
            var minecraftJar = Path.Combine(_clientDir, "minecraft.jar");
            jars.Add(minecraftJar);

            return string.Join(";", jars.Select(j => $"\"{j}\""));
        }

        /// <summary>
        /// Looks in order at JAVA_HOME's bin folder, then a fixed list of install paths, then a
        /// recursive search of the Java folders under both Program Files locations, returning the
        /// first java.exe found.
        /// </summary>
        private string? FindJava()
        {
            // Check JAVA_HOME
            var javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
            if (!string.IsNullOrEmpty(javaHome))
            {
                var javaExe = Path.Combine(javaHome, "bin", "java.exe");
                if (File.Exists(javaExe)) return javaExe;
            }

            // Check common paths
            var paths = new[]
            {
                @"C:\Program Files\Java\jre1.8.0_391\bin\java.exe",
                @"C:\Program Files\Java\jre8\bin\java.exe",
                @"C:\Program Files\Java\jdk1.8.0_391\bin\java.exe",
                @"C:\Program Files (x86)\Java\jre1.8.0_391\bin\java.exe",
                @"C:\Program Files\Eclipse Adoptium\jre-8.0.392.8-hotspot\bin\java.exe"
            };

            foreach (var p in paths)
                if (File.Exists(p)) return p;

            // Search in Program Files
            var programFiles = new[] { @"C:\Program Files\Java", @"C:\Program Files (x86)\Java" };
            foreach (var pf in programFiles)
            {
                if (Directory.Exists(pf))
                {
                    // Walks every subfolder and takes whichever java.exe is listed first, without
                    // checking its version.
                    var found = Directory.GetFiles(pf, "java.exe", SearchOption.AllDirectories).FirstOrDefault();
                    if (found != null) return found;
                }
            }

            // Fallback to PATH
            return "java";
        }
    }
}
