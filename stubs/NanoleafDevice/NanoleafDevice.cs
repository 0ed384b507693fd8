// Stand-in for a Nanoleaf light-panel controller (a device), for running and testing the driver
// without hardware. It answers the controller's HTTP API on 127.0.0.1, streams its events and
// advertises itself over mDNS.
#region using
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Makaretu.Dns;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
#endregion
namespace SOLNOTEC.Stubs
{
	/// <summary>
	/// In-process stand-in for a Nanoleaf controller: HTTP API, event streams and mDNS advertisement
	/// </summary>
	public class NanoleafDevice : IDisposable
	{
		#region Fields
		private class EventStream { public HttpListenerResponse response; public HashSet<int> types; }
		private readonly object _lock = new object();
		private readonly HashSet<string> _tokens = new HashSet<string>();
		private readonly List<EventStream> _streams = new List<EventStream>();
		private HttpListener _listener;
		private MulticastService _mdns;
		private ServiceDiscovery _discovery;
		private ServiceProfile _profile;
		#endregion

		#region Settings
		/// <summary>TCP port of the HTTP API on 127.0.0.1</summary>
		public int port { get; }
		/// <summary>When true, POST /api/v1/new hands out a new token</summary>
		public bool pairingMode { get; set; }
		/// <summary>When true, the device advertises _nanoleafapi._tcp over mDNS while started</summary>
		public bool advertise { get; }
		/// <summary>Receives each request and each state change as one line</summary>
		public Action<string> onConsole;
		#endregion

		#region State
		/// <summary>Identity: id (mDNS TXT "id"), name (also the mDNS instance name), serial number, model, firmware</summary>
		public string id = "4A:2B:3C:4D:5E:6F", name = "Shapes 4D5E", serialNo = "S19124C8036", model = "NL42", firmwareVersion = "9.2.4";
		/// <summary>Power state</summary>
		public bool on;
		/// <summary>Brightness 0..100, hue 0..360, saturation 0..100, colour temperature ctMin..ctMax</summary>
		public int brightness = 80, hue = 120, sat = 60, ct = 4000, ctMin = 1200, ctMax = 6500;
		/// <summary>Colour mode ("hs", "ct" or "effect") and the selected effect</summary>
		public string colorMode = "hs", select = "Sunset";
		/// <summary>Names of the saved effects</summary>
		public List<string> effectsList = new List<string> { "Sunset", "Northern Lights", "Forest" };
		/// <summary>Number of panels and global orientation in degrees</summary>
		public int panels = 9, orientation = 0;
		/// <summary>Counts of identify requests and of pairing attempts</summary>
		public int identified, pairAttempts;
		/// <summary>Copy of the known auth tokens</summary>
		public List<string> tokens { get { lock (_lock) return new List<string>(_tokens); } }
		#endregion

		#region Constructor
		/// <summary>Creates a stopped stand-in; call Start to serve</summary>
		public NanoleafDevice(int port = 16021, bool pairingMode = false, bool advertise = true)
		{
			this.port = port;
			this.pairingMode = pairingMode;
			this.advertise = advertise;
		}
		#endregion

		#region Control
		/// <summary>Starts listening on 127.0.0.1:port and advertises over mDNS</summary>
		public void Start()
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			_listener = listener;
			new Thread(() => acceptLoop(listener)) { IsBackground = true, Name = "NanoleafDevice" }.Start();
			if (!advertise) return;
			_mdns = new MulticastService();
			_discovery = new ServiceDiscovery(_mdns);
			_profile = new ServiceProfile(name, "_nanoleafapi._tcp", (ushort)port, new[] { IPAddress.Loopback });
			_profile.AddProperty("id", id);
			_profile.AddProperty("model", model);
			_profile.AddProperty("serial", serialNo);
			_mdns.Start();
			_discovery.Advertise(_profile);
		}

		/// <summary>Stops answering: closes the listener, ends all event streams, unadvertises</summary>
		public void Stop()
		{
			closeStreams();
			if (_listener != null) { try { _listener.Close(); } catch (Exception) { } _listener = null; }
			if (_discovery != null)
			{
				try { _discovery.Unadvertise(_profile); } catch (Exception) { }
				_discovery.Dispose();
				_mdns.Stop();
				_mdns.Dispose();
				_discovery = null;
				_mdns = null;
			}
		}

