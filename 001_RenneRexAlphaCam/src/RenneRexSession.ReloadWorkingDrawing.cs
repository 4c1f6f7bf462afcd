/*
 * Replaces the CAM application's active drawing with the working file. It checks that the file
 * exists and is not empty, and refuses to drop a different modified drawing that still holds
 * geometry or tool paths. It then releases the COM references, starts a new drawing and opens the
 * working file, checking that the opened path matches before bringing the CAM window forward.
 */
#nullable disable

using System.Runtime.InteropServices;
using RenneRex.Core;

namespace RenneRex.AlphaCam;

public sealed partial class RenneRexSession : IAlphaCamSession, IDisposable
{
    private void ReloadWorkingDrawing()
    {
        // A missing or zero-length file throws before any CAM state is touched.
        if (!File.Exists(workingFile) || new FileInfo(workingFile).Length == 0L)
        {
            throw new PlanException("WrongDrawing");
        }
        dynamic activeDrawing = app.ActiveDrawing;
        try
        {
            // A modified drawing with no geometries or tool paths is still discarded, and so is
            // any drawing that is the working file itself.
            if (!SameFile(Convert.ToString(activeDrawing.FullName) ?? "", workingFile) && (bool)activeDrawing.Modified)
            {
                dynamic geometries = null;
                dynamic toolPaths = null;
                try
                {
                    geometries = activeDrawing.Geometries;
                    toolPaths = activeDrawing.ToolPaths;
                    if (Convert.ToInt32(geometries.Count) > 0 || Convert.ToInt32(toolPaths.Count) > 0)
                    {
                        throw new PlanException("CamDrawingUnsaved");
                    }
                }
                finally
                {
                    // These releases run even when CamDrawingUnsaved is thrown.
                    if (geometries != null && Marshal.IsComObject(geometries))
                    {
                        Marshal.ReleaseComObject(geometries);
                    }
                    if (toolPaths != null && Marshal.IsComObject(toolPaths))
                    {
                        Marshal.ReleaseComObject(toolPaths);
                    }
                }
            }
            ReleaseDrawing();
            if (Marshal.IsComObject(activeDrawing))
            {
                Marshal.ReleaseComObject(activeDrawing);
            }
            // Clearing the reference keeps the outer finally from releasing it a second time.
            activeDrawing = null;
            app.New();
            drawing = app.OpenDrawing(workingFile);
            // A null result or a different path throws, with the field still holding whatever was
            // returned.
            if (drawing == null || !SameFile(Convert.ToString(drawing.FullName) ?? "", workingFile))
            {
                throw new PlanException("WrongDrawing");
            }
            BringCamForward();
        }
        finally
        {
            if (activeDrawing != null && Marshal.IsComObject(activeDrawing))
            {
                Marshal.ReleaseComObject(activeDrawing);
            }
        }
    }
}
