using System.Runtime.InteropServices;

namespace Cpq.SolidWorks.Addin
{
    /// <summary>Команды надстройки, которые SOLIDWORKS вызывает по имени (AddCommandItem2 / EnableAlways).</summary>
    [ComVisible(true)]
    public interface ICpqSwCommands
    {
        void OnExport();
        void OnViewer();
        void OnCapture();
        void OnProject();
        void OnApply();
        void OnQueue();
        void OnApplyFile();
        void OnData();
        int EnableAlways();
    }
}
