#region using
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Linq;
using System.Collections.Generic;
#endregion
namespace SOLNOTEC.Devices
{
	public class NanoleafController : IDisposable
	{
		#region Fields
		private SOLNOTECNanoleaf _Owner;
		private string _DeviceId = string.Empty;
		private string _Address = string.Empty;
		private int _Port;
		private string _Name = string.Empty;
		private string _Model = string.Empty;
		private string _Firmware = string.Empty;
		private string _Serial = string.Empty;
		private string _Token = string.Empty;
		private NanoleafLight _Light;
		private readonly List<NanoleafEffect> _Effects = new List<NanoleafEffect>();
		private bool _isOnline;
		private bool _hasEvents = true;
		internal int eventStreamId;
		internal int pollCadence;
		private Action<string> OnConsole;
		private SOLNOTECHttp StatusHttp;
		private SOLNOTECHttp EventsHttp;
		private readonly List<SOLNOTECBaseDevice> NotifyQueue = new List<SOLNOTECBaseDevice>();
		private readonly object listLock = new object();
		#endregion

		#region Properties
		/// <summary>
		/// Nanoleaf Owner
		/// </summary>
		public SOLNOTECNanoleaf Owner { get { return _Owner; } private set { _Owner = value; } }
		/// <summary>
		/// Device ID
		/// </summary>
		public string DeviceId { get { return _DeviceId; } private set { _DeviceId = value; } }
		/// <summary>
		/// IP Address of the controller device
		/// </summary>
		public string Address { get { return _Address; } private set { _Address = value; } }
		/// <summary>
		/// IP Port of the Controller device
		/// </summary>
		public int Port { get { return _Port; } private set { _Port = value; } }
		/// <summary>
		/// Friendly Name
		/// </summary>
		public string Name { get { return _Name; } private set { _Name = value; } }
		/// <summary>
		/// Hardware Model
		/// </summary>
		public string Model { get { return _Model; } private set { _Model = value; } }
		/// <summary>
		/// Current Software Version
		/// </summary>
		public string Firmware { get { return _Firmware; } private set { _Firmware = value; } }
		/// <summary>
		/// Device Serial Number
		/// </summary>
		public string Serial { get { return _Serial; } private set { _Serial = value; } }
		/// <summary>
		/// Pairing Token
		/// </summary>
		public string Token { get { return _Token; } internal set { _Token = value; } }
		/// <summary>
		/// Light/Panel Control
		/// </summary>
		public NanoleafLight Light { get { return _Light; } private set { _Light = value; } }
		/// <summary>
		/// Saved Effects
		/// </summary>
		public List<NanoleafEffect> Effects { get { lock (listLock) { return _Effects.ToList(); } } }
		/// <summary>
		/// Has Device been paired?
		/// </summary>
		public bool isPaired { get { return (Token != string.Empty); } }
		/// <summary>
		/// Is device responding at network level?  Or is Offline
		/// </summary>
		public bool isOnline { get { return _isOnline; } private set { _isOnline = value; } }
		/// <summary>
		/// Supports Events (Auxillary Control by isPaired)
		/// </summary>
		public bool hasEvents { get { return _hasEvents; } private set { _hasEvents = value; } }
		/// <summary>
		/// Is Event Stream running
		/// </summary>
		public bool isListening { get { return (EventsHttp != null && EventsHttp.isStreaming); } }
		#endregion

		#region Constructor/Destructor
		/// <summary>
		/// Nanoleaf Controller/Light Object Constructor
		/// </summary>
		/// <param name="owner">owning Nanoleaf device</param>
		/// <param name="deviceId">Nanoleaf ID</param>
		/// <param name="address">device IP Address</param>
		/// <param name="port">device IP Port</param>
		/// <param name="name">Nanoleaf Friendly Name</param>
		/// <param name="model">Hardware Model</param>
		/// <param name="firmware">Software Version</param>
		internal NanoleafController(SOLNOTECNanoleaf owner, string deviceId, string address, int port, string name, string model, string firmware)
		{
			Owner = owner;
			this.DeviceId = deviceId ?? string.Empty;
			this.Address = address;
			this.Port = port;
			this.Name = string.IsNullOrWhiteSpace(name) ? "NL45-" + address : name.Trim();
			this.Model = model ?? string.Empty;
			this.Firmware = firmware ?? string.Empty;
			Initialize();
		}

