using GameLauncher.Models;
using GameLauncher.Services;

namespace GameLauncher.Tests;

[Collection("stub")]
public class AuthTests(StubServer stub)
{
    /// <summary>
    /// The file that login must create and logout must delete. It lies under the temporary app-data
    /// folder.
    /// </summary>
    private static string TokenFile => Path.Combine(LauncherSettings.LauncherDir, "tokens.json");

    [Fact]
    public async Task LoginKeepsTheSessionAcrossRestartsUntilLogout()
    {
        var auth = new AuthService(new ApiService(stub.ApiUrl));
        Assert.True(await auth.LoginAsync("test@test.com", "test123"));
        Assert.Equal("tester", auth.CurrentUser!.Username);
        Assert.True(File.Exists(TokenFile));

        // A second instance shares nothing in memory with the first, so it acts as a restart that
        // can only restore the session from disk.
        var restored = new AuthService(new ApiService(stub.ApiUrl));
        Assert.True(restored.IsAuthenticated());
        Assert.Equal(auth.CurrentUser.Id, restored.CurrentUser!.Id);
        Assert.Equal("tester", restored.CurrentUser.Username);
        Assert.Equal("USER", restored.CurrentUser.Role);

        restored.Logout();
        Assert.Null(restored.CurrentUser);
        Assert.False(File.Exists(TokenFile));
        // A fresh instance after logout shows that nothing left on disk restores the session.
        Assert.False(new AuthService(new ApiService(stub.ApiUrl)).IsAuthenticated());
    }

    [Fact]
    public async Task WrongPasswordThrowsTheServersMessage()
    {
        var auth = new AuthService(new ApiService(stub.ApiUrl));
        var ex = await Assert.ThrowsAsync<Exception>(() => auth.LoginAsync("test@test.com", "wrong"));
        // The server's own message must come through in the exception text.
        Assert.Contains("Неверный", ex.Message);
    }

    [Fact]
    public async Task RegisterSignsInAndRefusesTheSameEmailTwice()
    {
        var (api, auth, email) = await stub.SignUpAsync();
        Assert.True(auth.IsAuthenticated());
        Assert.False(string.IsNullOrEmpty(api.GetToken()));

        var again = new AuthService(new ApiService(stub.ApiUrl));
        // Only the email repeats. The username gets a random suffix, so the refusal can only come
        // from the email.
        await Assert.ThrowsAsync<Exception>(() => again.RegisterAsync(email, "someone" + Guid.NewGuid().ToString("N")[..6], "secret1"));
    }

    [Fact]
    public async Task GameTokenIsGivenOnlyWhenSignedIn()
    {
        var (api, _, _) = await stub.SignUpAsync();
        var token = await new GameApiService(api).RequestGameTokenAsync("hwid-1");
        Assert.False(string.IsNullOrEmpty(token?.Token));
        Assert.True(token!.ExpiresIn > 0);

        // A service without a token gets null back, not an exception.
        Assert.Null(await new GameApiService(new ApiService(stub.ApiUrl)).RequestGameTokenAsync("hwid-1"));
    }
}
