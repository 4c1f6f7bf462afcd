/*
 * Keeps licence state for the current user in two copies, a file and a registry value, holding the
 * same user-scoped protected JSON bytes. A writes both copies. CollectStates reads whichever
 * copies exist and decrypt, skipping unreadable ones. It returns the state with the highest
 * Generation, with ties going to the latest HighestObservedUtc.
 */
namespace Licensing;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using RenneRex.Desktop.Licensing;

[System.Reflection.Obfuscation(Exclude = false, ApplyToMembers = true)]
internal sealed partial class LicenseStateStore
{
	/// <summary>
	/// Protect and Unprotect must get these same bytes, or decryption throws CryptographicException
	/// and that copy is skipped.
	/// </summary>
	private static readonly byte[] Entropy = SHA256.HashData(Encoding.UTF8.GetBytes("NestOptimizer:LicenseState:v2:Entropy"));

	private readonly string filePath;
	private readonly string registryPath;

	internal LicenseStateStore(string directory, string registryPath = @"Software\NestOptimizer")
	{
		this.filePath = Path.Combine(directory, "license.state");
		this.registryPath = registryPath;
	}

	internal LicenseLocalState? CollectStates()
	{
		var states = new List<LicenseLocalState>();

		try
		{
			if (File.Exists(this.filePath))
			{
				this.LoadRecoveredProtectedState(File.ReadAllBytes(this.filePath), states);
			}
		}
		catch (Exception ex) when (
			ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or FormatException)
		{
		}

		try
		{
			using var key = Registry.CurrentUser.OpenSubKey(this.registryPath);
			if (key?.GetValue("LicenseState") is string protectedValue)
			{
				this.LoadRecoveredProtectedState(Convert.FromBase64String(protectedValue), states);
			}
		}
		catch (Exception ex) when (
			ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or FormatException)
		{
		}

		// With copies at Generation 3 and 5, Generation 5 wins whatever its time. If neither copy
		// loaded, this returns null.
		return states
			.OrderByDescending(static (LicenseLocalState state) => state.Generation)
			.ThenByDescending(static (LicenseLocalState state) => state.HighestObservedUtc)
			.FirstOrDefault();
	}

	/// <summary>
	/// Saves the state, protected for the current user, to both places that CollectStates reads:
	/// the file, replaced through a temporary beside it, and the registry value.
	/// </summary>
	internal void A(LicenseLocalState state)
	{
		byte[] data = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(state), Entropy, DataProtectionScope.CurrentUser);
		Directory.CreateDirectory(Path.GetDirectoryName(this.filePath)!);
		string temporary = this.filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
		File.WriteAllBytes(temporary, data);
		// Writing to a temporary file and then moving it over the old one means readers never see
		// a partly written state file.
		File.Move(temporary, this.filePath, true);
		// The registry copy is written after the file, so if the move throws, the registry keeps
		// its older value.
		using var key = Registry.CurrentUser.CreateSubKey(this.registryPath);
		key.SetValue("LicenseState", Convert.ToBase64String(data));
	}

	private void LoadRecoveredProtectedState(byte[] data, List<LicenseLocalState> states)
	{
		LicenseLocalState? state = JsonSerializer.Deserialize<LicenseLocalState>(
			ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser));
		// A JSON null literal deserializes to null and is skipped, so it never reaches the
		// ordering.
		if (state is not null) states.Add(state);
	}
}