		public override string ToString()
		{
			return string.Format("[NanoleafController: DeviceId={0}, Address={1}, Port={2}, Name={3}, Model={4}, isPaired={5}, isOnline={6}]",
								 DeviceId, Address, Port, Name, Model, (isPaired) ? "Yes" : "No", (isOnline) ? "Yes" : "No");
		}

		public void Dispose()
		{
			OnConsole?.Invoke("dispose():" + this.Address);
			this.EventsHttp?.Dispose();
			this.StatusHttp?.Dispose();
			this.EventsHttp = null;
			this.StatusHttp = null;
		}
		#endregion

		#region Debug
		/// <summary>
		/// Sets debugging methods
		/// </summary>
		/// <param name="onConsole">pass console/trace action</param>
		internal void setDebug(Action<string> onConsole)
		{
			this.OnConsole = onConsole;
			if (StatusHttp != null)
				StatusHttp.onConsole = onConsole;
			if (Light != null)
				Light.onConsole = onConsole;
			foreach (var e in Effects)
				e.onConsole = onConsole;
		}
		#endregion

		#region Client/Basic API
		/// <summary>
		/// Initializes Http client
		/// </summary>
		private void Initialize()
		{
			this.OnConsole?.Invoke($"initialize(): http://{this.Address}:{this.Port}");
			// The event stream is bound to the old address, so it is dropped here; getEvents opens
			// it again on the new address.
			this.EventsHttp?.Dispose();
			this.EventsHttp = null;
			this.StatusHttp?.Dispose();
			this.StatusHttp = new SOLNOTECHttp(false, true) { onConsole = this.OnConsole, onException = this.Owner.onException };
			this.StatusHttp.Link($"http://{this.Address}:{this.Port}/api/v1/", 5, "application/json");
		}

		/// <summary>
		/// Controller IP and Port Changes
		/// </summary>
		/// <param name="deviceId">new Device ID</param>
		/// <param name="address">new IP Address</param>
		/// <param name="port">new IP Port</param>
		/// <remarks>This will allow the destination controller to update itself if the IP address or port has been changed.  This is called from the main device when receiving discovery/announce packets</remarks>
		internal void changeAddress(string deviceId, string address, int port)
		{

			this.OnConsole?.Invoke($"changeAddress(): {deviceId}, {address}, {port}");
			// A device ID is only filled in when none is known yet; an existing ID is never
			// overwritten.
			if (this.DeviceId == string.Empty && !string.IsNullOrEmpty(deviceId))
				this.DeviceId = deviceId;
			if (address == this.Address && port == this.Port)
				return;
			this.Address = address;
			this.Port = port;
			// The HTTP client is rebuilt before the light gets the new address, so the next
			// request goes to the new endpoint.
			Initialize();
			if (Light != null)
				Light.Address = address;
			if (this.isPaired)
				Owner.rememberToken(this);
		}

		/// <summary>
		/// Applies a stored token; an empty one leaves the current token
		/// </summary>
		/// <param name="token">stored token</param>
		internal void Reconcile(string token)
		{
			this.OnConsole?.Invoke("reconcile():" + this.Address);
			if (!string.IsNullOrEmpty(token))
				this.Token = token;
		}

		/// <summary>
		/// Refreshes the attributes, then starts the event stream
		/// </summary>
		internal void Update()
		{
			this.OnConsole?.Invoke("update():" + this.Address);
			getAllAttributes();
			getEvents();
		}

		/// <summary>
		/// Forgets which devices were handed out, so getAllBaseDevices hands out every device again
		/// </summary>
		internal void Retire()
		{
			this.OnConsole?.Invoke("retire():" + this.Address);
			lock (listLock)
			{
				NotifyQueue.Clear();
			}
		}

		/// <summary>
		/// Pair with Controller (Generates Token)
		/// </summary>
		/// <returns>bool false if failed</returns>
		internal bool Pair()
		{
			this.OnConsole?.Invoke("pair():" + this.Address);
			try
			{
				string reply = this.StatusHttp.postString("/api/v1/new", string.Empty, null, "application/json");
				// Pairing only succeeds with a 2xx reply whose body holds a non-empty
				// "auth_token"; anything else leaves the current token unchanged.
				if (!hasSuccessStatus() || string.IsNullOrWhiteSpace(reply)) return false;
				string newToken = JObject.Parse(reply).Value<string>("auth_token") ?? string.Empty;
				if (newToken == string.Empty) return false;
				this.Token = newToken;
				return true;
			}
			catch (Exception e)
			{
				Owner.onException?.Invoke("pair():" + this.Address, e);
			}
			return false;
		}