		/// <summary>Same as Stop</summary>
		public void Dispose() { Stop(); }

		/// <summary>Ends the open event streams but keeps serving</summary>
		public void closeStreams()
		{
			lock (_lock)
			{
				foreach (EventStream stream in _streams) try { stream.response.Close(); } catch (Exception) { }
				_streams.Clear();
			}
		}

		/// <summary>Forgets all tokens; requests with them get 401 afterwards</summary>
		public void forgetTokens() { lock (_lock) _tokens.Clear(); }

		/// <summary>A physical change: the panel count becomes n (layoutEvent attr 1)</summary>
		public void setPanels(int n) { lock (_lock) { panels = n; send(2, 1, n); } logState(); }

		/// <summary>A physical change: the layout is turned to degrees (layoutEvent attr 2)</summary>
		public void turnLayout(int degrees) { lock (_lock) { orientation = degrees; send(2, 2, degrees); } logState(); }
		#endregion

		#region HTTP
		private void acceptLoop(HttpListener listener)
		{
			while (true)
			{
				HttpListenerContext context;
				try { context = listener.GetContext(); } catch (Exception) { return; }
				Task.Run(() => handle(context));
			}
		}

		private void handle(HttpListenerContext context)
		{
			HttpListenerRequest request = context.Request;
			HttpListenerResponse response = context.Response;
			string path = request.Url.AbsolutePath;
			JObject reply = null;
			bool streaming = false;
			int status;
			try { status = route(request, response, path, ref reply, ref streaming); }
			catch (Exception) { status = 400; reply = null; }	// bad JSON or a value of the wrong type
			log(request.HttpMethod + " " + path + " " + status);
			if (streaming) return;
			try
			{
				response.StatusCode = status;
				if (reply != null)
				{
					byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
					response.ContentType = "application/json";
					response.ContentLength64 = bytes.Length;
					response.OutputStream.Write(bytes, 0, bytes.Length);
				}
				response.Close();
			}
			catch (Exception) { }
		}

		private int route(HttpListenerRequest request, HttpListenerResponse response, string path, ref JObject reply, ref bool streaming)
		{
			if (!path.StartsWith("/api/v1/")) return 404;
			string[] parts = path.Substring(8).TrimEnd('/').Split('/');
			string method = request.HttpMethod;
			if (parts.Length == 1 && parts[0] == "new")
			{
				if (method != "POST") return 405;
				lock (_lock)
				{
					pairAttempts++;
					if (!pairingMode) return 403;
					string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
					_tokens.Add(token);
					reply = new JObject { ["auth_token"] = token };
					return 200;
				}
			}
			lock (_lock) if (!_tokens.Contains(parts[0])) return 401;
			string resource = (parts.Length > 1) ? parts[1] : "";
			if (parts.Length > 2 || (resource != "" && resource != "state" && resource != "effects" && resource != "identify" && resource != "events")) return 404;
			string expected = (resource == "" || resource == "events") ? "GET" : "PUT";
			if (method != expected) return 405;
			if (resource == "") { reply = attributes(); return 200; }
			if (resource == "events") { openStream(request, response); streaming = true; return 200; }
			if (resource == "identify") { lock (_lock) identified++; return 204; }
			JObject body = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
			return (resource == "state") ? putState(body) : putEffects(body, ref reply);
		}

		private JObject attributes()
		{
			lock (_lock) return new JObject
			{
				["name"] = name, ["serialNo"] = serialNo, ["manufacturer"] = "Nanoleaf", ["firmwareVersion"] = firmwareVersion, ["model"] = model,
				["state"] = new JObject
				{
					["on"] = new JObject { ["value"] = on },
					["brightness"] = new JObject { ["value"] = brightness, ["max"] = 100, ["min"] = 0 },
					["hue"] = new JObject { ["value"] = hue, ["max"] = 360, ["min"] = 0 },
					["sat"] = new JObject { ["value"] = sat, ["max"] = 100, ["min"] = 0 },
					["ct"] = new JObject { ["value"] = ct, ["max"] = ctMax, ["min"] = ctMin },
					["colorMode"] = colorMode
				},
				["effects"] = new JObject { ["select"] = select, ["effectsList"] = new JArray(effectsList.ToArray()) },
				["panelLayout"] = new JObject
				{
					["layout"] = new JObject { ["numPanels"] = panels },
					["globalOrientation"] = new JObject { ["value"] = orientation }
				}
			};
		}

