/*
 * Immutable records holding the CAM drawing context and the files and times from native
 * generation.
 */
namespace RenneRex.AlphaCam;
public sealed record CamContext(string DrawingIdentity, string WorkingFile,string ActivePost,bool IsBusy,
    string PostSha256="");
public sealed record NativeGenerationResult(IReadOnlyList<string> Files,
    IReadOnlyDictionary<string,double?> Times);
