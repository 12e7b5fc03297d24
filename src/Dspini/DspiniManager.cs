namespace GALVETIX.Audio.Dspini
{
    /// <summary>Обертка нативного набора DSPINI.</summary>
    /// <remarks>
    /// Загружает в память DSPINI-библиотеки с
    /// соответствующей для текущего процесса архитектурой.
    /// </remarks>
    internal class DspiniManager
    {
        /// <summary>Блокировка доступа.</summary>
        private static object m_syncRoot;

        /// <summary>
        /// Runs once, on first use of the class, loading the three native libraries before any
        /// P/Invoke into them.
        /// </summary>
        static DspiniManager()
        {
            m_syncRoot = new object();

            AudioHelper.LoadProcessorRelativeLibrary("res1033.dll");
            AudioHelper.LoadProcessorRelativeLibrary("agc.dll");
            AudioHelper.LoadProcessorRelativeLibrary("ncse.dll");
        }

        /// <summary>
        /// Empty by design: calling it just triggers the static constructor.
        /// </summary>
        public static void Initialize()
        {
        }

        /// <summary>Объект синхронизации.</summary>
        public static object SyncRoot { get { return m_syncRoot; } }
    }
}
