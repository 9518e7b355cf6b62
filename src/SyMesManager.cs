/*
 * Reports machine events to a MES server over TCP. Each report method turns a DTO into JSON
 * followed by the `Ending` marker, stores it through `DataAccessor`, and queues it under an id
 * taken from the clock. A `DispatcherTimer` on a dedicated worker thread connects or reconnects as
 * needed, reloads the stored messages after each reconnect, and then sends up to ten messages per
 * tick, oldest first. After each send it waits for a reply ending in the marker, and only a Pass
 * reply marks the stored copy complete. Any error disconnects, so the next tick reconnects; in
 * simulate mode nothing is queued or sent.
 */
using ChahoFW;
using ChahoFW.Comm.Tcp;
using Hermes.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Hermes.Mes
{
    #region SyMesManager
    public class SyMesManager : MesManger
    {
        internal Worker Worker { get; set; }
        internal Dispatcher Dispatcher { get; set; }
        internal ChahoFW.Comm.Tcp.TcpClient Client { get; set; }
        /// <summary>
        /// `ReadTimer` is null in simulate mode and after `Term`. The send loop checks it, so
        /// `Term` stops sending before the next message.
        /// </summary>
        internal DispatcherTimer ReadTimer { get; set; }

        /// <summary>
        /// Reports add to the queue from their callers' threads while the timer tick sends from it.
        /// </summary>
        protected readonly ConcurrentDictionary<long, string> SendingQueue = new ConcurrentDictionary<long, string>();

        /// <summary>
        /// Lets one report at a time pick its id and queue it.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim AddLock = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// The tick is `async void` and awaits, so the timer can fire again while a tick is still
        /// running. This flag makes those overlapping ticks return at once.
        /// </summary>
        private bool InProcess = false;
        /// <summary>
        /// Counts failed connect ticks since the last success. The `==` check changes the interval
        /// only once, until `_Connect` resets the count to 0.
        /// </summary>
        private int TryCount = 0;

        /// <summary>
        /// Runs on the worker's dispatcher. It reconnects if needed, then sends queued messages one
        /// at a time, each waiting for its reply before the next is sent.
        /// </summary>
        protected async void  ReaderTimer_Tick(object sender, EventArgs e)
        {
            if (InProcess)
                return;
            bool iserror = false;
            try
            {
                InProcess = true;
                // After a reconnect, the queue is rebuilt from storage, so it holds exactly the
                // stored messages not yet marked complete. A key that is not a `long` is logged
                // and marked complete, so it is not reloaded on every reconnect.
                if (!IsConnected || IsDirty)
                {
                    _Connect();
                    IsDirty = false;

                    if(IsConnected)
                    {
                        var list = await IoC.DataAccessor.GetAllMesInfos();
                        if (list != null)
                        {
                            SendingQueue.Clear();
                            foreach (var item in list)
                            {
                                if (long.TryParse(item.Key, out long key))
                                {
                                    SendingQueue[key] = item.Value;
                                }
                                else
                                {
                                    Logger.Error($"[SyMes] Unknown Key [{item.Key}] in DataBase");
                                    await IoC.DataAccessor.MesInfoComplete(item.Key);
                                }
                            }
                        }
                    }
                }
                // With the 3-second interval, the fifth failed attempt (about 15 seconds) slows
                // retries to 120 seconds. A later successful connect sets the interval back to 3
                // seconds.
                if(!IsConnected)
                {
                    TryCount++;
                    if(TryCount==5)
                    {
                        ReadTimer.Interval = TimeSpan.FromSeconds(120);
                    }

                    InProcess = false;
                    return;
                }
                // The post-decrement in `cnt-- != 0` allows ten passes per tick, and the debug log
                // numbers them 1 to 10.
                int cnt = 10;
                try
                {
                    while (!IsDirty && !iserror && IsConnected && ReadTimer != null && cnt-- != 0 && SendingQueue.Count != 0)
                    {
                        Logger.Debug($"[Mes] Next {10 - cnt}");
                        // Ids are clock ticks taken when a message is created, so the smallest key
                        // is the oldest message.
                        var key = SendingQueue.Keys.Min();
                        var stringSend = SendingQueue[key];
                        Logger.Debug($"[Mes] -->{SendingQueue.Count}: {stringSend}");
                        var bytes = Encoding.UTF8.GetBytes(stringSend);
                        await Client.WriteAsync(bytes);
                        var starttime = DateTime.Now;
                        string read = string.Empty;
                        // Waits at most 20 rounds of about 50 ms, and also stops after 10 seconds.
                        // If no marker arrives, the loop ends without an error and the message
                        // stays queued, so the outer loop sends the same key again.
                        int rounds = 20;
                        while (rounds-- > 0)
                        {
                            if ((DateTime.Now - starttime).TotalSeconds > 10)
                            {
                                iserror = true;
                                Logger.Debug("[Mes] Timeout");
                                break;
                            }

                            int available = Client.Available;
                            if (available > 0)
                            {
                                var buffer = new byte[1024];
                                // Reads only what is already available, at most 1024 bytes per
                                // round. The text builds up in `read` until the marker appears, so
                                // a reply split across reads is still parsed whole.
                                int count = Client.Read(buffer, 0, Math.Min(available, buffer.Length));
                                read += Encoding.UTF8.GetString(buffer, 0, count);

                                MesStatus mstatus = null;
                                if (read.Contains(Ending))
                                {
                                    try
                                    {
                                        // All markers are stripped before parsing. A reply that
                                        // fails to parse, or that parses to null (the log line
                                        // then throws), sets `iserror`, leaves the message queued,
                                        // and ends the tick with a disconnect.
                                        mstatus = JsonConvert.DeserializeObject<MesStatus>(read.Replace(Ending, ""));
                                        Logger.Debug($"[Mes] <-- {mstatus.status}");
                                    }
                                    catch
                                    {
                                        iserror = true;
                                        Logger.Error($"[Mes] <-- Unknown Message[{read}]");
                                        break;
                                    }
                                    // Once a reply parses, the message leaves the queue. Only a
                                    // Pass reply marks it complete in storage, so any other reply
                                    // leaves it stored, and it returns at the next reconnect's
                                    // reload.
                                    SendingQueue.TryRemove(key, out _);

                                    if (mstatus == null || mstatus.status != Status.Pass)
                                    {
                                        break;
                                    }
                                    await IoC.DataAccessor.MesInfoComplete(key.ToString());
                                    break;
                                }
                            }
                            await Task.Delay(50);
                        }
                    }
                }
                catch (Exception er)
                {
                    iserror = true;
                    Logger.Error("[Mes] Except when send message1", er);
                }
            }
            catch (Exception er)
            {
                iserror = true;
                Logger.Error("[Mes] Except when send message2", er);
            }

            // Dropping the connection here makes the next tick see `!IsConnected`, reconnect, and
            // reload the queue.
            if (iserror)
            {
                _DisConnect();
            }

            InProcess = false;
        }

        /// <summary>
        /// Drops any existing client first. A missing config, an IP that does not parse, or a port
        /// ≤ 0 returns false with `IsConnected` left false.
        /// </summary>
        private bool _Connect()
        {
            if (IsSimilate)
            {
                IsConnected = true;
                return true;
            }
            _DisConnect();
            try
            {
                var mes = IoC.ConfigMgr.TeDef.Mes;
                if (mes == null || !IPAddress.TryParse(mes.IP, out IPAddress ip) || mes.Port <= 0)
                {
                    return false;
                }
                Client = new ChahoFW.Comm.Tcp.TcpClient
                {
                    RemoteAddress = ip,
                    RemotePort = mes.Port,
                    SocketSendTimeout = TimeSpan.FromMilliseconds(3000),
                    SocketReceiveTimeout = TimeSpan.Zero,
                    SocketSendBufferSize = 1024 * 64,
                    SocketReceiveBufferSize = 1024 * 64,
                };
                Client.Connect();

                Logger.Debug($"[Mes] Connected to {mes.IP}:{mes.Port}");
                IsConnected = true;
                TryCount = 0;
                ReadTimer.Interval = TimeSpan.FromSeconds(3);
                return true;
            }
            catch (Exception er)
            {
                Logger.Error("[Mes] Except when connect", er);
                IsConnected = false;
                return false;
            }
        }

        /// <summary>
        /// Errors while disconnecting are only logged; the client is dropped and marked
        /// disconnected in every case.
        /// </summary>
        private bool _DisConnect()
        {
            if (Client != null)
            {
                try
                {
                    Client.Disconnect();
                }
                catch (Exception er)
                {
                    Logger.Error("[Mes] Except when disconnect", er);
                }
            }
            Client = null;
            IsConnected = false;
            return true;
        }

        /// <summary>
        /// A missing MES config means simulate mode. `Ending`, the worker and the timer are set up
        /// only when not simulating, and the report methods return before using them in that mode.
        /// </summary>
        public override async void Init()
        {
            if (IoC.ConfigMgr?.TeDef?.Mes != null)
            {
                IsSimilate = IoC.ConfigMgr.TeDef.Mes.IsSamilate;
            }
            else
            {
                IsSimilate = true;
            }
            if (IsSimilate)
            {
                IsConnected = true;
                return;
            }
            Ending = "_END_";

            Worker = new Worker { ThreadName = "Mes Thread" };
            Worker.StartBackgroundTask();
            Dispatcher = Worker.Dispatcher;
            ReadTimer = new DispatcherTimer(DispatcherPriority.Normal, Worker.Dispatcher) { Interval = TimeSpan.FromSeconds(3), };
            ReadTimer.Tick += ReaderTimer_Tick;
            ReadTimer.Start();
            InProcess = false;
        }

        /// <summary>
        /// The timer is stopped first so that no new tick starts. Disconnecting through the
        /// worker's dispatcher keeps the client on the thread the ticks use, before that thread is
        /// ended.
        /// </summary>
        public override void Term()
        {
            if (ReadTimer != null)
            {
                ReadTimer.Stop();
                ReadTimer.Tick -= ReaderTimer_Tick;
                ReadTimer = null;
            }
            if (Worker != null)
            {
                if (Worker.Dispatcher != null)
                {
                    Worker.Dispatcher.Invoke(() => _DisConnect());
                }
                Worker.TermBackgroundTask();
                Worker = null;
                Dispatcher = null;
            }
            InProcess = false;
        }

        /// <summary>
        /// Maps the result to a text code, for example DONE becomes "OK" and FAIL becomes "NG".
        /// NONE sends nothing, and any other value uses its upper-case name. This method has no
        /// catch block, unlike `DoInfo`, so serialization or storage errors reach the caller.
        /// </summary>
        public override async Task DutFinished(DateTime finishedtime, string batch, string unit, DUTStateEnum result, int polish, int span)
        {
            Logger.DebugAndShow("[SyMes] DutFinished");
            if (IsSimilate)
            {
                return;
            }
            string res = null;
            switch (result)
            {
                case DUTStateEnum.DONE: res = "OK"; break;
                case DUTStateEnum.FAIL: res = "NG"; break;
                case DUTStateEnum.REJECT: res = "REJECT"; break;
                case DUTStateEnum.REJECT1: res = "REJECT1"; break;
                case DUTStateEnum.REJECT2: res = "REJECT2"; break;
                case DUTStateEnum.ERROR: res = "ERROR"; break;
                case DUTStateEnum.NONE: return;
                default: res = result.ToString().ToUpper(); break;
            }
            var info = new ProductionDutInfo
            {
                specs = unit,
                lot_no = batch,
                duration = span,
                adjust_count = polish,
                result = res,
                time = finishedtime,
            };
            var obj = new Production
            {
                device_id = IoC.ConfigMgr.TeDef.Mes.Device_Id,
                info = info,
            };
            var str = JsonConvert.SerializeObject(obj) + Ending;
            await AddInfo(str);
        }

        public override async Task CreatDeviceStatus(int runningstatus)
        {
            Logger.DebugAndShow("[SyMes] CreatDeviceStatus");
            if(IsSimilate)
            {
                return;
            }
            // 1 lights red, 2 yellow and 3 green. Any other value sends all three lights as 0.
            var info = new LightInfo { time = DateTime.Now };
            switch (runningstatus)
            {
                case 1: info.red = 1; break;
                case 2: info.yellow = 1; break;
                case 3: info.green = 1; break;
            }
            var obj = new DeviceStatus
            {
                device_id = IoC.ConfigMgr.TeDef.Mes.Device_Id,
                info = info,
            };
            await DoInfo(obj);
        }

        public override async Task CreatErrorInfo(string code, string content)
        {
            Logger.DebugAndShow("[SyMes] CreatErrorInfo");
            if (IsSimilate)
            {
                return;
            }
            var obj = new ErrorMessage { device_id = IoC.ConfigMgr.TeDef.Mes.Device_Id,
                info = new ErrorInfo { code = code, name = content, time = DateTime.Now,} };
            await DoInfo(obj);
        }

        public override async Task CreatParameterInfo(int paramterstatus)
        {
            Logger.DebugAndShow("[SyMes] CreatParameterInfo");
            if (IsSimilate)
            {
                return;
            }
            var obj = new Parameter { device_id = IoC.ConfigMgr.TeDef.Mes.Device_Id };
            // 1 sends the calibration subclass and any other value sends the PCB one. Json.NET
            // writes the runtime type, so the `calibration` or `pc_board` field (default 1) is
            // included.
            if (paramterstatus == 1) 
            {
                obj.info = new ParameterInfoCal { time = DateTime.Now };
            }
            else 
            {
                obj.info = new ParameterInfoPcb { time = DateTime.Now };
            }
            await DoInfo(obj);
        }

        /// <summary>
        /// Serialization and storage errors are logged and swallowed, so the status, error and
        /// parameter reports never throw to their callers.
        /// </summary>
        private async Task DoInfo(object obj)
        {
            if (IsSimilate)
                return;
            try
            {
                string str = JsonConvert.SerializeObject(obj) + Ending;
                await AddInfo(str);
            }
            catch(Exception er)
            {
                Logger.Error("[SyMes] DoInfo Error", er);
            }
        }

        /// <summary>
        /// The lock keeps two reports from choosing the same id. Two reports in the same tick get
        /// `id` and `id + 1`. The message is stored before it is queued, so each queued message
        /// also exists in storage; if storing throws, it is not queued.
        /// </summary>
        private async Task AddInfo(string message)
        {
            await AddLock.WaitAsync();
            try
            {
                long id = DateTime.Now.Ticks;
                while (SendingQueue.ContainsKey(id))
                {
                    id++;
                }
                await IoC.DataAccessor.SetMesInfo(id.ToString(), message);
                SendingQueue[id] = message;
            }
            finally
            {
                AddLock.Release();
            }

            Logger.DebugAndShow("[SyMes] Created Message: " + message);
        }
    }
    #endregion
}
