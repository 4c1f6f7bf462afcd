/*
 * Produces a native drawing and its NC output in a staging folder for a session document, after
 * checking the document, its source and the CAM connection. Inside the Invoke callback it reloads
 * the prepared working drawing, checks the active post by path and SHA-256 hash before and after
 * output, applies the document, writes NC and reads baseline times for the selected paths. It
 * shares session state (workingFile, preparedFilePath, preparedFileHash, payload, app, drawing)
 * with the rest of the class.
 */
using System.Text.Json;

using RenneRex.Core;
namespace RenneRex.AlphaCam;
public sealed partial class RenneRexSession : IAlphaCamSession, IDisposable
{
    public async Task<NativeGenerationResult> GenerateAsync(SessionDocument document, string staging,
        CamContext expected, IProgress<string>? progress, CancellationToken cancellation,
        string ncExtension=".nc")
    {
        // The null-forgiving use of Source further down relies on this check.
        if (document.IsDemo || document.Source is null) throw new PlanException("DemoNoPublish");
        staging=Path.GetFullPath(staging);
        PlanValidator.Validate(document.Paths,document.Selection);
        await document.Source.VerifySourceAsync(cancellation);
        await ConnectAsync(cancellation);

        return await Invoke(()=>
        {
            // Compared before workingFile is replaced with the prepared file below.
            if(expected.WorkingFile!=workingFile)throw new PlanException("WrongDrawing");
            progress?.Report("PreparingNc");
            if(!HasPreparedSnapshot(document))throw new PlanException("WorkingCopyChanged");
            EnsureBridge();

            workingFile=preparedFilePath;
            ReloadWorkingDrawing();
            ShowWorkingDrawing();
            BringCamForward();
            if(app is null||drawing is null)throw new PlanException("CamDisconnected");
            UseSelectedPost(expected);
            string postPath=Convert.ToString(app.PostFileName) ?? "";
            // The post is checked again after output, so a post that changes during generation is
            // rejected.
            if(!SameFile(postPath,expected.ActivePost)||
               FileHash(postPath)!=expected.PostSha256)throw new PlanException("PostChanged");

            Directory.CreateDirectory(staging);
            progress?.Report("Applying");
            Apply(document,cancellation);
            cancellation.ThrowIfCancellationRequested();

            string nativePath=Path.Combine(staging,Path.GetFileName(document.Source!.SourcePath));
            drawing.SaveAs(nativePath);

            string ncPath=Path.Combine(staging,"nc");
            Directory.CreateDirectory(ncPath);
            // The NC file takes the native file's base name plus TimeEstimate.Extension of the
            // requested extension, inside a "nc" subfolder.
            string outFile=Path.Combine(ncPath,Path.GetFileNameWithoutExtension(nativePath)+
                TimeEstimate.Extension(ncExtension));
            progress?.Report("GeneratingNc");
            cancellation.ThrowIfCancellationRequested();
            drawing.OutputNC(outFile,0,false);
            // Any nonzero status is treated as a failed output.
            if((int)drawing.OutputNCStatus!=0)throw new PlanException("NcFailed");
            cancellation.ThrowIfCancellationRequested();

            progress?.Report("VerifyingPostOutput");
            if(Convert.ToString(app.Run(Module+"SirayiDogrula",drawing))!="OK")
                throw new PlanException("PostChangedOrder");
            if(Convert.ToString(app.PostFileName)!=postPath||
               FileHash(postPath)!=expected.PostSha256)throw new PlanException("PostChanged");
            // Saves again after verification, overwriting the copy written before NC output.
            drawing.SaveAs(nativePath);

            // Every file under the nc folder, including subfolders, counts as output, and none may
            // be zero bytes long.
            string[] generatedParts=Directory.GetFiles(ncPath,"*",SearchOption.AllDirectories);
            if(generatedParts.Length==0||generatedParts.Any(f=>new FileInfo(f).Length==0))
                throw new PlanException("EmptyOutput");
            progress?.Report("ReadingNcTimes");
            var pathsById=document.Paths.ToDictionary(p=>p.Id);
            // Times follow selection order; an unknown id throws from the indexer, and duplicate
            // path ids throw in ToDictionary.
            var selectedPaths=document.Selection.Order.Select(id=>pathsById[id]).ToArray();
            var seconds=ReadBaselineTimes(selectedPaths,Run("SureleriAktar","",cancellation))
                .ToDictionary(p=>p.Id,p=>p.NativeSeconds);

            drawing.SaveAs(Path.Combine(staging,"parking.ard"));
            ReleaseDrawing();
            progress?.Report("NcReadyForReview");
            // The native file comes first, followed by the NC parts.
            return new NativeGenerationResult([nativePath,..generatedParts],seconds);
        },cancellation);
    }
    /// <summary>
    /// Valid only if a hash was recorded, paths match, the prepared file still hashes the same, and
    /// the payload hash equals the document's token.
    /// </summary>
    bool HasPreparedSnapshot(SessionDocument document)=>
        document.Source is not null && preparedFileHash.Length>0 &&
        SameFile(preparedWorkingPath,document.Source.WorkingPath) &&
        preparedFileHash==TryDrawingHash(preparedFilePath) &&
        payload.ValueKind==JsonValueKind.Object &&
        NativeHash(payload)==document.NativeDocumentToken;
}
