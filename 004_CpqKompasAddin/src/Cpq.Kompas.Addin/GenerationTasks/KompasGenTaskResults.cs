using Cpq.Core.GenerationTasks;

namespace Cpq.Kompas.Addin
{
    /// <summary>
    /// Типизированные stub-результаты для задач, не реализованных на KOMPAS:
    /// явный failed — без фейкового "ok".
    /// </summary>
    public static class KompasGenTaskResults
    {
        /// <summary>
        /// Ok is false and Status is "failed", so callers never mistake an unsupported type for
        /// success.
        /// </summary>
        public static TaskRunResult NotImplemented(string type) => new TaskRunResult
        {
            Ok = false,
            Status = "failed",
            Detail = "stub: " + type + " not implemented on KOMPAS-3D",
        };
    }
}
