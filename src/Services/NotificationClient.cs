using System;
using System.Text.Json;
using System.Threading.Tasks;
using SocketIOClient;

namespace GameLauncher.Services
{
    public class UpdateAvailableArgs : EventArgs
    {
        public string Version { get; set; } = string.Empty;
        public int ChangedFilesCount { get; set; }
        public double TotalSize { get; set; }
    }

    public class ServerStatusArgs : EventArgs
    {
        public string ServerId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool IsOnline { get; set; }
        public int CurrentPlayers { get; set; }
        public int MaxPlayers { get; set; }
    }

    public class NewsPublishedArgs : EventArgs
    {
        public string Title { get; set; } = string.Empty;
    }

    /// <summary>
    /// Live notices over socket.io. The JWT goes in the handshake for the server to check; the
    /// server's events become the events below. Handlers run on the client's threads.
    /// </summary>
    public class NotificationClient
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

        private SocketIO? _socket;

        public event EventHandler<UpdateAvailableArgs>? UpdateAvailable;
        public event EventHandler<ServerStatusArgs>? ServerStatusChanged;
        public event EventHandler<NewsPublishedArgs>? NewsPublished;
        public event EventHandler<bool>? ConnectionStatusChanged;

        /// <summary>
        /// Throws when the server cannot be reached or refuses the token.
        /// </summary>
        public async Task ConnectAsync(string url, string token)
        {
            var socket = new SocketIO(url, new SocketIOOptions
            {
                Auth = new { token },
                Reconnection = false,
                ConnectionTimeout = TimeSpan.FromSeconds(10)
            });
            // ConnectAsync can return before the server has accepted or refused the handshake.
            var answer = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            socket.OnError += (_, e) => answer.TrySetResult(e);
            socket.OnConnected += (_, _) =>
            {
                answer.TrySetResult(null);
                ConnectionStatusChanged?.Invoke(this, true);
            };
            socket.OnDisconnected += (_, _) => ConnectionStatusChanged?.Invoke(this, false);
            socket.On("update:available", r => UpdateAvailable?.Invoke(this, Read<UpdateAvailableArgs>(r)));
            socket.On("server:status", r => ServerStatusChanged?.Invoke(this, Read<ServerStatusArgs>(r)));
            socket.On("news:published", r => NewsPublished?.Invoke(this, Read<NewsPublishedArgs>(r)));

            _socket = socket;
            await socket.ConnectAsync();
            var error = await Task.WhenAny(answer.Task, Task.Delay(TimeSpan.FromSeconds(10))) == answer.Task
                ? answer.Task.Result
                : "нет ответа";
            if (error != null)
                throw new Exception($"Не удалось подключиться к {url}: {error}");
        }

        public async Task DisconnectAsync()
        {
            var socket = _socket;
            _socket = null;
            if (socket == null) return;
            if (socket.Connected) await socket.DisconnectAsync();
            socket.Dispose();
        }

        private static T Read<T>(SocketIOResponse response) where T : new()
            => JsonSerializer.Deserialize<T>(response.GetValue(0).GetRawText(), JsonOptions) ?? new T();
    }
}
