using RenneRex.Core;
namespace RenneRex.AlphaCam;

public sealed partial class RenneRexSession : IAlphaCamSession, IDisposable
{
	/// <summary>
	/// Makes the job's working file the session drawing. It reuses the active drawing when its path
	/// matches, and otherwise opens the file. It throws CamDrawingUnsaved rather than discard
	/// unsaved geometry or toolpaths, and WrongDrawing if another file comes up.
	/// </summary>
	private void ShowWorkingDrawing()
	{
		object? activeDrawing = app.ActiveDrawing;
		try
		{
			dynamic active = activeDrawing!;
			if (SameFile(System.Convert.ToString(active.FullName) ?? "", workingFile))
			{
				ReleaseDrawing();
				drawing = activeDrawing;
				// Ownership passes to drawing, so clearing this stops the finally block from
				// releasing it.
				activeDrawing = null;
				return;
			}
			// A modified drawing with no geometry or toolpaths has nothing to lose, so it may
			// still be replaced.
			if ((bool)active.Modified)
			{
				object? geometries = null;
				object? toolPaths = null;
				try
				{
					geometries = active.Geometries;
					toolPaths = active.ToolPaths;
					if (Convert.ToInt32(((dynamic)geometries!).Count) > 0 || Convert.ToInt32(((dynamic)toolPaths!).Count) > 0)
						throw new PlanException("CamDrawingUnsaved");
				}
				finally
				{
					if (geometries != null && System.Runtime.InteropServices.Marshal.IsComObject(geometries)) System.Runtime.InteropServices.Marshal.ReleaseComObject(geometries);
					if (toolPaths != null && System.Runtime.InteropServices.Marshal.IsComObject(toolPaths)) System.Runtime.InteropServices.Marshal.ReleaseComObject(toolPaths);
				}
			}
			ReleaseDrawing();
			drawing = app.OpenDrawing(workingFile);
			// A null result or a different path counts as failure.
			if (drawing is null || !SameFile(System.Convert.ToString(drawing.FullName) ?? "", workingFile))
				throw new PlanException("WrongDrawing");
		}
		finally
		{
			if (activeDrawing != null && System.Runtime.InteropServices.Marshal.IsComObject(activeDrawing))
				System.Runtime.InteropServices.Marshal.ReleaseComObject(activeDrawing);
		}
	}
}
