using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using GameLauncher.Models;

namespace GameLauncher.Services;

/// <summary>
/// Result of file integrity check operation.
/// </summary>
public record IntegrityResult(bool IsValid, List<string> MismatchedFiles);

/// <summary>
/// Progress report for integrity check operations.
/// </summary>
public record IntegrityProgress(int Checked, int Total, string CurrentFile);

/// <summary>
/// Service for checking file integrity against an expected manifest with SHA256 hashes.
/// </summary>
public class IntegrityChecker
{
    /// <summary>
    /// Checks the integrity of client files against the manifest.
    /// Uses streaming read for memory efficiency.
    /// </summary>
    /// <param name="clientPath">The path to the client directory.</param>
    /// <param name="manifest">The manifest containing expected file hashes.</param>
    /// <param name="progress">Optional progress reporter for UI updates.</param>
    /// <returns>IntegrityResult containing validity status and list of mismatched files.</returns>
    public async Task<IntegrityResult> CheckAsync(
        string clientPath, 
        ClientManifest manifest, 
        IProgress<IntegrityProgress>? progress = null)
    {
        // Whitespace-only paths are rejected along with null and empty ones.
        if (string.IsNullOrWhiteSpace(clientPath))
            throw new ArgumentException("Client path cannot be null or empty", nameof(clientPath));
        
        if (manifest == null)
            throw new ArgumentNullException(nameof(manifest));
        
        if (!Directory.Exists(clientPath))
            throw new DirectoryNotFoundException($"Client path does not exist: {clientPath}");

        var mismatchedFiles = new List<string>();
        // Duplicate manifest entries are each hashed and counted separately, and a failing one is
        // listed twice.
        int totalFiles = manifest.Files.Count;
        int checkedFiles = 0;

        foreach (var manifestFile in manifest.Files)
        {
            var expectedPath = Path.Combine(clientPath, manifestFile.Path);
            
            // Progress is reported before each file, so Checked counts files finished, not the one
            // named.
            progress?.Report(new IntegrityProgress(checkedFiles, totalFiles, manifestFile.Path));
            
            // A missing file counts as a mismatch instead of throwing, so one absent file does not
            // abort the whole check.
            if (!File.Exists(expectedPath))
            {
                mismatchedFiles.Add(manifestFile.Path);
                checkedFiles++;
                continue;
            }

            // The manifest hash length selects the algorithm; a null hash defaults to SHA256 and
            // then can never match.
            var computedHash = await ComputeHashAsync(expectedPath, manifestFile.Hash?.Length ?? 64);
            var expectedHash = manifestFile.Hash;
            
            // The comparison ignores case, so uppercase hex in the manifest still matches the
            // lowercase output.
            if (!string.Equals(computedHash, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                mismatchedFiles.Add(manifestFile.Path);
            }
            
            checkedFiles++;
        }

        // Final progress report
        progress?.Report(new IntegrityProgress(checkedFiles, totalFiles, string.Empty));

        // An empty manifest yields a valid result with no mismatches.
        return new IntegrityResult(mismatchedFiles.Count == 0, mismatchedFiles);
    }

    /// <summary>
    /// Computes the hash of a file using the appropriate algorithm.
    /// </summary>
    /// <param name="filePath">The path to the file.</param>
    /// <param name="expectedHashLength">Expected hash length (32 for MD5, 64 for SHA256).</param>
    /// <returns>The hash as a lowercase hexadecimal string.</returns>
    public async Task<string> ComputeHashAsync(string filePath, int expectedHashLength = 64)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path cannot be null or empty", nameof(filePath));
        
        if (!File.Exists(filePath))
            throw new FileNotFoundException("File not found", filePath);

        // Use SHA256 for 64 char hashes, MD5 for 32 char hashes
        using var algo = expectedHashLength == 32 ? (HashAlgorithm)MD5.Create() : SHA256.Create();
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
        
        // ComputeHash is synchronous, so it is moved off the calling thread despite the async
        // stream.
        var hashBytes = await Task.Run(() => algo.ComputeHash(stream));
        
        // Produces lowercase hex with no separators, for example bytes 0A FF become "0aff".
        return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Computes the SHA256 hash of a file using streaming read.
    /// Alias for ComputeHashAsync.
    /// </summary>
    /// <param name="filePath">The path to the file.</param>
    /// <returns>The SHA256 hash as a lowercase hexadecimal string.</returns>
    public Task<string> ComputeSha256Async(string filePath)
    {
        return ComputeHashAsync(filePath, 64);
    }
}
