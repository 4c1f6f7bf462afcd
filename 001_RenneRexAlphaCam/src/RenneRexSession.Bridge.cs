/*
 * Connects to a VBA bridge inside the CAM application and calls it over COM. EnsureBridge loads
 * the bridge project when it is absent, then requires that the bridge report protocol 3 and a
 * build id matching the embedded descriptor. Run passes data through files in a fresh directory
 * beside the working file and returns the parsed output JSON. Cancellation reaches the bridge only
 * as a file it can poll. The hash helpers fingerprint geometry payloads and drawing files.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Text;
using RenneRex.Core;

namespace RenneRex.AlphaCam;

public sealed partial class RenneRexSession : IAlphaCamSession, IDisposable
{
	private void EnsureBridge()
	{
		if (app == null) throw new PlanException("CamDisconnected");
		try
		{
			if (!BridgeLoaded())
			{
				// The extracted path is opened as a VBA project; the second BridgeLoaded check
				// turns a silent load failure into BridgeMissing carrying that path.
				var path = RenneRexBridge.Extract();
				app.OpenVBAProject(path);
				if (!BridgeLoaded()) throw new PlanException("BridgeMissing", path);
			}
			if (Convert.ToInt32(app.Run(Module + "ProtokolSurumu")) != 3)
				throw new PlanException("BridgeVersion");
			if (!StringComparer.Ordinal.Equals(Convert.ToString(app.Run(Module + "BridgeBuildId")), RenneRexBridge.Descriptor.BuildId))
				throw new PlanException("BridgeVersion");
			// Set only after both version checks pass; on any exception it keeps its previous
			// value.
			bridgeAvailable = true;
		}
		catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidCastException)
		{
			// COM and cast failures from the Run calls or conversions are all reported as
			// BridgeMissing with the original message.
			throw new PlanException("BridgeMissing", ex.Message);
		}
	}

	private JsonElement Run(string function, string input, CancellationToken cancellation)
	{
		if (app == null || drawing == null) throw new PlanException("CamDisconnected");
			var directory = Path.Combine(Path.GetDirectoryName(workingFile)!, "bridge-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(directory);
		var inputPath = Path.Combine(directory, "input.json");
		var outputPath = Path.Combine(directory, "output.json");
		var cancelPath = Path.Combine(directory, "cancel");
		if (input.Length > 0) File.WriteAllText(inputPath, input);
		// The callback writes an empty cancel file, whose path the bridge receives, so a
		// cancellation during the blocking app.Run call is visible to the bridge; IO errors there
		// are ignored.
		using var registration = cancellation.Register(() => { try { File.WriteAllText(cancelPath, ""); } catch (IOException) { } });
		string result;
		try
		{
				cancellation.ThrowIfCancellationRequested();
				// An empty input is sent as an empty path instead of a file.
				result = Convert.ToString(app.Run(Module + function, drawing, input.Length > 0 ? inputPath : "",
					outputPath, cancelPath)) ?? "";
			cancellation.ThrowIfCancellationRequested();
			// Any reply other than exactly OK fails; replies mentioning AmbiguousMetadata get
			// their own code.
			if (result != "OK") throw new PlanException(result.Contains("AmbiguousMetadata", StringComparison.Ordinal) ? "AmbiguousMetadata" : "BridgeFailed", result);
			using var document = JsonDocument.Parse(File.ReadAllText(outputPath));
			// Clone lets the element outlive the disposed document.
			return document.RootElement.Clone();
		}
		catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidCastException)
		{
			throw new PlanException("BridgeFailed", ex.Message);
		}
		finally
		{
				// Cleanup runs on success, failure and cancellation; the directory is removed only
				// if nothing else remains in it.
				CloseNativeProgress();
				foreach (var temp in new[] { inputPath, outputPath, cancelPath })
					if (File.Exists(temp)) File.Delete(temp);
				if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
			}
	}

	private void CloseNativeProgress()
	{
		object? frame = null;
		try
		{
			if (app != null)
			{
				frame = app.Frame;
				((dynamic)frame!).CloseProgressBox();
			}
		}
		catch (System.Runtime.InteropServices.COMException) { }
		finally
		{
			// The frame is released even when closing the progress box threw.
			if (frame != null  && System.Runtime.InteropServices.Marshal.IsComObject(frame))
				System.Runtime.InteropServices.Marshal.ReleaseComObject(frame);
		}
	}

	private static string NativeHash(JsonElement payload)
	{
		var root = JsonNode.Parse(payload.GetRawText())!;
		// Dropping Sure from every Yollar entry means two payloads that differ only in that field
		// produce the same hash.
		foreach (var contour in root["Yollar"]!.AsArray()) contour!.AsObject().Remove("Sure");
		return "geometry-v1:" + Hash(root.ToJsonString());
	}

	private static string Hash(string text) =>
		Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

	private static string FileHash(string file)
	{
		// Blank paths give an empty hash instead of throwing.
		if (string.IsNullOrWhiteSpace(file)) return "";
		// Sharing read, write and delete lets the file be hashed while another process holds it
		// open.
		using var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
			FileShare.ReadWrite | FileShare.Delete);
		return Convert.ToHexString(SHA256.HashData(stream));
	}

	private static string TryDrawingHash(string file)
	{
		// Low HResult words 32 and 33 are Windows sharing and lock violations; those yield an
		// empty hash, while other IO errors propagate.
		try { return FileHash(file); }
		catch (IOException ex) when ((ex.HResult & 0xffff) is 32 or 33) { return ""; }
	}

	private static PointMm Point(JsonElement value) => new(
		value.GetProperty("X").GetDouble(), value.GetProperty("Y").GetDouble());
}
