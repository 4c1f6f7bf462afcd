/*
 * Copies a solved part file into a session folder under a fresh random name and records its full
 * path, copy path, SHA-256 hex digest and byte length, so a plan can later be reopened from a
 * private copy. CreateAsync hashes both the source and the copy after copying and rejects the pair
 * if they differ. VerifySourceAsync re-checks the original file against the recorded length and
 * digest.
 */
using System.Security.Cryptography;

namespace RenneRex.Core;

/// <summary>
/// Identifies the original solver source and the immutable session copy used to reopen its plan safely.
/// </summary>
public sealed record SourceSnapshot(string SourcePath, string WorkingPath, string Sha256, long Length)
{
    public static async Task<SourceSnapshot> CreateAsync(string sourcePath, string sessionDirectory, CancellationToken cancellation = default)
    {
        sourcePath = Path.GetFullPath(sourcePath);
        if (!string.Equals(Path.GetExtension(sourcePath), PackageConstants.ResultExtension, StringComparison.OrdinalIgnoreCase)) throw new PlanException("A solved .part file is required.");
        Directory.CreateDirectory(sessionDirectory);
        var target = Path.Combine(Path.GetFullPath(sessionDirectory), Guid.NewGuid().ToString("N") + PackageConstants.ResultExtension);
        try
        {
            await using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (source.Length == 0) throw new PlanException("The selected solved program is empty.");
            // CreateNew throws if the target already exists, so a copy can never overwrite another
            // file in the session folder.
            await using (var destination = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await source.CopyToAsync(destination, cancellation);
                await destination.FlushAsync(cancellation);
            }
            // CopyToAsync leaves the source at its end, so without rewinding the hash would cover
            // zero bytes.
            source.Position = 0;
            var first = Convert.ToHexString(await SHA256.HashDataAsync(source, cancellation));
            await using var check = File.OpenRead(target);
            var second = Convert.ToHexString(await SHA256.HashDataAsync(check, cancellation));
            // Matching digests mean the copy holds the same bytes as the source as read after the
            // copy.
            if (first != second) throw new PlanException("The selected part file changed while opening; open it again.");
            return new(sourcePath, target, first, source.Length);
        }
        catch
        {
            // Any failure, including cancellation or a hash mismatch, removes the partial or
            // rejected copy before the exception is rethrown.
            if (File.Exists(target)) File.Delete(target);
            throw;
        }
    }
    // Re-checks that the solved source still matches the snapshot.
    public async Task VerifySourceAsync(CancellationToken cancellation = default)
    {
        await using var source = new FileStream(SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length test short-circuits, so a size change is rejected without hashing.
        if (source.Length != Length || Convert.ToHexString(await SHA256.HashDataAsync(source, cancellation)) != Sha256) throw new PlanException("The selected solved program changed; open a current part file.");
    }
}
