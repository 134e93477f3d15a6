/*
 * Exercises ProfileService, AuthService and ModService against the stub with newly registered
 * users: reading and changing the profile, changing the password, linking a second account, and
 * listing and searching mods. Refusals from the server arrive as a plain Exception whose message
 * holds the server's text, and the tests match a fragment of it.
 */
using GameLauncher.Models;
using GameLauncher.Services;

namespace GameLauncher.Tests;

[Collection("stub")]
public class ProfileTests(StubServer stub)
{
    /// <summary>
    /// Every ProfileService made here wraps the given ApiService, so its calls run in that user's
    /// session.
    /// </summary>
    private static ProfileService Profiles(ApiService api) => new(api, new LogService("https://launcher.example/api/v1"));

    [Fact]
    public async Task ProfileActivitiesAndUpdate()
    {
        var (api, auth, email) = await stub.SignUpAsync();
        var profiles = Profiles(api);

        var profile = await profiles.GetProfileAsync();
        Assert.Equal(auth.CurrentUser!.Username, profile!.Username);
        // A new user is expected to start at level 1 with zero play time, shown as "0ч".
        Assert.Equal(1, profile.Level);
        Assert.Equal("0ч", profile.PlayTimeFormatted);
        // Sign-up alone is expected to leave a LOGIN entry among the latest 10 activities.
        Assert.Contains(await profiles.GetActivitiesAsync(10), a => a.Type == "LOGIN");

        // Eight hex characters of a GUID give a name that will not clash with other tests' users.
        var newName = "n" + Guid.NewGuid().ToString("N")[..8];
        var updated = await profiles.UpdateProfileAsync(new UpdateProfileRequest { Username = newName, Email = email });
        Assert.Equal(newName, updated!.Username);
        Assert.Equal(newName, (await profiles.GetProfileAsync())!.Username);

        // A name in use by another player is refused with the server's message.
        var ex = await Assert.ThrowsAsync<Exception>(() =>
            profiles.UpdateProfileAsync(new UpdateProfileRequest { Username = "tester", Email = email }));
        // ThrowsAsync<Exception> needs exactly Exception, not a subclass, so this also pins the
        // exception type the service throws.
        Assert.Contains("уже существует", ex.Message);
    }

    [Fact]
    public async Task ChangedPasswordSignsInAndAWrongCurrentOneThrows()
    {
        var (api, _, email) = await stub.SignUpAsync("oldpass1");
        var profiles = Profiles(api);

        // A wrong current password is refused, and the message names the current password.
        var ex = await Assert.ThrowsAsync<Exception>(() =>
            profiles.ChangePasswordAsync(new ChangePasswordRequest { CurrentPassword = "wrong", NewPassword = "newpass1" }));
        Assert.Contains("текущий пароль", ex.Message);

        await profiles.ChangePasswordAsync(new ChangePasswordRequest { CurrentPassword = "oldpass1", NewPassword = "newpass1" });
        // After the change the new password signs in, and the old one makes LoginAsync throw
        // instead of returning false.
        Assert.True(await new AuthService(new ApiService(stub.ApiUrl)).LoginAsync(email, "newpass1"));
        await Assert.ThrowsAsync<Exception>(() => new AuthService(new ApiService(stub.ApiUrl)).LoginAsync(email, "oldpass1"));
    }

    [Fact]
    public async Task LinkedAccountNeedsItsPasswordAndIsThenListed()
    {
        // This first user is only the account to be linked; its session is discarded.
        var (_, _, otherEmail) = await stub.SignUpAsync("otherpw1");
        var (api, _, _) = await stub.SignUpAsync();
        var profiles = Profiles(api);

        await Assert.ThrowsAsync<Exception>(() =>
            profiles.AddLinkedAccountAsync(new AddAccountRequest { Email = otherEmail, Password = "wrong" }));
        // A refused link must leave the linked list empty.
        Assert.Empty(await profiles.GetLinkedAccountsAsync());

        // Succeeds with the right password; the nickname is expected back in the listed link.
        await profiles.AddLinkedAccountAsync(new AddAccountRequest { Email = otherEmail, Password = "otherpw1", Nickname = "Alt" });
        var linked = Assert.Single(await profiles.GetLinkedAccountsAsync());
        Assert.Equal(otherEmail, linked.User.Email);
        Assert.Equal("Alt", linked.Nickname);
    }

    [Fact]
    public async Task ModsByPageAndBySearchText()
    {
        var mods = new ModService(new ApiService(stub.ApiUrl));
        var page = await mods.GetAllModsAsync(1);
        var first = page!.Mods.First();

        // Searching with the upper-cased name still finds the mod, so matching ignores case.
        var found = await mods.SearchModsAsync(first.Name.ToUpperInvariant());
        Assert.Contains(found!, m => m.Name == first.Name);
        // The query is escaped: unescaped, "&" would cut it down to "а", which matches most mods.
        Assert.Empty((await mods.SearchModsAsync("а&нет"))!);
    }
}