		private int putState(JObject body)
		{
			bool changed = false;
			lock (_lock)
			{
				if (body["on"] != null) changed |= set(ref on, (bool)body["on"]["value"], 1);
				if (body["brightness"] != null) changed |= set(ref brightness, Math.Clamp((int)body["brightness"]["value"], 0, 100), 2);
				if (body["hue"] != null) changed |= set(ref hue, Math.Clamp((int)body["hue"]["value"], 0, 360), 3) | set(ref colorMode, "hs", 6);
				if (body["sat"] != null) changed |= set(ref sat, Math.Clamp((int)body["sat"]["value"], 0, 100), 4) | set(ref colorMode, "hs", 6);
				if (body["ct"] != null) changed |= set(ref ct, Math.Clamp((int)body["ct"]["value"], ctMin, ctMax), 5) | set(ref colorMode, "ct", 6);
			}
			if (changed) logState();
			return 204;
		}

		private int putEffects(JObject body, ref JObject reply)
		{
			if (body["select"] != null)
			{
				string effect = (string)body["select"];
				lock (_lock)
				{
					if (!effectsList.Contains(effect)) return 422;
					select = effect;
					set(ref colorMode, "effect", 6);
					set(ref on, true, 1);
				}
				logState();
				return 204;
			}
			if ((string)body["write"]?["command"] != "requestAll") return 400;
			lock (_lock) reply = new JObject { ["effectsList"] = new JArray(effectsList.ToArray()) };
			return 200;
		}
		#endregion

		#region Events
		private void openStream(HttpListenerRequest request, HttpListenerResponse response)
		{
			HashSet<int> types = new HashSet<int>();
			foreach (string part in (request.QueryString["id"] ?? "").Split(','))
				if (int.TryParse(part, out int type)) types.Add(type);
			response.StatusCode = 200;
			response.ContentType = "text/event-stream";
			response.SendChunked = true;
			response.Headers["Cache-Control"] = "no-cache";
			lock (_lock)
			{
				// An SSE comment line makes HttpListener send the headers at once.
				byte[] hello = Encoding.UTF8.GetBytes(":\n\n");
				response.OutputStream.Write(hello, 0, hello.Length);
				response.OutputStream.Flush();
				_streams.Add(new EventStream { response = response, types = types });
			}
		}

		// Caller holds _lock. One event per change; a stream whose write fails is dropped.
		private void send(int type, int attr, object value)
		{
			JObject data = new JObject { ["events"] = new JArray(new JObject { ["attr"] = attr, ["value"] = JToken.FromObject(value) }) };
			string text = "id: " + type + "\nevent: " + ((type == 1) ? "stateEvent" : "layoutEvent") + "\ndata: " + data.ToString(Formatting.None) + "\n\n";
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			foreach (EventStream stream in _streams.ToArray())
			{
				if (!stream.types.Contains(type)) continue;
				try { stream.response.OutputStream.Write(bytes, 0, bytes.Length); stream.response.OutputStream.Flush(); }
				catch (Exception) { _streams.Remove(stream); try { stream.response.Abort(); } catch (Exception) { } }
			}
		}

		// Caller holds _lock. Sets a state attribute and sends it as a stateEvent when it changed.
		private bool set<T>(ref T field, T value, int attr)
		{
			if (EqualityComparer<T>.Default.Equals(field, value)) return false;
			field = value;
			send(1, attr, value);
			return true;
		}
		#endregion

		#region Console
		private void logState()
		{
			string line;
			lock (_lock) line = "state: on=" + on + " brightness=" + brightness + " hue=" + hue + " sat=" + sat + " ct=" + ct
				+ " mode=" + colorMode + " effect=" + select + " panels=" + panels + " orientation=" + orientation;
			log(line);
		}

		private void log(string line)
		{
			Action<string> target = onConsole;
			if (target != null) try { target(line); } catch (Exception) { }
		}
		#endregion
	}
}
