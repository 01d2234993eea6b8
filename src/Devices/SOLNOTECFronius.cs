/*
 * Polls a Fronius inverter gateway's JSON API over HTTP and turns the readings into sensor
 * devices, which it reports to the host through onAdd, onUpdate and onStatus. Link resets state,
 * runs a first refresh, then starts a poller whose timer calls pollingUpdate. Each refresh reads
 * the inverter identity only while no serial is known, then reads the power-flow data, then
 * optionally reads system meter totals. An epoch counter, raised by Link and Dispose, lets a
 * refresh that is still running see that it is stale and drop its results. refreshLock serializes
 * refreshes, and httpLock guards the connection, the poller and the epoch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Sensor objects outlive Link and Dispose: only identity fields and the connection are reset,
    /// so the same sensors are reused across relinks.
    /// </summary>
    public class SOLNOTECFronius : SOLNOTECBaseActions
    {
        #region " Constants "
        public const string cManufacturer = "Fronius";
        public const int    cPort         = 80;
        public const string cBase         = "solar_api/v1/";
        #endregion

        #region " Public Fields Management "

        /// <summary>
        /// HTTP timeout, in seconds, for the polling connection opened by openHttp.
        /// </summary>
        private int timeout = 15;
        public  int timeoutSeconds
        {
            get { return timeout; }
            set { timeout = value; }
        }

        /// <summary>
        /// Used both as the poll interval passed to the poller and as the timeout of the
        /// checkAddress probe.
        /// </summary>
        private int pollingSeconds = 6;
        public  int checkSeconds
        {
            get { return pollingSeconds; }
            set { pollingSeconds = value; }
        }

        private string name = string.Empty;
        public  string Name
        {
            get { return name; }
            private set { name = value; }
        }

        private int port = cPort;
        public  int Port
        {
            get { return port; }
            private set { port = value; }
        }

        private bool gen24;
        public  bool isGen24
        {
            get { return gen24; }
            private set { gen24 = value; }
        }

        /// <summary>
        /// Counts every entry in the inverter info data, including entries without a Type, and
        /// gates the E_Total fallback sum.
        /// </summary>
        private int inverters;
        public  int Inverters
        {
            get { return inverters; }
            private set { inverters = value; }
        }

        private string mode = string.Empty;
        public  string Mode
        {
            get { return mode; }
            private set { mode = value; }
        }

        private FroniusSensor production;
        public  FroniusSensor Production
        {
            get { return production; }
            private set { production = value; }
        }

        private FroniusSensor gridImport;
        public  FroniusSensor GridImport
        {
            get { return gridImport; }
            private set { gridImport = value; }
        }

        private FroniusSensor gridExport;
        public  FroniusSensor GridExport
        {
            get { return gridExport; }
            private set { gridExport = value; }
        }

        private FroniusSensor houseUse;
        public  FroniusSensor HouseUse
        {
            get { return houseUse; }
            private set { houseUse = value; }
        }

        /// <summary>
        /// Holds one sensor per entry in the power-flow inverter data that has a MinVoltage.
        /// Entries are only added; ones missing from a refresh are marked unavailable.
        /// </summary>
        private List<FroniusSensor> batteries = new List<FroniusSensor>();
        public  List<FroniusSensor>  Batteries
        {
            get { return batteries; }
            private set { batteries = value; }
        }

        /// <summary>
        /// Holds one sensor per qualifying entry under the power-flow Meter object, and follows the
        /// same add-only and unavailable rule as Batteries.
        /// </summary>
        private List<FroniusSensor> meters = new List<FroniusSensor>();
        public  List<FroniusSensor>  Meters
        {
            get { return meters; }
            private set { meters = value; }
        }

        /// <summary>
        /// Raised with this instance at the end of every successful refresh, after the onAdd and
        /// onUpdate calls.
        /// </summary>
        public Action<SOLNOTECFronius> onStatus;
        #endregion

        #region " Private Fields "
        /// <summary>
        /// Guards http, polling and epoch changes. refreshInverter takes it inside refreshLock,
        /// never the other way round.
        /// </summary>
        private readonly object httpLock    = new object();
        /// <summary>
        /// Serializes refreshInverter between Link and the poller, and guards the sensor
        /// collections and the per-link flags.
        /// </summary>
        private readonly object refreshLock = new object();

        private SOLNOTECHttp     http;
        private SOLNOTECPolling  polling;
        /// <summary>
        /// Raised by Link and Dispose. A refresh compares its captured mark with it at each step
        /// and returns false once they differ.
        /// </summary>
        private volatile int  epoch;
        /// <summary>
        /// Counts consecutive failed polls. It is reset by a success or by Link, and only the third
        /// failure triggers the offline handling.
        /// </summary>
        private int           pollingFailures;

        // the epoch of the refresh that currently owns the connection
        private int  refreshEpoch;

        // status of the last request, 0 when nothing answered
        private int  lastStatus;

        // a missing API version and a missing meter endpoint are only handled once per link
        private bool versionErrorLogged;
        private bool systemMeterAbsent;

        // the scheme captured in Link is reused for the value refresh
        private string urlScheme = "http";

        /// <summary>
        /// Sensor IDs already announced through onAdd. Link clears it, so sensors kept from an
        /// earlier link are announced again.
        /// </summary>
        private readonly HashSet<string> announcedIds  = new HashSet<string>();
        /// <summary>
        /// Filled during one refresh with every sensor that the gateway data reached. Afterwards,
        /// any sensor not in it is marked unavailable.
        /// </summary>
        private readonly HashSet<FroniusSensor> seenSensors = new HashSet<FroniusSensor>();
        #endregion

        public SOLNOTECFronius()
        { }

        public override string ToString()
        {
            // Name is only set after the inverter info has been read, so before then the address
            // identifies the device.
            if (!string.IsNullOrEmpty(Name)) return Name;
            return "Fronius " + Address;
        }

        /// <summary>
        /// Pushes the console callback into the poller, the connection and every existing sensor,
        /// each under the lock that guards it.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;

            onConsole?.Invoke("setConsole");

            lock (httpLock)
            {
                if (polling  != null) polling.onConsole  = console;
                if (http     != null) http.onConsole     = console;
            }

            lock (refreshLock)
            {
                foreach (FroniusSensor sensor in AllSensors()) sensor.onConsole = console;
            }
        }

        public bool Link(string host, int port = 0)
        {
            onConsole?.Invoke($"Link: Host={host}, port={port}");

            try
            {
                // Stops any earlier poller and connection and raises the epoch, so a refresh still
                // running from the previous link abandons its results.
                Dispose();

                urlScheme = scheme(host);
                Address = clean(host);
                Port = port > 0 ? port : urlScheme == "https" ? 443 : cPort;

                pollingFailures = 0;
                // Resetting SerialNumber in clear makes the first refresh read the inverter info
                // again, and the cleared versionErrorLogged and systemMeterAbsent flags let their one-time handling
                // repeat for this link.
                lock (refreshLock)
                {
                    versionErrorLogged = false;
                    systemMeterAbsent = false;
                    clear();
                    announcedIds.Clear();
                }

                int mark;
                // Raised a second time so that this link's mark is newer than anything started
                // before the reset above.
                lock (httpLock) { epoch++; mark = epoch; }

                if (Address == string.Empty)
                {
                    onInvalidIP?.Invoke();
                    return false;
                }

                bool linked = false;
                onBegin?.Invoke();
                try
                {
                    // The first refresh runs synchronously, so the return value tells the caller
                    // whether the gateway answered as a Fronius.
                    lock (refreshLock) { linked = refreshInverter(mark); }
                }
                finally { onEnd?.Invoke(); }

                lock (httpLock)
                {
                    // If Dispose or another Link ran during the refresh, no poller is started for
                    // this now-stale link.
                    if (mark != epoch) return linked;

                    // Every timer tick runs pollingUpdate. The poller is created even when the
                    // first refresh failed, so the link keeps retrying.
                    polling         = new SOLNOTECPolling { onConsole = onConsole, onException = onException,
                                                         onTimedout = pollingUpdate, backoffMaximum = 300 };
                    polling.Start(pollingSeconds);
                    // Reports the failed first attempt to the poller, as pollingUpdate does for
                    // each failed poll.
                    if (!linked) polling.Failed();
                }

                return linked;
            }
            catch (Exception ex)
            { onException?.Invoke("Link", ex); }

            return false;
        }

        /// <summary>null when the gateway could not be reached, otherwise whether something answered as a Fronius</summary>
        public bool? checkAddress(string host, int port = 0)
        {
            // Returns a three-way result: null when nothing answered or the host is empty, false
            // when the host answered with a failure status, and the result of isFronius otherwise.
            onConsole?.Invoke($"checkAddress: {host}:{port}");

            try
            {
                string address = clean(host);
                if (address.Length == 0) return null;

                string probeScheme = scheme(host);
                // Uses its own short-lived connection, so probing never touches the linked
                // connection or the epoch.
                using (SOLNOTECHttp probe = new SOLNOTECHttp(false, true))
                {
                    probe.onConsole   = onConsole;
                    // Cleared so that an unreachable probe target raises no exception callback;
                    // unreachability is expressed as null.
                    probe.onException = null;
                    if (!probe.Link(baseUrl(probeScheme, address, port), checkSeconds, "application/json"))
                        return null;

                    probe.TimeOut = checkSeconds;
                    string response = probe.getString("solar_api/GetAPIVersion.cgi", 1);
                    if (!probe.Answered)    return null;
                    if (!probe.Succeeded)   return false;

                    return isFronius(response);
                }
            }
            catch (Exception ex)
            { onException?.Invoke("checkAddress", ex); }

            return null;
        }

        public void pollingUpdate()
        {
            onConsole?.Invoke("pollingUpdate");

            // The mark is read before waiting on refreshLock, so a Link or Dispose that happens
            // while this call waits makes the refresh stale.
            int mark = epoch;
            SOLNOTECPolling handoff;

            lock (httpLock)
            {
                // Captures the poller now, so the success or failure is reported to the poller
                // that started this tick.
                handoff = polling;
            }

            bool updated;
            lock (refreshLock)
            {
                updated = refreshInverter(mark);
            }

            // A stale tick changes neither the failure count nor the poller, since a newer link
            // owns that state.
            if (mark != epoch) return;

            if (updated)
            {
                pollingFailures = 0;
                if (handoff != null) handoff.Succeeded();
            }
            else
            {
                pollingFailures++;
                if (handoff != null) handoff.Failed();

                // Tested with ==, so the offline step runs once per run of failures. Clearing the
                // serial then forces the next poll to read the inverter info again. The epoch is
                // checked again under refreshLock, so a Link that ran meanwhile keeps its state.
                if (pollingFailures == 3)
                {
                    lock (refreshLock)
                    {
                        if (mark != epoch) return;
                        setOnline(false);
                        clear();
                    }
                }
            }
        }

        /// <summary>
        /// Resets the inverter identity and drops the cached connection, so the next openHttp
        /// reconnects. The sensors themselves are kept.
        /// </summary>
        private void clear()
        {
            onConsole?.Invoke("clear");

            SerialNumber    = string.Empty;
            Model           = string.Empty;
            FirmwareVersion = string.Empty;
            Name            = string.Empty;
            isGen24         = false;
            Inverters       = 0;

            lock (httpLock)
            {
                if (http  != null) { http.onException = null; http.Dispose(); http = null; }
            }
        }

        /// <summary>
        /// Asks the current poller for an immediate tick, and does nothing before Link or after
        /// Dispose.
        /// </summary>
        public void Refresh()
        {
            onConsole?.Invoke("Refresh");

            SOLNOTECPolling live;
            lock (httpLock) { live = polling; }
            if (live != null) live.PollNow();
        }

        public override void Dispose()
        {
            onConsole?.Invoke("Dispose");

            try
            {
                lock (httpLock)
                {
                    // Invalidates any refresh in flight before the connection it might be using is
                    // disposed.
                    epoch++;

                    if (polling  != null) polling.Dispose();
                    polling  = null;

                    if (http     != null) { http.onException = null; http.Dispose(); http = null; }
                }

                // Runs while isLinked is still true, so setOnline still sends onUpdate for every
                // sensor whose availability changes. refreshLock keeps a refresh from changing the
                // sensor lists meanwhile.
                lock (refreshLock)
                {
                    if (isLinked) setOnline(false);

                    isLinked = false;
                }
            }
            catch (Exception ex)
            { onException?.Invoke("Dispose", ex); }
        }

        public static string clean(string host)
        {
            string text = (host ?? string.Empty).Trim();
            if (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(7);
            else if (text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(8);

            int slash = text.IndexOf('/');
            if (slash < 0) return text;
            return text.Substring(0, slash);
        }

        public static string scheme(string host)
        {
            if (!(host ?? string.Empty).Trim().StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return "http";
            return "https";
        }

        public static string baseUrl(string scheme, string host, int port)
        {
            int    standard = scheme == "https" ? 443 : cPort;
            string suffix   = port <= 0 || port == standard ? string.Empty : string.Format(":{0}", port);
            return scheme + "://" + host + suffix + "/";
        }

        /// <summary>
        /// JSON that fails to parse is swallowed, so only a body whose APIVersion reads as 1
        /// returns true.
        /// </summary>
        private static bool isFronius(string body)
        {
            JObject json  = null;
            try { json = JObject.Parse(body ?? string.Empty); } catch { }

            return SOLNOTECJson.number(json?["APIVersion"]) == 1;
        }

        /// <summary>
        /// Returns the cached connection, or opens one for the current scheme, address and port. It
        /// returns null when the calling refresh is stale or the link fails.
        /// </summary>
        private SOLNOTECHttp openHttp()
        {
            onConsole?.Invoke("openHttp");

            lock (httpLock)
            {
                // refreshEpoch is the mark of the running refresh, so a stale refresh cannot
                // create a connection for a newer link.
                if (refreshEpoch != epoch) return null;
                if (http  != null) return http;

                SOLNOTECHttp fresh = new SOLNOTECHttp(false, true);
                fresh.onConsole   = onConsole;
                fresh.onException = onException;
                fresh.TimeOut     = timeoutSeconds;
                if (!fresh.Link(baseUrl(urlScheme, Address, Port), timeoutSeconds, "application/json"))
                { fresh.Dispose(); return null; }

                http = fresh;
                return fresh;
            }
        }

        /// <summary>
        /// Fetches a path and returns its Body.Data object, or null on any failure. lastStatus
        /// tells callers whether the gateway answered. When probing is true, failures are not
        /// logged.
        /// </summary>
        private JObject fetchData(string uri, bool probing)
        {
            onConsole?.Invoke("fetchData: " + uri);

            // Stays 0 if no connection could be opened, so callers read that case as "nothing
            // answered".
            lastStatus = 0;

            SOLNOTECHttp fetch = openHttp();
            if (fetch == null) return null;

            bool       answered;
            bool       ok;
            string     body, reason;
            // Locking the connection keeps the body, the answer flags and the status read together
            // for this one request.
            lock (fetch)
            {
                body     = fetch.getString(uri, 1);
                answered = fetch.Answered;
                ok       = fetch.Succeeded;
                // Keeps the HTTP status even when the JSON or the API code later fails, for
                // example 200, so callers can tell "answered but unusable" from "unreachable".
                lastStatus = answered ? fetch.Status : 0;
                reason   = answered ? $"HTTP {fetch.Status}" : fetch.NoAnswerReason;
            }

            if (!ok)
            {
                if (!probing) onConsole?.Invoke("SOLNOTECFronius: " + uri + " | " + reason);
                return null;
            }

            JObject json = null;
            try   { json = JObject.Parse(body ?? string.Empty); }
            catch { onConsole?.Invoke("SOLNOTECFronius: " + uri + " not JSON"); return null; }

            // The version reply is returned whole, without the Head and Body check that applies to
            // the other endpoints.
            if (uri.StartsWith("solar_api/GetAPIVersion", StringComparison.OrdinalIgnoreCase)) return json;

            // A missing code gives null, which also differs from 0, so a reply without
            // Head.Status.Code counts as a failure.
            double? code = SOLNOTECJson.number(json["Head"]?["Status"]?["Code"]);
            if (code != 0)
            {
                string text = SOLNOTECJson.text(json["Head"]?["Status"]?["Reason"], string.Empty) ?? string.Empty;
                if (!probing) onConsole?.Invoke(string.Format("SOLNOTECFronius: {0} Code={1} Reason={2}", uri, code, text));
                return null;
            }

            return json["Body"]?["Data"] as JObject;
        }

        /// <summary>
        /// Returns null when nothing answered, false when the gateway answered but is not a usable
        /// Fronius, and true after SerialNumber, Model, Name and FirmwareVersion are filled.
        /// </summary>
        private bool? readInfo()
        {
            onConsole?.Invoke("readInfo");

            JObject version = fetchData("solar_api/GetAPIVersion.cgi", false);
            if (version == null)
            {
                // A status of 0 means no connection or no answer. refreshInverter reports that
                // case as an invalid address.
                if (lastStatus == 0) return null;

                // A 404 on the version request is reported once per link. versionErrorLogged also stops
                // refreshInverter from adding a second error.
                if (lastStatus == 404 && !versionErrorLogged)
                {
                    versionErrorLogged = true;
                    onError?.Invoke("SOLNOTECFronius: " + Address + " does not answer the API version request");
                }
                return false;
            }

            if (SOLNOTECJson.number(version["APIVersion"]) != 1) return false;

            FirmwareVersion  = SOLNOTECJson.text(version["CompilationVersion"], string.Empty) ?? string.Empty;

            var  invData = fetchData(cBase + "GetInverterInfo.cgi", false);
            // Keeps the same three-way meaning as the version request: answered with a failure
            // gives false, and no answer gives null.
            if (invData == null) return lastStatus != 0 ? (bool?)false : null;

            // The inverter that identifies the device is the one with the lowest numeric key among
            // entries that have a Type, so keys "2" and "1" pick "1".
            var  first   = invData.Properties().Where(p => p.Value?["Type"] != null)
                                  .OrderBy(p => keyOrder(p.Name)).FirstOrDefault();
            if (first == null)
            {
                onError?.Invoke("SOLNOTECFronius: " + Address + " answered with no inverter");
                return false;
            }

            Inverters = invData.Properties().Count();

            // A missing DeviceClass counts as 0. Only class 1 is treated as Gen24.
            int    gen    = (int)(SOLNOTECJson.number(first.Value["DeviceClass"]) ?? 0);
            isGen24       = gen == 1;

            string serial = SOLNOTECJson.text(first.Value["UniqueID"], string.Empty) ?? string.Empty;
            string customName = decode(SOLNOTECJson.text(first.Value["CustomName"], string.Empty) ?? string.Empty).Trim();

            SerialNumber  = serial;
            // For example, three inverters that are not Gen24 give "3 Inverters", and a single
            // inverter of class 2 gives "Inverter 2".
            Model         = isGen24 ? "Gen24" : Inverters > 1 ? $"{Inverters} Inverters" : $"Inverter {gen}";
            // Without a custom name, the last six characters of the serial are used, so serial
            // "28136547" gives "Fronius 136547".
            Name          = customName.Length > 0 ? $"Fronius {customName}" : $"Fronius {shortSerial(serial)}";
            onConsole?.Invoke(string.Format("{0} serial={1} deviceClass={2} inverters={3} firmware={4}", Name, serial, gen, Inverters, FirmwareVersion));

            return true;
        }

        /// <summary>
        /// Runs one full poll for the link identified by mark. It returns true only when fresh data
        /// was applied and this link is still current.
        /// </summary>
        private bool refreshInverter(int mark)
        {
            onConsole?.Invoke(string.Format("refreshInverter: epoch={0}, linked={1}", mark, isLinked));

            if (mark != epoch) return false;

            // Publishes the mark to openHttp so that a connection is only opened for the current
            // link.
            refreshEpoch = mark;

            List<SOLNOTECBaseDevice> changed = new List<SOLNOTECBaseDevice>();
            seenSensors.Clear();

            try
            {
                // An empty UniqueID leaves SerialNumber empty, so the inverter info is read again
                // on every refresh.
                if (SerialNumber.Length == 0)
                {
                    bool? info = readInfo();
                    if (!info.GetValueOrDefault())
                    {
                        if (mark != epoch) return false;

                        // Reports an unreachable gateway as an invalid address. An answering
                        // non-Fronius gets an error only if the 404 case did not already report
                        // one.
                        if (!info.HasValue)  onInvalidIP?.Invoke();
                        else if (!versionErrorLogged)  onError?.Invoke("SOLNOTECFronius: " + Address + " did not answer as a Fronius");
                        return false;
                    }
                }

                if (mark != epoch) return false;

                JObject flow = fetchData(cBase + "GetPowerFlowRealtimeData.fcgi", false);
                if (flow == null || mark != epoch) return false;

                applyPowerFlow(flow, changed);
                applySystemMeter(changed);
            }
            catch (Exception ex)
            {
                onException?.Invoke("refreshInverter", ex);
                return false;
            }

            if (mark != epoch) return false;

            // The epoch is rechecked under httpLock so that a Dispose that just ran is not
            // overwritten by isLinked or isOnline being set to true.
            lock (httpLock)
            {
                if (mark != epoch) return false;

                if (!isLinked)
                {
                    isLinked = true;
                    onConsole?.Invoke($"Linked to {Name}");
                }
                isOnline = true;
            }

            if (mark != epoch) return false;

            // Sensors created during this pass have IDs not yet announced. They are collected
            // before the availability loop so that they get onAdd instead of onUpdate.
            List<FroniusSensor> sensors = AllSensors().Where(s => !announcedIds.Contains(s.ID)).ToList();
            foreach (FroniusSensor sensor in sensors) announcedIds.Add(sensor.ID);
            // Sensors reached this pass become available and the others unavailable. Only the ones
            // that change are queued for onUpdate.
            foreach (FroniusSensor sensor in AllSensors().ToList())
            {
                bool present = seenSensors.Contains(sensor);
                if (sensor.isAvailable != present)
                {
                    sensor.isAvailable = present;
                    if (!changed.Contains(sensor)) changed.Add(sensor);
                }
            }
            foreach (FroniusSensor sensor in sensors)
            {
                onAdd?.Invoke(sensor);
            }

            // Distinct removes duplicates from changed, and new sensors are skipped because onAdd
            // already reported them.
            foreach (SOLNOTECBaseDevice device in changed.Distinct().Where(d => !sensors.Contains(d as FroniusSensor)))
            {
                onUpdate?.Invoke(device);
            }

            onStatus?.Invoke(this);
            return true;
        }

        /// <summary>
        /// Reads the power-flow data: site totals, per-inverter entries and meters. It creates each
        /// sensor the first time its data appears, updates values and records each sensor reached
        /// in seenSensors.
        /// </summary>
        private void applyPowerFlow(JObject json, List<SOLNOTECBaseDevice> changed)
        {
            onConsole?.Invoke("applyPowerFlow");

            var site        = json["Site"]      as JObject ?? new JObject();
            var data        = json["Inverters"] as JObject ?? new JObject();

            Mode            = SOLNOTECJson.text(site["Mode"], string.Empty) ?? string.Empty;

            double? pvPower     = SOLNOTECJson.number(site["P_PV"]);
            double? energyTotal = SOLNOTECJson.number(site["E_Total"]);
            if (!energyTotal.HasValue)
            {
                List<double?> totals = data.Properties()
                                           .Select(p => SOLNOTECJson.number((p.Value as JObject)?["E_Total"]))
                                           .Where(v => v.HasValue)
                                           .ToList();
                // The per-inverter sum replaces a missing site total only when every counted
                // inverter reported one. For example, two inverters with 1500000 and 2500000 give
                // 4000000.
                if (totals.Count > 0 && totals.Count >= Inverters) energyTotal = totals.Sum(v => v.Value);
            }

            if (Production == null)
            {
                Production             = newSensor("Production", "PV");
                Production.powerMeter.hasPower = true;
                // The energy capability is fixed when the sensor is created, based on whether a
                // total was present on that first pass.
                Production.powerMeter.hasEnergy = energyTotal.HasValue;
            }

            // The energy total is divided by 1000 and rounded to two places, so 1234567 gives
            // 1234.57. A missing P_PV reports 0 W.
            double? productionKwh = energyTotal.HasValue ? Math.Round(energyTotal.Value / 1000.0, 2) : (double?)null;
            if (Production.set(Math.Max(0, Math.Round(pvPower ?? 0)), productionKwh)) changed.Add(Production);
            seenSensors.Add(Production);

            // The grid pair is created and seen only when P_Grid is present, so if it later
            // disappears both sensors are marked unavailable.
            if (SOLNOTECJson.number(site["P_Grid"]) is double grid)
            {
                if (GridImport == null)
                {
                    GridImport  = newSensor("GridImport", "Import");
                    GridExport  = newSensor("GridExport", "Export");
                    foreach (FroniusSensor sensor in new [] { GridImport, GridExport }) sensor.powerMeter.hasPower = true;
                }

                // The signed grid power is split in two: P_Grid 850 gives import 850 and export 0,
                // and P_Grid -850 gives import 0 and export 850.
                if (GridImport.set(Math.Max(0, Math.Round( grid)), null)) changed.Add(GridImport);
                if (GridExport.set(Math.Max(0, Math.Round(-grid)), null)) changed.Add(GridExport);
                seenSensors.Add(GridImport);
                seenSensors.Add(GridExport);
            }

            if (SOLNOTECJson.number(site["P_Load"]) is double load)
            {
                if (HouseUse == null)
                {
                    HouseUse                          = newSensor("HouseUse", "site");
                    HouseUse.powerMeter.hasPower      = true;
                }

                // P_Load is negated before clamping, so -620 reports 620 W and a positive value
                // reports 0.
                if (HouseUse.set(Math.Max(0, Math.Round(-load)), null)) changed.Add(HouseUse);
                seenSensors.Add(HouseUse);
            }

            // Inverter entries that have a MinVoltage each get a sensor, ordered by numeric key
            // with non-numeric keys last.
            List<JProperty>   strings = data.Properties()
                                            .Where(p => p.Value?["MinVoltage"] != null)
                                            .OrderBy(p => keyOrder(p.Name))
                                            .ToList();
            double? dayEnergy = SOLNOTECJson.number(site["E_Day"]);

            foreach (JProperty item in strings)
            {
                string       serial = $"string-{item.Name}";
                // Existing sensors are found by their SerialNumber matching the serial built from
                // the entry key.
                FroniusSensor battery = Batteries.FirstOrDefault(b => b.SerialNumber == serial);
                if (battery == null)
                {
                    // The caption carries the key only when there are several such entries.
                    battery                   = newSensor(serial, strings.Count > 1 ? $" #{item.Name}" : " PV");
                    battery.hasBatteryLevel   = true;
                    Batteries.Add(battery);
                }

                // The site E_Day value, negated, is passed only when there is exactly one such
                // entry. With several entries that argument is null.
                if (battery.set(SOLNOTECJson.number(item.Value["Energy_Real_WAC_Sum_Produced"]), strings.Count == 1 ? -(dayEnergy ?? 0) : (double?)null,
                                SOLNOTECJson.text(item.Value["Parent"])))
                    changed.Add(battery);

                seenSensors.Add(battery);
            }

            foreach (JProperty meter in (json["Meter"] as JObject ?? new JObject()).Properties())
            {
                // Meters are skipped when they have no power reading, a location below 3 (a
                // missing one counts as 0) or a model of "Inverter" ignoring spaces.
                if (!(meter.Value is JObject body))   continue;

                double  location = SOLNOTECJson.number(body["Meter_Location_Current"]) ?? 0;
                double? reading = SOLNOTECJson.number(body["PowerReal_P_Sum"]);
                string  model   = (SOLNOTECJson.text(body["Model"], string.Empty) ?? string.Empty).Trim();
                if (!reading.HasValue || location < 3 || model.Replace(" ", string.Empty) == "Inverter") continue;

                string         serial    = "Meter-" + meter.Name;
                FroniusSensor  device    = Meters.FirstOrDefault(m => m.SerialNumber == serial);
                if (device == null)
                {
                    device       = newSensor(serial, model.Length > 0 ? model : "Meter " + meter.Name);
                    device.powerMeter.hasPower = true;
                    Meters.Add(device);
                }

                // Locations of 256 and above flip the sign, so reading -300 at location 256
                // reports 300 W, while the same reading at location 3 clamps to 0.
                double  w   = location >= 256 ? -reading.Value : reading.Value;
                if (device.set(Math.Max(0, Math.Round(w)), null)) changed.Add(device);
                seenSensors.Add(device);
            }

        }

        /// <summary>
        /// Adds values from the system meter endpoint to the grid and house sensors. The endpoint
        /// is treated as absent for the rest of the link once it returns 404.
        /// </summary>
        private void applySystemMeter(List<SOLNOTECBaseDevice> changed)
        {
            onConsole?.Invoke("applySystemMeter: " + systemMeterAbsent);

            // Skipped when nothing could receive the values, because neither a grid nor a house
            // sensor exists yet.
            if (systemMeterAbsent || GridImport == null && HouseUse == null) return;

            var system = fetchData(cBase + "GetMeterRealtimeData.cgi?Scope=System", true);
            // Only a 404 marks the endpoint as absent. Other failures are retried on the next
            // refresh.
            if (system == null) { if (lastStatus == 404) systemMeterAbsent = true; return; }

            foreach (JProperty property in system.Properties())
            {
                if (!(property.Value is JObject reading))   continue;

                double? type  = SOLNOTECJson.number(reading["Inverter_Type"]);
                // A missing Inverter_Type gives null, which matches neither 0 nor 1, so that entry
                // is skipped.
                if (type != 0 && type != 1) continue;

                // A missing BusType gives null, which is not equal to 0, so the entry is kept.
                if (SOLNOTECJson.number(reading["BusType"]) == 0) continue;

                double? w = SOLNOTECJson.number(reading["Grid_PAC"]);
                double? total = SOLNOTECJson.number(reading["Grid_Total"]);

                if (type == 0)
                {
                    if (GridImport != null && w != null && GridImport.set(Math.Round(w.Value / 1000.0, 2))) changed.Add(GridImport);
                    if (GridExport != null && total != null && GridExport.set(Math.Round(total.Value / 1000.0, 2))) changed.Add(GridExport);
                }
                else if (HouseUse != null && total != null && HouseUse.set(Math.Round(total.Value / 1000.0, 2)))
                    changed.Add(HouseUse);

                // Only the first entry that passes the checks is applied.
                break;
            }
        }

        /// <summary>
        /// Numeric keys sort by value and any other key sorts last, so "10", "2" and "x" order as
        /// "2", "10", "x".
        /// </summary>
        private static int   keyOrder(string key) { int n; return int.TryParse(key, out n) ? n : int.MaxValue; }

        /// <summary>
        /// Keeps the last six characters, and keeps shorter serials whole.
        /// </summary>
        private static string shortSerial(string serial)
        {
            if (serial.Length <= 6)   return serial;
            return serial.Substring(serial.Length - 6);
        }

        /// <summary>
        /// Turns HTML entities in gateway text into plain characters, so "A&amp;amp;B" becomes
        /// "A&amp;B". Null gives an empty string.
        /// </summary>
        public static string decode(string text)
            => WebUtility.HtmlDecode(text ?? string.Empty);

        /// <summary>
        /// Always creates a new sensor. Callers store it in its field or list, and that stored copy
        /// is what makes it found again on later passes.
        /// </summary>
        private FroniusSensor newSensor(string serial, string caption)
        {
            onConsole?.Invoke("newSensor: " + serial);

            return new FroniusSensor(this, serial, caption) { onConsole = onConsole };
        }

        /// <summary>
        /// Yields the sensors in a fixed order: production, grid import, grid export, house use,
        /// then batteries and meters. Callers that change state while iterating take a ToList copy.
        /// </summary>
        private IEnumerable<FroniusSensor> AllSensors()
        {
            if (Production != null) yield return Production;
            if (GridImport != null) yield return GridImport;
            if (GridExport != null) yield return GridExport;
            if (HouseUse   != null) yield return HouseUse;
            foreach (FroniusSensor each in Batteries) yield return each;
            foreach (FroniusSensor each in Meters)    yield return each;
        }

        /// <summary>
        /// Passing false also clears isOnline. A sensor's onUpdate is only sent while linked, so
        /// changes made before the first successful link stay silent.
        /// </summary>
        private void setOnline(bool online)
        {
            onConsole?.Invoke("setOnline: " + online);

            if (!online) isOnline = false;

            foreach (FroniusSensor sensor in AllSensors().ToList())
            {
                if (sensor.isAvailable != online)
                {
                    sensor.isAvailable = online;
                    if (isLinked) onUpdate?.Invoke(sensor);
                }
            }
        }
    }

}
