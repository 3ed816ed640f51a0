/*
 * Serves JPEG images over one shared HTTP server, with one registered callback per token in the
 * URL path. RegisterImage starts the server on first use, stores the callback under a unique token
 * and returns a relative path. Incoming requests are mapped back to a token, and its callback runs
 * under the same lock that guards registration. UnregisterImage stops the server once the last
 * callback is removed. The server, its port and the token table are static state shared by all
 * callers and guarded by _lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Crestron.SimplSharp.Net.Http;

namespace telbetia
{
	internal static class ImageServer
	{
		private static HttpServer _server;
		private static int _port;
		private static readonly CCriticalSection _lock = new CCriticalSection();
		private static readonly Dictionary<string, Func<byte[]>> _tokenImage = new Dictionary<string, Func<byte[]>>();

		// Registers the source's NowPlaying image provider on the shared server and returns the local relative URL to fetch it.
		public static string RegisterImage(string name, ushort basePort, Func<byte[]> imageGetter)
		{
			try {
				_lock.Enter();

				// The port is the base plus the last two digits of the application directory. For
				// example, 8080 with a directory ending "02" gives 8082.
				var port = basePort + GetThisSystemSuffix();
				if (!EnsureServerRunning(port)) {
					return null;
				}

				var token = GetUniqueToken(name);
				// GetUniqueToken has already skipped every existing key, so Add does not hit a
				// duplicate.
				_tokenImage.Add(token, imageGetter);
				return "/" + token + "/NowPlaying.jpg";
			}
			finally {
				_lock.Leave();
			}
		}

		// Removes a source provider and stops the shared server when it was the last registered source.
		public static void UnregisterImage(string imagePath)
		{
			try {
				_lock.Enter();

				var token = GetTokenFromPath(imagePath);
				// An unknown or malformed path is ignored without error.
				if (token == null || !_tokenImage.Remove(token)) {
					return;
				}

				if (_tokenImage.Count == 0) {
					StopServer();
				}
			}
			finally {
				_lock.Leave();
			}
		}

		// Builds the absolute LAN URL for the local image.
		public static string BuildImageUrl(string relativePath)
		{
			var adapterID = CrestronEthernetHelper.GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType.EthernetLANAdapter);
			var ipAddress = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_CURRENT_IP_ADDRESS, adapterID);
			// Combines the current LAN IP with the port recorded when the server last started
			// successfully.
			return string.Format("http://{0}:{1}{2}", ipAddress, _port, relativePath);
		}

		private static bool EnsureServerRunning(int port)
		{
			if (_server != null) {
				// Once the server runs, later requested ports are ignored, so all sources share
				// the first port.
				if (port != _port) {
					ErrorLog.Warn("NowPlayingImageServer - Already running on port {0}; ignoring requested port {1}", _port, port);
				}
				return true;
			}

			var server = new HttpServer();
			server.Port = port;
			server.OnHttpRequest += ProcessServerRequest;

			try {
				server.Active = true;
			}
			catch (Exception e) {
				ErrorLog.Error("NowPlayingImageServer - Failed to start on port {0}: {1}", port, e.Message);
				// The failed server is disposed and _server stays null, so a later registration
				// retries startup.
				server.Dispose();
				return false;
			}

			// Static state is assigned only after activation succeeded.
			_server = server;
			_port = port;
			return true;
		}

		private static void StopServer()
		{
			// Reached only after a successful removal, which required a registration that had
			// started the server.
			_server.OnHttpRequest -= ProcessServerRequest;
			_server.Active = false;
			_server.Dispose();
			_server = null;
		}

		private static void ProcessServerRequest(object sender, OnHttpRequestArgs e)
		{
			// GetImage holds the lock while the callback runs, so a slow callback delays
			// registrations and other requests.
			var image = GetImage(e.Request.Path);
			// Null covers both an unknown token and a callback that returned null.
			if (image == null) {
				e.Response.Code = 404;
				e.Response.ContentString = "No now playing image";
				return;
			}

			e.Response.Code = 200;
			e.Response.Header.ContentType = "image/jpeg";
			// no-cache makes clients fetch the image again each time instead of reusing a stored
			// copy.
			e.Response.Header.SetHeaderValue("Cache-Control", "no-cache");
			e.Response.ContentSource = ContentSource.ContentBytes;
			e.Response.ContentBytes = image;
		}

		private static byte[] GetImage(string path)
		{
			try {
				_lock.Enter();

				var token = GetTokenFromPath(path);
				Func<byte[]> imageGetter;
				if (token == null || !_tokenImage.TryGetValue(token, out imageGetter)) {
					return null;
				}

				return imageGetter();
			}
			finally {
				_lock.Leave();
			}
		}

		private static string GetTokenFromPath(string path)
		{
			if (path == null) {
				return null;
			}

			// The query string is dropped, so "/kitchen/NowPlaying.jpg?t=5" resolves to token
			// "kitchen".
			var queryIndex = path.IndexOf('?');
			if (queryIndex >= 0) {
				path = path.Substring(0, queryIndex);
			}

			var parts = path.Trim('/').Split('/');
			// The path must have exactly two segments, and the second must equal NowPlaying.jpg,
			// ignoring case.
			if (parts.Length != 2 || !String.Equals(parts[1], "NowPlaying.jpg", StringComparison.OrdinalIgnoreCase)) {
				return null;
			}

			// Lowercased to match tokens from SanitizeToken, which are always lowercase.
			return parts[0].ToLower();
		}

		private static string GetUniqueToken(string name)
		{
			var baseToken = SanitizeToken(name);
			var token = baseToken;
			var suffix = 2;
			// If "kitchen" is taken, this tries "kitchen-2", then "kitchen-3", and so on.
			while (_tokenImage.ContainsKey(token)) {
				token = baseToken + "-" + suffix;
				suffix++;
			}
			return token;
		}

		private static string SanitizeToken(string name)
		{
			var token = new StringBuilder();
			var lower = name.ToLower();
			for (var i = 0; i < lower.Length; i++) {
				var c = lower[i];
				// Any non-ASCII or non-alphanumeric character becomes '-', so "Living Room"
				// becomes "living-room".
				token.Append(Char.IsLetterOrDigit(c) && c < 128 ? c : '-');
			}

			// An empty name falls back to a fixed token.
			return token.Length > 0 ? token.ToString() : "appletv";
		}

		private static int GetThisSystemSuffix()
		{
			var dir = Directory.GetApplicationDirectory();
			var suffix = 0;
			try {
				// A non-numeric ending or a path shorter than two characters throws, and the catch
				// turns that into 0.
				suffix = UInt16.Parse(dir.Substring(dir.Length - 2, 2));
			}
			catch {
				suffix = 0;
			}
			return suffix;
		}
	}
}
