/*
 * Exposes a CLinkClient to SIMPL+ code. S+ calls Initialise once with a name, which connects the
 * client's change callbacks to private handlers, gives it a licence file path and identifies it.
 * After that, the key, app and text methods pass straight through to the client. When the client
 * reports a change, a handler reads the matching client properties and pushes each one through a
 * Notify overload to the S+ delegate assigned for it, with bools sent as 0 or 1. An unassigned
 * delegate drops its update, so S+ should assign delegates before initialising.
 */
using System;
using Crestron.SimplSharp;                          				// For Basic SIMPL# Classes
using CrestronIO = Crestron.SimplSharp.CrestronIO;

namespace Zenvatix.SimplSharp.CompanionLink
{
	public class CLinkSPlus : IDisposable
	{
		/// <summary>
		/// Created in the constructor and set to null by Dispose; every forwarding method uses it
		/// without a null check, so nothing else should be called after Dispose.
		/// </summary>
		CLinkClient client;

		/// <summary>
		/// Only the first Initialise call sees false here; later calls just log.
		/// </summary>
		bool initialised;
		/// <summary>
		/// Only Initialise enters this lock; all other methods run without it.
		/// </summary>
		CCriticalSection lockSection;

		public delegate void SPlusUshortDelegate(ushort value);
		public delegate void SPlusStringDelegate(SimplSharpString value);

		public CLinkSPlus()
		{
			client = new CLinkClient(ProcessorType.Custom);
			lockSection = new CCriticalSection();
		}

		/// <summary>
		/// The flag is set inside the lock before any wiring, so a repeated or concurrent call
		/// takes the else branch. All callbacks and the logger are assigned before Identify, so the
		/// handlers are in place when the client is identified. Calling twice with the same name
		/// identifies once and logs the second call.
		/// </summary>
		public void Initialise(SimplSharpString name)
		{
			try
			{
				lockSection.Enter();
				if (!initialised)
				{
					initialised = true;
					var FilePath = GetLicenceFilePath();
					client.stateChanged = OnStatusChanged;
					client.appListChanged = OnAppListChanged;
					client.textContentChanged = OnTextContentChanged;
					client.powerChanged = OnPowerChanged;
					client.playingChanged = OnNowPlayingIsPlayingChanged;
					client.pausedChanged = OnNowPlayingIsPausedChanged;
					client.notPlayingChanged = OnNowPlayingNotPlayingChanged;
					client.titleChanged = OnNowPlayingTitleChanged;
					client.durationChanged = OnNowPlayingDurationChanged;
					client.positionChanged = OnNowPlayingPositionChanged;
					client.imageUrlChanged = OnNowPlayingImageUrlChanged;
					client.Logger = Log;
					client.Identify(name.ToString(), FilePath);
				}
				else
				{
					Log("Apple TV '{0}' has ALREADY been initialised", new object[] { name.ToString() });
				}
			}
			finally
			{
				lockSection.Leave();
			}
		}

		/// <summary>
		/// Passes the value to the client unchanged; no range check is made here.
		/// </summary>
		public void SetImageServerBasePort(ushort basePort)
		{
			client.ImageServerBasePort = basePort;
		}

		public void ResetConnection()
		{
			client.ConnectionReset();
		}

		public void Up(ushort press)
		{
			SendKey(HidCommand.Up, press);
		}
		public void Down(ushort press)
		{
			SendKey(HidCommand.Down, press);
		}
		public void Left(ushort press)
		{
			SendKey(HidCommand.Left, press);
		}

		public void Right(ushort press)
		{
			SendKey(HidCommand.Right, press);
		}

		public void Select(ushort press)
		{
			SendKey(HidCommand.Select, press);
		}

		public void Menu(ushort press)
		{
			SendKey(HidCommand.Menu, press);
		}

		public void Tv(ushort press)
		{
			SendKey(HidCommand.TV, press);
		}

		public void VolumeUp(ushort press)
		{
			SendKey(HidCommand.VolumeUp, press);
		}

		public void VolumeDown(ushort press)
		{
			SendKey(HidCommand.VolumeDown, press);
		}
		public void Siri(ushort press)
		{
			SendKey(HidCommand.Siri, press);
		}

		public void Screensaver(ushort press)
		{
			SendKey(HidCommand.Screensaver, press);
		}

		public void Sleep(ushort press)
		{
			SendKey(HidCommand.Sleep, press);
		}
		public void Wake(ushort press)
		{
			SendKey(HidCommand.Wake, press);
		}

