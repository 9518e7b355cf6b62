using Hermes.Data;
using Hermes.Mes;
using Newtonsoft.Json.Linq;
using Stubs;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Hermes.Tests
{
    /// <summary>
    /// Drives the MES link as the machine program does, against the MES server stand-in on this machine,
    /// each test with its own database file. IoC is static, so the tests run one after another.
    /// </summary>
    public class SyMesManagerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own database file.
        /// </summary>
        private readonly string _DbPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        private readonly SyMesManager _Mes = new SyMesManager();
        /// <summary>
        /// Port 0 lets the system pick a free port. The field is not readonly because the
        /// server-down test replaces it.
        /// </summary>
        private MesServer _Server = new MesServer(0);

        public SyMesManagerTests()
        {
            // Start must come before Configure, because Port only reports the chosen port once the
            // listener has started.
            _Server.Start();
            Configure(false);
        }

        public void Dispose()
        {
            _Mes.Term();
            _Server.Stop();
            File.Delete(_DbPath);
        }

        private void Configure(bool simulate)
        {
            var mes = new MesConfig { IP = "127.0.0.1", Port = _Server.Port, IsSamilate = simulate, Device_Id = "D1" };
            // Replaces the shared services, so the manager under test reads this config and this
            // database.
            IoC.ConfigMgr = new ConfigMgr { TeDef = new TeDef { Mes = mes } };
            IoC.DataAccessor = new DataAccessor(_DbPath);
        }

        private static void WaitUntil(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(15);
            while (!condition() && DateTime.Now < until)
            {
                Thread.Sleep(100);
            }
            // Checks once more after the loop, so a success exactly at the deadline still passes
            // and a timeout fails the test.
            Assert.True(condition());
        }

        private JObject[] WaitFor(int count)
        {
            WaitUntil(() => _Server.Messages.Length >= count);
            // Parses every message received so far, which can be more than count.
            return _Server.Messages.Select(JObject.Parse).ToArray();
        }

        private static string[] PendingKeys()
        {
            return IoC.DataAccessor.GetAllMesInfos().Result.Select(i => i.Key).ToArray();
        }

        /// <summary>
        /// The message's type, then the info fields named.
        /// </summary>
        private static string Info(JObject message, params string[] names)
        {
            // A field that is missing gives an empty string. For example, calibration 1 with
            // pc_board absent or empty gives "P:1 ".
            return message["type"] + ":" + string.Join(" ", names.Select(n => message["info"][n]));
        }

        private static string Message(string type, string code)
        {
            // Builds a stored row in the wire form, with device D1 and the _END_ terminator.
            return "{\"device_id\":\"D1\",\"type\":\"" + type + "\",\"info\":{\"code\":\"" + code + "\"}}_END_";
        }

        [Fact]
        public async Task DutFinished_SendsProduction_AndCompletesItsRow()
        {
            _Mes.Init();
            await _Mes.DutFinished(DateTime.Now, "L1", "SP1", DUTStateEnum.DONE, 2, 30);
            var message = WaitFor(1)[0];
            Assert.Equal("D1", (string)message["device_id"]);
            // The test expects DONE to go out as OK, followed by the other fields in argument
            // order.
            Assert.Equal("M:L1 SP1 OK 2 30", Info(message, "lot_no", "specs", "result", "adjust_count", "duration"));
            WaitUntil(() => PendingKeys().Length == 0);
        }

        [Fact]
        public async Task CreatDeviceStatus_SendsTheLightGiven()
        {
            _Mes.Init();
            await _Mes.CreatDeviceStatus(2);
            // The test expects status 2 to light yellow alone.
            Assert.Equal("S:0 1 0", Info(WaitFor(1)[0], "red", "yellow", "green"));
        }

        [Fact]
        public async Task CreatErrorInfo_SendsCodeAndName()
        {
            _Mes.Init();
            await _Mes.CreatErrorInfo("E7", "motor stalled");
            Assert.Equal("E:E7 motor stalled", Info(WaitFor(1)[0], "code", "name"));
        }

        [Fact]
        public async Task CreatParameterInfo_SendsCalibration()
        {
            _Mes.Init();
            await _Mes.CreatParameterInfo(1);
            Assert.Equal("P:1 ", Info(WaitFor(1)[0], "calibration", "pc_board"));
        }

        [Fact]
        public async Task Init_Simulated_ConnectsAndNeitherStoresNorSends()
        {
            // Reconfigures before Init on the same file, so the manager starts in simulated mode.
            Configure(true);
            _Mes.Init();
            await _Mes.DutFinished(DateTime.Now, "L1", "SP1", DUTStateEnum.DONE, 2, 30);
            await _Mes.CreatDeviceStatus(1);
            await _Mes.CreatErrorInfo("E7", "motor stalled");
            await _Mes.CreatParameterInfo(1);
            Assert.True(_Mes.IsConnected);
            Assert.Empty(PendingKeys());
            Assert.Null(_Mes.Worker);
        }

        [Fact]
        public void Term_StopsTheWorker_AndClosesTheLink()
        {
            _Mes.Init();
            // Waits for the connection first, so that Closed counts this link. The dispatcher is
            // read before Term.
            WaitUntil(() => _Server.Connections == 1);
            var dispatcher = _Mes.Dispatcher;
            _Mes.Term();
            Assert.False(dispatcher.Thread.IsAlive);
            WaitUntil(() => _Server.Closed == 1);
        }

        [Fact]
        public async Task Reports_MapResultsAndOtherValues_AndSendOldestFirst()
        {
            _Mes.Init();
            // GetValues yields all seven results in declared order. Only eight messages are
            // expected in all, so NONE sends nothing.
            foreach (DUTStateEnum result in Enum.GetValues(typeof(DUTStateEnum)))
            {
                await _Mes.DutFinished(DateTime.Now, "L1", "SP1", result, 0, 0);
            }
            // Status 4 lights nothing, and parameter 2 sets pc_board alone.
            await _Mes.CreatDeviceStatus(4);
            await _Mes.CreatParameterInfo(2);
            var messages = WaitFor(8);
            Assert.Equal(new[] { "M:OK", "M:NG", "M:REJECT", "M:REJECT1", "M:REJECT2", "M:ERROR" }, messages.Take(6).Select(m => Info(m, "result")));
            Assert.Equal("S:0 0 0", Info(messages[6], "red", "yellow", "green"));
            Assert.Equal("P: 1", Info(messages[7], "calibration", "pc_board"));
            WaitUntil(() => PendingKeys().Length == 0);
            // Exactly eight messages once everything is complete, so nothing was sent twice.
            Assert.Equal(8, _Server.Messages.Length);
        }

        [Fact]
        public async Task ServerDown_MessagesStayPending_AndTheNextRunSendsThemOldestFirst()
        {
            // Keeps the port, so the new server listens where the config still points.
            var port = _Server.Port;
            _Server.Stop();
            _Mes.Init();
            foreach (var code in new[] { "1", "2", "3" })
            {
                await _Mes.CreatErrorInfo(code, "down");
            }
            _Mes.Term();
            Assert.Equal(3, PendingKeys().Length);

            _Server = new MesServer(port);
            _Server.Start();
            // A second manager on the same database sends the three stored rows in the order they
            // were written.
            var next = new SyMesManager();
            next.Init();
            var codes = WaitFor(3).Select(m => Info(m, "code"));
            WaitUntil(() => PendingKeys().Length == 0);
            next.Term();
            Assert.Equal(new[] { "E:1", "E:2", "E:3" }, codes);
        }

        [Fact]
        public async Task IsDirty_ReconnectsAndReloadsTheDatabase()
        {
            _Mes.Init();
            WaitUntil(() => _Server.Connections == 1);
            // The row is written straight to the database after the link is up. Setting IsDirty is
            // expected to make the manager reconnect and pick the row up.
            await IoC.DataAccessor.SetMesInfo("1", Message("E", "X"));
            _Mes.IsDirty = true;
            Assert.Equal("E:X", Info(WaitFor(1)[0], "code"));
            WaitUntil(() => _Server.Connections == 2);
        }

        [Fact]
        public async Task FailReply_LeavesItsRowPending_AndAKeyNotANumberIsCompletedUnsent()
        {
            // Row 1 fails the server check (it has no device_id and its type is X), so the server
            // answers 403 and the row stays pending. Row "key" is expected to be completed without
            // ever being sent, so only two messages arrive.
            await IoC.DataAccessor.SetMesInfo("1", "{\"type\":\"X\"}_END_");
            await IoC.DataAccessor.SetMesInfo("2", Message("E", "Y"));
            await IoC.DataAccessor.SetMesInfo("key", Message("E", "Z"));
            _Mes.Init();
            WaitFor(2);
            WaitUntil(() => PendingKeys().SequenceEqual(new[] { "1" }));
            // Row 1 is compared as raw text, because it has no info object.
            Assert.Equal(new[] { "X", "E:Y" }, _Server.Messages.Select(m => m == "{\"type\":\"X\"}" ? "X" : Info(JObject.Parse(m), "code")));
        }
    }
}
