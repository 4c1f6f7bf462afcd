/*
 * Defines a disposable session contract whose asynchronous methods connect, open a source
 * snapshot, inspect a context, build and reorder a session document, and generate native output. A
 * document returned by PrepareAsync fits OrderToolsAsync and then GenerateAsync.
 */
namespace RenneRex.AlphaCam {
    public interface IAlphaCamSession : System.IDisposable {
        System.Threading.Tasks.Task<string> ConnectAsync(System.Threading.CancellationToken cancellation = default);
        System.Threading.Tasks.Task OpenSourceAsync(RenneRex.Core.SourceSnapshot source, System.Threading.CancellationToken cancellation = default);
        System.Threading.Tasks.Task<CamContext> InspectAsync(System.Threading.CancellationToken cancellation = default);
        /// <summary>
        /// Progress and cancellation are required here and in later methods, while the first three
        /// methods default their token.
        /// </summary>
        System.Threading.Tasks.Task<RenneRex.Core.SessionDocument> PrepareAsync(RenneRex.Core.SourceSnapshot source, RenneRex.Core.UserSettings settings, System.IProgress<string> progress, System.Threading.CancellationToken cancellation);
        System.Threading.Tasks.Task<RenneRex.Core.SessionDocument> OrderToolsAsync(RenneRex.Core.SessionDocument document, RenneRex.Core.UserSettings settings, System.IProgress<string> progress, System.Threading.CancellationToken cancellation);
        /// <summary>
        /// ncExtension defaults to ".nc"; expectedContext takes the same type that InspectAsync
        /// returns.
        /// </summary>
        System.Threading.Tasks.Task<NativeGenerationResult> GenerateAsync(RenneRex.Core.SessionDocument document, string stagingDirectory, CamContext expectedContext, System.IProgress<string> progress, System.Threading.CancellationToken cancellation, string ncExtension = ".nc");
    }
}