		public void PlayPause(ushort press)
		{
			SendKey(HidCommand.PlayPause, press);
		}

		public void ChannelUp(ushort press)
		{
			SendKey(HidCommand.ChannelUp, press);
		}

		public void ChannelDown(ushort press)
		{
			SendKey(HidCommand.ChannelDown, press);
		}

		public void Guide(ushort press)
		{
			SendKey(HidCommand.Guide, press);
		}

		public void PageUp(ushort press)
		{
			SendKey(HidCommand.PageUp, press);
		}

		public void PageDown(ushort press)
		{
			SendKey(HidCommand.PageDown, press);
		}

		/// <summary>
		/// Every button method above sends its key through here. A value of 1 sends Press and any
		/// other value sends Release, so press=0 and press=2 both release. A held button should
		/// therefore arrive as 1 and then 0.
		/// </summary>
		void SendKey(HidCommand hidCommand, ushort press)
		{
			client.Navigate(hidCommand, press == 1 ? HidAction.Press : HidAction.Release);
		}

		public void RefreshAppList()
		{
			client.RefreshAppList();
		}

		/// <summary>
		/// Looks up an entry by its position in the client's app list, whose size S+ learns through
		/// UpdateAppList; an out-of-range index is left to the client to handle.
		/// </summary>
		public SimplSharpString GetAppName(ushort zbIdx)
		{
			return new SimplSharpString(client.GetAppNameByIndex(zbIdx));
		}

		public void LaunchAppByName(SimplSharpString appName)
		{
			client.LaunchAppByName(appName.ToString());
		}
		/// <summary>
		/// Calls TextEntry with null instead of a string and returns nothing, so any text reaches
		/// S+ only through UpdateCurrentText.
		/// </summary>
		public void GetInputText()
		{
			client.TextEntry(null);
		}

		public void TextEntry(SimplSharpString InputText)
		{
			client.TextEntry(InputText.ToString());
		}

		/// <summary>
		/// Turns true into 1 and false into 0 so that S+ can take client flags as ushort values.
		/// </summary>
		void Notify(SPlusUshortDelegate handler, bool value)
		{
			Notify(handler, (ushort)(value ? 1 : 0));
		}

		/// <summary>
		/// A null handler means S+ never assigned that delegate, and the update is dropped.
		/// </summary>
		void Notify(SPlusUshortDelegate handler, ushort value)
		{
			if (handler != null)
				handler(value);
		}

		void Notify(SPlusStringDelegate handler, string value)
		{
			if (handler != null)
				handler(value);
		}

		public SPlusUshortDelegate UpdateConfigLoaded { get; set; }

		public SPlusUshortDelegate UpdateTrialModeActive { get; set; }

		public SPlusUshortDelegate UpdateLicenceKeyOk { get; set; }

		public SPlusUshortDelegate UpdateAppleTvFound { get; set; }

		public SPlusUshortDelegate UpdateAppleTvConnected { get; set; }

		public SPlusUshortDelegate UpdateAppleTvVerified { get; set; }

		public SPlusUshortDelegate UpdateAppleTvSessionActive { get; set; }

		/// <summary>
		/// One state callback resends all seven status flags, so S+ receives every flag again even
		/// when only one has changed.
		/// </summary>
		void OnStatusChanged()
		{
			Notify(UpdateConfigLoaded, client.ConfigIsOk);
			Notify(UpdateTrialModeActive, client.InTrialMode);
			Notify(UpdateLicenceKeyOk, client.LicenceIsOk);
			Notify(UpdateAppleTvFound, client.AppleTvFound);
			Notify(UpdateAppleTvConnected, client.AppleTvConnected);
			Notify(UpdateAppleTvVerified, client.AppleTvVerified);
			Notify(UpdateAppleTvSessionActive, client.AppleTvActive);
		}

		public SPlusStringDelegate UpdateCurrentText { get; set; }

		public SPlusUshortDelegate UpdateTextFocus { get; set; }

		void OnTextContentChanged()
		{
			Notify(UpdateCurrentText, client.TextContent);
			Notify(UpdateTextFocus, client.TextFocus);
		}

		public SPlusUshortDelegate UpdatePowerAwake { get; set; }

		public SPlusUshortDelegate UpdatePowerAsleep { get; set; }

		public SPlusUshortDelegate UpdatePowerScreensaver { get; set; }

