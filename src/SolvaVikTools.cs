/*
 * Finds Bluetooth LE devices through BleApi, connects to them, and drives them with short text or
 * binary commands from a single Unity component. Scan results polled in Update are merged by
 * OnDataChange into private records (allToysBackground) and public snapshots (allToys).
 * ConnectToys and DisconnectToys only queue ids; ConnectToysIEnumerator works through those queues
 * once a second by scanning services and characteristics and subscribing to the read
 * characteristic, and Update applies the connection results. Commands are filtered through a
 * per-type support table loaded from a StreamingAssets JSON file. Write queues text packets that
 * Update releases at most one per 0.11 s, WriteBytes sends binary packets at once, and coroutines
 * pace timed functions and repeating patterns. Notifications are parsed in Update into battery,
 * data-reporting, version and pattern events, and locks guard the connect, disconnect, send and
 * pattern queues.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using UnityEngine;
using Brilenor.UnityKit.Core;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace Brilenor.UnityKit.WinBle
{
    /// <summary>
    /// SceneAwake creates the single Instance on a GameObject that survives scene loads. Awake then
    /// loads the support table and starts the connection loop, and Update polls BleApi every frame
    /// for scan results, notifications and connection results.
    /// </summary>
    public class SolvaVikTools : MonoBehaviour
    {
        /// <summary>
        /// Maps a lowercased type name or symbol from the config, plus the fixed key "Other" added
        /// by SceneAwake, to the commands that type accepts. GetSupport keeps the first entry for a
        /// key, so a later type or symbol with the same lowercased name does not replace it. A type
        /// and all its symbols share one List instance, so changing the list through one key
        /// changes it for all of them.
        /// </summary>
        public static Dictionary<string, List<BrilenorCommandType>> BrilenorSupportCommands = new Dictionary<string, List<BrilenorCommandType>>();
        /// <summary>
        /// Maps a lowercased config symbol to its lowercased type name. OnDataChange looks up the
        /// two characters decoded from a scanned device's UUID here, after dropping '0' characters,
        /// to set typeName and allToysType.
        /// </summary>
        private static Dictionary<string, string> wordToType = new Dictionary<string, string>();


        /// <summary>
        /// Latest connected state per device id, written by Update's GetToyConnected loop and by
        /// OnDataChange when a scan update carries isConnected. Ids never seen read as disconnected
        /// in IsConnected, so Write drops anything sent to them.
        /// </summary>
        private static Dictionary<string, bool> isConnected = new Dictionary<string, bool>();
        /// <summary>
        /// True while ConnectToys or DisconnectToys still has ids waiting in connectIds or
        /// disConnectIds; GetOrSetConnect and GetOrSetDisConnect clear the flags once their list is
        /// empty.
        /// </summary>
        public bool isConnectingOrDisConnecting()
        {
            return isConnecting || isDisConnecting;
        }
        public static SolvaVikTools Instance;
        public static OnWinbleAddToyEvent onGetToyEvent = new OnWinbleAddToyEvent(); // 获取到设备event
        public static OnWinbleToyScanEndEvent onGetToyScanEnd = new OnWinbleToyScanEndEvent();  // 扫描完成event
        public static OnWinbleToyConnectEvent onConnectChangeEvent = new OnWinbleToyConnectEvent();  // 连接/断开连接 event
        public static OnGetToyDataReportingEnabled onGetToyDataReportingEnabled=new OnGetToyDataReportingEnabled(); // 支持数据上报

        public static OnSendCommandError onSendCommandErrorEvent = new OnSendCommandError();     // 发送命令失败
        public static OnGetToyBattery onGetBatteryEvent = new OnGetToyBattery();  // 获取电池信息
        public class OnConnectToysCompletedEvent : UnityEvent { }   // 连接一批设备结束事件
        public class OnDisConnectToysCompletedEvent : UnityEvent { } // 断开连接一批设备结束事件
        public static OnConnectToysCompletedEvent onConnectToysCompletedEvent = new OnConnectToysCompletedEvent();
        public static OnDisConnectToysCompletedEvent onDisConnectToysCompletedEvent = new OnDisConnectToysCompletedEvent();
        /// <summary>
        /// Raised from Update for binary notifications whose first byte is 170 (0xAA): a second
        /// byte of 133 to 135 reports SETUP with the fifth byte as value, and 138 reports
        /// PLAY_OR_STOP with 0. PatternV2SetUp, StopPatternV2 and PlayPatternV2 send packets with
        /// the same first byte and type bytes 0x85, 0x86 and 0x8A.
        /// </summary>
        public static OnPatternV2Event onPatternV2Event = new OnPatternV2Event();

        /// <summary>
        /// Public snapshots handed to callers through onGetToyEvent. Only the nonzero-type branch
        /// of OnDataChange adds to this list; Update, OnDataChange and SetDeviceVersion then update
        /// fields of the existing objects in place.
        /// </summary>
        public static List<SolvaVikToy> allToys = new List<SolvaVikToy>(); // 所有设备
        /// <summary>
        /// Internal records with UUIDs and characteristic ids per device. Every write path finds
        /// the device here by id, so a device absent from this list is never sent anything.
        /// </summary>
        private static List<BrilenorMyWinBleToy> allToysBackground = new List<BrilenorMyWinBleToy>(); // 所有设备
        /// <summary>
        /// For scan updates with type 0, the first data1, data2 and data3 values seen per id, as
        /// 8-, 4- and 4-digit uppercase hex strings; OnDataChange rebuilds servicesUuid from them
        /// while the record has none.
        /// </summary>
        private static Dictionary<string, string[]> addressUuid = new Dictionary<string, string[]>();
        private bool isScanningDevices = false; // 正在扫描设备
        private bool isScanningServices = false;  // 正在扫描service
        private bool isScanningCharacteristics = false; // 正在扫描characteristics
        /// <summary>
        /// Once Subscribe sets it, Update polls BleApi.PollData every frame; nothing in this class
        /// resets it.
        /// </summary>
        private bool isSubscribed = false;// 已经订阅某个device id, 相当于开启监听
        /// <summary>
        /// StopAll stops the stored coroutine before a new send overwrites the entry for that id.
        /// </summary>
        private Dictionary<string, Coroutine> sendCoroutines = new Dictionary<string, Coroutine>();    // 控制send functions的协程对象
        private Dictionary<string, Coroutine> patternCoroutines = new Dictionary<string, Coroutine>(); // 控制send patterns的协程

        /// <summary>
        /// Lowercased type name per device id, filled only when OnDataChange matched the device's
        /// UUID-derived code in wordToType. Command filtering, Stop and the multi-motor check all
        /// read it; ids missing here fall back to "Other" or skip filtering.
        /// </summary>
        private Dictionary<string, string> allToysType = new Dictionary<string, string>();

        /// <summary>
        /// Held for the whole of OnDataChange, so one scan update is merged completely before the
        /// next.
        /// </summary>
        private object lockObj = new object();      // 锁对象
        private bool isConnecting = false;
        private bool isDisConnecting = false;
        private HashSet<string> _subscribingIds = new HashSet<string>(); // 正在等待配置完成的设备 id
        private Dictionary<string, float> _subscribingTime = new Dictionary<string, float>(); // 设备开始配置的根时间time.realtimeSinceStartup, 用于判断配置是否已超时

        /// <summary>
        /// Text packets built by Write wait here; Update dequeues one whenever at least 0.11 s of
        /// realtime have passed since lastSendTime, under sendLockObj.
        /// </summary>
        private Queue<BleApi.BLEData> sendList = new Queue<BleApi.BLEData>();
        /// <summary>
        /// Time.realtimeSinceStartup of the last packet Update sent from sendList. It starts at 0,
        /// so the first queued packet goes out on the first frame after 0.11 s of runtime.
        /// </summary>
        private float lastSendTime = 0;

        /// <summary>
        /// Ids passed to ConnectToys that have not yet connected or timed out.
        /// ConnectToysIEnumerator iterates a copy each second, and entries leave only through
        /// GetOrSetConnect(id, true).
        /// </summary>
        private List<string> connectIds = new List<string>();

        /// <summary>
        /// Guards connectIds and isConnecting.
        /// </summary>
        private object connectObj = new object();

        /// <summary>
        /// Ids passed to DisconnectToys. ConnectToysIEnumerator handles only the head each second;
        /// an entry leaves when a disconnect result arrives or when the id is found already
        /// disconnected.
        /// </summary>
        private List<string> disConnectIds = new List<string>();

        /// <summary>
        /// Guards disConnectIds and isDisConnecting.
        /// </summary>
        private object disConnectObj = new object();

        /// <summary>
        /// Guards sendList for GetOrAddToWriteList.
        /// </summary>
        private object sendLockObj = new object();

        /// <summary>
        /// Guards listSendCommand for OperatePatternCommand.
        /// </summary>
        private object patternLock = new object();

        /// <summary>
        /// One queue shared by every device. SendPatternIEnumerator appends entries at each step,
        /// and each device's PatternIEnumerator removes the head entry on its tick, whatever device
        /// that entry belongs to; SendPreset clears it outright.
        /// </summary>
        private List<QueuedCommand> listSendCommand = new List<QueuedCommand>();

        private class ConnectResult
        {
            public string type { get; set; }
            public string id { get; set; }
            public bool result { get; set; }
        }
        /// <summary>
        /// One deferred WriteFunction call waiting in listSendCommand.
        /// </summary>
        private class QueuedCommand
        {
            public BrilenorCommandType commandType;
            public int value;
            public string id;
        }

        /// <summary>
        /// Internal per-device record. servicesUuid, readId and writeId are the UUID strings passed
        /// to BleApi. pre is the first segment of the service UUID read as a hexadecimal number,
        /// and the characteristic scan recognises the write and read characteristics as pre + 1 and
        /// pre + 2.
        /// </summary>
        private class BrilenorMyWinBleToy
        {
            public string id { get; set; }
            public bool isConnected { get; set; }
            public string name { get; set; }
            public string address { get; set; }
            public Int32 type { get; set; }
            public string typeName { get; set; } = "Other"; // 支持表里没有的设备按 Other 处理
            public string battery { get; set; }
            public string servicesUuid { get; set; }
            public string readId { get; set; }
            public string writeId { get; set; }

            public int pre { get; set; }
            public bool isSupportDataReporting { get; set; }
            /// <summary>
            /// Set once OnDataChange has built the record from a scan update with a nonzero type.
            /// </summary>
            public bool initCompleted { get; set; }
            /// <summary>
            /// True once a SolvaVikToy snapshot for this id has been added to allToys and announced
            /// through onGetToyEvent.
            /// </summary>
            public bool hasNotify { get; set; }
        }

        /// <summary>
        /// Arguments are the device id, the event type and two integers whose meaning depends on
        /// the event; Update fills them from Evt, Gser and H: notifications.
        /// </summary>
        private class OnWinbleToyDataReportingEvent : UnityEvent<string, BrilenorDataReportingEventType, int, int> { }
        private Dictionary<string, OnWinbleToyDataReportingEvent> feedback = new Dictionary<string, OnWinbleToyDataReportingEvent>();   // 数据上报回调





        /// <summary>
        /// Outer shape of the support JSON. info holds a second JSON text, which GetSupport parses
        /// again as a list of ToySupport.
        /// </summary>
        private class SupportConfig
        {
            public string info;
        }





        /// <summary>
        /// One device type from the config. symbol lists aliases registered next to type; func
        /// lists supported functions; only the first supportMultiply element is used, to enable
        /// combined multi-motor lines; motors gives the motor order for those lines, with the
        /// function code as the last string of each inner list.
        /// </summary>
        private class ToySupport
        {
            public List<string> symbol;
            public string type;
            public SupportCommand func;
            public List<SupportMultiply> supportMultiply;
            public List<List<string>> motors;
        }
        /// <summary>
        /// order is the prefix of a multi-motor line; minv and maxv bound, inclusively, the device
        /// version that isSupportMultiplyCommand accepts.
        /// </summary>
        private class SupportMultiply
        {
            public string order;
            public int minv;
            public int maxv;
        }
        /// <summary>
        /// Function flags read by GetSupport: r ROTATE, p PUMP, v VIBTATE, v1 to v3 VIBTATE1 to
        /// VIBTATE3, t THRUSTRING, f FINGERING, s SUCTION, d DEPTH, pos POSITION, o OSCILLATE.
        /// </summary>
        private class SupportCommand
        {
            public bool r;
            public bool p;
            public bool v;
            public bool v1;
            public bool v2;
            public bool v3;
            public bool t;
            public bool f;
            public bool s;
            public bool d;
            public bool pos;
            public bool o;
        }



        /// <summary>
        /// GetSupport runs first so the support tables are filled before any scan result is typed;
        /// the connection coroutine then runs for the component's whole life.
        /// </summary>
        private void Awake()
        {
            GetSupport();
            StartCoroutine(ConnectToysIEnumerator());
        }

        /// <summary>
        /// 连接设备协程
        /// </summary>
        /// <returns></returns>
        private IEnumerator ConnectToysIEnumerator()
        {
            // Each pass moves every pending connect id one stage. Already connected ids are
            // completed. Ids still being set up get 15 seconds of realtime before being completed
            // without a connection. Any other id known from scanning is marked as being set up and
            // sent to the step it still lacks: subscribing when the read characteristic is known,
            // scanning characteristics when only the service is known, or scanning services
            // otherwise.
            while (true)
            {

                yield return new WaitForSeconds(1);
                // A copy taken under connectObj, so GetOrSetConnect can remove entries while this
                // loop iterates.
                List<string> connectIds = GetAllConnectIds();
                foreach (string id in connectIds)
                {
                    if (IsConnected(id))
                    {
                        _subscribingIds.Remove(id);
                        _subscribingTime.Remove(id);
                        GetOrSetConnect(id, true);
                        continue;
                    }
                    if (_subscribingIds.Contains(id))
                    {
                        // Example: setup began at realtime 100.0; on a pass at 115.5 the
                        // difference 15.5 exceeds 15, so the id leaves the connect queue even
                        // though no connection was reported.
                        if (_subscribingTime.ContainsKey(id) && Time.realtimeSinceStartup - _subscribingTime[id] > 15f)
                        {
                            _subscribingIds.Remove(id);
                            _subscribingTime.Remove(id);
                            GetOrSetConnect(id, true);
                        }
                        continue;
                    }

                    // Ids not yet seen by a scan stay queued and are retried on the next pass.
                    BrilenorMyWinBleToy toy = allToysBackground.Find(t => t.id == id);
                    if (toy != null)
                    {
                        // Marked before the BleApi call so later passes wait instead of starting a
                        // second setup for the same id.
                        _subscribingIds.Add(id);
                        _subscribingTime[id] = Time.realtimeSinceStartup;

                        if (toy.servicesUuid != null && toy.servicesUuid != "")
                        {
                            if (toy.readId != null && toy.readId != "")
                            {
                                Subscribe(toy.id, toy.servicesUuid, toy.readId);
                            }
                            else
                            {
                                StartCharacteristicScan(id, toy.servicesUuid);
                            }

                        }
                        else
                        {
                            StartServiceScan(id);
                        }
                    }
                }
                // Only the head of the disconnect queue is handled per pass, so n queued
                // disconnects need at least n passes.
                string disConnectId = GetOrSetDisConnect();
                if (disConnectId != null && IsConnected(disConnectId))
                {
                    BrilenorMyWinBleToy toy = allToysBackground.Find(t => t.id == disConnectId);
                    if (toy != null)
                    {
                        // readId is stored with one extra character at each end, such as the
                        // braces OnDataChange puts around its UUIDs; both are stripped here before
                        // BleApi.Disconnect, while servicesUuid is passed as stored.
                        var readId = toy.readId.Substring(1, toy.readId.Length - 1);
                        readId = readId.Substring(0, readId.Length - 1);
                        BleApi.Disconnect(disConnectId, toy.servicesUuid, readId);
                    }
                }
                else
                {
                    // An id that is not connected counts as already disconnected and is removed.
                    // With an empty queue disConnectId is null, so GetOrSetDisConnect only peeks
                    // and nothing changes.
                    GetOrSetDisConnect(disConnectId, true);
                }
            }
        }

        /// <summary>
        /// 获取命令和玩具类型对应的表
        /// </summary>
        private void GetSupport()
        {
            // An empty string means the file could not be read; the tables then stay as they are,
            // holding only the "Other" entry from SceneAwake.
            String text = getSupportText();
            if (text != "")
            {
                // The config is parsed twice: once for the wrapper, then its info string as the
                // type list.
                SupportConfig config = BrilenorJsonUtils.ToObject<SupportConfig>(text);
                List<ToySupport> toySupports = BrilenorJsonUtils.ToObject<List<ToySupport>>(config.info);
                for (int i = 0; i < toySupports.Count; i++)
                {
                    ToySupport toySupport = toySupports[i];
                    // One list object per type, shared by the type key and all of its symbol keys.
                    List<BrilenorCommandType> list = new List<BrilenorCommandType>();
                    if (toySupport.func.f)
                    {
                        list.Add(BrilenorCommandType.FINGERING);
                    }
                    if (toySupport.func.v)
                    {
                        list.Add(BrilenorCommandType.VIBTATE);
                    }
                    if (toySupport.func.p)
                    {
                        list.Add(BrilenorCommandType.PUMP);
                    }
                    if (toySupport.func.v1)
                    {
                        list.Add(BrilenorCommandType.VIBTATE1);
                    }
                    if (toySupport.func.v2)
                    {
                        list.Add(BrilenorCommandType.VIBTATE2);
                    }
                    if (toySupport.func.v3)
                    {
                        list.Add(BrilenorCommandType.VIBTATE3);
                    }
                    if (toySupport.func.r)
                    {
                        list.Add(BrilenorCommandType.ROTATE);
                    }
                    if (toySupport.func.t)
                    {
                        list.Add(BrilenorCommandType.THRUSTRING);
                    }
                    if (toySupport.func.s)
                    {
                        list.Add(BrilenorCommandType.SUCTION);
                    }
                    if (toySupport.func.d)
                    {
                        list.Add(BrilenorCommandType.DEPTH);
                    }
                    if (toySupport.func.pos)
                    {
                        list.Add(BrilenorCommandType.POSITION);
                    }
                    if (toySupport.func.o)
                    {
                        list.Add(BrilenorCommandType.OSCILLATE);
                    }
                    // Keys are stored lowercased, and readers such as GetSupportCommandsByType
                    // lowercase their lookup key, so matching ignores case; the first type to
                    // claim a key keeps it.
                    if (!BrilenorSupportCommands.ContainsKey(toySupport.type.ToLower())) BrilenorSupportCommands.Add(toySupport.type.ToLower(), list);

                    // A symbol enters wordToType only when it is new to BrilenorSupportCommands,
                    // so a symbol equal to an existing type or symbol name keeps its first
                    // mapping.
                    foreach (String str in toySupport.symbol)
                    {
                        if (!BrilenorSupportCommands.ContainsKey(str.ToLower()))
                        {
                            BrilenorSupportCommands.Add(str.ToLower(), list);
                            wordToType.Add(str.ToLower(), toySupport.type.ToLower());
                        }
                    }
                    // Only the first supportMultiply entry is kept per type.
                    if (toySupport.supportMultiply != null && toySupport.supportMultiply.Count > 0)
                    {
                        if (!supportMultiplyDic.ContainsKey(toySupport.type.ToLower()))
                        {
                            supportMultiplyDic.Add(toySupport.type.ToLower(), toySupport.supportMultiply[0]);
                        }
                    }
                    if (toySupport.motors != null && toySupport.motors.Count > 0)
                    {
                        SupportMotors motors = new SupportMotors();
                        motors.motorsCommand = new List<BrilenorCommandType>();
                        // Only the last string of each motor entry matters. It is matched against
                        // v, v1, v2, v3, p, r, s, f, d, t and o; an unknown code adds nothing, so
                        // motorsCommand can be shorter than motors and its positions then shift.
                        foreach (List<string> motor in toySupport.motors)
                        {
                            if (motor.Count > 0)
                            {
                                string function = motor[motor.Count - 1];
                                if (function == "v")
                                {
                                    motors.motorsCommand.Add(BrilenorCommandType.VIBTATE);
                                }
                                else if (function == "v1")
                                {
                                    motors.motorsCommand.Add(BrilenorCommandType.VIBTATE1);
                                }
                                else if (function == "v2")
                                {
                                    motors.motorsCommand.Add(BrilenorCommandType.VIBTATE2);
                                }
                                else if (function == "v3")
                                {
                                    motors.motorsCommand.Add(BrilenorCommandType.VIBTATE3);
                                }
                                else if (function == "p")
                                {
                                    motors.motorsCommand.Add(BrilenorCommandType.PUMP);
                                }
                                else if (function == "r")
                                {
                                    motors.motorsCommand.Add(BrilenorCommandType.ROTATE);
                                }
                                else if (function == "s")
                                {
                                    motors.motorsCommand.Add(BrilenorCommandType.SUCTION);
                                }
                                else if (function == "f")
                                {
                                    motors.motorsCommand.Add(BrilenorCommandType.FINGERING);
                                }
                                else if (function == "d")
                                {
                                    motors.motorsCommand.Add(BrilenorCommandType.DEPTH);
                                }
                                else if (function == "t")
                                {
                                    motors.motorsCommand.Add(BrilenorCommandType.THRUSTRING);
                                }
                                else if (function == "o")
                                {
                                    motors.motorsCommand.Add(BrilenorCommandType.OSCILLATE);
                                }
                            }
                        }
                        // Keyed by lowercased type only, not by symbols; WriteMultiplyCommand
                        // looks it up with the lowercased type name from allToysType.
                        if (!supportMotorsDic.ContainsKey(toySupport.type.ToLower()))
                        {
                            supportMotorsDic.Add(toySupport.type.ToLower(), motors);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Reads BrilenorToySupportConfig.json from StreamingAssets with UnityWebRequest and spins
        /// until the request finishes, blocking the caller for the whole download. A request error
        /// is logged and returned as an empty string.
        /// </summary>
        private static string getSupportText()
        {
            string filePath = System.IO.Path.Combine(Application.streamingAssetsPath, "BrilenorToySupportConfig.json");
            UnityWebRequest www = UnityWebRequest.Get(filePath);
            www.SendWebRequest();
            // This is a plain method, not a coroutine, so it cannot yield; the loop polls isDone
            // until the request completes.
            while (!www.isDone)
            {

            }
            if (string.IsNullOrEmpty(www.error))
            {
                return www.downloadHandler.text;
            }
            else
            {
                Debug.LogError("Failed to load config file: " + www.error);
                return "";
            }
        }

        /// <summary>
        /// 根据类型获取支持的命令
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public List<BrilenorCommandType> GetSupportCommandsByType(string type)
        {
            // Returns the table's own list, so a caller that modifies it changes the support table
            // for every key sharing it; unknown types get a new empty list.
            if (BrilenorSupportCommands.ContainsKey(type.ToLower()))
            {
                return BrilenorSupportCommands[type.ToLower()];
            }
            return new List<BrilenorCommandType>();
        }

        /// <summary>
        /// 根据Id获取支持的命令
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public List<BrilenorCommandType> GetSupportById(string id)
        {
            // Looks the id up among the public snapshots and uses their typeName, which may be
            // "Other"; null means OnDataChange has not published that id.
            SolvaVikToy toy = allToys.Find(t => t.id == id);
            if (toy != null)
            {
                return GetSupportCommandsByType(toy.typeName);
            }
            return null;
        }

        /// <summary>
        /// 根据Id判断是否连接
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool IsConnected(string id)
        {
            bool isConnect = false;
            bool result = isConnected.TryGetValue(id, out isConnect);
            if (result)
            {
                return isConnect;
            }

            return false;
        }

        /// <summary>
        /// 获取实例唯一对象
        /// </summary>
        /// <returns></returns>

        public static SolvaVikTools GetInstance()
        {
            // Returns Instance, running SceneAwake first while it is still null.
            if (Instance == null)
            {
                SceneAwake();
            }
            return Instance;
        }



        /// <summary>
        /// Unity calls this once before the first scene loads. It logs when BLE is unsupported but
        /// still continues, registers the "Other" fallback list (every command except POSITION and
        /// OSCILLATE), then creates the singleton; AddComponent runs Awake at once, and with it
        /// GetSupport.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void SceneAwake()
        {
            bool supportBle = BleApi.BLEIsSupported();
            if (!supportBle)
            {
                Debug.LogError("Bluetooth LE is not support.");
            }
            // This key keeps its capital letter, and SendPreset, SendPattern and Stop look it up
            // as "Other" exactly.
            BrilenorSupportCommands.Add("Other", new List<BrilenorCommandType>() {
                BrilenorCommandType.VIBTATE,
                BrilenorCommandType.VIBTATE1,
                BrilenorCommandType.VIBTATE2,
                BrilenorCommandType.VIBTATE3,
                BrilenorCommandType.ROTATE,
                BrilenorCommandType.PUMP,
                BrilenorCommandType.THRUSTRING,
                BrilenorCommandType.FINGERING,
                BrilenorCommandType.SUCTION,
                BrilenorCommandType.DEPTH
            });

            if (Instance == null)
            {
                GameObject go = new GameObject("LovesenWinBle");
                Instance = go.AddComponent<SolvaVikTools>();
                // DontDestroyOnLoad keeps the object, and so the connection loop and all queues,
                // across scene changes.
                DontDestroyOnLoad(go.gameObject);
            }


            _ = BrilenorForUnity.Current; // 创建主线程队列
        }

        private void Start()
        {

        }

        /// <summary>
        /// Runs every frame in a fixed order: release at most one queued write, take one device
        /// scan update, drain service and characteristic scan results, parse incoming
        /// notifications, then apply connection results.
        /// </summary>
        private void Update()
        {
            // Throttle: one queued packet per 0.11 s of realtime; at 60 frames per second that is
            // one packet about every seventh frame.
            if (Time.realtimeSinceStartup > lastSendTime + 0.11f)
            {
                // A default BLEData has size 0, which GetOrAddToWriteList returns unchanged when
                // the queue is empty, so size 0 means there is nothing to send.
                BleApi.BLEData data = GetOrAddToWriteList(default(BleApi.BLEData));
                if (data.size != 0)
                {
                    BleApi.SendData(in data);

                    // lastSendTime moves only when a packet is actually sent, so after an idle
                    // period the next packet goes out on the first frame it is queued.
                    lastSendTime = Time.realtimeSinceStartup;
                }
            }

            BleApi.DeviceUpdate device = default(BleApi.DeviceUpdate);
            // PollDevice is called once per frame here, so at most one scan update is merged per
            // frame; FINISHED clears the scan flag so ScanDevices can start another scan, and
            // raises onGetToyScanEnd.
            BleApi.ScanStatus scanStatus = BleApi.PollDevice(ref device);
            if (scanStatus == BleApi.ScanStatus.AVAILABLE)
            {
                OnDataChange(device);
            }
            else if (scanStatus == BleApi.ScanStatus.FINISHED)
            {
                isScanningDevices = false;
                onGetToyScanEnd.Invoke();
            }

            // 发现一个services 之后会自动终止
            if (isScanningServices)
            {
                // All ready service results are drained in one frame; the do-while stops on the
                // first status that is not AVAILABLE.
                BleApi.Service service = default;
                do
                {
                    scanStatus = BleApi.PollService(out service);
                    if (scanStatus == BleApi.ScanStatus.AVAILABLE)
                    {
                        string uuid = service.uuid;
                        // Only services whose UUID contains the fixed suffix that OnDataChange
                        // also appends are accepted, in either letter case.
                        if (uuid.Contains("-BBD5-A6920E4C5653".ToLower()) || uuid.Contains("-BBD5-A6920E4C5653"))
                        {
                            int index = allToysBackground.FindIndex(t => t.id == service.id);
                            if (index != -1)
                            {
                                BrilenorMyWinBleToy toy = allToysBackground[index];
                                string[] list = uuid.Split('-');
                                if (list.Length > 0)
                                {
                                    // Substring(1) drops the first character, an opening brace in
                                    // UUIDs of the form OnDataChange builds, before the first
                                    // segment is parsed as hex. Example: "{12340001-..." gives pre
                                    // 0x12340001, so the write characteristic must start with
                                    // 12340002 and the read one with 12340003.
                                    toy.pre = System.Convert.ToInt32(list[0].Substring(1), 16);
                                }
                                toy.servicesUuid = uuid;
                                // If a characteristic scan for another device is already running,
                                // StartCharacteristicScan releases this device for the next
                                // connection pass.
                                StartCharacteristicScan(allToysBackground[index].id, uuid);
                            }
                        }
                    }
                    else if (scanStatus == BleApi.ScanStatus.FINISHED)
                    {
                        // FINISHED clears the flag so StartServiceScan can start a scan for the
                        // next device.
                        isScanningServices = false;
                    }
                }
                while (scanStatus == BleApi.ScanStatus.AVAILABLE);
            }
            // 发现一个Characteristics 之后会自动终止
            if (isScanningCharacteristics)
            {
                BleApi.Characteristic characteristic = default;
                do
                {
                    scanStatus = BleApi.PollCharacteristic(out characteristic);

                    if (scanStatus == BleApi.ScanStatus.AVAILABLE)
                    {
                        string[] list = characteristic.uuid.Split('-');
                        if (list.Length > 0)
                        {
                            // Parsed like the service: first segment without its first character,
                            // read as hex, then compared with the owning device's pre.
                            int pre = System.Convert.ToInt32(list[0].Substring(1), 16);
                            int index = allToysBackground.FindIndex(t => t.id == characteristic.id);
                            if (index != -1)
                            {
                                // pre + 1 marks the write characteristic and pre + 2 the read one;
                                // finding the read one subscribes at once, which completes the
                                // setup work ConnectToysIEnumerator started for this device.
                                if (pre == allToysBackground[index].pre + 1)
                                {
                                    allToysBackground[index].writeId = characteristic.uuid;
                                }
                                else if (pre == allToysBackground[index].pre + 2)
                                {
                                    allToysBackground[index].readId = characteristic.uuid;

                                    Subscribe(allToysBackground[index].id, allToysBackground[index].servicesUuid, allToysBackground[index].readId);
                                }
                            }
                        }
                    }
                    else if (scanStatus == BleApi.ScanStatus.FINISHED)
                    {
                        // FINISHED clears the flag so StartCharacteristicScan can start a scan for
                        // another device.
                        isScanningCharacteristics = false;
                    }
                }
                while (scanStatus == BleApi.ScanStatus.AVAILABLE);
            }

            if (isSubscribed)
            {
                // 监听接收消息
                BleApi.BLEData received = default;
                // All pending notifications are drained each frame and tested in the order below,
                // so a packet is handled only by the first branch whose test matches.
                while (BleApi.PollData(out received))
                {
                    string id = received.deviceId;
                    // The whole buffer is decoded as ASCII, so any zero bytes after the message
                    // stay in text as '\0' characters; the H: branch trims at the first one.
                    string text = Encoding.ASCII.GetString(received.buf);
                    // A CheckDR reply to CheckDataReportingEnable marks the device as supporting
                    // data reporting, unless the text contains "unkown,CheckDR". This event goes
                    // through BrilenorForUnity.QueueOnMainThread, while the other events here are
                    // invoked directly.
                    if (text.Contains("CheckDR") && !text.Contains("unkown,CheckDR"))
                    {
                        int toyIndex = allToys.FindIndex(t => t.id == id);
                        if (toyIndex != -1)
                        {
                            allToys[toyIndex].isSupportDataReporting = true;
                        }

                        BrilenorForUnity.QueueOnMainThread(() =>
                        {
                            onGetToyDataReportingEnabled.Invoke(id);
                        });
                    }
                    else if (text.Contains("Evt"))
                    {
                        // Example: "Evt:2:10:30;" splits into four parts, giving event type 2, k1
                        // 10 and k2 30 (the text before ';'); messages with any other part count
                        // are ignored, as are ids without a listener.
                        string[] temp = text.Split(':');
                        if (temp.Length == 4)
                        {
                            int type = Convert.ToInt32(temp[1]);
                            BrilenorDataReportingEventType eventType = (BrilenorDataReportingEventType)type;
                            int k1 = Convert.ToInt32(temp[2]);
                            int k2 = Convert.ToInt32(temp[3].Split(';')[0]);
                            if (feedback.ContainsKey(id))
                            {
                                feedback[id].Invoke(id, eventType, k1, k2);
                            }
                        }
                    }
                    else if (text.Contains("Gser"))
                    {
                        // Example: "Gser:4:1;" gives level 4 × 5 = 20, reported as SHAKE with k1
                        // -1, and because the third field is 1 a SHAKE_TIMES event with value 1
                        // follows. Only three-part messages for ids with a listener are handled.
                        string[] temp = text.Split(':');
                        if (temp.Length == 3)
                        {
                            if (this.feedback.ContainsKey(id))
                            {
                                int level = Convert.ToInt32(temp[1]) * 5;
                                int k3 = Convert.ToInt32(temp[2].Split(';')[0]);
                                BrilenorDataReportingEventType eventType = BrilenorDataReportingEventType.SHAKE;
                                this.feedback[id].Invoke(id, eventType, -1, level);
                                if (k3 == 1)
                                {
                                    this.feedback[id].Invoke(id, BrilenorDataReportingEventType.SHAKE_TIMES, -1, 1);
                                }
                            }
                        }
                    }
                    else if (text.Contains("GETBTY"))
                    {
                        // Example: "85,GETBTY" yields battery "85"; the text before ",GETBTY" is
                        // used as it stands and is also stored on the public snapshot.
                        string battery = "";
                        int index = text.IndexOf(",GETBTY");
                        battery = text.Substring(0, index);
                        onGetBatteryEvent.Invoke(id, battery);
                        SolvaVikToy toy = allToys.Find(t => t.id == id);
                        toy.battery = battery;
                    }
                    else if (received.buf[0] == 170 && (received.buf[1] == 133 || received.buf[1] == 134 || received.buf[1] == 135))
                    {
                        // Binary replies are tested only after every text test above, so one whose
                        // ASCII form contains one of those markers is handled there instead.
                        int value = Convert.ToInt32(received.buf[4]);
                        onPatternV2Event.Invoke(PatternV2ActionType.SETUP, received.deviceId, value);
                    }
                    else if (received.buf[0] == 170 && received.buf[1] == 138)
                    {
                        onPatternV2Event.Invoke(PatternV2ActionType.PLAY_OR_STOP, received.deviceId, 0);
                    }
                    else if (text.StartsWith("H:"))
                    {
                        // Example: "H:12:34;" followed by '\0' characters gives k1 12; the third
                        // part is cut at the first '\0', and its first digit run, 34, becomes k2
                        // of a STROKE_SPEED_POSITION event.
                        string[] temp = text.Split(':');
                        if (feedback.ContainsKey(id))
                        {
                            int k1 = Convert.ToInt32(temp[1]);
                            string m1 = temp[2].Substring(0, temp[2].IndexOf('\0'));
                            m1 = System.Text.RegularExpressions.Regex.Match(m1, @"[0-9]+").Value;
                            int k2 = Convert.ToInt32(m1);
                            feedback[id].Invoke(id, BrilenorDataReportingEventType.STROKE_SPEED_POSITION, k1, k2);
                        }
                    }
                    else
                    {
                        // Any other three-part message is taken as a version report: the middle
                        // part, when it parses as an integer, becomes the snapshot's version,
                        // which isSupportMultiplyCommand compares with the config range. Parse
                        // failures are ignored.
                        string[] temp = text.Split(':');
                        if (temp.Length == 3)
                        {
                            try
                            {
                                SetDeviceVersion(id, Convert.ToInt32(temp[1]));
                            }
                            catch (Exception)
                            {
                            }


                        }
                    }
                }
            }

            // 监听连接
            BleApi.ToyConnectResult connectResult = default;
            // Connection results are drained each frame. Each one updates the snapshot, the
            // internal record and isConnected, clears any pending setup for the id, and completes
            // the id in the connect or disconnect queue before onConnectChangeEvent fires.
            while (BleApi.GetToyConnected(out connectResult))
            {
                int index = allToys.FindIndex(t => t.id == connectResult.id);
                if (index != -1)
                {
                    allToys[index].isConnected = connectResult.result;

                    // The internal record is updated here because CheckDataReportingEnable only
                    // writes when that record says connected.
                    BrilenorMyWinBleToy toy2 = allToysBackground.Find(t => t.id == connectResult.id);
                    toy2.isConnected = connectResult.result;
                    if (connectResult.result && !allToys[index].isSupportDataReporting)
                    {
                        CheckDataReportingEnable(connectResult.id);
                    }
                }
                if (isConnected.ContainsKey(connectResult.id))
                {
                    isConnected[connectResult.id] = connectResult.result;
                }
                else
                {
                    isConnected.Add(connectResult.id, connectResult.result);
                }

                // A true result completes the id in the connect queue, a false one in the
                // disconnect queue; either may fire its batch-completed event when its list ends
                // up empty.
                if (connectResult.result)
                {
                    _subscribingIds.Remove(connectResult.id);
                    _subscribingTime.Remove(connectResult.id);
                    GetOrSetConnect(connectResult.id, true);
                }
                else
                {
                    _subscribingIds.Remove(connectResult.id);
                    _subscribingTime.Remove(connectResult.id);
                    GetOrSetDisConnect(connectResult.id, true);
                }
                onConnectChangeEvent.Invoke(connectResult.id, connectResult.result);
                if (index != -1)
                {

                    // By now isConnected holds the new state, so Write's IsConnected check lets
                    // this CheckDR query through.
                    if (connectResult.result && !allToys[index].isSupportDataReporting)
                    {
                        CheckDataReportingEnable(connectResult.id);
                    }
                }
            }
        }


        /// <summary>
        /// 处理扫描到设备时候的数据
        /// </summary>
        /// <param name="deviceUpdate"></param>
        private void OnDataChange(BleApi.DeviceUpdate deviceUpdate)
        {
            // Merges one scan update. A nonzero type builds a full record once, with service, read
            // and write UUIDs derived from data1 to data3, and publishes a snapshot. Type 0
            // creates or refreshes a record with name, address and connection state and fills
            // servicesUuid from addressUuid, leaving the characteristics to the scans started by
            // ConnectToysIEnumerator.
            lock (lockObj)
            {
                if (!deviceUpdate.addressUpdated)
                {
                    // Without an updated address, only the text after the last '-' of the reported
                    // address is kept; with no '-', LastIndexOf returns -1 and the whole string
                    // stays.
                    deviceUpdate.address = deviceUpdate.address.Substring(deviceUpdate.address.LastIndexOf("-") + 1);
                }
                if (deviceUpdate.type != 0)
                {
                    BrilenorMyWinBleToy toy = allToysBackground.Find(t => t.id == deviceUpdate.id);
                    // An existing record, whichever branch created it, is left unchanged by
                    // updates with a nonzero type.
                    if (toy != null)
                    {

                    }
                    else
                    {
                        toy = new BrilenorMyWinBleToy();
                        toy.id = deviceUpdate.id;
                        // 获取私有服务的uuid
                        toy.servicesUuid = "{" + deviceUpdate.data1.ToString("X8") + "-" + deviceUpdate.data2.ToString("X4") + "-" + deviceUpdate.data3.ToString("X4") + "-BBD5-A6920E4C5653}";
                        // 如果类型是M06，那么前一段得到的会是4D303600。
                        toy.pre = System.Convert.ToInt32(deviceUpdate.data1.ToString("X8"), 16);
                        // The first four hex digits of data1 form a 16-bit code;
                        // GetTypeWithDigital turns its two bytes into two characters, and then '0'
                        // characters are dropped and the rest lowercased. Example: data1
                        // 0x41420000 gives code 0x4142, characters "AB", lookup key "ab".
                        int type = Convert.ToInt32(deviceUpdate.data1.ToString("X8").Substring(0, 4), 16);
                        // String.Replace swaps every "0001" in the service UUID, giving read
                        // (0003) and write (0002) ids without a characteristic scan; for example
                        // "{12340001-..." becomes "{12340003-..." for reading.
                        toy.readId = toy.servicesUuid.Replace("0001", "0003");
                        toy.writeId = toy.servicesUuid.Replace("0001", "0002");
                        string toyType = GetTypeWithDigital(type);
                        toyType = toyType.Replace("0", "").ToLower();

                        // A code missing from wordToType leaves typeName as "Other" and adds no
                        // allToysType entry, so command filtering and multi-motor lines do not
                        // apply to that device.
                        if (wordToType.ContainsKey(toyType))
                        {
                            toy.typeName = wordToType[toyType];
                            if (!allToysType.ContainsKey(toy.id))
                            {
                                allToysType.Add(toy.id, toy.typeName);
                            }
                        }
                        if (deviceUpdate.nameUpdated)
                        {
                            toy.name = deviceUpdate.name;
                        }
                        toy.address = deviceUpdate.address;
                        toy.initCompleted = true;
                        // The snapshot copies the record's fields at this moment; later changes
                        // reach it only where other code updates allToys entries directly.
                        if (!toy.hasNotify)
                        {
                            SolvaVikToy t = new SolvaVikToy();
                            t.id = toy.id;
                            t.name = toy.name;
                            t.address = toy.address;
                            t.battery = toy.battery;
                            t.isConnected = toy.isConnected;
                            t.typeName = toy.typeName;
                            t.isSupportDataReporting = toy.isSupportDataReporting;
                            allToys.Add(t);
                            onGetToyEvent.Invoke(deviceUpdate.id, t);
                            toy.hasNotify = true;
                        }
                        allToysBackground.Add(toy);
                    }
                }
                else
                {
                    // isSet marks a new record, which is added to allToysBackground only after
                    // servicesUuid and the type have been filled below.
                    bool isSet = false;
                    BrilenorMyWinBleToy toy = allToysBackground.Find(t => t.id == deviceUpdate.id);
                    SolvaVikToy solvaVikToy = allToys.Find(t => t.id == deviceUpdate.id);
                    if (toy == null)
                    {
                        toy = new BrilenorMyWinBleToy();
                        toy.id = deviceUpdate.id;
                        toy.address = deviceUpdate.address;
                        if (deviceUpdate.nameUpdated)
                        {
                            toy.name = deviceUpdate.name;
                        }
                        if (deviceUpdate.isConnectedUpdated)
                        {
                            toy.isConnected = deviceUpdate.isConnected;
                        }
                        if (!addressUuid.ContainsKey(deviceUpdate.id))
                        {
                            addressUuid.Add(deviceUpdate.id, new string[] { deviceUpdate.data1.ToString("X8"), deviceUpdate.data2.ToString("X4"), deviceUpdate.data3.ToString("X4") });
                        }

                        isSet = true;
                    }
                    else
                    {
                        // An existing name is kept; only an empty one is filled from the update.
                        if (string.IsNullOrEmpty(toy.name) && deviceUpdate.nameUpdated)
                        {
                            toy.name = deviceUpdate.name;
                        }
                        if (deviceUpdate.isConnectedUpdated)
                        {
                            // onConnectChangeEvent fires only on a real change and before the
                            // stored state is updated.
                            if (toy.isConnected != deviceUpdate.isConnected)
                            {
                                onConnectChangeEvent.Invoke(deviceUpdate.id, deviceUpdate.isConnected);
                            }
                            toy.isConnected = deviceUpdate.isConnected;
                            if (isConnected.ContainsKey(deviceUpdate.id))
                            {
                                isConnected[deviceUpdate.id] = deviceUpdate.isConnected;
                            }
                            else
                            {
                                isConnected.Add(deviceUpdate.id, deviceUpdate.isConnected);
                            }
                            if (solvaVikToy != null)
                            {
                                solvaVikToy.isConnected = toy.isConnected;
                            }
                        }
                        toy.address = deviceUpdate.address;
                        if (!addressUuid.ContainsKey(deviceUpdate.id))
                        {
                            addressUuid.Add(deviceUpdate.id, new string[] { deviceUpdate.data1.ToString("X8"), deviceUpdate.data2.ToString("X4"), deviceUpdate.data3.ToString("X4") });
                        }
                    }
                    // Runs for new and existing records until servicesUuid is set, using the same
                    // UUID form and type lookup as the nonzero-type branch but leaving readId and
                    // writeId empty, so ConnectToysIEnumerator scans for them.
                    if (addressUuid.ContainsKey(toy.id) && (toy.servicesUuid == null || toy.servicesUuid == ""))
                    {
                        string[] result = addressUuid[toy.id];
                        toy.servicesUuid = "{" + result[0] + "-" + result[1] + "-" + result[2] + "-BBD5-A6920E4C5653}";
                        toy.pre = System.Convert.ToInt32(result[0], 16);
                        int type = Convert.ToInt32(result[0].Substring(0, 4), 16);
                        string toyType = GetTypeWithDigital(type);
                        toyType = toyType.Replace("0", "").ToLower();
                        if (wordToType.ContainsKey(toyType))
                        {
                            toy.typeName = wordToType[toyType];
                            if (!allToysType.ContainsKey(toy.id))
                            {
                                allToysType.Add(toy.id, toy.typeName);
                            }
                        }
                    }
                    if (isSet)
                    {
                        allToysBackground.Add(toy);
                    }
                }
            }
        }

        /// <summary>
        /// Three modes under connectObj. With no id it peeks at the head. With an id and
        /// isCompleted false it queues the id once and sets isConnecting. With isCompleted true it
        /// removes the id and, if the list is then empty, clears isConnecting and fires
        /// onConnectToysCompletedEvent. Only the peek mode returns anything but null.
        /// </summary>
        private string GetOrSetConnect(string id = null, bool isCompleted = false)
        {
            lock (connectObj)
            {
                if (id == null)
                {
                    if (connectIds.Count > 0)
                    {
                        return connectIds[0];
                    }
                    return null;
                }
                if (!isCompleted)
                {
                    if (!connectIds.Contains(id))
                    {
                        connectIds.Add(id);
                        isConnecting = true;
                    }

                }
                else
                {
                    if (connectIds.Contains(id))
                    {
                        connectIds.Remove(id);
                    }
                    // The event fires on any completion call that leaves the list empty, including
                    // calls for ids that were never queued.
                    if (connectIds.Count == 0)
                    {
                        isConnecting = false;
                        onConnectToysCompletedEvent.Invoke();
                    }
                }
            }


            return null;
        }


        private List<string> GetAllConnectIds()
        {
            lock (connectObj)
            {
                // Returns a copy, so callers can iterate while other calls change the list.
                return new List<string>(connectIds);
            }

        }
        /// <summary>
        /// 执行连接想要连接的设备
        /// </summary>
        /// <param name="ids"></param>
        public void ConnectToys(List<string> ids)
        {
            // Only queues ids; ConnectToysIEnumerator starts the work within about a second, and
            // GetOrSetConnect ignores ids already queued.
            for (int i = 0; i < ids.Count; i++)
            {
                string id = ids[i];
                GetOrSetConnect(id);
            }
        }

        /// <summary>
        /// 执行断开我想断开的设备
        /// </summary>
        /// <param name="ids"></param>
        public void DisconnectToys(List<string> ids)
        {
            // Ids without a public snapshot in allToys are skipped; the rest are queued once each
            // for ConnectToysIEnumerator.
            foreach (var id in ids)
            {
                SolvaVikToy toy = allToys.Find(t => t.id == id);
                if (toy != null)
                {
                    GetOrSetDisConnect(id);
                }
            }
        }

        /// <summary>
        /// Same three modes as GetOrSetConnect, applied to disConnectIds, isDisConnecting and
        /// onDisConnectToysCompletedEvent.
        /// </summary>
        private string GetOrSetDisConnect(string id = null, bool isCompleted = false)
        {
            lock (disConnectObj)
            {
                if (id == null)
                {
                    if (disConnectIds.Count > 0)
                    {
                        return disConnectIds[0];
                    }
                    return null;
                }
                if (!isCompleted)
                {
                    if (!disConnectIds.Contains(id))
                    {
                        disConnectIds.Add(id);
                        isDisConnecting = true;
                    }

                }
                else
                {
                    if (disConnectIds.Contains(id))
                    {
                        disConnectIds.Remove(id);
                    }
                    if (disConnectIds.Count == 0)
                    {
                        isDisConnecting = false;
                        onDisConnectToysCompletedEvent.Invoke();
                    }
                }
            }


            return null;
        }

        private string GetTypeWithDigital(int type)
        {
            // Splits the low 16 bits into a high and a low byte and returns them as two
            // characters. Example: 0x4142 gives bytes 0x41 and 0x42, returned as "AB".
            int hi = (type >> 8) & 0xFF;
            int low = (type) & 0xFF;
            char hiC = Convert.ToChar(hi);
            char lowC = Convert.ToChar(low);
            return hiC.ToString() + lowC.ToString();
        }


        private void OnApplicationQuit()
        {
            BleApi.Quit();
        }


        /// <summary>
        /// 扫描设备 开始，扫描到的设备会存储在allToys里
        /// </summary>
        public void ScanDevices()
        {
            // Calls while a scan runs are ignored; the flag is cleared by StopDeviceScan or when
            // Update sees the FINISHED status.
            if (!isScanningDevices)
            {
                BleApi.StartDeviceScan();
                isScanningDevices = true;
            }
        }

        /// <summary>
        /// 扫描设备  结束
        /// </summary>
        public void StopDeviceScan()
        {
            isScanningDevices = false;
            BleApi.StopDeviceScan();
        }

        /// <summary>
        /// 开始扫描私有services
        /// </summary>
        /// <param name="deviceId"></param>
        private void StartServiceScan(string deviceId)
        {
            // Only one service scan runs at a time; a request made while one runs is dropped, and
            // the device stays marked as being set up until ConnectToysIEnumerator's 15-second
            // limit passes.
            if (!isScanningServices)
            {
                BleApi.ScanServices(deviceId);
                isScanningServices = true;
            }
        }




        /// <summary>
        /// 开始扫描私有Characteristics
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="serviceUuid"></param>
        private void StartCharacteristicScan(string deviceId, string serviceUuid)
        {
            // Only one characteristic scan runs at a time; Update clears the flag when it sees
            // FINISHED.
            if (!isScanningCharacteristics)
            {
                BleApi.ScanCharacteristics(deviceId, serviceUuid);
                isScanningCharacteristics = true;
            }
            else
            {
                _subscribingIds.Remove(deviceId); // 正在扫描其它设备, 下一轮再连接
            }
        }



        private void Subscribe(string deviceId, string serviceUuid, string characteristicId)
        {
            // Setting the flag makes Update start draining notifications each frame.
            isSubscribed = true;
            BleApi.SubscribeCharacteristic(deviceId, serviceUuid, characteristicId, false);
        }

        private void Write(string deviceId, string serviceUuid, string characteristicId, string text)
        {
            // Writes to ids that IsConnected does not report are dropped without raising any error
            // event.
            if (IsConnected(deviceId))
            {
                byte[] bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(text); // 每个字符一个字节, 二进制命令原样发送
                BleApi.BLEData data = new BleApi.BLEData();
                // buf is a fresh 512-byte array; size carries the real length, and Update treats
                // size 0 as an empty queue.
                data.buf = new byte[512];
                data.size = (short)bytes.Length;
                data.deviceId = deviceId;
                data.serviceUuid = serviceUuid;
                data.characteristicUuid = characteristicId;
                for (int i = 0; i < bytes.Length; i++)
                    data.buf[i] = bytes[i];
                // Queued rather than sent, so writes from every caller go out in call order at
                // Update's 0.11 s pace.
                GetOrAddToWriteList(data, true);
            }
            else
            {
            }
        }

        /// <summary>
        /// Two modes under sendLockObj: with isAdd it enqueues data and returns it; otherwise it
        /// dequeues the oldest packet, or returns the passed data unchanged when the queue is
        /// empty.
        /// </summary>
        private BleApi.BLEData GetOrAddToWriteList(BleApi.BLEData data, bool isAdd = false)
        {
            lock (sendLockObj)
            {
                if (!isAdd)
                {
                    if (sendList.Count == 0)
                    {
                        return data;
                    }
                    return sendList.Dequeue();
                }
                else
                {
                    sendList.Enqueue(data);
                    return data;
                }
            }
        }

        /// <summary>
        /// 往设备中写数据
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="serviceUuid"></param>
        /// <param name="characteristicId"></param>
        /// <param name="bytes"></param>
        private void WriteBytes(string deviceId, string serviceUuid, string characteristicId, byte[] bytes)
        {
            // Unlike Write, sends at once through BleApi.SendData, outside sendList and its
            // pacing; the PatternV2 methods use it for their binary packets.
            if (IsConnected(deviceId))
            {
                BleApi.BLEData data = new BleApi.BLEData();
                data.buf = new byte[512];
                data.size = (short)bytes.Length;
                data.deviceId = deviceId;
                data.serviceUuid = serviceUuid;
                data.characteristicUuid = characteristicId;
                for (int i = 0; i < bytes.Length; i++)
                    data.buf[i] = bytes[i];
                BleApi.SendData(in data);
            }
            else
            {
            }
        }

        /// <summary>
        /// 获取电量
        /// </summary>
        /// <param name="toyId"></param>
        public void GetBattery(string toyId)
        {
            // The reply arrives later as a GETBTY notification handled in Update, which raises
            // onGetBatteryEvent and stores the value on the snapshot.
            int index = allToysBackground.FindIndex(t => t.id == toyId);
            if (index >= 0)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, "Battery,GETBTY");
            }
        }

        /// <summary>
        /// 使用Vibrate、Rotate、Air、Thrusting 之一
        /// timeSec=0 永久动作
        /// timeSec>0 动作持续n秒
        /// loopRunningSec 与 loopPauseSec 设置动作间间隔 运行n秒
        /// </summary>
        /// <param name="toyId"></param>
        /// <param name="commands"></param>
        /// <param name="timeSec"></param>
        /// <param name="loopRunningSec"></param>
        /// <param name="loopPauseSec"></param>
        public void SendFunctions(List<string> toyIds, List<BrilenorCommand> commands, float timeSec, float loopRunningSec, float loopPauseSec)
        {
            // Negative durations become 0, which SendFunctionsIEnumerator treats as running until
            // stopped.
            if (timeSec < 0)
            {
                timeSec = 0;
            }
            // Every listed device is stopped first, connected or not, so coroutines from an
            // earlier call end before the new ones start.
            StopAll(toyIds);
            foreach (string toyId in toyIds)
            {
                if (!IsConnected(toyId))
                {
                    onSendCommandErrorEvent.Invoke(toyId, 404);
                    continue;
                }
                // A per-device copy, so filtering for one device leaves the caller's list and the
                // other devices' lists untouched.
                List<BrilenorCommand> newCommands = new List<BrilenorCommand>(commands);

                String value = "";
                bool result = allToysType.TryGetValue(toyId, out value);
                if (result)
                {
                    if (BrilenorSupportCommands.ContainsKey(value.ToLower()))
                    {
                        for (int i = newCommands.Count - 1; i >= 0; i--)
                        {
                            // VIBTATE is always kept, because WriteFunction and
                            // WriteMultiplyCommand spread it over the vibrate channels the type
                            // has; devices without an allToysType entry keep every command.
                            if (!BrilenorSupportCommands[value.ToLower()].Contains(newCommands[i].type) && newCommands[i].type != BrilenorCommandType.VIBTATE)
                            {
                                newCommands.RemoveAt(i);
                            }
                        }
                    }
                }


                if (sendCoroutines.ContainsKey(toyId))
                {
                    // StopAll already stopped the coroutine stored for this id, so the entry is
                    // simply overwritten.
                    sendCoroutines[toyId] = StartCoroutine(SendFunctionsIEnumerator(toyId, newCommands, timeSec, loopRunningSec, loopPauseSec));
                }
                else
                {
                    sendCoroutines.Add(toyId, StartCoroutine(SendFunctionsIEnumerator(toyId, newCommands, timeSec, loopRunningSec, loopPauseSec)));
                }
            }

        }
        public void SetPosition(List<string> ids, int position)
        {
            foreach (var id in ids)
            {
                // GetSupportById returns null for unpublished ids, and comparing with true treats
                // that as unsupported. The position is written at once, without stopping running
                // coroutines.
                if (GetSupportById(id)?.Contains(BrilenorCommandType.POSITION) == true)
                {
                    WriteFunction(id, BrilenorCommandType.POSITION, position);
                }
            }

        }
        public void SetPosition(string id, int position)
        {
            if (GetSupportById(id)?.Contains(BrilenorCommandType.POSITION) == true)
            {
                WriteFunction(id, BrilenorCommandType.POSITION, position);
            }
        }

        /// <summary>
        /// Plays one of four fixed strength sequences, picked by mode 1 to 4, stepping every 500 ms
        /// over every command the device's type supports, with "Other" as fallback. Unlike
        /// SendFunctions and SendPattern it does not clamp timeSec.
        /// </summary>
        public void SendPreset(List<string> toyIds, int mode, float timeSec)
        {
            StopAll(toyIds);
            foreach (var toyId in toyIds)
            {
                if (!IsConnected(toyId))
                {
                    onSendCommandErrorEvent.Invoke(toyId, 404);
                    continue;
                }
                List<BrilenorCommandType> typeList = new List<BrilenorCommandType>();
                String value = "";
                bool result = allToysType.TryGetValue(toyId, out value);
                if (result)
                {
                    if (BrilenorSupportCommands.ContainsKey(value.ToLower()))
                    {
                        typeList = BrilenorSupportCommands[value.ToLower()];
                    }
                    else
                    {
                        typeList = BrilenorSupportCommands["Other"];
                    }
                }
                else
                {
                    typeList = BrilenorSupportCommands["Other"];
                }
                // Each row is a strength sequence that SendPatternIEnumerator cycles through; the
                // row for mode 3, for example, alternates 20 and 0 every half second.
                int[][] presets = {
                new int[] { 8, 10, 12, 20, 14, 20, 14, 20, 20, 0 },
                new int[] { 8, 10, 12, 14, 20, 20, 0 },
                new int[] { 20, 0 },
                new int[] { 8, 10, 12, 14, 16, 20, 16, 14, 12, 10, 8 }
                };
                // Clears queued pattern writes for every device, not only those listed.
                listSendCommand.Clear();
                if (sendCoroutines.ContainsKey(toyId))
                {
                    sendCoroutines[toyId] = StartCoroutine(SendPatternIEnumerator(toyId, typeList, presets[mode - 1], timeSec, 500));
                }
                else
                {
                    sendCoroutines.Add(toyId, StartCoroutine(SendPatternIEnumerator(toyId, typeList, presets[mode - 1], timeSec, 500)));
                }

                //如果支持双震发送协程
                if (patternCoroutines.ContainsKey(toyId))
                {
                    // The pacer ticks every 0.21 s when the type has both VIBTATE1 and VIBTATE2,
                    // else every 0.11 s.
                    patternCoroutines[toyId] = StartCoroutine(PatternIEnumerator(toyId, typeList.Contains(BrilenorCommandType.VIBTATE1) && typeList.Contains(BrilenorCommandType.VIBTATE2)));
                }
                else
                {
                    patternCoroutines.Add(toyId, StartCoroutine(PatternIEnumerator(toyId, typeList.Contains(BrilenorCommandType.VIBTATE1) && typeList.Contains(BrilenorCommandType.VIBTATE2))));
                }
            }
        }

        /// <summary>
        /// Cycles strengthValues on each device every intervalsMs milliseconds, over the given
        /// command types or, when types is empty, over all types the device supports. Negative
        /// durations become 0 (endless) and intervals below 100 ms become 100 ms.
        /// </summary>
        public void SendPattern(List<string> toyIds, List<BrilenorCommandType> types, List<int> strengthValues, float timeSec, int intervalsMs = 150)
        {

            if (timeSec < 0)
            {
                timeSec = 0;
            }
            if (intervalsMs < 100)
            {
                intervalsMs = 100;
            }
            StopAll(toyIds);
            List<BrilenorCommandType> askedTypes = types;

            foreach (var toyId in toyIds)
            {
                types = new List<BrilenorCommandType>(askedTypes); // 每个设备用自己的副本, 不改调用者的列表和支持表
                if (!IsConnected(toyId))
                {
                    onSendCommandErrorEvent.Invoke(toyId, 404);
                    continue;
                }
                String value = "";
                bool result = allToysType.TryGetValue(toyId, out value);
                // isDoubleVibrate selects the slower 0.21 s pacing in PatternIEnumerator.
                bool isDoubleVibrate = false;
                if (result)
                {
                    if (BrilenorSupportCommands.ContainsKey(value.ToLower()))
                    {
                        if (BrilenorSupportCommands[value.ToLower()].Contains(BrilenorCommandType.VIBTATE1) && BrilenorSupportCommands[value.ToLower()].Contains(BrilenorCommandType.VIBTATE2))
                        {
                            isDoubleVibrate = true;
                        }
                    }
                }

                if (result)
                {
                    // An explicit list is filtered as in SendFunctions, keeping VIBTATE; an empty
                    // list takes the support table's own list, which the coroutine only reads.
                    // Devices without an allToysType entry keep the requested list as it is, so an
                    // empty request writes nothing at each step.
                    if (types.Count != 0)
                    {
                        if (BrilenorSupportCommands.ContainsKey(value.ToLower()))
                        {
                            for (int i = types.Count - 1; i >= 0; i--)
                            {
                                if (!BrilenorSupportCommands[value.ToLower()].Contains(types[i]) && types[i] != BrilenorCommandType.VIBTATE)
                                {
                                    types.RemoveAt(i);
                                }
                            }
                        }

                    }
                    else
                    {
                        if (BrilenorSupportCommands.ContainsKey(value.ToLower()))
                        {
                            types = BrilenorSupportCommands[value.ToLower()];
                        }
                        else
                        {
                            types = BrilenorSupportCommands["Other"];
                        }
                    }
                }
                if (sendCoroutines.ContainsKey(toyId))
                {
                    // Each device's coroutine gets its own array copy of strengthValues.
                    sendCoroutines[toyId] = StartCoroutine(SendPatternIEnumerator(toyId, types, strengthValues.ToArray(), timeSec, intervalsMs));
                }
                else
                {
                    sendCoroutines.Add(toyId, StartCoroutine(SendPatternIEnumerator(toyId, types, strengthValues.ToArray(), timeSec, intervalsMs)));
                }
                //如果支持双震发送协程
                if (patternCoroutines.ContainsKey(toyId))
                {
                    patternCoroutines[toyId] = StartCoroutine(PatternIEnumerator(toyId, isDoubleVibrate));
                }
                else
                {
                    patternCoroutines.Add(toyId, StartCoroutine(PatternIEnumerator(toyId, isDoubleVibrate)));
                }
            }
        }

        /// <summary>
        /// Sets every function the type supports to 0, as one multi-motor line when
        /// isSupportMultiplyCommand allows it, else as one WriteFunction per function. Devices
        /// without an allToysType entry use the "Other" list.
        /// </summary>
        private void Stop(string toyId)
        {
            bool isMultiply = isSupportMultiplyCommand(toyId);
            String value = "";
            bool result = allToysType.TryGetValue(toyId, out value);
            if (result)
            {
                if (BrilenorSupportCommands.ContainsKey(value.ToLower()))
                {
                    List<BrilenorCommandType> types = BrilenorSupportCommands[value.ToLower()];
                    if (isMultiply)
                    {
                        List<BrilenorCommand> commands = new List<BrilenorCommand>();
                        for (int i = 0; i < types.Count; i++)
                        {
                            BrilenorCommand command = new BrilenorCommand();
                            command.type = types[i];
                            command.value = 0;
                            commands.Add(command);
                        }
                        WriteMultiplyCommand(toyId, commands);
                    }
                    else
                    {

                        for (int i = 0; i < types.Count; i++)
                        {
                            WriteFunction(toyId, types[i], 0);
                        }
                    }
                }
            }
            else
            {
                var types = BrilenorSupportCommands["Other"];
                if (isMultiply)
                {
                    List<BrilenorCommand> commands = new List<BrilenorCommand>();
                    for (int i = 0; i < types.Count; i++)
                    {
                        BrilenorCommand command = new BrilenorCommand();
                        command.type = types[i];
                        command.value = 0;
                        commands.Add(command);
                    }
                    WriteMultiplyCommand(toyId, commands);
                }
                else
                {
                    for (int i = 0; i < types.Count; i++)
                    {
                        WriteFunction(toyId, types[i], 0);
                    }
                }
            }
        }

        /// <summary>
        /// Stops both coroutines of each id and then zeroes its functions through Stop; the
        /// dictionary entries stay until a new send overwrites them.
        /// </summary>
        public void StopAll(List<string> toyIds)
        {
            foreach (string toyId in toyIds)
            {
                if (sendCoroutines.ContainsKey(toyId))
                {
                    StopCoroutine(sendCoroutines[toyId]);
                }

                if (patternCoroutines.ContainsKey(toyId))
                {
                    StopCoroutine(patternCoroutines[toyId]);
                }
                Stop(toyId);
            }
        }


        /// <summary>
        /// Pacer for patterns sent without multi-motor lines: on every tick it sends the head of
        /// listSendCommand. Example: a step that queued three commands needs three ticks, 0.33 s at
        /// 0.11 s pacing, before all three are written.
        /// </summary>
        private IEnumerator PatternIEnumerator(string toyId, bool isDoubleVibrate)
        {
            var startTime = Time.realtimeSinceStartup;
            float time = isDoubleVibrate ? 0.21f : 0.11f;//双震动，0.21s震动一次，否则0.11s震动一次
            while (true)
            {

                // Waits frame by frame until the interval has passed since the last tick.
                while (Time.realtimeSinceStartup - startTime < time)
                {
                    yield return null;
                }
                startTime = Time.realtimeSinceStartup;
                OperatePatternCommand(PatternOperate.Operate, toyId, BrilenorCommandType.VIBTATE, 0);

            }
        }
        /// <summary>
        /// Sends commands once, or in run/pause cycles when loopRunning is nonzero. Each send uses
        /// the position packet when any POSITION command is present, else one multi-motor line when
        /// supported, else one WriteFunction per command; finite runs end with Stop.
        /// </summary>
        private IEnumerator SendFunctionsIEnumerator(string toyId, List<BrilenorCommand> commands, float timeSec, float loopRunning, float loopPause)
        {
            bool isMultiply = isSupportMultiplyCommand(toyId);
            BrilenorCommand positionCommand = commands.Find(t => t.type == BrilenorCommandType.POSITION);
            var isSolaceProCommand = positionCommand != null;
            var sendFunctionTime = Time.realtimeSinceStartup + timeSec; //结束发送协程时刻
            // Single shot: with timeSec 0 the coroutine ends a frame later and the device keeps
            // running; otherwise it waits timeSec seconds of realtime and then stops the device.
            if (loopRunning==0)
            {
                if (isSolaceProCommand)
                {
                    WriteFunctionToSolacePro(toyId, commands);
                }
                else
                {
                    if (isMultiply)
                    {
                        WriteMultiplyCommand(toyId, commands);
                    }
                    else
                    {
                        foreach (var a in commands)
                        {
                            WriteFunction(toyId, a);
                        }
                    }
                }
                if (timeSec != 0)
                {
                    while (Time.realtimeSinceStartup < sendFunctionTime)
                    {
                        yield return null;
                    }
                }

                yield return null;
                if (timeSec != 0)
                {
                    Stop(toyId);
                }
            }
            else
            {
                // Looping: timeSec 0 becomes int.MaxValue seconds, which makes the loop
                // effectively endless and the final Stop unconditional. Example: timeSec 10,
                // loopRunning 2, loopPause 1 sends at 0, 3, 6 and 9 s and stops at 2, 5, 8 and 10
                // s.
                if (timeSec == 0)
                {
                    timeSec = int.MaxValue;
                }
                sendFunctionTime = Time.realtimeSinceStartup + timeSec; //结束发送协程时刻
                while (Time.realtimeSinceStartup < sendFunctionTime)
                {
                    var startTime = Time.realtimeSinceStartup;//开始发送采用时刻

                    if (isSolaceProCommand)
                    {
                        WriteFunctionToSolacePro(toyId, commands);
                    }
                    else
                    {
                        if (isMultiply)
                        {
                            WriteMultiplyCommand(toyId, commands);
                        }
                        else
                        {
                            foreach (var a in commands)
                            {
                                WriteFunction(toyId, a);
                            }
                        }
                    }
                    while (Time.realtimeSinceStartup - startTime < loopRunning && Time.realtimeSinceStartup < sendFunctionTime)
                    {
                        yield return null;

                    }
                    // Stop zeroes every supported function, not only those named in commands.
                    Stop(toyId);
                    startTime = Time.realtimeSinceStartup;
                    while (Time.realtimeSinceStartup - startTime < loopPause && Time.realtimeSinceStartup < sendFunctionTime)
                    {
                        yield return null;

                    }
                }
                if (timeSec != 0)
                {
                    Stop(toyId);
                }
            }
        }

        /// <summary>
        /// Steps through valueList every timeMs, writing the step's value to every type in typeList
        /// until timeSec (0 meaning endless) has passed, then zeroes the device and waits 0.4 s.
        /// Lists containing PUMP take the first branch, which also sends a pump level every 6
        /// seconds; the other branch repeats the same step logic.
        /// </summary>
        private IEnumerator SendPatternIEnumerator(string toyId, List<BrilenorCommandType> typeList, int[] valueList, float timeSec, int timeMs)
        {
            if (timeSec == 0)
            {
                timeSec = int.MaxValue;
            }
            // Checked once at the start, so a version report arriving mid-pattern does not change
            // the format used.
            bool isSupportMultiply = isSupportMultiplyCommand(toyId);

            float startTime = 0;
            float endTime = Time.realtimeSinceStartup + timeSec;
            int index = 0;//当前位置下标
            if (typeList.Contains(BrilenorCommandType.PUMP))
            {
                // Pump levels for each 6-second window, averaged from the whole pattern; see
                // getPumpValue.
                List<int> needPump = getPumpValue(valueList, timeSec, timeMs);

                WriteFunction(toyId, BrilenorCommandType.PUMP, needPump[0]);
                int curPump = 0;
                float pumpTime = Time.realtimeSinceStartup;

                while (Time.realtimeSinceStartup < endTime)
                {

                    // Every 6 s the next window's level is sent; an endless pattern has a single
                    // window, so it resends index 0 instead of advancing.
                    if (Time.realtimeSinceStartup - pumpTime >= 6)
                    {
                        if (timeSec != int.MaxValue)
                        {
                            curPump++;
                        }
                        pumpTime = Time.realtimeSinceStartup;
                        WriteFunction(toyId, BrilenorCommandType.PUMP, needPump[curPump]);
                    }
                    startTime = Time.realtimeSinceStartup;

                    if (isSupportMultiply)
                    {
                        List<BrilenorCommand> commands = new List<BrilenorCommand>();
                        for (int i = 0; i < typeList.Count; i++)
                        {
                            BrilenorCommand command = new BrilenorCommand();
                            command.type = typeList[i];
                            // DEPTH takes a level from 0 to 3: 1–7 → 1, 8–14 → 2, 15–20 → 3, and
                            // anything else, including 0 and values above 20, → 0. Example: 12 →
                            // 2.
                            if (command.type == BrilenorCommandType.DEPTH)
                            {
                                var value = valueList[index];
                                if (value > 0 && value < 8)
                                {
                                    value = 1;
                                }
                                else if (value > 7 && value < 15)
                                {
                                    value = 2;
                                }
                                else if (value > 14 && value < 21)
                                {
                                    value = 3;
                                }
                                else
                                {
                                    value = 0;
                                }
                                command.value = value;
                            }
                            else
                            {
                                command.value = valueList[index];
                            }
                            commands.Add(command);
                        }
                        WriteMultiplyCommand(toyId, commands);
                    }
                    else
                    {
                        // Without multi-motor support the writes are queued in listSendCommand and
                        // released by PatternIEnumerator, one per tick.
                        for (int i = 0; i < typeList.Count; i++)
                        {
                            if (typeList[i] == BrilenorCommandType.DEPTH)
                            {
                                var value = valueList[index];
                                if (value > 0 && value < 8)
                                {
                                    value = 1;
                                }
                                else if (value > 7 && value < 15)
                                {
                                    value = 2;
                                }
                                else if (value > 14 && value < 21)
                                {
                                    value = 3;
                                }
                                else
                                {
                                    value = 0;
                                }
                                OperatePatternCommand(PatternOperate.Add, toyId, typeList[i], value);
                            }
                            else
                            {
                                OperatePatternCommand(PatternOperate.Add, toyId, typeList[i], valueList[index]);
                            }
                        }
                    }
                    index++;
                    // The index wraps to 0, so valueList repeats until the time runs out.
                    if (index > valueList.Length - 1)
                    {
                        index = 0;
                    }

                    // Waits out the step interval but never past endTime, so the last step ends on
                    // time.
                    while (Time.realtimeSinceStartup - startTime < timeMs / 1000f && Time.realtimeSinceStartup < endTime)
                    {
                        yield return null;
                    }
                }
            }
            else
            {
                while (Time.realtimeSinceStartup < endTime)
                {
                    startTime = Time.realtimeSinceStartup;
                    if (isSupportMultiply)
                    {
                        List<BrilenorCommand> commands = new List<BrilenorCommand>();
                        for (int i = 0; i < typeList.Count; i++)
                        {
                            BrilenorCommand command = new BrilenorCommand();
                            command.type = typeList[i];
                            if (command.type == BrilenorCommandType.DEPTH)
                            {
                                var value = valueList[index];
                                if (value > 0 && value < 8)
                                {
                                    value = 1;
                                }
                                else if (value > 7 && value < 15)
                                {
                                    value = 2;
                                }
                                else if (value > 14 && value < 21)
                                {
                                    value = 3;
                                }
                                else
                                {
                                    value = 0;
                                }
                                command.value = value;
                            }
                            else
                            {
                                command.value = valueList[index];
                            }
                            commands.Add(command);
                        }
                        WriteMultiplyCommand(toyId, commands);
                    }
                    else
                    {
                        for (int i = 0; i < typeList.Count; i++)
                        {
                            if (typeList[i] == BrilenorCommandType.DEPTH)
                            {
                                var value = valueList[index];
                                if (value > 0 && value < 8)
                                {
                                    value = 1;
                                }
                                else if (value > 7 && value < 15)
                                {
                                    value = 2;
                                }
                                else if (value > 14 && value < 21)
                                {
                                    value = 3;
                                }
                                else
                                {
                                    value = 0;
                                }
                                OperatePatternCommand(PatternOperate.Add, toyId, typeList[i], value);
                            }
                            else
                            {
                                OperatePatternCommand(PatternOperate.Add, toyId, typeList[i], valueList[index]);
                            }
                        }
                    }
                    index++;
                    if (index > valueList.Length - 1)
                    {
                        index = 0;
                    }

                    // Unlike the PUMP branch, this wait ignores endTime, so the final step can run
                    // up to one interval past timeSec.
                    while (Time.realtimeSinceStartup - startTime < timeMs / 1000f)
                    {
                        yield return null;
                    }
                }
            }
            // The pacer is stopped first so no queued write reaches the device after the zeroing
            // below.
            if (patternCoroutines.ContainsKey(toyId))
            {
                StopCoroutine(patternCoroutines[toyId]);
            }
            if (isSupportMultiply)
            {
                List<BrilenorCommand> commands = new List<BrilenorCommand>();
                for (int i = 0; i < typeList.Count; i++)
                {
                    BrilenorCommand command = new BrilenorCommand();
                    command.type = typeList[i];
                    command.value = 0;
                    commands.Add(command);
                }
                WriteMultiplyCommand(toyId, commands);
            }
            else
            {
                // End drops this device's queued writes and then calls Stop.
                OperatePatternCommand(PatternOperate.End, toyId, BrilenorCommandType.VIBTATE, 0);
            }

            yield return new WaitForSeconds(0.4f);
        }




        /// <summary>
        /// Modes of OperatePatternCommand: Add queues a write, Operate sends the oldest queued
        /// write, End drops one device's queued writes and stops it.
        /// </summary>
        private enum PatternOperate
        {
            Add,
            Operate,
            End
        }
        private void OperatePatternCommand(PatternOperate operateType, string toyId, BrilenorCommandType commandType, int value)
        {
            // All three modes share patternLock, so adds from several devices and pops from their
            // pacers never interleave within one operation.
            lock (patternLock)
            {
                if (operateType == PatternOperate.End)
                {
                    for (int i = listSendCommand.Count - 1; i >= 0; i--)
                    {
                        if (listSendCommand[i].id == toyId)
                        {
                            listSendCommand.RemoveAt(i);
                        }
                    }
                    Stop(toyId);
                }
                else if (operateType == PatternOperate.Operate)
                {
                    // Operate ignores its toyId and value and sends whatever entry is first, which
                    // may belong to another device.
                    if (listSendCommand.Count > 0)
                    {
                        WriteFunction(listSendCommand[0].id, listSendCommand[0].commandType, listSendCommand[0].value);
                        listSendCommand.RemoveAt(0);
                    }
                }
                else if (operateType == PatternOperate.Add)
                {
                    QueuedCommand command = new QueuedCommand();
                    command.id = toyId;
                    command.value = value;
                    command.commandType = commandType;
                    listSendCommand.Add(command);
                }
            }
        }

        /// <summary>
        /// 获取pump的相应值
        /// </summary>
        /// <param name="values"></param>
        /// <param name="sec"></param>
        /// <param name="ms"></param>
        /// <returns></returns>
        private List<int> getPumpValue(int[] values, float sec, int ms)
        {
            // Averages the pattern into one pump level from 0 to 3 per 6-second window. Example:
            // sec 12, ms 500, values {20, 0}: 2 windows of ceil(6000 / 500) = 12 steps; levels
            // alternate 3 and 0, each window sums to 18, and 18 / 12 = 1 by integer division,
            // giving [1, 1].
            List<int> pumpValue = new List<int>();
            int pump_len = (int)Mathf.Ceil(sec / 6);
            // An endless pattern arrives as int.MaxValue and gets a single window.
            if (sec == int.MaxValue)
            {
                pump_len = 1;
            }
            // Steps per window. Example: ms 150 gives ceil(40) = 40 steps.
            int pump_strength_num = (int)Mathf.Ceil(6000f / ms);
            int[] temp_pump = new int[pump_len * pump_strength_num];
            for (int i = 0; i < temp_pump.Length; i++)
            {
                // values is read cyclically: 0 → 0, below 7 (negatives included) → 1, 7–13 → 2, 14
                // and above → 3.
                int value = values[i % values.Length];
                if (value == 0)
                {
                    temp_pump[i] = 0;
                }
                else if (value < 7)
                {
                    temp_pump[i] = 1;
                }
                else if (value < 14)
                {
                    temp_pump[i] = 2;
                }
                else
                {
                    temp_pump[i] = 3;
                }
            }
            for (int i = 0; i < pump_len; i++)
            {
                int sums = 0;
                for (int j = 0; j < pump_strength_num; j++)
                {
                    sums += temp_pump[i * pump_strength_num + j];
                }
                pumpValue.Add(sums / pump_strength_num);
            }
            return pumpValue;
        }

        /// <summary>
        /// 监听数据上报是否生效
        /// </summary>
        /// <param name="toyId"></param>
        public void CheckDataReportingEnable(string toyId)
        {
            // Sends the CheckDR query only while the internal record says connected; the reply is
            // handled in Update, which sets isSupportDataReporting and raises
            // onGetToyDataReportingEnabled.
            int index = allToysBackground.FindIndex(t => t.id == toyId);
            if (index != -1)
            {
                if (allToysBackground[index].isConnected)
                {
                    Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, "Notify:off,CheckDR");
                }
            }
        }
        /// <summary>
        /// 设置数据上报状态
        /// </summary>
        /// <param name="toyId"></param>
        /// <param name="open"></param>
        /// <param name="mode">mode=0  上报频率，mode=1 上报灵敏度</param>
        public void SetDataReportingMode(string toyId, bool open, int mode = 0)
        {
            // One specific lowercase type name gets "Notify:On;" plus a command chosen by mode (0
            // or 1, an empty string otherwise), and other types get "Notify:On;" and "Gser:3;".
            // Closing sends a single command for that type and "Notify:Off;" plus "Gser:0;" for
            // the rest. For known devices the requested state is recorded in feedbackModeOpen.
            int index = allToysBackground.FindIndex(t => t.id == toyId);
            if (index != -1)
            {
                string type = allToysBackground[index].typeName;
                string modeStr = "";
                if (open)
                {
                    if (type == "solace pro")
                    {
                        switch (mode)
                        {
                            case 0:
                                modeStr = "BM";
                                break;

                            case 1:
                                modeStr = "SGM";
                                break;

                            default:
                                modeStr = "";
                                break;
                        }
                        Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, "Notify:On;");
                        Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, modeStr);

                    }
                    else
                    {
                        Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, "Notify:On;");
                        Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, "Gser:3;");

                    }


                    if (feedbackModeOpen.ContainsKey(toyId))
                    {
                        feedbackModeOpen[toyId] = true;
                    }
                    else
                    {
                        feedbackModeOpen.Add(toyId, true);
                    }
                }
                else
                {
                    Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, type == "solace pro" ? "EM" : "Notify:Off;");
                    if (type != "solace pro")
                    {
                        Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, "Gser:0;");
                    }


                    if (feedbackModeOpen.ContainsKey(toyId))
                    {
                        feedbackModeOpen[toyId] = false;
                    }
                    else
                    {
                        feedbackModeOpen.Add(toyId, false);
                    }
                }
            }
        }

        /// <summary>
        /// Maps one command to one text write on the device's write characteristic. VIBTATE is
        /// spread to each of VIBTATE1, VIBTATE2, VIBTATE3 and VIBTATE that the type's support list
        /// contains, plus a Slap write for one specific type name; this overload has no POSITION
        /// case, so a POSITION command sends nothing here.
        /// </summary>
        private void WriteFunction(string toyId, BrilenorCommand command)
        {
            int index = allToysBackground.FindIndex(t => t.id == toyId);

            // Devices never recorded by a scan are skipped without notice.
            if (index < 0)
            {
                return;
            }

            if (command.type == BrilenorCommandType.VIBTATE)
            {
                if (BrilenorSupportCommands.ContainsKey(allToysBackground[index].typeName.ToLower()) && BrilenorSupportCommands[allToysBackground[index].typeName.ToLower()].Contains(BrilenorCommandType.VIBTATE1))
                {
                    Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Vibrate1:{command.value};");
                }
                if (BrilenorSupportCommands.ContainsKey(allToysBackground[index].typeName.ToLower()) && BrilenorSupportCommands[allToysBackground[index].typeName.ToLower()].Contains(BrilenorCommandType.VIBTATE2))
                {
                    Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Vibrate2:{command.value};");
                }
                if (BrilenorSupportCommands.ContainsKey(allToysBackground[index].typeName.ToLower()) && BrilenorSupportCommands[allToysBackground[index].typeName.ToLower()].Contains(BrilenorCommandType.VIBTATE3))
                {
                    Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Vibrate3:{command.value};");
                }
                if (BrilenorSupportCommands.ContainsKey(allToysBackground[index].typeName.ToLower()) && BrilenorSupportCommands[allToysBackground[index].typeName.ToLower()].Contains(BrilenorCommandType.VIBTATE))
                {
                    Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Vibrate:{command.value};");
                }
                if (allToysBackground[index].typeName.ToLower() == "gush2")
                {
                    Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Slap:{command.value};");
                }
            }
            else if (command.type == BrilenorCommandType.VIBTATE1)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Vibrate1:{command.value};");
            }
            else if (command.type == BrilenorCommandType.VIBTATE2)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Vibrate2:{command.value};");
            }
            else if (command.type == BrilenorCommandType.VIBTATE3)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Vibrate3:{command.value};");
            }
            else if (command.type == BrilenorCommandType.ROTATE)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Rotate:{command.value};");
            }
            else if (command.type == BrilenorCommandType.PUMP)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Air:Level:{command.value};");
            }
            else if (command.type == BrilenorCommandType.THRUSTRING)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Thrusting:{command.value};");
            }
            else if (command.type == BrilenorCommandType.FINGERING)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Finger:{command.value};");
            }
            else if (command.type == BrilenorCommandType.SUCTION)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Suction:{command.value};");
            }
            else if (command.type == BrilenorCommandType.DEPTH)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Depth:{command.value};");
            }
            else if (command.type == BrilenorCommandType.OSCILLATE)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Slap:{command.value};");
            }
        }

        /// <summary>
        /// Builds one binary packet from the first BrilenorSolaceProCommand in commands; when there
        /// is none, falls back to one WriteFunction per command.
        /// </summary>
        private void WriteFunctionToSolacePro(string id, List<BrilenorCommand> commands)
        {
            int index = allToysBackground.FindIndex(t => t.id == id);
            if (index < 0)
            {
                return;
            }
            int speed = 0;
            BrilenorSolaceProCommand positionCommand = (BrilenorSolaceProCommand)commands.Find(t => t is BrilenorSolaceProCommand);

            if (positionCommand != null)
            {
                var thrustCommand = commands.Find(t => t.type == BrilenorCommandType.THRUSTRING);
                if (thrustCommand == null)
                {
                    // Speed is THRUSTRING × 5 when present, else VIBTATE × 5, else the position
                    // command's own value, clamped to 0–100. Example: THRUSTRING 12 gives 60,
                    // while 25 would give 125 and be clamped to 100.
                    var valueCommand = commands.Find(t => t.type == BrilenorCommandType.VIBTATE);
                    if (valueCommand != null)
                    {
                        speed = valueCommand.value * 5;
                    }
                    else
                    {
                        speed = positionCommand.value;
                    }
                }
                else
                {
                    speed = thrustCommand.value * 5;
                }
                if (speed <= 0)
                {
                    speed = 0;
                }
                else if (speed >= 100)
                {
                    speed = 100;
                }
                // Nine bytes: the ASCII prefix, then speed, strokeLow, strokeHigh and ';'.
                // ISO-8859-1 maps each byte to one char and back, so Write re-encodes exactly
                // these bytes.
                byte[] cmd = new byte[] { (byte)'F', (byte)'L', (byte)'V', (byte)'S', (byte)':', 0x00, 0x00, 0x00, (byte)';' };
                cmd[5] = (byte)speed; //速度
                cmd[6] = (byte)positionCommand.strokeLow; //舒适区间起始
                cmd[7] = (byte)positionCommand.strokeHigh; //舒适区间结束
                string text = Encoding.GetEncoding("ISO-8859-1").GetString(cmd);
                Write(id, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, text);
            }
            else
            {
                foreach (BrilenorCommand command in commands)
                {
                    WriteFunction(id, command);
                }
            }
        }

        /// <summary>
        /// Same mapping as the BrilenorCommand overload, plus POSITION, which is written as an
        /// FSetSite command.
        /// </summary>
        private void WriteFunction(string toyId, BrilenorCommandType type, int value)
        {
            int index = allToysBackground.FindIndex(t => t.id == toyId);

            if (index < 0)
            {
                return;
            }

            if (type == BrilenorCommandType.VIBTATE)
            {
                if (BrilenorSupportCommands.ContainsKey(allToysBackground[index].typeName.ToLower()) && BrilenorSupportCommands[allToysBackground[index].typeName.ToLower()].Contains(BrilenorCommandType.VIBTATE1))
                {
                    Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Vibrate1:{value};");
                }
                if (BrilenorSupportCommands.ContainsKey(allToysBackground[index].typeName.ToLower()) && BrilenorSupportCommands[allToysBackground[index].typeName.ToLower()].Contains(BrilenorCommandType.VIBTATE2))
                {
                    Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Vibrate2:{value};");
                }
                if (BrilenorSupportCommands.ContainsKey(allToysBackground[index].typeName.ToLower()) && BrilenorSupportCommands[allToysBackground[index].typeName.ToLower()].Contains(BrilenorCommandType.VIBTATE3))
                {
                    Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Vibrate3:{value};");
                }
                if (BrilenorSupportCommands.ContainsKey(allToysBackground[index].typeName.ToLower()) && BrilenorSupportCommands[allToysBackground[index].typeName.ToLower()].Contains(BrilenorCommandType.VIBTATE))
                {
                    Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Vibrate:{value};");
                }
                if (allToysBackground[index].typeName.ToLower() == "gush2")
                {
                    Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Slap:{value};");
                }
            }
            else if (type == BrilenorCommandType.VIBTATE1)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Vibrate1:{value};");
            }
            else if (type == BrilenorCommandType.VIBTATE2)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Vibrate2:{value};");
            }
            else if (type == BrilenorCommandType.VIBTATE3)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Vibrate3:{value};");
            }
            else if (type == BrilenorCommandType.ROTATE)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Rotate:{value};");
            }
            else if (type == BrilenorCommandType.PUMP)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Air:Level:{value};");
            }
            else if (type == BrilenorCommandType.THRUSTRING)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Thrusting:{value};");
            }
            else if (type == BrilenorCommandType.FINGERING)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Finger:{value};");
            }
            else if (type == BrilenorCommandType.SUCTION)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Suction:{value};");
            }
            else if (type == BrilenorCommandType.DEPTH)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Depth:{value};");
            }
            else if (type == BrilenorCommandType.POSITION)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"FSetSite:{value};");
            }
            else if (type == BrilenorCommandType.OSCILLATE)
            {
                Write(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, $"Slap:{value};");
            }
        }

        /// <summary>
        /// Listeners are kept per device id and created on first use; Update invokes them for Evt,
        /// Gser and H: notifications from that device.
        /// </summary>
        public void AddDataReportingListener(string id, UnityAction<string, BrilenorDataReportingEventType, int, int> action)
        {
            if (feedback.ContainsKey(id))
            {
                feedback[id].AddListener(action);
            }
            else
            {
                feedback.Add(id, new OnWinbleToyDataReportingEvent());
                feedback[id].AddListener(action);
            }
        }

        /// <summary>
        /// Removing from an id that has no listener list does nothing.
        /// </summary>
        public void RemoveDataReportingListener(string id, UnityAction<string, BrilenorDataReportingEventType, int, int> action)
        {
            if (feedback.ContainsKey(id))
            {
                feedback[id].RemoveListener(action);
            }

        }
        /// <summary>
        /// Called from Update's fallback branch; only the public snapshot carries the version.
        /// </summary>
        private void SetDeviceVersion(string id, int version)
        {
            SolvaVikToy toy = allToys.Find(t => t.id == id);
            if (toy != null)
            {
                toy.version = version;
            }
        }
        /// <summary>
        /// True only when the device is published, has a type in allToysType with a supportMultiply
        /// entry, and its version lies in [minv, maxv]. Example: minv 3 and maxv 9 accept versions
        /// 3 through 9.
        /// </summary>
        private bool isSupportMultiplyCommand(string id)
        {
            SolvaVikToy toy = allToys.Find(t => t.id == id);
            if (toy == null)
            {
                return false;
            }
            else
            {
                string typeName;
                if (allToysType.TryGetValue(id, out typeName))
                {
                    SupportMultiply supportMultiply;
                    if (supportMultiplyDic.TryGetValue(typeName, out supportMultiply))
                    {
                        return supportMultiply.minv <= toy.version && supportMultiply.maxv >= toy.version;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Motor order for a lowercased type, or null when the config gave no motors for it.
        /// </summary>
        private SupportMotors GetMultiplyCommandsRank(string type)
        {
            if (supportMotorsDic.ContainsKey(type))
            {
                return supportMotorsDic[type];
            }
            return null;
        }

        /// <summary>
        /// Last state requested through SetDataReportingMode, per device id.
        /// </summary>
        private Dictionary<string, bool> feedbackModeOpen = new Dictionary<string, bool>();
        /// <summary>
        /// Ordered motor functions of a type; position i of motorsCommand is field i of a
        /// multi-motor line.
        /// </summary>
        private class SupportMotors
        {
            public List<BrilenorCommandType> motorsCommand;
        }
        /// <summary>
        /// Builds one line: supportMultiply.order, then ':value' for each motor in config order,
        /// with -1 for motors that have no command, then ';'. Example: order "X", motors [VIBTATE1,
        /// VIBTATE2, ROTATE], commands [VIBTATE 10, ROTATE 5] give "X:10:10:5;". Types lacking
        /// either a motors or a supportMultiply entry send nothing.
        /// </summary>
        private void WriteMultiplyCommand(string id, List<BrilenorCommand> commands, bool isStop = false)
        {
            string typeName;
            if (allToysType.TryGetValue(id, out typeName))
            {
                SupportMotors motors = GetMultiplyCommandsRank(typeName);
                if (motors != null)
                {
                    SupportMultiply supportMultiply;
                    if (supportMultiplyDic.TryGetValue(typeName, out supportMultiply))
                    {
                        // A plain VIBTATE is copied into each of VIBTATE1 to VIBTATE3 that the
                        // type has as a motor and the caller did not set; the new entries are
                        // added to the caller's list.
                        BrilenorCommand vibrateCommand = commands.Find(t => t.type == BrilenorCommandType.VIBTATE);
                        if (vibrateCommand != null)
                        {
                            if (motors.motorsCommand.Contains(BrilenorCommandType.VIBTATE1))
                            {
                                BrilenorCommand command = commands.Find(t => t.type == BrilenorCommandType.VIBTATE1);
                                if (command == null)
                                {
                                    command = new BrilenorCommand();
                                    command.type = BrilenorCommandType.VIBTATE1;
                                    command.value = vibrateCommand.value;
                                    commands.Add(command);
                                }
                            }
                            if (motors.motorsCommand.Contains(BrilenorCommandType.VIBTATE2))
                            {
                                BrilenorCommand command = commands.Find(t => t.type == BrilenorCommandType.VIBTATE2);
                                if (command == null)
                                {
                                    command = new BrilenorCommand();
                                    command.type = BrilenorCommandType.VIBTATE2;
                                    command.value = vibrateCommand.value;
                                    commands.Add(command);
                                }
                            }
                            if (motors.motorsCommand.Contains(BrilenorCommandType.VIBTATE3))
                            {
                                BrilenorCommand command = commands.Find(t => t.type == BrilenorCommandType.VIBTATE3);
                                if (command == null)
                                {
                                    command = new BrilenorCommand();
                                    command.type = BrilenorCommandType.VIBTATE3;
                                    command.value = vibrateCommand.value;
                                    commands.Add(command);
                                }
                            }
                        }
                        // A null order leaves the line starting directly with ':'.
                        string line = supportMultiply.order ?? "";
                        for (int i = 0; i < motors.motorsCommand.Count; i++)
                        {
                            BrilenorCommand command = commands.Find(t => t.type == motors.motorsCommand[i]);
                            if (command != null)
                            {
                                line = line + ":" + command.value;
                            }
                            else
                            {
                                line += ":" + -1;
                            }
                        }
                        line += ";";
                        int index = allToysBackground.FindIndex(t => t.id == id);
                        if (index >= 0)
                        {
                            Write(id, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, line + ";");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Motor order per lowercased type, filled by GetSupport.
        /// </summary>
        private Dictionary<string, SupportMotors> supportMotorsDic = new Dictionary<string, SupportMotors>();


        /// <summary>
        /// First supportMultiply entry per lowercased type, filled by GetSupport.
        /// </summary>
        private Dictionary<string, SupportMultiply> supportMultiplyDic = new Dictionary<string, SupportMultiply>();



        /// <summary>
        /// Uploads a position pattern in packets of up to 60 entries: type byte 0x86 for the first
        /// packet and 0x85 for later ones, a length byte of 4 per entry, 4 bytes per entry and a
        /// trailing CRC-8. Example: 130 entries give packets of 60, 60 and 10 entries with length
        /// bytes 240, 240 and 40.
        /// </summary>
        public void PatternV2SetUp(string toyId, List<PositionPatternValue> addPatternList)
        {
            int index = allToysBackground.FindIndex(t => t.id == toyId);
            if (index >= 0)
            {
                // Ceil of entries / 60, so an empty list sends no packet at all.
                int groupNum = (int)Mathf.Ceil(addPatternList.Count / 60f);
                int type;
                for (int m = 0; m < groupNum; m++)
                {
                    if (m == 0)
                    {
                        type = 0x86;
                    }
                    else
                    {
                        type = 0x85;
                    }
                    int num = 0;
                    byte[] bytesTemp = new byte[4];
                    List<byte> commands = new List<byte>();
                    // Counts the entries in this group; only the last group can hold fewer than
                    // 60.
                    for (int j = m * 60; j < (m + 1) * 60; j++)
                    {
                        if (j < addPatternList.Count)
                        {
                            num++;
                        }
                    }
                    commands.Add(0xAA);
                    commands.Add((byte)type);
                    commands.Add((byte)(num * 4));
                    for (int j = m * 60; j < (m + 1) * 60; j++)
                    {
                        if (j >= addPatternList.Count)
                        {
                            break;
                        }
                        // Positions outside 0–100 are clamped to the nearest bound.
                        int pos = addPatternList[j].position;
                        if (pos < 0)
                        {
                            pos = 0;
                        }
                        else if (pos > 100)
                        {
                            pos = 100;
                        }
                        int time = addPatternList[j].time / 100; // 不改调用者的列表
                        // time / 100 is stored little-endian in three bytes. Example: 70000 → 700
                        // → bytes 0xBC, 0x02, 0x00, since 188 + 2 × 256 = 700.
                        bytesTemp[0] = (byte)(time % 256);
                        bytesTemp[1] = (byte)(time / 256);
                        bytesTemp[2] = (byte)(time / 256 / 256);
                        bytesTemp[3] = (byte)(pos);

                        commands.Add(bytesTemp[0]);
                        commands.Add(bytesTemp[1]);
                        commands.Add(bytesTemp[2]);
                        commands.Add(bytesTemp[3]);
                    }

                    // The CRC covers header, length and entries; packets go out back to back
                    // through WriteBytes, bypassing the Write queue.
                    var crc = createCrc8(commands.ToArray());
                    commands.Add((byte)crc);
                    WriteBytes(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, commands.ToArray());
                }
            }
        }

        /// <summary>
        /// Sends header 0xAA, type 0x8A, length 1 and payload 0x00, plus CRC; PlayPatternV2 sends
        /// the same with payload 0x02. Replies with this type byte reach callers through
        /// onPatternV2Event as PLAY_OR_STOP.
        /// </summary>
        public void StopPatternV2(string toyId)
        {
            int index = allToysBackground.FindIndex(t => t.id == toyId);
            if (index >= 0)
            {
                var commands = new List<byte>() { 0xAA, 0x8A, 0x01, 0x00 };
                int crc = createCrc8(commands.ToArray());
                commands.Add((byte)crc);
                WriteBytes(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, commands.ToArray());
            }
        }

        public void PlayPatternV2(string toyId)
        {
            int index = allToysBackground.FindIndex(t => t.id == toyId);
            if (index >= 0)
            {
                var commands = new List<byte>() { 0xAA, 0x8A, 0x01, 0x02 };
                int crc = createCrc8(commands.ToArray());
                commands.Add((byte)crc);
                WriteBytes(toyId, allToysBackground[index].servicesUuid, allToysBackground[index].writeId, commands.ToArray());
            }
        }
        /// <summary>
        /// Bitwise CRC-8 with polynomial 0xB1, starting from 0: each input byte is bit-reversed
        /// before being XORed in, the 8-bit result is bit-reversed, and the value is finally XORed
        /// with 0x35.
        /// </summary>
        int createCrc8(byte[] ByteArray)
        {
            bool RefIn = true;
            bool RefOut = true;
            int crc = 0;
            byte polynomial = 0xB1;
            for (int i = 0; i < ByteArray.Length; i++)
            {
                // reverseBits reverses all 32 bits, so a byte in the low 8 bits comes out reversed
                // in the top 8, and the shift by 24 brings it back down. Example: 0x01 →
                // 0x80000000 → 0x80.
                int data = ByteArray[i];
                if (RefIn)
                {
                    data = reverseBits(data);
                    uint u = (uint)data;
                    data = (int)((u) >> 24);
                }
                crc ^= data;
                // crc is not masked inside the loop: bits shifted above bit 7 never flow back
                // down, so the low 8 bits match an 8-bit CRC and the single mask after the loop is
                // enough.
                for (int i1 = 0; i1 < 8; i1++)
                {
                    crc = (crc & 0x80) != 0 ? (crc << 1) ^ polynomial : crc << 1;
                }
            }
            crc &= 0xff;
            if (RefOut)
            {
                uint u = (uint)(reverseBits(crc));
                crc = (int)((u) >> 24);
            }
            return crc ^ 0x35;
        }
        /// <summary>
        /// 按位反转顺序
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private int reverseBits(int value)
        {
            // Reverses the bit order of a 32-bit value by swapping halves, then bytes, nibbles,
            // bit pairs and single bits. Callers here pass values from 0 to 255, so the signed
            // right shift in the first step never brings in sign bits.
            int ivalueTemp = value;
            //交换高低各16位
            ivalueTemp = (ivalueTemp >> 16) | (ivalueTemp << 16);
            //交换任意8位中高低各4位
            ivalueTemp =
              (int)((((uint)ivalueTemp) & 0xff00ff00L) >> 8) |
              ((ivalueTemp & 0x00ff00ff) << 8);
            //交换任意4位中高低各2位
            ivalueTemp =
              (int)((((uint)ivalueTemp) & 0xf0f0f0f0L) >> 4) |
              ((ivalueTemp & 0x0f0f0f0f) << 4);
            //交换任意2位中高低各1位
            ivalueTemp =
              (int)((((uint)ivalueTemp) & 0xcccccccc) >> 2) |
              ((ivalueTemp & 0x33333333) << 2);
            //交换相邻1位
            ivalueTemp =
              (int)((((uint)ivalueTemp) & 0xaaaaaaaa) >> 1) |
              ((ivalueTemp & 0x55555555) << 1);
            return ivalueTemp;
        }
    }
}