		/// <summary>
		/// Get Status Code of last communtications
		/// </summary>
		/// <returns>HttpStatusCode</returns>
		private HttpStatusCode getStatusCode()
		{
			// With no client or no response, BadGateway is returned, so a request that never got
			// an answer counts as a failure and as offline in logStatus.
			return StatusHttp?.Response?.StatusCode ?? HttpStatusCode.BadGateway;
		}

		/// <summary>
		/// Check status from last communication
		/// </summary>
		/// <returns>bool yes/no success</returns>
		private bool hasSuccessStatus()
		{
			int statusCode = (int)getStatusCode();
			return (statusCode >= 200 && statusCode < 300);
		}

		/// <summary>
		/// Verifies the last communication exchange was successfyl or not.  Updates device online/offline state.
		/// </summary>
		/// <returns>bool yes/no success</returns>
		private bool logStatus(string route)
		{
			HttpStatusCode statusCode = getStatusCode();
			this.OnConsole?.Invoke($"logStatus(): {route}, {Address}, {(int)statusCode}");
			switch (statusCode)
			{
				// A 401 means the stored token is no longer accepted: the token is cleared so
				// isPaired becomes false, the event stream is closed, the device goes offline and
				// the cleared state is persisted so pairing has to be redone.
				case HttpStatusCode.Unauthorized:
					this.OnConsole?.Invoke("---> Unauthorized Device Token for Controller " + this.Address + " requires repairing");
					this.Token = string.Empty;
					EventsHttp?.closeStream();
					this.setOnline(false);
					this.Owner.rememberToken(this);
					this.Owner.onError?.Invoke($"Device {this.Name} Unauthorized: @{this.Address}, repair is required");
					return false;
			}
			bool isSuccessStatus = hasSuccessStatus();
			if (!isSuccessStatus)
			{
				// Only a missing response (reported as BadGateway) or a timeout marks the
				// controller offline; other failure codes leave the online state as it is.
				if (statusCode == HttpStatusCode.BadGateway || statusCode == HttpStatusCode.RequestTimeout)
					this.setOnline(false);
			}
			return isSuccessStatus;
		}

		/// <summary>
		/// Obtains Panel Layout Information
		/// </summary>
		/// <returns>bool(success)</returns>
		internal bool getAllAttributes()
		{
			this.OnConsole?.Invoke("getAllAttributes():" + this.Address);
			if (!isPaired) return false;
			try
			{
				string restReply = this.StatusHttp.getString(this.Token + "/", 1);
				if (!logStatus("1/jsonController") || string.IsNullOrWhiteSpace(restReply)) return false;
				JObject jsonReply = JObject.Parse(restReply);
				this.Name = jsonReply.Value<string>("name") ?? this.Name;
				this.Serial = jsonReply.Value<string>("serialNo") ?? this.Serial;
				this.Model = jsonReply.Value<string>("model") ?? this.Model;
				this.Firmware = jsonReply.Value<string>("firmwareVersion") ?? this.Firmware;
				var jsonEffects = jsonReply["effects"] as JObject;
				// The "effectsList" array in the full reply is used when present; otherwise the
				// list is requested separately, and a null from that request leaves the current
				// effects untouched.
				List<string> saved = (jsonEffects?["effectsList"] as JArray)?.Select(x => (string)x).ToList() ?? getSavedEffects();
				bool isNewLight = (this.Light == null);
				if (isNewLight)
					this.Light = new NanoleafLight(this) { onConsole = this.OnConsole, onException = this.Owner.onException };
				// The light's text form is captured before the new state is applied, so a change
				// shows up as a difference in ToString and only a real change is reported.
				string oldLightStatus = this.Light.ToString();
				this.Light.updateState(jsonReply["state"] as JObject, jsonEffects?.Value<string>("select"));
				this.consumeEffectsList(saved);
				this.setOnline(true);
				// A freshly created light is not reported here; it reaches the owner through
				// getAllBaseDevices, and notify ignores devices that have not gone through that
				// queue.
				if (!isNewLight && this.Light.ToString() != oldLightStatus)
					this.notify(this.Light);
				return true;
			}
			catch (Exception e)
			{
				Owner.onException?.Invoke("getAllAttributes():" + Address, e);
			}
			return false;
		}

