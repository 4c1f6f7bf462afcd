/*
 * Reorders tools, reads the post's timing parameters and measures CAM times for a session
 * document, each time returning a new document built with `with`. Each public method first rejects
 * demo documents and documents without a source, verifies the source and connects, then does its
 * CAM work inside `Invoke`. The methods share the session fields `workingFile`, `drawing` and
 * `payload`, so each one sets `workingFile` or reloads the working drawing before using them. The
 * timing methods open the baseline in a temporary drawing and, in `finally`, run `Module+"Bitir"`
 * and release it, so the working drawing is open again afterwards.
 */
using RenneRex.Core;
using System.Runtime.InteropServices;
using System.Text.Json;
namespace RenneRex.AlphaCam;
public sealed partial class RenneRexSession : IAlphaCamSession,IDisposable
{
 /// <summary>
 /// Returns the document unchanged when tool ordering is off, and throws when no rules are set.
 /// </summary>
 public async Task<SessionDocument> OrderToolsAsync(SessionDocument document,UserSettings settings,IProgress<string>? progress,CancellationToken cancellation)
 {
  if(!settings.ToolOrderingEnabled)return document;
  if(document.IsDemo|| document.Source==null)throw new PlanException("ArdRequired");
  IReadOnlyList<ToolRule> rules=settings.ToolOrder;if(rules==null||rules.Count<=0)throw new PlanException("ToolRulesRequired");
  // Only Name, Number, Offset and Rank feed the hash, sorted by Rank, so the same rules in another
  // list order hash the same unless two share a Rank.
  string signature=Hash(JsonSerializer.Serialize(rules.OrderBy(t=>t.Rank).Select(t=>new{t.Name,t.Number,t.Offset,t.Rank}),DocumentStore.Json));
  await document.Source.VerifySourceAsync(cancellation);await ConnectAsync(cancellation);
  return await Invoke(()=>
  {
   workingFile=document.Source.WorkingPath;EnsureBridge();
   progress?.Report("ReopeningWorkingDrawing");ReloadWorkingDrawing();
   // The working drawing is reloaded before this check, so a call skipped by a matching signature
   // still leaves it reopened.
   if(document.ToolOrderSignature==signature)return document;
   ShowWorkingDrawing();BringCamForward();
   progress?.Report("OrderingTools");
   Run("TakimSirala",JsonSerializer.Serialize(new{Takimlar=settings.ToolOrder.OrderBy(t=>t.Rank)},DocumentStore.Json),cancellation);
   // Checked before `SaveAs`, so a cancelled ordering is never written to `workingFile`.
   cancellation.ThrowIfCancellationRequested();
   drawing!.SaveAs(workingFile);drawing.Redraw();
   payload=Run("VerileriAktar","",cancellation);
   SessionDocument ordered=Map(payload,document.Source);
   CapturePreparedSnapshot();
   // Ordering may move paths but must not add, drop or change them. With before {(A,T1,F):2}, an
   // after holding one such path gives count 1, not 2, and throws. Comparing dictionary sizes
   // catches keys that appear only in `after`.
   Dictionary<(string,string,string),int> before=document.Paths.GroupBy(p=>(p.PlacementId,p.ToolIdentity,p.MachiningFingerprint)).ToDictionary(g=>g.Key,g=>g.Count());
   Dictionary<(string,string,string),int> after=ordered.Paths.GroupBy(p=>(p.PlacementId,p.ToolIdentity,p.MachiningFingerprint)).ToDictionary(g=>g.Key,g=>g.Count());
   if(before.Count!=after.Count||before.Any(p=>after.GetValueOrDefault(p.Key)!=p.Value))throw new PlanException("NativeVerificationFailed");
   // `OriginalPaths` keeps the first pre-ordering paths across repeated orderings. The timing
   // fields are copied from the input onto the mapped result.
   SessionDocument verified=ordered with{OriginalPaths=document.OriginalPaths??document.Paths,Original=document.Original,NativeDocumentToken=NativeHash(payload),ToolOrderSignature=signature,
    TimingBaselinePath=document.TimingBaselinePath,TimingBaselineSha256=document.TimingBaselineSha256,
    TimingParameters=document.TimingParameters,TimingPostPath=document.TimingPostPath,TimingPostSha256=document.TimingPostSha256};
   return SizingRecognition.Apply(verified,settings.SizingTools);
  },cancellation);
 }
 /// <summary>
 /// Reads the post file name, its hash, both rapid speeds and the tool change time through
 /// `dynamic`. The `PostConfigure` COM object is released in `finally`, even when a read throws.
 /// </summary>
 CamTimingParameters ReadTimingParameters()
 {
  object postObject=app!.PostConfigure;
  try
  {
   dynamic post=postObject;
   string file=Convert.ToString(app.PostFileName)??"";
   return new CamTimingParameters(file,FileHash(file),(double)post.RapidXYSpeed,(double)post.RapidZSpeed,(double)post.ToolChangeTime);
  }
  finally{if(Marshal.IsComObject(postObject))Marshal.ReleaseComObject(postObject);}
 }
 public async Task<SessionDocument> ReadTimingModelAsync(SessionDocument document,CamContext selected,CancellationToken cancellation=default)
 {
  if(document.Source==null||document.IsDemo)throw new PlanException("ArdRequired");
  await document.Source.VerifySourceAsync(cancellation);await ConnectAsync(cancellation);
  return await Invoke(()=>
  {
   UseSelectedPost(selected);
   CamTimingParameters parameters=ReadTimingParameters();
   // If parameters, post path and post hash all equal the stored values, no measurement is needed.
   if(document.TimingParameters==parameters&&document.TimingPostPath==selected.ActivePost&&document.TimingPostSha256==selected.PostSha256)return document;
   if(!File.Exists(document.TimingBaselinePath)||FileHash(document.TimingBaselinePath)!=document.TimingBaselineSha256)throw new PlanException("RefreshEngineData");
   EnsureBridge();workingFile=document.Source.WorkingPath;
   ToolPathRecord[] baseline;
   try
   {
    // The baseline is opened in a temporary drawing so its times come from the pre-optimization
    // layout.
    ReleaseDrawing();
    drawing=app!.OpenTempDrawing(document.TimingBaselinePath);
    baseline=ReadBaselineTimes(document.OriginalPaths??document.Paths,Run("SureleriAktar","",cancellation));
    // Rechecked after reading, so a post file edited during the read is rejected.
    if(FileHash(selected.ActivePost)!=selected.PostSha256)throw new PlanException("PostChanged");
   }
   // The baseline drawing is finished and the working drawing opened again, as after measuring.
   finally{app!.Run(Module+"Bitir");ReleaseDrawing();ReloadWorkingDrawing();}
   // `AppliedTimes` is cleared because earlier measurements were taken under other timing
   // parameters.
   return document with{OriginalPaths=baseline,TimingParameters=parameters,AppliedTimes=null,TimingPostPath=selected.ActivePost,
    TimingPostSha256=selected.PostSha256};
  },cancellation);
 }
 public async Task<SessionDocument> CompareNativeTimesAsync(SessionDocument document,CamContext selected,IProgress<string>? progress,CancellationToken cancellation=default)
 {
  if(document.Source==null||document.IsDemo)throw new PlanException("ArdRequired");
  if(!File.Exists(document.TimingBaselinePath)||FileHash(document.TimingBaselinePath)!=document.TimingBaselineSha256)
   throw new PlanException("RefreshEngineData");
  PlanValidator.Validate(document.Paths,document.Selection);
  await document.Source.VerifySourceAsync(cancellation);await ConnectAsync(cancellation);
  return await Invoke(()=>
  {
   // The prepared drawing is reused only when the path, file hash, payload object and native token
   // all still match. Otherwise `ValidatePrepared` checks the document again.
   if(preparedFileHash.Length>0&&preparedFilePath==document.Source.WorkingPath
    &&preparedFileHash==TryDrawingHash(preparedFilePath)
    &&payload.ValueKind==JsonValueKind.Object&&NativeHash(payload)==document.NativeDocumentToken)
   {
    EnsureBridge();workingFile=preparedFilePath;ReloadWorkingDrawing();
   }
   else ValidatePrepared(document,cancellation);
   ShowWorkingDrawing();BringCamForward();UseSelectedPost(selected);
   // Both values are kept so the working copy can be checked and the optimized payload restored in
   // `finally`.
   JsonElement optimized=payload;string hashBeforeMeasurement=TryDrawingHash(workingFile);
   IReadOnlyDictionary<string,double?>? appliedTimes=null;
   IReadOnlyList<ToolPathRecord> baseline=document.OriginalPaths??document.Paths;
   ToolPathRecord[]? nativeOriginalTimes=null;
   try
   {
    progress?.Report("MeasuringOptimizedCam");
    Apply(document,cancellation);
    appliedTimes=VerifyApplied(document,Run("VerileriAktar","",cancellation));
    // When the post is the one the baseline was timed with, the stored baseline times are reused
    // instead of measuring the original again.
    if(document.TimingPostPath==selected.ActivePost&&document.TimingPostSha256==selected.PostSha256)
     nativeOriginalTimes=baseline.ToArray();
    else
    {
     progress?.Report("MeasuringOriginalCam");
     ReleaseDrawing();drawing=app!.OpenTempDrawing(document.TimingBaselinePath);
     UseSelectedPost(selected);
     JsonElement originalTimings=Run("SureleriAktar","",cancellation);
     nativeOriginalTimes=ReadBaselineTimes(baseline,originalTimings);
    }
    if(FileHash(selected.ActivePost)!=selected.PostSha256)throw new PlanException("PostChanged");
   }
   finally
   {
    app!.Run(Module+"Bitir");ReleaseDrawing();
    workingFile=document.Source.WorkingPath;
    // Measuring must leave the working file unchanged. When no hash could be taken (empty string),
    // the exported payload is compared with the optimized one instead.
    if(hashBeforeMeasurement.Length>0&&FileHash(workingFile)!=hashBeforeMeasurement)throw new PlanException("WorkingCopyChanged");
    ReloadWorkingDrawing();UseSelectedPost(selected);payload=optimized;
    if(hashBeforeMeasurement.Length==0)
    {
     // `CancellationToken.None` keeps this restore check from being cut short by the caller's
     // cancellation.
     JsonElement restored=Run("VerileriAktar","",CancellationToken.None);
     if(NativeHash(restored)!=NativeHash(optimized))throw new PlanException("WorkingCopyChanged");
     payload=restored;
    }
   }
   // `Published` is reset because the document now carries new measured times.
   return document with{OriginalPaths=nativeOriginalTimes,AppliedTimes=appliedTimes,Published=false,NativeDocumentToken=NativeHash(payload),
    TimingPostPath=selected.ActivePost,TimingPostSha256=selected.PostSha256};
  },cancellation);
 }
 /// <summary>
 /// Row i must describe expected path i: the same index, the name before '|' and the number after
 /// it. For example, "Mill|3" needs Takim "Mill" and TakimNo 3.
 /// </summary>
 static ToolPathRecord[] ReadBaselineTimes(IReadOnlyList<ToolPathRecord> expected,JsonElement timings)
 {
  JsonElement[] rows=timings.GetProperty("Yollar").EnumerateArray().ToArray();
  if(timings.GetProperty("YolSayisi").GetInt32()!=expected.Count||rows.Length!=expected.Count)throw new PlanException("NativeVerificationFailed");
  return expected.Select((path,index)=>
  {
   JsonElement row=rows[index];string[] identity=path.ToolIdentity.Split('|');
   if(row.GetProperty("Indeks").GetInt32()!=index||row.GetProperty("Takim").GetString()!=identity[0]
    ||row.GetProperty("TakimNo").GetInt32()!=int.Parse(identity[1]))throw new PlanException("NativeVerificationFailed");
   JsonElement seconds=row.GetProperty("AlphaCamSaniye");
   // A null time becomes a null `NativeSeconds`. NaN, infinite and negative times are rejected.
   double? actual=seconds.ValueKind==JsonValueKind.Null?null:seconds.GetDouble();
   if(actual.HasValue&&(!double.IsFinite(actual.Value)||actual.Value<0))throw new PlanException("InvalidTiming");
   return path with{NativeSeconds=actual};
  }).ToArray();
 }
}
