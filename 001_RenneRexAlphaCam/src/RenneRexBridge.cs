/*
 * Exposes the build descriptor embedded in the assembly and writes the embedded add-in bridge file
 * into a cache folder named by its hash. The descriptor is read once, lazily, from a JSON manifest
 * resource. Extract uses its Sha256 both as the folder name and to check the cached and embedded
 * bytes. A cached file with a matching hash is returned as is. Otherwise the resource is written
 * to a unique temp file and moved over the target.
 */
using System.Reflection;
using RenneRex.Core;

namespace RenneRex.AlphaCam;

internal sealed record BridgeDescriptor(string ProjectName, string ModuleName, string BuildId, string Sha256);

internal static class RenneRexBridge
{
    internal static BridgeDescriptor Descriptor => descriptor.Value;

    internal static string Extract(string? cacheRoot = null)
    {
        BridgeDescriptor expected=Descriptor;
        // A SHA-256 hex string is 64 characters, and any other value is rejected before it becomes
        // a folder name.
        if(expected.Sha256.Length!=64||!expected.Sha256.All(Uri.IsHexDigit)) throw new PlanException("BridgeVersion");
        string root=cacheRoot??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NestOptimizer","bridge"),versioned=Path.Combine(root,expected.Sha256),target=Path.Combine(versioned,"RenneRexAddins.arb");
        if(File.Exists(target))
        {
            using FileStream current=new(target,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);
            // ToHexString yields uppercase, hence the case-insensitive compare; a mismatched file
            // falls through and is overwritten.
            if(System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(current)).Equals(
                expected.Sha256,StringComparison.OrdinalIgnoreCase)) return target;
        }
        Directory.CreateDirectory(versioned);
        using Stream source=Assembly.GetExecutingAssembly().GetManifestResourceStream("RenneRexAddins.arb")??
            throw new PlanException("BridgeMissing");
        using MemoryStream data=new();
        source.CopyTo(data);
        byte[] bytes=data.ToArray();
        // The embedded bytes must match the manifest hash, otherwise nothing is written (the
        // folder may already exist).
        if(!System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).Equals(
            expected.Sha256,StringComparison.OrdinalIgnoreCase)) throw new PlanException("BridgeVersion");
        // A unique temp name in the same folder keeps concurrent extractions from colliding and
        // keeps the move a rename.
        string temp=target+"."+Guid.NewGuid().ToString("N")+".tmp";
        try { File.WriteAllBytes(temp,bytes); File.Move(temp,target,overwrite:true); }
        finally { if(File.Exists(temp)) File.Delete(temp); }
        return target;
    }

    /// <summary>
    /// Lazy's default mode runs this once across threads and caches a thrown exception for later
    /// accesses.
    /// </summary>
    private static readonly Lazy<BridgeDescriptor> descriptor = new(() =>
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RenneRex.Bridge.Manifest")
            ?? throw new PlanException("BridgeMissing");
        return System.Text.Json.JsonSerializer.Deserialize<BridgeDescriptor>(
            stream, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new PlanException("BridgeMissing");
    });
}