		/// <summary>
		/// All three power flags are pushed together, each as 0 or 1.
		/// </summary>
		void OnPowerChanged()
		{
			Notify(UpdatePowerAwake, client.PowerAwake);
			Notify(UpdatePowerAsleep, client.PowerAsleep);
			Notify(UpdatePowerScreensaver, client.PowerScreensaver);
		}


		public SPlusUshortDelegate UpdateNowPlayingIsPlaying { get; set; }

		void OnNowPlayingIsPlayingChanged()
		{
			Notify(UpdateNowPlayingIsPlaying, client.NowPlayingIsPlaying);
		}


		public SPlusUshortDelegate UpdateNowPlayingIsPaused { get; set; }

		void OnNowPlayingIsPausedChanged()
		{
			Notify(UpdateNowPlayingIsPaused, client.NowPlayingIsPaused);
		}


		public SPlusUshortDelegate UpdateNowPlayingNotPlaying { get; set; }

		void OnNowPlayingNotPlayingChanged()
		{
			Notify(UpdateNowPlayingNotPlaying, client.NowPlayingNotPlaying);
		}


		public SPlusStringDelegate UpdateNowPlayingTitle { get; set; }

		void OnNowPlayingTitleChanged()
		{
			Notify(UpdateNowPlayingTitle, client.NowPlayingTitle);
		}


		public SPlusStringDelegate UpdateNowPlayingDuration { get; set; }

		void OnNowPlayingDurationChanged()
		{
			Notify(UpdateNowPlayingDuration, client.NowPlayingDuration);
		}


		public SPlusStringDelegate UpdateNowPlayingPosition { get; set; }

		void OnNowPlayingPositionChanged()
		{
			Notify(UpdateNowPlayingPosition, client.NowPlayingPosition);
		}


		public SPlusStringDelegate UpdateNowPlayingImageUrl { get; set; }

		void OnNowPlayingImageUrlChanged()
		{
			Notify(UpdateNowPlayingImageUrl, client.NowPlayingImageUrl);
		}


		public SPlusUshortDelegate UpdateAppList { get; set; }

		/// <summary>
		/// The count is cast to ushort for S+, so a count above 65535 wraps: 70000 arrives as 4464.
		/// </summary>
		void OnAppListChanged()
		{
			Notify(UpdateAppList, (ushort)client.AppListCount);
		}

		/// <summary>
		/// Any nonzero value turns debug on and is copied to the client. Reading it back gives only
		/// 1 or 0, so setting 5 reads back as 1.
		/// </summary>
		public ushort DebugIsOn
		{
			get { return (ushort)(debugOn ? 1 : 0); }
			set { debugOn = value > 0; client.DebugIsOn = debugOn; }
		}

		/// <summary>
		/// Writes the message unchanged to both the error log and the console, without the prefix
		/// that the formatted overload adds.
		/// </summary>
		void Log(string message)
		{
			ErrorLog.Notice(message);
			CrestronConsole.PrintLine(message);
		}

		/// <summary>
		/// Formats the message with string.Format, so args must match the placeholders in format or
		/// Format throws.
		/// </summary>
		void Log(string format, object[] args)
		{
			string text = "CompProtSplus: " + string.Format(format, args);
			ErrorLog.Notice(text);
			CrestronConsole.PrintLine(text);
		}

		/// <summary>
		/// On a server platform the path is fixed under the virtual-control running-programs
		/// folder, with no check that the file exists. On other platforms the user-folder file is
		/// preferred, then the nvram one. If neither exists, the user-folder path is returned
		/// anyway.
		/// </summary>
		string GetLicenceFilePath()
		{
			if (CrestronEnvironment.DevicePlatform == eDevicePlatform.Server)
			{
				return "\\opt\\crestron\\virtualcontrol\\RunningPrograms\\Zenvatix\\licence.json";
			}

			if (CrestronIO.File.Exists("\\user\\Zenvatix\\licence.json"))
			{
				return "\\user\\Zenvatix\\licence.json";
			}

			if (CrestronIO.File.Exists("\\nvram\\Zenvatix\\licence.json"))
			{
				return "\\nvram\\Zenvatix\\licence.json";
			}

			return "\\user\\Zenvatix\\licence.json";
		}

		bool debugOn;

		/// <summary>
		/// Setting client to null makes a second Dispose call do nothing.
		/// </summary>
		public void Dispose()
		{
			if (client != null)
			{
				client.Dispose();
				client = null;
			}
		}
	}
}
