/*
 * Keeps process-wide cached lists of audio output and input devices, each with a default device.
 * The lists are built through DirectSound on x86 and through NAudio's endpoint enumerator
 * elsewhere. They load lazily on first access under one shared lock and are rebuilt after
 * InitDevices, on an explicit refresh, or when the endpoint notification client reports a change.
 * RefreshDevices clears the affected cache and, after one second, asks the player and recorder
 * classes to refresh before raising DevicesChanged. The same architecture test picks which
 * wave-out and wave-in implementation CreatePlayer and CreateRecorder return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Management;
using GALVETIX.Lock;
using GALVETIX.Time;
using System.ComponentModel;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;


namespace GALVETIX.Audio
{
    /// <summary>
    /// Informace o audio zařízení.
    /// </summary>
    public class AudioDeviceInfo
    {
        /// <summary>
        /// Display name of the pseudo entry added for the system default endpoint in the NAudio
        /// path. Changing it affects only lists built afterwards.
        /// </summary>
        private static string m_defaultDeviceName = "Default Audio Device";

        private static EventHandler e_devicesChanged = null;

        /// <summary>
        /// Guards the cached lists, the defaults and the refresh stamps. Every lock on it goes
        /// through LockManager with a one-second timeout.
        /// </summary>
        private static object m_syncRoot = new object();
        private static bool m_initialized = false;

        /// <summary>
        /// Renewed by each RefreshDevices call that touches players. Its delayed task refreshes
        /// only if the stamp is still unchanged, so a burst of calls within one second reloads
        /// once.
        /// </summary>
        private static DateTimeEx m_refreshLastTimePlayer = DateTimeEx.Now;
        private static AudioDeviceInfo m_defaultPlayer = null;
        /// <summary>
        /// Null means not yet loaded or cleared by RefreshDevices; readers then rebuild it under
        /// the lock.
        /// </summary>
        private static List<AudioDeviceInfo> m_players = null;

        private static DateTimeEx m_refreshLastTimeRecorder = DateTimeEx.Now;
        private static AudioDeviceInfo m_defaultRecorder = null;
        private static List<AudioDeviceInfo> m_recorders = null;

        /// <summary>
        /// Created on the first NAudio load and dropped by uninitializeDeviceManager.
        /// m_deviceNotification is registered with it to receive endpoint changes.
        /// </summary>
        private static MMDeviceEnumerator m_devicesManager = null;
        private static IMMNotificationClient m_deviceNotification = null;

        /// <summary>
        /// Zero-based position among concrete devices in enumeration order. -1 marks an entry
        /// without a concrete device: an empty DirectSound GUID or the NAudio default pseudo entry.
        /// </summary>
        private int m_deviceId;
        private Guid m_deviceGuid;
        private string m_deviceUid = string.Empty;
        private string m_name;
        /// <summary>
        /// Name as first reported. m_name may later gain a " (2)"-style suffix when duplicates are
        /// numbered.
        /// </summary>
        private string m_nameOrig;
        private bool m_isValid = true;
        private AudioDeviceType m_deviceType;

        /// <summary>
        /// Konstruktor.
        /// </summary>        
        internal AudioDeviceInfo(AudioDeviceType deviceType, int deviceId, Guid deviceGuid, string deviceUid, string name)
        {
            m_deviceType = deviceType;
            m_deviceId = deviceId;
            m_deviceGuid = deviceGuid;
            m_deviceUid = deviceUid;
            m_name = name;
            m_nameOrig = name;
        }

        /// <summary>
        /// ID zařízení.
        /// </summary>
        internal int DeviceId
        {
            get { return m_deviceId; }
        }

        /// <summary>
        /// GUID zařízení.
        /// </summary>
        public Guid DeviceGuid
        {
            get { return m_deviceGuid; }
        }

        /// <summary>
        /// Unikátní identifikátor zařízení.
        /// </summary>
        internal string DeviceUid
        {
            get { return m_deviceUid; }
        }

        /// <summary>
        /// Název zařízení.
        /// </summary>
        public string Name
        {
            get { return m_name; }
            // The private setter lets the refresh routines append duplicate-number suffixes.
            private set { m_name = value; }
        }

        /// <summary>
        /// Originální název zařízení.
        /// </summary>
        public string NameOrig
        {
            get { return m_nameOrig; }
        }

        /// <summary>
        /// True, pokud je zařízení platné.
        /// </summary>
        public bool IsValid
        {
            get { return m_isValid; }
            set { m_isValid = value; }
        }

        /// <summary>
        /// Typ zařízení.
        /// </summary>
        public AudioDeviceType DeviceType
        {
            get { return m_deviceType; }
        }

        /// <summary>
        /// Název defaultního audio zařízení.
        /// </summary>
        public static string DefaultDeviceName
        {
            get { return m_defaultDeviceName; }
            set { m_defaultDeviceName = value; }
        }

        /// <summary>
        /// Handlers run from the continuation of RefreshDevices' delayed task, after the player and
        /// recorder refresh.
        /// </summary>
        public static event EventHandler DevicesChanged
        {
            add { e_devicesChanged += value; }
            remove { e_devicesChanged -= value; }
        }

        /// <summary>
        /// Invoked with a null sender. An exception from a handler is logged rather than reaching
        /// the refresh task, and handlers after it in the invocation list are not called.
        /// </summary>
        private static void OnDevicesChanged(EventArgs e)
        {
            try {
                e_devicesChanged?.Invoke(null, e);
            }
            catch (Exception ex) {
                AudioLogger.WriteLog(ex);
            }
        }

        /// <summary>
        /// Inicializuje informace o zařízeních. Volá se na úrovni aplikace.
        /// </summary>
        public static void InitDevices()
        {
            // The flag makes repeated calls no-ops. Each list loads here only if lazy access has
            // not already loaded it.
            if (m_initialized == false) {
                m_initialized = true;
                AudioHelper.Unlock();

                DvsiDongle.DvsiDongleManager.Initialize();

                if (m_players == null) {
                    RefreshPlayers();
                }
                if (m_recorders == null) {
                    RefreshRecorders();
                }

                try
                {
                    // An Ambe encoder and decoder are each created and disposed once. Any
                    // exception is ignored, so initialization finishes regardless.
                    AudioCodecInfo.Ambe.GetEncoder().Dispose();
                }
                catch { }

                try
                {
                    AudioCodecInfo.Ambe.GetDecoder().Dispose();
                }
                catch { }
            }
        }

        /// <summary>
        /// Obnoví informace o přehrávačích a záznamnících.
        /// </summary>
        public static void RefreshDevices(DataFlow flow = DataFlow.All)
        {
            DateTimeEx oldRefreshLastTimePlayer;
            DateTimeEx oldRefreshLastTimeRecorder;
            // Clearing happens under the lock, so readers see either the old lists or null and
            // then reload lazily. The new stamps are copied into the locals the delayed task
            // compares against.
            using (LockManager.LockItem item = LockManager.Lock(m_syncRoot, new TimeSpan(0, 0, 1), "AudioDeviceInfo.SyncRoot")) {
                AudioLogger.WriteLog(AudioLogSeverity.Information, "Refresh audio devices");
                oldRefreshLastTimePlayer = m_refreshLastTimePlayer;
                oldRefreshLastTimeRecorder = m_refreshLastTimeRecorder;
                if (flow == DataFlow.All || flow == DataFlow.Render) {
                    m_defaultPlayer = null;
                    m_players = null;
                    m_refreshLastTimePlayer = DateTimeEx.Now;
                    oldRefreshLastTimePlayer = m_refreshLastTimePlayer;
                }
                if (flow == DataFlow.All || flow == DataFlow.Capture) {
                    m_defaultRecorder = null;
                    m_recorders = null;
                    m_refreshLastTimeRecorder = DateTimeEx.Now;
                    oldRefreshLastTimeRecorder = m_refreshLastTimeRecorder;
                }
            }

            // After one second, each requested flow is refreshed only if no later RefreshDevices
            // call replaced its stamp. Example: with calls at t=0 and t=0.5 s, the first task sees
            // a newer stamp and skips, and the second refreshes.
            System.Threading.Tasks.Task.Delay(1000).ContinueWith((a) => {
                try {
                    bool changed = false;
                    if (m_refreshLastTimePlayer == oldRefreshLastTimePlayer) {
                        if (flow == DataFlow.All || flow == DataFlow.Render)
                        {
                            AudioPlayer.RefreshPlayers();
                            AudioPlayer.RefreshDefaultPlayers();
                            changed = true;
                        }
                    }
                    if (m_refreshLastTimeRecorder == oldRefreshLastTimeRecorder) {
                        if (flow == DataFlow.All || flow == DataFlow.Capture)
                        {
                            AudioRecorder.RefreshRecorders();
                            AudioRecorder.RefreshDefaultRecorders();
                            changed = true;
                        }
                    }

                    // DevicesChanged is raised only when at least one flow was refreshed. If a
                    // refresh throws, the error is logged and no event is raised.
                    if (changed) {
                        OnDevicesChanged(EventArgs.Empty);
                    }
                }
                catch (Exception ex) {
                    AudioLogger.WriteLog(ex, "Refresh audio devices error");
                }
            });
        }


        #region Player

        public static DateTimeEx RefreshLastTimePlayer
        {
            get { return m_refreshLastTimePlayer; }
        }

        /// <summary>
        /// Obnoví informace o přehrávačích.
        /// </summary>
        public static void RefreshPlayers()
        {
            // Builds a fresh local list, then publishes a copy and the default together while
            // still holding the lock.
            using (LockManager.LockItem item = LockManager.Lock(m_syncRoot, new TimeSpan(0, 0, 1), "AudioDeviceInfo.SyncRoot")) {
                List<AudioDeviceInfo> players = new List<AudioDeviceInfo>();
                AudioDeviceInfo defaultPlayer = null;

                try
                {
                    if (AudioHelper.ProcessorArchitecture == ProcessorArchitecture.x86) {
                        loadDirectSoundPlayers(players, ref defaultPlayer);
                    }

                    else {
                        loadNAudioPlayers(players, ref defaultPlayer);
                    }

                    // Numbers duplicate names, comparing each entry from index 1 with every later
                    // one. If entries 1, 2 and 3 are all "Speakers", entries 2 and 3 become
                    // "Speakers (2)" and "Speakers (3)".
                    for (int i = 1; i < players.Count; i++)
                    {
                        string name = players[i].Name;
                        int count = 1;
                        for (int j = i + 1; j < players.Count; j++)
                        {
                            if (players[j].Name == name)
                            {
                                players[j].Name += string.Format(" ({0})", ++count);
                            }
                        }
                    }
                }
                catch (Exception ex) {
                    // A load failure is only logged. Whatever was collected is still sorted and
                    // cached, so the cache becomes non-null and is not reloaded until the next
                    // refresh.
                    AudioLogger.WriteLog(ex, "Refresh audio players error");
                }

                //setřídin podle názvu
                if (players.Count > 1) {
                    // Entries with a negative DeviceId sort first and the rest by
                    // culture-sensitive name comparison, so in the NAudio path the default pseudo
                    // entry leads the list.
                    players.Sort((x, y) =>
                    {
                        if (x.DeviceId < 0 && y.DeviceId >= 0) return -1;
                        if (y.DeviceId < 0 && x.DeviceId >= 0) return 1;

                        return x.Name.CompareTo(y.Name);
                    });
                }

                m_players = new List<AudioDeviceInfo>(players);
                m_defaultPlayer = defaultPlayer;

                StringBuilder result = new StringBuilder();
                result.AppendLine("Players:");
                foreach (AudioDeviceInfo player in players) {
                    result.AppendLine(player.Name);
                }
                // The default prints as empty when none was found.
                result.Append("Default player: " + defaultPlayer?.Name);
                AudioLogger.WriteLog(AudioLogSeverity.Information, result.ToString());
            }
        }

        /// <summary>
        /// The first device with a non-empty driver GUID gets ID 0 and becomes the default. A
        /// device with an empty GUID gets ID -1 and an empty Uid, and does not advance the counter.
        /// </summary>
        private static void loadDirectSoundPlayers(List<AudioDeviceInfo> players, ref AudioDeviceInfo defaultPlayer) {
            Microsoft.DirectX.DirectSound.DevicesCollection devices = new Microsoft.DirectX.DirectSound.DevicesCollection();

            int deviceId = 0;
            foreach (Microsoft.DirectX.DirectSound.DeviceInformation deviceInfo in devices) {

                AudioDeviceInfo device;
                if (deviceInfo.DriverGuid.Equals(new Guid())) {
                    device = new AudioDeviceInfo(AudioDeviceType.Output, -1, deviceInfo.DriverGuid, string.Empty, deviceInfo.Description);
                }
                else {
                    device = new AudioDeviceInfo(AudioDeviceType.Output, deviceId, deviceInfo.DriverGuid, deviceInfo.DriverGuid.ToString(), deviceInfo.Description);

                    if (deviceId == 0) {
                        defaultPlayer = device;
                    }

                    deviceId++;
                }

                players.Add(device);
            }
        }

        /// <summary>
        /// On any failure, the enumerator and its notification registration are recreated, the
        /// partial list is cleared and the load is retried once. A second failure propagates to
        /// RefreshPlayers, which logs it.
        /// </summary>
        private static void loadNAudioPlayers(List<AudioDeviceInfo> players, ref AudioDeviceInfo defaultPlayer) {
            initializeDeviceManager();
            try
            {
                loadNAudioPlayersEx(players, ref defaultPlayer);
            }
            catch {
                uninitializeDeviceManager();
                initializeDeviceManager();
                players.Clear();
                loadNAudioPlayersEx(players, ref defaultPlayer);
            }
        }

        private static void loadNAudioPlayersEx(List<AudioDeviceInfo> players, ref AudioDeviceInfo defaultPlayer) {
            int deviceId = 0;
            // Default endpoint for the multimedia role. When one exists, a pseudo entry named
            // DefaultDeviceName with ID -1 goes in first, and the real endpoint with the same ID
            // becomes defaultPlayer.
            MMDevice defaultDevice = m_devicesManager.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            if (defaultDevice != null) {
                players.Add(new AudioDeviceInfo(AudioDeviceType.Output, -1, Guid.Empty, string.Empty, DefaultDeviceName));
            }

            foreach (MMDevice device in m_devicesManager.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)) {
                AudioDeviceInfo deviceInfo = new AudioDeviceInfo(AudioDeviceType.Output, deviceId, device.ID, device.EndpointID, device.FriendlyName);

                if (defaultDevice?.ID == device.ID) {
                    defaultPlayer = deviceInfo;
                }

                deviceId++;
                players.Add(deviceInfo);
                // Each endpoint is disposed once its IDs and friendly name are copied into the new
                // entry.
                device.Dispose();
            }

            defaultDevice?.Dispose();
        }

        /// <summary>
        /// Vrátí defaultní výstupní zařízení.
        /// </summary>        
        public static AudioDeviceInfo DefaultPlayer
        {
            // Reads the field once without the lock, and only when it is null does it lock,
            // recheck and refresh. If a refresh finds no default, the field stays null and every
            // later read refreshes again.
            get {
                AudioDeviceInfo defaultPlayer = m_defaultPlayer;
                if (defaultPlayer == null) {
                    using (LockManager.LockItem item = LockManager.Lock(m_syncRoot, new TimeSpan(0, 0, 1), "AudioDeviceInfo.SyncRoot")) {
                        //doporučuje se double-check locking
                        if (m_defaultPlayer == null) {
                            RefreshPlayers();
                        }
                        defaultPlayer = m_defaultPlayer;
                    }
                }
                return defaultPlayer;
            }
        }

        /// <summary>
        /// Vrátí seznam všech výstupních zařízení.
        /// </summary>        
        public static List<AudioDeviceInfo> GetPlayers()
        {
            // Reading the field into a local means a concurrent clear cannot turn this call's
            // result into null. A new list is returned each time, so callers may change it without
            // touching the cache.
            List<AudioDeviceInfo> players = m_players;
            if (players == null) {
                using (LockManager.LockItem item = LockManager.Lock(m_syncRoot, new TimeSpan(0, 0, 1), "AudioDeviceInfo.SyncRoot")) {
                    //doporučuje se double-check locking
                    if (m_players == null) {
                        RefreshPlayers();
                    }
                    players = m_players;
                }
            }

            return new List<AudioDeviceInfo>(players);
        }

        public static AudioDeviceInfo FindPlayer(string name)
        {
            // An empty name yields the real default device, not the pseudo entry. Otherwise the
            // name is matched exactly and case-sensitively against the possibly suffixed Name,
            // giving null when nothing matches.
            if (string.IsNullOrEmpty(name)) {
                return DefaultPlayer;
            }

            foreach (AudioDeviceInfo device in GetPlayers()) {
                if (device.Name.Equals(name)) {
                    return device;
                }
            }
            return null;
        }

        public static AudioDeviceInfo FindPlayerWithDefault(string name)
        {
            // An empty name returns the first cached entry. After sorting, that is a negative-ID
            // entry if one exists, else the alphabetically first. Null is returned when the list
            // is empty.
            if (string.IsNullOrEmpty(name)) {
                List<AudioDeviceInfo> players = m_players;
                if (players == null) {
                    players = GetPlayers();
                }
                if (players.Count > 0) {
                    return players[0];
                }
                return null;
            }

            return FindPlayer(name);
        }

        #endregion

        #region Recorder

        /// <summary>
        /// Čas poslední obnovy informací o záznamnících.
        /// </summary>
        public static DateTimeEx RefreshLastTimeRecorder
        {
            get { return m_refreshLastTimeRecorder; }
        }

        /// <summary>
        /// Obnoví informace o záznamnících.
        /// </summary>
        public static void RefreshRecorders()
        {
            // Same flow as RefreshPlayers, but for capture devices.
            using (LockManager.LockItem item = LockManager.Lock(m_syncRoot, new TimeSpan(0, 0, 1), "AudioDeviceInfo.SyncRoot")) {
                List<AudioDeviceInfo> recorders = new List<AudioDeviceInfo>();
                AudioDeviceInfo defaultRecorder = null;

                try
                {
                    if (AudioHelper.ProcessorArchitecture == ProcessorArchitecture.x86) {
                        loadDirectSoundRecorders(recorders, ref defaultRecorder);
                    }
                    else {
                        loadNAudioRecorders(recorders, ref defaultRecorder);
                    }

                    // Here numbering starts at index 0, so the first entry is compared too. Names
                    // "Mic", "Mic", "Mic" become "Mic", "Mic (2)", "Mic (3)".
                    for (int i = 0; i < recorders.Count; i++)
                    {
                        string name = recorders[i].Name;
                        int count = 1;
                        for (int j = i + 1; j < recorders.Count; j++)
                        {
                            if (recorders[j].Name == name)
                            {
                                recorders[j].Name += string.Format(" ({0})", ++count);
                            }
                        }
                    }
                }
                catch (Exception ex) {
                    AudioLogger.WriteLog(ex, "Refresh audio recorders error");
                }


                //setřídin podle názvu
                if (recorders.Count > 1) {
                    recorders.Sort((x, y) => {
                        if (x.DeviceId < 0 && y.DeviceId >= 0) return -1;
                        if (y.DeviceId < 0 && x.DeviceId >= 0) return 1;

                        return x.Name.CompareTo(y.Name);
                    });
                }

                m_recorders = new List<AudioDeviceInfo>(recorders);
                m_defaultRecorder = defaultRecorder;

                StringBuilder result = new StringBuilder();
                result.AppendLine("Recorders:");
                foreach (AudioDeviceInfo recorder in recorders) {
                    result.AppendLine(recorder.Name);
                }
                result.Append("Default recorder: " + defaultRecorder?.Name);
                AudioLogger.WriteLog(AudioLogSeverity.Information, result.ToString());
            }
        }

        /// <summary>
        /// Same ID and default rules as loadDirectSoundPlayers, applied to capture devices.
        /// </summary>
        private static void loadDirectSoundRecorders(List<AudioDeviceInfo> recorders, ref AudioDeviceInfo defaultRecorder) {
            Microsoft.DirectX.DirectSound.CaptureDevicesCollection devices = new Microsoft.DirectX.DirectSound.CaptureDevicesCollection();

            int deviceId = 0;
            foreach (Microsoft.DirectX.DirectSound.DeviceInformation deviceInfo in devices) {
                AudioDeviceInfo device;
                if (deviceInfo.DriverGuid.Equals(new Guid())) {
                    device = new AudioDeviceInfo(AudioDeviceType.Input, -1, deviceInfo.DriverGuid, string.Empty, deviceInfo.Description);
                }
                else {
                    device = new AudioDeviceInfo(AudioDeviceType.Input, deviceId, deviceInfo.DriverGuid, deviceInfo.DriverGuid.ToString(), deviceInfo.Description);

                    if (deviceId == 0) {
                        defaultRecorder = device;
                    }

                    deviceId++;
                }

                recorders.Add(device);
            }
        }

        /// <summary>
        /// Retries once with a recreated enumerator, as for players. A second failure reaches
        /// RefreshRecorders.
        /// </summary>
        private static void loadNAudioRecorders(List<AudioDeviceInfo> recorders, ref AudioDeviceInfo defaultRecorder) {
            initializeDeviceManager();
            try
            {
                loadNAudioRecordersEx(recorders, ref defaultRecorder);
            }
            catch {
                uninitializeDeviceManager();
                initializeDeviceManager();
                recorders.Clear();
                loadNAudioRecordersEx(recorders, ref defaultRecorder);
            }
        }

        private static void loadNAudioRecordersEx(List<AudioDeviceInfo> recorders, ref AudioDeviceInfo defaultRecorder) {
            int deviceId = 0;
            // Capture default for the multimedia role, with the same pseudo entry and ID-matching
            // rule as for players.
            MMDevice defaultDevice = m_devicesManager.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
            if (defaultDevice != null) {
                recorders.Add(new AudioDeviceInfo(AudioDeviceType.Input, -1, Guid.Empty, string.Empty, DefaultDeviceName));
            }

            foreach (MMDevice device in m_devicesManager.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)) {
                AudioDeviceInfo deviceInfo = new AudioDeviceInfo(AudioDeviceType.Input, deviceId, device.ID, device.EndpointID, device.FriendlyName);

                if (defaultDevice?.ID == device.ID) {
                    defaultRecorder = deviceInfo;
                }

                deviceId++;
                recorders.Add(deviceInfo);
                device.Dispose();
            }

            defaultDevice?.Dispose();
        }

        /// <summary>
        /// Vrátí defaultní vstupní zařízení.
        /// </summary>        
        public static AudioDeviceInfo DefaultRecorder
        {
            get {
                // Same double-checked lazy load as DefaultPlayer, including a refresh on every
                // read while no default exists.
                AudioDeviceInfo defaultRecorder = m_defaultRecorder;
                if (defaultRecorder == null) {
                    using (LockManager.LockItem item = LockManager.Lock(m_syncRoot, new TimeSpan(0, 0, 1), "AudioDeviceInfo.SyncRoot")) {
                        //doporučuje se double-check locking
                        if (m_defaultRecorder == null) {
                            RefreshRecorders();
                        }
                        defaultRecorder = m_defaultRecorder;
                    }
                }
                return defaultRecorder;
            }
        }

        /// <summary>
        /// Vrátí seznam všech vstupních zařízení.
        /// </summary>        
        public static List<AudioDeviceInfo> GetRecorders()
        {
            // Same local read, lazy load and defensive copy as GetPlayers.
            List<AudioDeviceInfo> recorders = m_recorders;
            if (recorders == null) {
                using (LockManager.LockItem item = LockManager.Lock(m_syncRoot, new TimeSpan(0, 0, 1), "AudioDeviceInfo.SyncRoot")) {
                    //doporučuje se double-check locking
                    if (m_recorders == null) {
                        RefreshRecorders();
                    }
                    recorders = m_recorders;
                }
            }


            return new List<AudioDeviceInfo>(recorders);
        }

        public static AudioDeviceInfo FindRecorder(string name)
        {
            // An empty name yields the real default recorder. Otherwise it needs an exact match on
            // the possibly suffixed Name, or it returns null.
            if (string.IsNullOrEmpty(name)) {
                return DefaultRecorder;
            }

            foreach (AudioDeviceInfo device in GetRecorders()) {
                if (device.Name.Equals(name)) {
                    return device;
                }
            }
            return null;
        }

        public static AudioDeviceInfo FindRecorderWithDefault(string name)
        {
            // Returns the first entry after sorting, which is a negative-ID entry if present, or
            // null for an empty list.
            if (string.IsNullOrEmpty(name)) {
                List<AudioDeviceInfo> recorders = m_recorders;
                if (recorders == null) {
                    recorders = GetRecorders();
                }
                if (recorders.Count > 0) {
                    return recorders[0];
                }
                return null;
            }

            return FindRecorder(name);
        }

        #endregion

        #region Audio manager
        /// <summary>
        /// Creates the enumerator only once and registers MMNotificationClient with it, so endpoint
        /// changes call RefreshDevices.
        /// </summary>
        private static void initializeDeviceManager() {
            if (m_devicesManager == null) {
                m_devicesManager = new MMDeviceEnumerator();
                m_deviceNotification = new MMNotificationClient();
                m_devicesManager.RegisterEndpointNotificationCallback(m_deviceNotification);
            }
        }

        /// <summary>
        /// Unregistration errors are ignored. Both references are cleared so the next
        /// initializeDeviceManager builds new ones.
        /// </summary>
        private static void uninitializeDeviceManager() {
            if (m_devicesManager != null) {
                if (m_deviceNotification != null) {
                    try {
                        m_devicesManager?.UnregisterEndpointNotificationCallback(m_deviceNotification);
                    }
                    catch { }
                }
                m_devicesManager = null;
                m_deviceNotification = null;
            }
        }

        #endregion
        /// <summary>
        /// Uses the same architecture test as the device lists, so the output object comes from the
        /// backend that enumerated the players.
        /// </summary>
        internal static WaveOut.IWaveOut CreatePlayer() {
            if (AudioHelper.ProcessorArchitecture == ProcessorArchitecture.x86) {
                return createDirectSoundPlayer();
            }
            return createNAudioPlayer();
        }

        private static WaveOut.IWaveOut createDirectSoundPlayer() {
            return new WaveOut.WaveOutDirectSoundManaged();
        }

        private static WaveOut.IWaveOut createNAudioPlayer() {
            return new WaveOut.WaveOutWasapi();
        }

        /// <summary>
        /// Same architecture test as RefreshRecorders, so the input object matches the backend that
        /// listed the recorders.
        /// </summary>
        internal static WaveIn.IWaveIn CreateRecorder() {
            if (AudioHelper.ProcessorArchitecture == ProcessorArchitecture.x86) {
                return createDirectSoundRecorder();
            }
            return createNAudioRecorder();
        }

        private static WaveIn.IWaveIn createDirectSoundRecorder() {
            return new WaveIn.WaveInDirectSoundManaged();
        }

        private static WaveIn.IWaveIn createNAudioRecorder() {
            return new WaveIn.WaveInWasapi();
        }



        /// <summary>
        /// Receives endpoint notifications from the enumerator. Additions, removals and state
        /// changes refresh both flows, a default change refreshes only the reported flow, and
        /// property changes are ignored. Because RefreshDevices delays and collapses its work, a
        /// burst of notifications leads to one reload.
        /// </summary>
        public class MMNotificationClient : IMMNotificationClient
        {
            public int OnDeviceStateChanged([MarshalAs(UnmanagedType.LPWStr)] String deviceId, Int32 newState)
            {
                AudioDeviceInfo.RefreshDevices(DataFlow.All);
                return 0;
            }
            public int OnDeviceAdded([MarshalAs(UnmanagedType.LPWStr)] String deviceId)
            {
                AudioDeviceInfo.RefreshDevices(DataFlow.All);
                return 0;
            }
            int IMMNotificationClient.OnDeviceRemoved([MarshalAs(UnmanagedType.LPWStr)] String deviceId) {
                AudioDeviceInfo.RefreshDevices(DataFlow.All);
                return 0;
            }
            public int OnDefaultDeviceChanged(DataFlow flow, Role role, [MarshalAs(UnmanagedType.LPWStr)] String defaultDeviceId)
            {
                AudioDeviceInfo.RefreshDevices(flow);
                return 0;
            }
            public int OnPropertyValueChanged([MarshalAs(UnmanagedType.LPWStr)] String deviceId, [MarshalAs(UnmanagedType.Struct)] PropertyKey key)
            {
                return 0;
            }
        }


        /// <summary>
        /// Null until the first NAudio load and again after uninitializeDeviceManager.
        /// </summary>
        internal static MMDeviceEnumerator DevicesManager
        {
            get {
                return m_devicesManager;
            }
        }

        /// <summary>
        /// Equality needs matching type, ID, GUID, Uid and current Name. The same device enumerated
        /// at another position or given another suffix in a later refresh therefore compares
        /// unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            AudioDeviceInfo other = obj as AudioDeviceInfo;
            if (other == null) {
                return false;
            }

            return this.DeviceType == other.DeviceType
                && this.DeviceId == other.DeviceId
                && this.DeviceGuid == other.DeviceGuid
                && this.DeviceUid == other.DeviceUid
                && this.Name == other.Name;
        }
    }
}
