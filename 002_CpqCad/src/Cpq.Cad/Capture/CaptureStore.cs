/*
 * A static facade with the same short name in this namespace, where each member forwards straight
 * to the core capture store. `Load` maps onto `LoadReal`, and `RootDir`, the path helpers, the
 * library calls, `FindByMasterPath` and `Clear` pass through unchanged. A null from `Load` means
 * nothing is saved, which `CaptureForm` then replaces with an empty graph.
 */
using Cpq.Core.Capture;

namespace Cpq.Cad;

/// <summary>Wrapper around Cpq.Core.Capture.CaptureStore — paths + load.</summary>
public static class CaptureStore
{
    public static string RootDir => Cpq.Core.Capture.CaptureStore.RootDir;

    /// <summary>
    /// `CaptureForm` shows this path in its status bar after saves and on load.
    /// </summary>
    public static string PathFor(string projectId) => Cpq.Core.Capture.CaptureStore.PathFor(projectId);

    public static string LibraryPathFor(string projectId) => Cpq.Core.Capture.CaptureStore.LibraryPathFor(projectId);

    /// <summary>Returns the saved real graph.</summary>
    public static CaptureGraph? Load(string projectId) =>
        Cpq.Core.Capture.CaptureStore.LoadReal(projectId);

    /// <summary>Library of all captured models for the project.</summary>
    public static CaptureLibrary LoadLibrary(string projectId) =>
        Cpq.Core.Capture.CaptureStore.LoadLibrary(projectId);

    public static void Save(CaptureGraph graph) => Cpq.Core.Capture.CaptureStore.Save(graph);

    public static void SaveLibrary(CaptureLibrary library) => Cpq.Core.Capture.CaptureStore.SaveLibrary(library);

    public static CaptureGraph? FindByMasterPath(CaptureLibrary library, string masterPath) =>
        Cpq.Core.Capture.CaptureStore.FindByMasterPath(library, masterPath);

    public static void Clear(string projectId) => Cpq.Core.Capture.CaptureStore.Clear(projectId);
}