		/// <summary>
		/// Obtains the complete list of saved effects residing in the controller
		/// </summary>
		private List<string> getSavedEffects()
		{
			this.OnConsole?.Invoke("getSavedEffects():" + this.Address);
			JObject request = new JObject { { "write", new JObject { { "command", "requestAll" } } } };
			string restReply = StatusHttp.putString($"{Token}/effects", request.ToString(Newtonsoft.Json.Formatting.None), null, "application/json");
			if (!hasSuccessStatus() || string.IsNullOrWhiteSpace(restReply)) return null;
			JObject jsonReply = JObject.Parse(restReply);
			JArray jsonList = jsonReply["effectsList"] as JArray;
			if (jsonList == null) return null;
			return jsonList.Select(x => (string)x).ToList();
		}

		/// <summary>
		/// Assembles the supported effects list
		/// </summary>
		/// <param name="list">strings</param>
		private void consumeEffectsList(List<string> list)
		{
			if (list == null) return;
			// Null names are dropped and duplicates removed, so each effect name maps to exactly
			// one NanoleafEffect.
			list = list.Where(x => x != null).Distinct().ToList();
			this.OnConsole?.Invoke($"consumeEffectsList():{Address},{list.Count}");
			List<NanoleafEffect> changedEffects = new List<NanoleafEffect>();
			lock (listLock)
			{
				// Effects are only ever added, never removed; a name missing from the new list
				// stays in the list with isSaved cleared and becomes unavailable.
				foreach (var effect in list.Where(x => !_Effects.Any(x2 => x2.Effect == x)))
				{
					_Effects.Add(new NanoleafEffect(this, effect) { onConsole = this.OnConsole, onException = this.Owner.onException });
				}
				foreach (var effect in _Effects)
				{
					bool isListed = list.Contains(effect.Effect);
					if (effect.isSaved != isListed)
					{
						effect.reSaved(isListed);
						// A re-saved effect is only available while the controller is online, the
						// same rule setOnline applies.
						effect.isAvailable = (isListed && this.isOnline);
						changedEffects.Add(effect);
					}
				}
			}

			// Notifications are sent after the lock is released, so the owner's processing never
			// runs while listLock is held.
			foreach (var effect in changedEffects)
				notify(effect);
		}

		internal List<SOLNOTECBaseDevice> getAllBaseDevices()
		{
			List<SOLNOTECBaseDevice> processedDevices = new List<SOLNOTECBaseDevice>();
			lock (listLock)
			{
				// Each device is handed out at most once; a device already in NotifyQueue is
				// skipped, so repeated calls return only devices not yet seen.
				if (Light != null && !NotifyQueue.Contains(Light))
					processedDevices.Add(Light);
				processedDevices.AddRange(Effects.Where(x => !NotifyQueue.Contains(x)));
				NotifyQueue.AddRange(processedDevices);
			}
			return processedDevices;
		}

		/// <summary>
		/// Signals/Processes Device Value changes
		/// </summary>
		/// <param name="device">device</param>
		private void notify(SOLNOTECBaseDevice device)
		{
			// Only devices already given to the owner through getAllBaseDevices are reported;
			// changes to others are dropped.
			bool isProcessed;
			lock (listLock)
			{
				isProcessed = NotifyQueue.Contains(device);
			}
			if (isProcessed)
				this.Owner.handleUpdate(device);
		}

		/// <summary>
		/// Controller Line Connection
		/// </summary>
		/// <param name="isOnline">line state</param>
		private void setOnline(bool isOnline)
		{
			// Nothing happens when the state does not change, so repeated failures do not send
			// repeated notifications.
			if (this.isOnline == isOnline)
				return;
			this.OnConsole?.Invoke($"setOnline(): ({Address}) => {((isOnline) ? "Online" : "Offline")}");
			this.isOnline = isOnline;
			if (Light != null)
			{
				Light.isAvailable = isOnline;
				this.notify(Light);
			}
			foreach (var effect in this.Effects)
			{
				// An effect that is no longer saved stays unavailable even when the controller
				// comes back online.
				effect.isAvailable = isOnline && effect.isSaved;
				this.notify(effect);
			}
		}
		#endregion

