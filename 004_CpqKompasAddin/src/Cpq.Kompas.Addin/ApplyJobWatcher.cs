using System.IO;
using Cpq.Core.Generate;

namespace Cpq.Kompas.Addin
{
    /// <summary>
    /// Очередь CAD без кнопки: пока библиотека загружена, раз в несколько секунд берёт одно задание
    /// текущего проекта из ApplyJobIO.PendingDir (в потоке КОМПАС-3D, через его цикл сообщений).
    /// </summary>
    internal static class ApplyJobWatcher
    {
        private static System.Windows.Forms.Timer _timer;
        private static bool _busy;

        public static void Start()
        {
            if (_timer != null)
                return;
            _timer = new System.Windows.Forms.Timer { Interval = 2000 };
            _timer.Tick += (_, _) => Poll();
            _timer.Start();
        }

        public static void Stop()
        {
            _timer?.Stop();
            _timer?.Dispose();
            _timer = null;
        }

        private static void Poll()
        {
            if (_busy || Directory.GetFiles(ApplyJobIO.PendingDir, "*.apply.json").Length == 0)
                return;
            _busy = true;
            try
            {
                KompasApplyCommands.ProcessPendingJobsSilent();
            }
            finally
            {
                _busy = false;
            }
        }
    }
}
