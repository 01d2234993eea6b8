/*
 * Each test gets a fresh fixture: readings.json from the build output is copied to a temporary
 * file, a FroniusGateway on a free loopback port answers from that copy, and the driver's
 * callbacks append short event names to a shared list. The gateway reads the file again on every
 * request, so a test changes what the driver sees just by editing the copy between calls.
 * Assertions then check the driver's properties and the events drained by taken. Dispose shuts
 * down the driver, then the gateway, then deletes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using SOLNOTEC.Stubs;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>Runs the driver against the gateway stand-in, on a copy of its example readings.</summary>
    public class FroniusTests : IDisposable
    {
        /// <summary>
        /// Keys of the readings file: request paths without the leading slash and with any query,
        /// the form in which the gateway looks them up.
        /// </summary>
        private const string cVersion = "solar_api/GetAPIVersion.cgi";
        private const string cInfo    = "solar_api/v1/GetInverterInfo.cgi";
        private const string cFlow    = "solar_api/v1/GetPowerFlowRealtimeData.fcgi";
        private const string cSystem  = "solar_api/v1/GetMeterRealtimeData.cgi?Scope=System";

        private readonly string          example  = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "readings.json");
        /// <summary>
        /// GetTempFileName creates an empty file, which the constructor overwrites with the example
        /// readings.
        /// </summary>
        private readonly string          readings = Path.GetTempFileName();
        private readonly int             port     = freePort();
        private readonly FroniusGateway  gateway;
        /// <summary>
        /// A 300-second check interval keeps timed polls out of most tests; the polling test lowers
        /// it to 1 before linking.
        /// </summary>
        private readonly SOLNOTECFronius fronius  = new SOLNOTECFronius { checkSeconds = 300 };
        /// <summary>
        /// Callbacks can arrive from polling on another thread, so every access to events locks it.
        /// </summary>
        private readonly List<string>    events   = new List<string>();

        public FroniusTests()
        {
            File.Copy(example, readings, true);
            gateway = new FroniusGateway(port, readings);

            fronius.onAdd       = device => record("onAdd "    + device.SerialNumber);
            fronius.onUpdate    = device => record("onUpdate " + device.SerialNumber);
            fronius.onStatus    = device => record("onStatus");
            fronius.onError     = text   => record("onError");
            fronius.onInvalidIP = ()     => record("onInvalidIP");
        }

        public void Dispose()
        {
            fronius.Dispose();
            gateway.Dispose();
            File.Delete(readings);
        }

        #region " Helpers "
        private string address => "127.0.0.1:" + port;

        private void record(string text) { lock (events) events.Add(text); }

        /// <summary>
        /// Copies and clears under one lock, so each call returns only the events recorded since
        /// the previous call.
        /// </summary>
        private List<string> taken() { lock (events) { List<string> copy = events.ToList(); events.Clear(); return copy; } }

        /// <summary>
        /// This order matches the expected power array below: the four totals, then batteries, then
        /// meters.
        /// </summary>
        private FroniusSensor[] sensors => new[] { fronius.Production, fronius.GridImport, fronius.GridExport, fronius.HouseUse }
                                           .Concat(fronius.Batteries).Concat(fronius.Meters).ToArray();

        /// <summary>
        /// Rewrites the whole file; the gateway's next request sees the change.
        /// </summary>
        private void edit(Action<JObject> change)
        {
            JObject all = JObject.Parse(File.ReadAllText(readings));
            change(all);
            File.WriteAllText(readings, all.ToString());
        }

        private static JObject data(JObject all, string path) => (JObject)all[path]["Body"]["Data"];

        /// <summary>
        /// Port 0 lets the system pick an unused port, which is released again so the gateway can
        /// bind it or a test can use it as an address where nothing listens.
        /// </summary>
        private static int freePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int free = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return free;
        }

        internal static void waitFor(Func<bool> condition, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            bool     met;
            while (!(met = condition()) && DateTime.Now < end) Thread.Sleep(50);
            // Asserts the last result, so a condition still false at the deadline fails the test.
            Assert.True(met);
        }
        #endregion

        [Fact]
        public void LinkReadsIdentityThenAnnouncesSensorsAndStatus()
        {
            Assert.True(fronius.Link(address));

            Assert.Equal(new[] { "Fronius Roof", "Gen24", "28136547", "1.28.7-1", "meter" },
                         new[] { fronius.Name, fronius.Model, fronius.SerialNumber, fronius.FirmwareVersion, fronius.Mode });
            Assert.True(fronius.isGen24);
            // Link reports the six sensors in this order, then one onStatus.
            Assert.Equal(new[] { "onAdd Production", "onAdd GridImport", "onAdd GridExport", "onAdd HouseUse", "onAdd string-1", "onAdd Meter-0", "onStatus" }, taken());
            Assert.Equal(new double?[] { 3200, 0, 850, 2350, 5400, 400 }, sensors.Select(s => s.Power));
            Assert.Equal(1234.57, fronius.Production.Energy);
            Assert.All(sensors, s => Assert.True(s.isAvailable));

            // Without CustomName the serial's last six characters name it; several inverters set the model.
            edit(all =>
            {
                JObject info = data(all, cInfo);
                info["1"]["CustomName"]  = null;
                info["1"]["DeviceClass"] = 0;
                info["2"]                = new JObject { ["Type"] = "Symo", ["UniqueID"] = "99" };
            });
            Assert.True(fronius.Link(address));
            Assert.Equal(new[] { "Fronius 136547", "2 Inverters" }, new[] { fronius.Name, fronius.Model });
            Assert.False(fronius.isGen24);
            Assert.Equal(2, fronius.Inverters);
        }

        [Fact]
        public void PollingTickReportsChangedAndMissingReadings()
        {
            // Lowered before Link so ticks come about every second; taken then drops the events of
            // the link itself.
            fronius.checkSeconds = 1;
            Assert.True(fronius.Link(address));
            taken();

            edit(all =>
            {
                data(all, cFlow)["Site"]["P_PV"] = 4000;
                data(all, cFlow).Remove("Meter");
            });

            // A tick must report the new PV power and the meter that is gone from the flow data.
            waitFor(() => { lock (events) return events.Contains("onUpdate Production") && events.Contains("onUpdate Meter-0"); });
            Assert.Equal(4000, fronius.Production.Power);
            Assert.False(fronius.Meters[0].isAvailable);
        }

        [Fact]
        public void RefreshPollsAtOnce()
        {
            Assert.True(fronius.Link(address));
            edit(all => data(all, cFlow)["Site"]["P_PV"] = 4100);

            // With checkSeconds at 300, only the immediate poll that Refresh asks for can bring
            // 4100 within five seconds.
            fronius.Refresh();

            waitFor(() => fronius.Production.Power == 4100, 5);
        }

        [Fact]
        public void EmptyUnreachableOrForeignAddressIsReported()
        {
            Assert.False(fronius.Link(""));
            // Nothing listens on a free port, so nothing answers; like the empty address, this
            // raises onInvalidIP.
            Assert.False(fronius.Link("127.0.0.1:" + freePort()));
            Assert.Equal(new[] { "onInvalidIP", "onInvalidIP" }, taken());

            // Now the gateway answers, but with 404 on every path, which Link reports through
            // onError instead.
            File.WriteAllText(readings, "{}");
            Assert.False(fronius.Link(address));
            Assert.Equal(new[] { "onError" }, taken());
            Assert.False(fronius.isLinked);
        }

        [Fact]
        public void ThreeFailedPollsOrDisposeTakeTheDeviceOfflineAndLinkStartsOver()
        {
            Assert.True(fronius.Link(address));
            // With the flow endpoint gone, each poll gets a 404.
            edit(all => all.Remove(cFlow));

            fronius.pollingUpdate();
            fronius.pollingUpdate();
            Assert.True(fronius.isOnline);
            Assert.All(sensors, s => Assert.True(s.isAvailable));

            // The third failure in a row takes the device and every sensor offline.
            fronius.pollingUpdate();
            Assert.False(fronius.isOnline);
            Assert.All(sensors, s => Assert.False(s.isAvailable));

            File.Copy(example, readings, true);
            taken();
            Assert.True(fronius.Link(address));
            // Six onAdd and one onStatus, as on the first link.
            Assert.Equal(7, taken().Count(e => e.StartsWith("onAdd") || e == "onStatus"));
            Assert.All(sensors, s => Assert.True(s.isAvailable));

            fronius.Dispose();
            Assert.False(fronius.isLinked);
            Assert.All(sensors, s => Assert.False(s.isAvailable));
            // Dispose reports each sensor once through onUpdate as it becomes unavailable.
            Assert.Equal(sensors.Length, taken().Count(e => e.StartsWith("onUpdate")));
        }

        [Fact]
        public void CheckAddressTellsFroniusErrorAndNoAnswerApart()
        {
            Assert.True(fronius.checkAddress(address));

            edit(all => all.Remove(cVersion));
            // The gateway still answers, with a 404, so the result is false rather than null.
            Assert.False(fronius.checkAddress(address));

            Assert.Null(fronius.checkAddress("127.0.0.1:" + freePort()));
        }

        [Fact]
        public void SystemMeterTotalsReachGridAndHouseUntilA404()
        {
            Assert.True(fronius.Link(address));
            Assert.Equal(new double?[] { 3456, 2345 }, new[] { fronius.GridImport.Energy, fronius.GridExport.Energy });

            edit(all => all.Remove(cSystem));
            fronius.pollingUpdate();

            // After the 404 the endpoint is not asked again during this link.
            File.Copy(example, readings, true);
            // A Grid_Total of 777000 shows up as 777 in HouseUse.Energy after the next Link.
            edit(all => data(all, cSystem)["0"] = new JObject { ["Inverter_Type"] = 1, ["Grid_Total"] = 777000 });
            fronius.pollingUpdate();
            Assert.Null(fronius.HouseUse.Energy);

            Assert.True(fronius.Link(address));
            Assert.Equal(777, fronius.HouseUse.Energy);
        }
    }
}
