using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Coordinates light-panel controllers: discovery, stored tokens, a health-check cycle and a
    /// pairing retry cycle. Discovery and refresh passes take syncAll; the controller list, token
    /// map and configured addresses take lockControllers, which is held only briefly.
    /// </summary>
    public class SOLNOTECNanoleaf : SOLNOTECBaseActions
    {
        #region Constants

        public const string service = "_nanoleafapi._tcp";
        public const int defaultPort = 16021;
        public const int cPairSeconds = 10; // seconds between pairing retries.
        public const int cStreamCheck = 4; // refresh listening controllers every this many polling ticks.
        #endregion

        #region Events

        /// <summary>
        /// Notifies the driver whenever the token map has changed so it can be persisted.
        /// The argument is the serialized tokens string; it can be restored through tokens.
        /// </summary>
        public Action<string> onTokens;

        #endregion

        #region Members

        private bool isDiscovering = false; // suppresses update events while Link runs.
        private int browseSeconds = 3; // mDNS browse window in seconds.
        private readonly object lockControllers = new object(); // synchronizes controllers, tokens and configured addresses.
        private readonly List<NanoleafController> controllers = new List<NanoleafController>();
        private readonly Dictionary<String, String> credentialByKey = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase); // persisted tokens by device id or address.
        private List<String> deviceAddresses = new List<String>(); // configured literal IP addresses (or literal "ip:port").
        private readonly SOLNOTECPolling polling = new SOLNOTECPolling(); // periodic health check.
        private readonly SOLNOTECPolling pairing = new SOLNOTECPolling(); // pairing retry cycle for unpaired controllers.
        private readonly Object syncAll = new Object(); // serializes discovery and controller refresh passes.
        #endregion

        #region Constructors

        public SOLNOTECNanoleaf() : base()
        {
            this.polling.onTimedout = this.onPollingTimedout; // health check entry point.
            this.pairing.onTimedout = this.onPairingTimedout; // separate fixed-rate pairing cycle.
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets a snapshot of the discovered controllers.
        /// </summary>
        public List<NanoleafController> Controllers
        {
            get
            {
                // return a consistent snapshot while other writers may change the collection.
                lock (this.lockControllers)
                {
                    return this.controllers.ToList();
                }
            }
        }

        /// <summary>
        /// Gets or sets the mDNS browse window in seconds.
        /// </summary>
        public int discoverySeconds
        {
            get { return this.browseSeconds; }
            set { this.browseSeconds = value; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Releases managed resources and stops polling and pairing timers.
        /// </summary>
        public override void Dispose()
        {
            // stop timing before releasing controller state.
            onConsole?.Invoke("SOLNOTECNanoleaf Dispose");

            try
            {
                // stop both independent timing cycles before controller disposal.
                this.polling.Dispose();
                this.pairing.Dispose();
                foreach (NanoleafController controller in this.Controllers)
                {
                    controller.Dispose();
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECNanoleaf Dispose", ex);
            }
        }

        /// <summary>
        /// Sets the log callback on this coordinator, its polling instances, and every discovered controller.
        /// </summary>
        /// <param name="console">Callback used to log traffic and state changes.</param>
        public void setConsole(Action<String> console)
        {
            this.onConsole = console;
            this.onConsole?.Invoke("SOLNOTECNanoleaf Console Set");

            // propagate immediately to all timing instances and controllers.
            this.polling.onConsole = console;
            this.pairing.onConsole = console;
            foreach (NanoleafController controller in this.Controllers)
            {
                controller.setDebug(console);
            }
        }

        /// <summary>
        /// Gets or sets the serialized token map. Supplying an empty string clears all persisted tokens.
        /// </summary>
        public String tokens
        {
            // serialize by device id or address.
            get
            {
                lock (this.lockControllers)
                {
                    // Keys and tokens are joined as-is, so a ';' or '=' inside a token would not
                    // survive a round trip through the setter.
                    return String.Join(";", this.credentialByKey.Select(token => $"{token.Key}={token.Value}"));
                }
            }
            // rebuild the persistent map from semicolon-delimited key=token entries.
            set
            {
                lock (this.lockControllers)
                {
                    this.credentialByKey.Clear();
                    foreach (String pair in (value ?? String.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var equals = pair.IndexOf('=');
                        // An entry needs a non-empty key before '=' and at least one character
                        // after it, so "=abc" and "abc=" are both dropped. Entries without any '='
                        // give -1 and are dropped too.
                        if (equals < 1 || equals == pair.Length - 1)
                        {
                            continue; // ignore malformed entries.
                        }
                        // A later duplicate key overwrites an earlier one, and keys compare
                        // case-insensitively, so "ABC=1;abc=2" keeps only the 2.
                        this.credentialByKey[pair.Substring(0, equals).Trim()] = pair.Substring(equals + 1).Trim();
                    }
                }
            }
        }

        /// <summary>
        /// Returns a previously stored token, preferring device id and falling back to address.
        /// </summary>
        /// <param name="controller">Controller whose persisted token is requested.</param>
        /// <returns>The stored token, or an empty string when none exists.</returns>
        internal String storedToken(NanoleafController controller)
        {
            // prefer device id and fall back to address.
            lock (this.lockControllers)
            {
                String token;
                // An empty device id is never used as a lookup key, so a controller with no id
                // only matches by address.
                if (controller.DeviceId != String.Empty && this.credentialByKey.TryGetValue(controller.DeviceId, out token))
                {
                    return token;
                }
                if (this.credentialByKey.TryGetValue(controller.Address, out token))
                {
                    return token;
                }
                return String.Empty;
            }
        }

        /// <summary>
        /// Persists a controller token under both device id and address, or clears both keys
        /// when the token is empty, and raises the token and invalid-token callbacks.
        /// </summary>
        /// <param name="controller">Controller whose token changed.</param>
        internal void rememberToken(NanoleafController controller)
        {
            // log the token map change.
            this.onConsole?.Invoke($"SOLNOTECNanoleaf tokens changed by '{controller}'");

            // store or remove both keys under the map lock.
            lock (this.lockControllers)
            {
                // Empty keys are skipped so a controller with no device id does not write or
                // remove an entry under "".
                foreach (String key in new[] { controller.DeviceId, controller.Address }.Where(value => value != String.Empty))
                {
                    if (controller.Token == String.Empty)
                    {
                        this.credentialByKey.Remove(key); // an empty token clears the stored entry.
                    }
                    else
                    {
                        this.credentialByKey[key] = controller.Token;
                    }
                }
            }

            // invoke outside the lock so a persistence handler cannot deadlock.
            var serialized = this.tokens;
            this.onTokens?.Invoke(serialized);

            // a lost token restarts the pairing cycle.
            if (controller.Token != String.Empty)
            {
                return;
            }
            this.onInvalidToken?.Invoke();
            // Only an empty token reaches this point. A non-empty token has already returned
            // above, so saving a fresh token never restarts pairing.
            this.pairing.Start(SOLNOTECNanoleaf.cPairSeconds);
        }

        /// <summary>
        /// Resolves configured addresses, discovers controllers, and restores stored access tokens.
        /// </summary>
        /// <param name="addresses">Literal device addresses to merge with mDNS discovery results.</param>
        public void Link(IEnumerable<String> addresses = null)
        {
            onConsole?.Invoke("SOLNOTECNanoleaf Device Link");

            try
            {
                onBegin?.Invoke();
                // suppress update events during bulk discovery.
                lock (this.lockControllers)
                {
                    // While this is true, handleUpdate drops update events. The finally block
                    // below clears it even when discovery throws.
                    this.isDiscovering = true;
                }

                // build address targets; mDNS discovery adds or updates controllers below.
                var targets = (addresses ?? Array.Empty<String>()).Select(potential => potential.Trim()).Where(potential => potential != String.Empty).Distinct().ToList();
                // Entries that are not literal addresses are reported once per Link and left out
                // of deviceAddresses, so later polling passes never retry them.
                foreach (String invalid in targets.Where(potential => !IsLiteralAddress(potential)))
                {
                    this.onConsole?.Invoke($"SOLNOTECNanoleaf enumerate skipped physical device '{invalid}'");
                    this.onInvalidIP?.Invoke();
                }

                // replace the configured targets.
                lock (this.lockControllers)
                {
                    this.deviceAddresses = targets.Where(potential => IsLiteralAddress(potential)).ToList();
                }

                // hold the discovery lock through discovery and controller refresh.
                lock (this.syncAll)
                {
                    this.Discover();
                    // Only paired controllers are refreshed here. Unpaired ones are left to the
                    // pairing cycle that reportHealth starts.
                    foreach (NanoleafController controller in this.Controllers.Where(lamp => lamp.isPaired))
                    {
                        controller.Retire();
                        controller.Update();
                    }
                }

                // report the devices of every discovered controller.
                foreach (NanoleafController lamp in this.Controllers)
                {
                    this.handleCreate(lamp);
                }

                isLinked = true;
                isOnline = this.Controllers.Any(lamp => lamp.isOnline);
                this.reportHealth();

                // start the polling cycle.
                this.polling.Start(Math.Max(30, pollingSeconds));
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECNanoleaf Device Link", ex);
            }
            finally
            {
                lock (this.lockControllers)
                {
                    this.isDiscovering = false;
                }
                onEnd?.Invoke();
            }
        }

        /// <summary>
        /// Reports missing or unpaired controllers and starts or stops the pairing cycle.
        /// </summary>
        void reportHealth()
        {
            this.onConsole?.Invoke("SOLNOTECNanoleaf Health Reporting");
            var all = this.Controllers;
            var faulted = all.Where(controller => !controller.isPaired).ToList();
            // With no controllers at all, faulted is empty, so pairing is stopped after the "no
            // devices" error is raised.
            if (all.Count == 0)
            {
                this.onError?.Invoke("reported no devices");
            }
            else if (faulted.Count > 0)
            {
                this.onError?.Invoke("unreported devices: " + String.Join("; ", faulted.Select(controller => controller.Address)));
            }
            if (faulted.Count > 0)
            {
                // retry pairing while any controller is unpaired.
                this.pairing.Start(cPairSeconds);
                return;
            }
            this.pairing.Stop();
        }

        /// <summary>
        /// Browses mDNS, adds the configured addresses, and upserts controllers.
        /// </summary>
        void Discover()
        {
            this.onConsole?.Invoke("SOLNOTECNanoleaf Discovery");

            try
            {
                // browse for the service within the discovery window.
                List<SOLNOTECMdnsService> services;
                using (var multicast = new SOLNOTECMdns
                {
                    onConsole = this.onConsole,
                    onException = this.onException,
                })
                {
                    // The browse window is at least one second, so a discoverySeconds of zero or
                    // less still browses for one second.
                    services = multicast.Browse(service, Math.Max(1, this.discoverySeconds));
                }

                // upsert each discovered service into the controller collection.
                foreach (SOLNOTECMdnsService mdns in services)
                {
                    // The mDNS "id" record becomes the device id and "serial" is passed in the
                    // firmware position. A missing or zero port falls back to defaultPort.
                    this.upsert(mdns.Txt.TryGetValue("id", out var id) ? id : String.Empty, mdns.Address ?? String.Empty, mdns.Port > 0 ? mdns.Port : defaultPort, mdns.Name ?? String.Empty, mdns.Txt.TryGetValue("model", out var model) ? model : String.Empty, mdns.Txt.TryGetValue("serial", out var serial) ? serial : String.Empty);
                }

                // add configured targets as well.
                List<String> targets;
                lock (this.lockControllers)
                {
                    targets = this.deviceAddresses.ToList();
                }

                foreach (String target in targets)
                {
                    // This splits on every ':', so only "ip:port" is expected. IsLiteralAddress
                    // has already rejected anything with more parts.
                    var split = target.Split(':');
                    var port = defaultPort;
                    if (split.Length > 1)
                    {
                        // If the port fails to parse, port becomes 0, and the call below then
                        // falls back to defaultPort.
                        int.TryParse(split[1], out port);
                    }
                    this.upsert(String.Empty, split[0], port > 0 ? port : defaultPort, String.Empty, String.Empty, String.Empty);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECNanoleaf Discovery", ex);
            }
        }

        /// <summary>
        /// Creates a controller or updates an existing one and applies any stored token.
        /// </summary>
        void upsert(String deviceId, String ip, int port, String name, String model, String firmware)
        {
            this.onConsole?.Invoke($"SOLNOTECNanoleaf upsert serial={deviceId}, ip={ip} port={port} name='{name}' model={model} firmware={firmware}");
            // Services that resolved no address are ignored, because the address is the fallback
            // identity.
            if (ip == String.Empty)
            {
                return;
            }

            // find an existing controller by device id, then by address; create it when missing.
            NanoleafController controller;
            lock (this.lockControllers)
            {
                // A device-id match wins over an address match, so a controller whose IP changed
                // is updated in place instead of being duplicated. An empty device id only ever
                // matches by address.
                controller = this.controllers.FirstOrDefault(potential => deviceId != String.Empty && potential.DeviceId == deviceId) ?? this.controllers.FirstOrDefault(potential => potential.Address == ip);
                if (controller == null)
                {
                    controller = new NanoleafController(this, deviceId, ip, port, name, model, firmware);
                    controller.setDebug(this.onConsole);
                    this.controllers.Add(controller);
                    // The token is applied while lockControllers is still held. storedToken takes
                    // the same lock again, which works because C# monitors are re-entrant.
                    controller.Reconcile(this.storedToken(controller));
                    return;
                }
            }
            controller.changeAddress(deviceId, ip, port);
            // A controller that is already paired keeps its current token. Only unpaired ones are
            // offered the stored token.
            if (!controller.isPaired)
            {
                controller.Reconcile(this.storedToken(controller));
            }
        }

        /// <summary>
        /// Returns true only for literal IPv4 addresses with an optional port.
        /// </summary>
        /// <param name="address">Device address text from discovery or configuration.</param>
        /// <returns>True when the text is a literal address with an optional valid port.</returns>
        static Boolean IsLiteralAddress(String address)
        {
            var parts = (address ?? String.Empty).Split(':');
            // Ports must be 1 to 65535. An IPv6 literal has several ':' and so is rejected, and so
            // is the empty string.
            return parts.Length <= 2 && IPAddress.TryParse(parts[0], out _) && (parts.Length == 1 || (int.TryParse(parts[1], out var value) && value > 0 && value < 65536));
        }
        /// <summary>
        /// Resets per-controller cadence counters and forces one immediate polling pass.
        /// </summary>
        public void Refresh()
        {
            onConsole?.Invoke("SOLNOTECNanoleaf Health Refresh");
            foreach (NanoleafController lamp in this.Controllers)
            {
                // The next increment gives cStreamCheck, so a listening controller is forced
                // through on this pass.
                lamp.pollCadence = cStreamCheck - 1; // mark every device overdue independently.
            }
            this.polling.PollNow();
        }

        /// <summary>
        /// Executes one health-check pass: rediscovery and refresh of paired controllers.
        /// </summary>
        void onPollingTimedout()
        {
            onConsole?.Invoke("SOLNOTECNanoleaf Health Check");
            try
            {
                lock (syncAll)
                {
                    var previous = this.Controllers.Count;
                    this.Discover();

                    foreach (NanoleafController controller in this.Controllers.Where(lamp => lamp.isPaired))
                    {
                        if (controller.isListening)
                        {
                            // refresh listening controllers only every cStreamCheck ticks.
                            if (++controller.pollCadence % cStreamCheck != 0)
                            {
                                continue;
                            }
                        }
                        controller.Retire();
                        // Listening controllers are not polled with Update. Retire and device
                        // reporting still run for them.
                        if (controller.isOnline && !controller.isListening)
                        {
                            controller.Update();
                        }
                        this.handleCreate(controller);
                    }
                    this.isOnline = this.Controllers.Any(lamp => lamp.isOnline);
                    // Health is only re-reported when the controller count changes, so pairing
                    // state changes alone do not re-evaluate it here.
                    if (this.Controllers.Count != previous)
                    {
                        this.reportHealth();
                    }
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECNanoleaf Health Check", ex);
            }
        }

        /// <summary>
        /// Attempts to pair every unpaired controller once per tick and stops when all are paired.
        /// </summary>
        void onPairingTimedout()
        {
            onConsole?.Invoke("SOLNOTECNanoleaf Pair");
            try
            {
                lock (syncAll)
                {
                    foreach (NanoleafController candidate in this.Controllers.Where(lamp => !lamp.isPaired))
                    {
                        // A successful pair must be persisted before refreshing. rememberToken
                        // with a non-empty token raises onTokens and does not restart pairing.
                        if (candidate.Pair())
                        {
                            this.rememberToken(candidate);
                            candidate.Retire();
                            candidate.Update();
                            this.handleCreate(candidate);
                        }
                    }

                    // stop retrying once every controller is paired.
                    if (this.Controllers.All(lamp => lamp.isPaired))
                    {
                        this.pairing.Stop();
                    }
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECNanoleaf Pair", ex);
            }
        }

        /// <summary>
        /// Reports every device of a controller as added.
        /// </summary>
        /// <param name="controller">Controller whose devices are reported.</param>
        internal void handleCreate(NanoleafController controller)
        {
            this.onConsole?.Invoke($"SOLNOTECNanoleaf Controller '{controller}'");
            foreach (SOLNOTECBaseDevice device in controller.getAllBaseDevices())
            {
                this.handleCreate(device);
            }
        }

        /// <summary>
        /// Forwards an added device to managed-device bookkeeping.
        /// </summary>
        /// <param name="device">Device that the coordinator has created.</param>
        internal void handleCreate(SOLNOTECBaseDevice device)
        {
            this.onConsole?.Invoke($"SOLNOTECNanoleaf Create '{device}'");
            onAdd?.Invoke(device);
        }

        /// <summary>
        /// Forwards a device-state update unless discovery is running.
        /// </summary>
        /// <param name="device">Device whose state changed.</param>
        internal void handleUpdate(SOLNOTECBaseDevice device)
        {
            this.onConsole?.Invoke($"SOLNOTECNanoleaf Update '{device}'");
            bool busy;
            lock (this.lockControllers)
            {
                busy = this.isDiscovering;
            }
            // Updates raised during Link are dropped instead of queued. Link reports devices
            // through handleCreate after discovery completes.
            if (!busy)
            {
                onUpdate?.Invoke(device);
            }
        }
        #endregion
    }
}
