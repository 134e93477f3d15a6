/*
 * Console diagnostic that sends a GET to the news endpoint and a JSON login POST to a fixed local
 * server, printing each status code and body. Any exception prints its message, type, inner
 * message and stack instead of propagating.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GameLauncher;

/// <summary>
/// Простой тест связи с сервером
/// </summary>
public static class TestConnection
{
    public static async Task TestAsync()
    {
        try
        {
            Console.WriteLine("=== Testing HTTP Connection ===");
            
            using var client = new HttpClient();
            // The trailing slash is needed so the relative paths "news" and "auth/login" are
            // appended rather than replacing the last segment.
            client.BaseAddress = new Uri("http://localhost:4000/api/v1/");
            // A request exceeding 10 seconds fails with an exception that the catch below prints.
            client.Timeout = TimeSpan.FromSeconds(10);
            
            Console.WriteLine($"Base URL: {client.BaseAddress}");
            
            // GET news
            Console.WriteLine("\n1. Testing GET /news...");
            var newsResponse = await client.GetAsync("news");
            Console.WriteLine($"   Status: {newsResponse.StatusCode}");
            var newsJson = await newsResponse.Content.ReadAsStringAsync();
            // Math.Min bounds the substring so bodies shorter than 100 characters print whole
            // instead of throwing.
            Console.WriteLine($"   Response: {newsJson.Substring(0, Math.Min(100, newsJson.Length))}...");
            
            // POST login
            Console.WriteLine("\n2. Testing POST /auth/login...");
            var loginData = new { email = "test@test.com", password = "test123" };
            // The anonymous type serializes with its property names exactly as written, in
            // lowercase.
            var requestBody = JsonSerializer.Serialize(loginData);
            var content = new StringContent(
                requestBody,
                Encoding.UTF8,
                "application/json"
            );
            
            Console.WriteLine($"   Request body: {requestBody}");
            
            // A non-success status does not throw here; it is only printed.
            var loginResponse = await client.PostAsync("auth/login", content);
            Console.WriteLine($"   Status: {loginResponse.StatusCode}");
            var loginResult = await loginResponse.Content.ReadAsStringAsync();
            Console.WriteLine($"   Response: {loginResult}");
            
            Console.WriteLine("\n=== Test Complete ===");
        }
        catch (Exception ex)
        {
            Console.WriteLine("\n!!! ERROR !!!");
            Console.WriteLine($"Message: {ex.Message}");
            Console.WriteLine($"Type: {ex.GetType().Name}");
            if (ex.InnerException != null)
            {
                Console.WriteLine($"Inner: {ex.InnerException.Message}");
            }
            Console.WriteLine($"Stack: {ex.StackTrace}");
        }
    }
}
