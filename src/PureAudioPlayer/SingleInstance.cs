using System.Threading;

namespace PureAudioPlayer
{
    /// <summary>
    /// Определение: одно или несколько приложений запущено
    /// </summary>
    // ReSharper disable once InconsistentNaming
    public class SingleInstance
    {
        /// <summary>
        /// Mutex, для всего приложения
        /// </summary>
        public static Mutex Mutex;

        /// <summary>
        /// Один 
        /// </summary>
        public static bool IsSingle(string name)
        {
            bool createdMutex;
            // The "Global\" prefix shares the name across all sessions; createdMutex is false when
            // the name already exists. The static field keeps the handle open.
            Mutex = new Mutex(true, @"Global\" + name, out createdMutex);

            return createdMutex;
        }
    }
}