		#region Event Stream
		/// <summary>
		/// Starts the event stream
		/// </summary>
		internal void getEvents()
		{
			this.OnConsole?.Invoke("getEvents():" + this.Address);
			// A stream is only opened when paired, online, supported and not already running, so
			// repeated calls do not open a second stream.
			if (!isPaired || !isOnline || !hasEvents || isListening)
				return;
			try
			{
				this.EventsHttp?.Dispose();
				this.EventsHttp = new SOLNOTECHttp(false, true) { onException = this.Owner.onException };
				this.EventsHttp.Link($"http://{this.Address}:{this.Port}/api/v1/", 10, "application/json");
				if (this.EventsHttp.openStream(Token + "/events?id=1,2", onChunk, onStreamClose, 0))
					return;
				HttpStatusCode statusCode = this.EventsHttp.Response?.StatusCode ?? HttpStatusCode.BadGateway;
				this.OnConsole?.Invoke($"Event Stream closeen on Device: @{Address}, response: {(int)statusCode}");
				// These replies mean the controller will not stream events, so hasEvents is turned
				// off and later calls to getEvents do nothing. A 200 is included because a stream
				// that returned OK but did not stay open is treated as unsupported.
				if (statusCode == HttpStatusCode.NotFound || statusCode == HttpStatusCode.BadRequest || statusCode == HttpStatusCode.MethodNotAllowed || statusCode == HttpStatusCode.OK)
					hasEvents = false;
			}
			catch (Exception e)
			{
				Owner.onException?.Invoke("getEvents():" + Address, e);
			}
		}

		/// <summary>
		/// Closes the event stream (passed to http client)
		/// </summary>
		/// <param name="response"></param>
		private void onStreamClose(string response)
		{
			this.OnConsole?.Invoke("getEventsClose():" + this.Address + ", response = " + response);
			this.eventStreamId = -1;
		}

		/// <summary>
		/// Manages Incoming Event Chunks
		/// </summary>
		/// <param name="id">stream identifier value</param>
		/// <param name="thisEvent">JSON chunk</param>
		/// <param name="eventType">Event Type header</param>
		private void onChunk(string id, string thisEvent, string eventType)
		{
			this.OnConsole?.Invoke("eventChunk():" + this.Address + ", type = " + eventType + ", chunk:\n" + thisEvent);
			if (Light == null || string.IsNullOrWhiteSpace(thisEvent)) return;
			try
			{
				var events = JObject.Parse(thisEvent)["events"] as JArray;
				if (events == null) return;
				string oldLightStatus = this.Light.ToString();
				bool requestApply = false;
				foreach (var chunk in events.OfType<JObject>())
				{
					// A missing "attr" is read as 0.
					int cid = chunk.Value<int?>("attr").GetValueOrDefault();
					switch ((eventType ?? string.Empty).Trim())
					{
						case "stateEvent":
							this.Light.updateValue(cid, chunk["value"]);
							break;
						case "layoutEvent":
							// Layout attribute 1 carries the panel count, which is applied
							// directly; any other layout change reloads the full attributes.
							if (cid == 1) //Panel Count
								this.Light.consumeStatus((string)chunk["value"] ?? string.Empty);
							else
								requestApply = true;
							break;
					}
				}
				if (requestApply)
				{
					getAllAttributes();
					// The controller itself is reported after a reload because its name, model or
					// firmware may have changed.
					this.Owner.handleCreate(this);
				}
				if (Light.ToString() != oldLightStatus)
					this.notify(Light);
			}
			catch (Exception e)
			{
				Owner.onException?.Invoke("eventChunk():" + Address, e);
			}
		}

		/// <summary>
		/// Sets all on the controller, generally used after power cycles to ensure the on state
		/// </summary>
		/// <param name="switchOnState">The state, which should always be true (to ensure controller power on state)</param>
		internal bool setOnState(JObject switchOnState)
		{
			OnConsole?.Invoke($"setOnState():{Address}");
			if (!isPaired) return false;
			this.StatusHttp.putString($"{Token}/state", switchOnState.ToString(Newtonsoft.Json.Formatting.None), null, "application/json");
			return logStatus("*->state");
		}
		#endregion

		#region Effects/Display
		/// <summary>
		/// Display an effect
		/// </summary>
		/// <param name="effect">effect name</param>
		internal bool setEffect(string effect)
		{
			OnConsole?.Invoke($"setEffect():{Address},{effect}");
			if (!isPaired) return false;
			this.StatusHttp.putString($"{Token}/effects", new JObject { { "select", effect } }.ToString(Newtonsoft.Json.Formatting.None), null, "application/json");
			if (!logStatus("1/effects->select"))
				return false;
			if (Light == null) return true;
			string oldStatus = Light.ToString();
			this.Light.startEffect(effect);
			if (Light.ToString() != oldStatus)
				this.notify(Light);
			return true;
		}

		/// <summary>
		/// COntroller Activity Indicator (blink)
		/// </summary>
		public void Identify()
		{
			this.OnConsole?.Invoke("identify():" + this.Address);
			if (!isPaired) return;
			this.StatusHttp.putString($"{Token}/identify", string.Empty, null, "application/json");
			logStatus("1/identify");
		}
		#endregion
	}
}
