namespace GameLauncher.Models
{
    public class ProfileInfo
    {
        public string Username { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Role { get; set; } = "USER";
        public int Level { get; set; } = 1;
        public int CurrentXP { get; set; }
        public int TotalXP { get; set; }
        public int PlayTimeMinutes { get; set; }
        public int Achievements { get; set; }
        public int ProgressPercent { get; set; }

        /// <summary>90 минут → "1ч 30м", 0 → "0ч".</summary>
        public string PlayTimeFormatted => PlayTimeMinutes % 60 == 0
            ? $"{PlayTimeMinutes / 60}ч"
            : $"{PlayTimeMinutes / 60}ч {PlayTimeMinutes % 60}м";
    }

    public class UserActivity
    {
        public string Type { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
    }

    public class UpdateProfileRequest
    {
        public string Username { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
    }

    public class ChangePasswordRequest
    {
        public string CurrentPassword { get; set; } = string.Empty;
        public string NewPassword { get; set; } = string.Empty;
    }

    public class AddAccountRequest
    {
        public string Email { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string? Nickname { get; set; }
    }

    public class LinkedAccount
    {
        public User User { get; set; } = new();
        public string? Nickname { get; set; }
    }
}
