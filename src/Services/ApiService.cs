/*
 * Wraps one HttpClient for all backend calls and sends the bearer token set by SetToken with every
 * request. GET retries transient failures and turns every error into a default result. POST, PUT
 * and DELETE turn network failures, timeouts and non-success responses into plain exceptions,
 * using the server's "message" field as the text when one exists. Responses are read as JSON with
 * case-insensitive matching, and DownloadFileAsync streams files straight to disk while reporting
 * progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Polly;
using Polly.Retry;

namespace GameLauncher.Services
{
    /// <summary>
    /// HTTP-клиент к бэкенд API
    /// </summary>
    public class ApiService
    {
        public const string DEFAULT_BASE_URL = "https://launcher-api.example/api/v1/";

        private readonly HttpClient _client;
        private string? _accessToken;

        /// <summary>
        /// Allows up to four attempts in total, retrying status codes of 500 and above as well as
        /// connection failures; timeouts are not retried.
        /// </summary>
        private static readonly AsyncRetryPolicy<HttpResponseMessage> RetryPolicy =
            Policy<HttpResponseMessage>
                .Handle<HttpRequestException>()
                .OrResult(r => (int)r.StatusCode >= 500)
                .WaitAndRetryAsync(3, attempt => TimeSpan.FromSeconds(Math.Pow(2, attempt - 1))); // 1s, 2s, 4s

        public ApiService(string? baseUrl = null)
        {
            var handler = new HttpClientHandler();

            var url = baseUrl ?? DEFAULT_BASE_URL;
            // The trailing slash makes relative endpoints append to the base path; without it, URI
            // resolution would replace the last segment of the base path with the endpoint.
            if (!url.EndsWith("/")) url += "/";

            // The timeout applies to each attempt, so a retried GET can take several minutes in
            // total.
            _client = new HttpClient(handler)
            {
                BaseAddress = new Uri(url),
                Timeout = TimeSpan.FromSeconds(60)
            };
        }

        public void SetToken(string token)
        {
            _accessToken = token;
            // Removing before adding keeps a single Authorization value, since Add would append a
            // second one; an empty token leaves the header cleared.
            _client.DefaultRequestHeaders.Remove("Authorization");
            if (!string.IsNullOrEmpty(token))
                _client.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
        }
        public void ClearToken()
        {
            _accessToken = null;
            _client.DefaultRequestHeaders.Remove("Authorization");
        }

        public async Task<T?> GetAsync<T>(string endpoint)
        {
            try
            {
                // Используем retry policy для GET запросов
                var response = await RetryPolicy.ExecuteAsync(async () => await _client.GetAsync(endpoint));
                // Non-success codes, 5xx responses still failing after the retries, connection
                // errors after the last retry, timeouts and undeserializable JSON all end here or
                // in the catch as default.
                if (!response.IsSuccessStatusCode)
                    return default;
                
                var json = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<T>(json, JsonOptions);
            }
            catch { return default; }
        }

        public async Task<T?> PostAsync<T>(string endpoint, object body)
        {
            var json = JsonSerializer.Serialize(body);

            HttpResponseMessage response;
            string raw;
            
            try
            {
                // Используем retry policy для POST запросов
                var policy = Policy<HttpResponseMessage>
                    .Handle<HttpRequestException>()
                    .WaitAndRetryAsync(2, attempt => TimeSpan.FromSeconds(attempt)); // 1s, 2s
                
                // Only connection failures are retried here, twice; a 5xx response comes back at
                // once and becomes an exception below.
                response = await policy.ExecuteAsync(async () =>
                {
                    // Создаем новый контент для каждой попытки (StringContent нельзя переиспользовать)
                    var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                    {
                        Content = new StringContent(json, Encoding.UTF8, "application/json")
                    };
                    return await _client.SendAsync(request);
                });
            }
            catch (HttpRequestException ex)
            {
                throw new Exception($"Не удалось подключиться к серверу: {ex.Message}");
            }
            catch (TaskCanceledException)
            {
                throw new Exception("Превышено время ожидания ответа от сервера");
            }

            // The body is read before the status check so the server's text can become the
            // exception message: {"message":["Email taken"]} throws "Email taken", while a body
            // without a message throws "HTTP 409: " followed by the raw body.
            raw = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new Exception(TryGetMessage(raw) ?? $"HTTP {(int)response.StatusCode}: {raw}");

            return JsonSerializer.Deserialize<T>(raw, JsonOptions);
        }

        public async Task<T?> PutAsync<T>(string endpoint, object body)
        {
            try
            {
                var json = JsonSerializer.Serialize(body);
                // PUT and DELETE are sent once, with no retry policy.
                var response = await _client.PutAsync(endpoint,
                    new StringContent(json, Encoding.UTF8, "application/json"));
                var raw = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    throw new Exception(TryGetMessage(raw) ?? $"HTTP {(int)response.StatusCode}");
                return JsonSerializer.Deserialize<T>(raw, JsonOptions);
            }
            catch (HttpRequestException ex)
            {
                throw new Exception($"Не удалось подключиться к серверу: {ex.Message}");
            }
            catch (TaskCanceledException)
            {
                throw new Exception("Превышено время ожидания ответа от сервера");
            }
        }

        public async Task DeleteAsync(string endpoint)
        {
            try
            {
                var response = await _client.DeleteAsync(endpoint);
                if (!response.IsSuccessStatusCode)
                {
                    var raw = await response.Content.ReadAsStringAsync();
                    throw new Exception(TryGetMessage(raw) ?? $"HTTP {(int)response.StatusCode}");
                }
            }
            catch (HttpRequestException ex)
            {
                throw new Exception($"Не удалось подключиться к серверу: {ex.Message}");
            }
            catch (TaskCanceledException)
            {
                throw new Exception("Превышено время ожидания ответа от сервера");
            }
        }

        public string BaseUrl => _client.BaseAddress?.ToString() ?? DEFAULT_BASE_URL;
        
        /// <summary>
        /// Получает текущий JWT токен (если установлен)
        /// </summary>
        public string? GetToken() => _accessToken;

        /// <summary>
        /// Скачивает файл по абсолютному URL на диск. Сообщает прогресс 0..100.
        /// </summary>
        public async Task DownloadFileAsync(string url, string destPath,
                                            IProgress<(double percent, long read, long total)>? progress = null,
                                            CancellationToken ct = default)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
            // chunks instead of being buffered whole in memory.
            using var response = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            // This HttpRequestException is not wrapped, unlike the errors from the other request
            // methods.
            response.EnsureSuccessStatusCode();

            var total = response.Content.Headers.ContentLength ?? -1L;
            var dir = Path.GetDirectoryName(destPath);
            if (dir != null) Directory.CreateDirectory(dir);

            // FileMode.Create truncates any existing file at destPath.
            await using var fs = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None);
            await using var stream = await response.Content.ReadAsStreamAsync(ct);

            var buffer = new byte[81920];
            long downloaded = 0;
            int read;
            while ((read = await stream.ReadAsync(buffer, ct)) > 0)
            {
                await fs.WriteAsync(buffer.AsMemory(0, read), ct);
                downloaded += read;
                // Progress is reported only when the server sent a positive Content-Length, so
                // 40960 of 81920 bytes reports 50; without a length the download still finishes,
                // just without reports.
                if (total > 0)
                    progress?.Report((downloaded * 100.0 / total, downloaded, total));
            }
        }

        /// <summary>
        /// Returns the "message" string, or its first element when it is an array; a non-JSON body,
        /// a missing property, an empty array or a non-string value all yield null.
        /// </summary>
        private static string? TryGetMessage(string json)
        {
            try
            {
                var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("message", out var msg))
                    return msg.ValueKind == JsonValueKind.Array ? msg[0].GetString() : msg.GetString();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Used only for reading responses; request bodies are serialized with default options.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
    }
}
