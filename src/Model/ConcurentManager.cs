/*
 * Runs one modem's call-watching service on three threads started in the constructor. The
 * modem-info thread keeps the modem open and polls its signal level. The record thread waits for
 * calls, bridges the local subscriber and the remote party into a conference, records the call and
 * saves it as a WAV file with a call-database entry. The tone thread plays a periodic tone while a
 * recording runs. The threads coordinate through volatile flags and AutoResetEvents, and Close
 * must be called to stop and join all three.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace FenbeLio.Model
{
	sealed class ConcurentManager
	{
		private const int UpdateModemInfoTimeOut = 2000;
		private const int Signal1400TimeOut = 15000;

		/// <summary>
		/// Modem position. It is passed to the modem and used in log prefixes, and plus one it
		/// names the per-modem records subdirectory.
		/// </summary>
		int index;

		ConcurentModem modem;

		string commandPort;
		string audioPort;
		string localAbonentPhone;

		/// <summary>
		/// Written only by the record thread; true while its inner watch loop runs.
		/// </summary>
		volatile bool isWatching;

		int? signalLevel;

		/// <summary>
		/// Once true it is never reset, and every thread loop exits at its next check.
		/// </summary>
		volatile bool isClosing;

		Thread modemInfoThread;
		Thread recordThread;
		Thread signal1400Thread;

		/// <summary>
		/// Set by SetModem while it waits for the info thread to park; the info thread's sleep loop
		/// also breaks on it, so the hand-off waits at most one 200 ms slice.
		/// </summary>
		volatile bool isModemUpdateRequest = false;
		volatile bool isStopWatchingRequest;
		volatile bool isStopSignal1400Request;
		/// <summary>
		/// Used in both directions: the info thread sets it to say it is parked and then waits, and
		/// SetModem sets it again after storing the new ports.
		/// </summary>
		AutoResetEvent modemUpdateResetEvent = new AutoResetEvent(false);
		/// <summary>
		/// Wakes the record thread from idle, either to start watching or, from Close, to see
		/// isClosing.
		/// </summary>
		AutoResetEvent recordResetEvent = new AutoResetEvent(false);
		AutoResetEvent signal1400ResetEvent = new AutoResetEvent(false);
		/// <summary>
		/// Chosen per call in RecordProcessing and read by the tone thread; Voice means no periodic
		/// tones.
		/// </summary>
		volatile FenbeLio.Windows.CallWarning callWarning = FenbeLio.Windows.CallWarning.Voice;

		View.ModemControl parent;

		/// <summary>
		/// The threads use default settings, so they are foreground threads and keep the process
		/// alive until Close makes them exit.
		/// </summary>
		public ConcurentManager(View.ModemControl parent, int index)
		{
			this.parent = parent;
			this.index = index;
			this.modem = new ConcurentModem(index);
			this.modem.OnModemStatusChanged += modem_OnModemStatusChanged;

			this.modemInfoThread = new Thread(ModemInfoThreadMethod);
			this.modemInfoThread.Start();

			this.recordThread = new Thread(RecordThreadMethod);
			this.recordThread.Start();

			this.signal1400Thread = new Thread(Thread1400Method);
			this.signal1400Thread.Start();
		}

		/// <summary>
		/// Any status other than Connected, null included, ends watching so the record thread is
		/// not left waiting on a lost modem.
		/// </summary>
		void modem_OnModemStatusChanged(ModemStatus? modemStatus)
		{
			if (modemStatus != FenbeLio.Model.ModemStatus.Connected)
				StopWatching();
		}

		public void SetIndex(int index)
		{
			this.index = index;
			this.modem.SetIndex(index);
		}

		public event Action OnWatchingStarted;
		public event Action OnWatchingStopped;
		public event Action<string> OnWatchingMessageSent;
		/// <summary>
		/// Subscriptions are forwarded straight to the modem, so handlers run wherever the modem
		/// raises the event.
		/// </summary>
		public event Action<ModemStatus?> OnModemStatusChanged
		{
			add { this.modem.OnModemStatusChanged += value; }
			remove { this.modem.OnModemStatusChanged -= value; }
		}
		public event Action<int?> OnSignalLevelChanged;

		public bool IsWatching 
		{ 
			get { return this.isWatching; } 
		}

		public ModemStatus? ModemStatus 
		{
			get { return this.modem.Status; } 
		}

		public int? SignalLevel
		{
			get { return this.signalLevel; }
			// Raises the event only on a real change, and it does so on the modem-info thread.
			private set
			{
				if (this.signalLevel != value)
				{
					this.signalLevel = value;
					if (this.OnSignalLevelChanged != null)
					{
						this.OnSignalLevelChanged(this.signalLevel);
					}
				}
			}
		}

		public bool? IsSIMInserted
		{
			get { return this.modem.IsSIMInserted; }
		}

		public string MobileOperator
		{
			get { return this.modem.MobileOperator; }
		}

		public bool? IsActivated
		{
			get { return this.modem.IsActivated; }
		}



		public void ResetModem()
		{
			this.SetModem(null, null);
		}
		
		/// <summary>
		/// Blocks the caller until the info thread is parked: cancel the modem's pending request so
		/// the thread returns quickly, wait for its signal, store the ports, then release it so it
		/// calls ReOpen with them. The ports are written only while that thread is parked.
		/// </summary>
		public void SetModem(string commandPort, string audioPort)
		{
			isModemUpdateRequest = true;
			modem.CancelRequest();
			modemUpdateResetEvent.WaitOne();
			modem.ResetCancelRequest();

			this.commandPort = commandPort;
			this.audioPort = audioPort;

			isModemUpdateRequest = false;
			modemUpdateResetEvent.Set();
		}

		public void SetLocalAbonentPhone(string localAbonentPhone)
		{
			this.localAbonentPhone = localAbonentPhone;
		}

		public void UpdateActivation()
		{
			this.modem.CheckActivation();
		}

		/// <summary>
		/// Clears the stop flag before waking the thread. If watching is already running, the event
		/// stays set, so the thread starts a new session right after the current one stops.
		/// </summary>
		public void StartWatching()
		{
			this.isStopWatchingRequest = false;
			this.recordResetEvent.Set();
		}

		public void StopWatching()
		{
			isStopWatchingRequest = true;
			// Breaks the modem out of pending waits so the record thread can reach its stop
			// checks.
			modem.CancelAllWait();
		}
		
		/// <summary>
		/// Order matters: the info thread is joined first, then the record thread is woken so it
		/// can see isClosing. Resume wakes the tone thread for the same reason, and Suspend makes
		/// any running tone loop stop.
		/// </summary>
		public void Close()
		{
			this.isClosing = true;
			this.modem.CloseRequest();
			this.modemInfoThread.Join();
			this.StopWatching();
			this.recordResetEvent.Set();
			this.recordThread.Join();
			this.Resume1400Thread();
			this.Suspend1400Thread();
			this.signal1400Thread.Join();
		}

		/// <summary>
		/// Each pass either applies a requested port change or reopens a disconnected modem. While
		/// connected it reads the signal level and calls CheckRecordFinish, otherwise it reports
		/// null. It then sleeps.
		/// </summary>
		private void ModemInfoThreadMethod()
		{
			Debug.WriteLine("ModemInfoThread Started");
			while (!isClosing)
			{
				if (isModemUpdateRequest)
				{
					modemUpdateResetEvent.Set();
					modemUpdateResetEvent.WaitOne();
					if (isClosing) break;

					Debug.WriteLine("ReOpen");

					Stopwatch sw = Stopwatch.StartNew();
					this.modem.ReOpen(this.commandPort, this.audioPort);
					sw.Stop();
					Debug.WriteLine("ReOpen time: " + sw.ElapsedMilliseconds + " ms");
				}
				else if (this.modem.Status != FenbeLio.Model.ModemStatus.Connected)
				{
					if (isClosing) break;
					this.modem.ReOpen();
				}

				if (isClosing) break;

				if (this.modem.Status == FenbeLio.Model.ModemStatus.Connected)
				{
					this.SignalLevel = this.modem.GetSignalLevel();
					this.modem.CheckRecordFinish();

				}
				else
				{
					this.SignalLevel = null;
				}


				// 10 slices of 200 ms give about 2 s between polls.
				for (int i = 0; i < 10; i++)
				{
					if (isClosing)
						break;

					if (isModemUpdateRequest)
						break;

					Thread.Sleep(200);
				}
			}
			Debug.WriteLine("ModemInfoThread Stopped");
		}
		
		/// <summary>
		/// Runs after the call is answered: it plays an optional voice warning to the caller, holds
		/// that call and dials the local subscriber. It returns true only when that leg connects
		/// and watching is not stopping.
		/// </summary>
		private bool IncomingCallProcessing(string localPhone, string remotePhone, FenbeLio.Model.CallDb.CallInfo callInfo)
		{
			if (OnWatchingMessageSent != null)
			{
                OnWatchingMessageSent("Входящий вызов: " + remotePhone);
			}

			if (FenbeLio.Properties.Settings.Default.IncomingCallWarning == FenbeLio.Windows.CallWarning.Voice)
			{
				modem.PlayVoiceMessage();
			}

			modem.ConferenceHoldAll();

			if (OnWatchingMessageSent != null)
			{
				OnWatchingMessageSent("Входящий вызов: " + remotePhone + "\nНабор номера локального абонента");
			}

			modem.Dial(localPhone);

			string abortReason = string.Empty;
			bool canRecord = modem.WaitConn(out abortReason);

            // Checked before the stop flag, so a missed call is marked, and optionally reported by
            // SMS carrying the caller's number, even while stopping.
            if (abortReason.TrimStart().StartsWith("^CEND:1,"))
            {
                callInfo.CallResult = CallDb.CallResult.Missed;
                if (FenbeLio.Properties.Settings.Default.SMSMissingCall) SendSMSAndLog(localAbonentPhone, remotePhone);
            }

			if (this.isStopWatchingRequest)
				return false;

			if (!canRecord)
			{
				LogWarn("Not connected");
			}

			return canRecord;
		}

		private void SendSMSAndLog(string phone, string message)
		{
			bool sent = modem.SendSMS(phone, message);
			if (sent)
				LogInfo("SMS sent");
			else
				LogWarn("SMS did not send: [" + phone + "] " + message);
		}

		/// <summary>
		/// Keeps digits only and then the last 11 of them. For example, "+7 (912) 345-67-89" gives
		/// "79123456789", "0079123456789" gives "79123456789", and "12345" gives "" with a warning.
		/// Null is returned unchanged.
		/// </summary>
		private string FilterPhone(string phone)
		{
			if (phone == null)
				return phone;

			// оставить только цифры
			string result = "";
			foreach (char ch in phone.ToCharArray())
				if (Char.IsDigit(ch))
					result += ch;

			// не менее 11
			int l = result.Length;
			if (l > 11)
				result = result.Substring(l - 11);
			else if (l < 11)
			{
				FenbeLio.Tools.Log.Warn(String.Format("Filtered phone length ({0}) less then 11: {1}", l, result));
				result = "";
			}

			return result;
		}

		/// <summary>
		/// The local subscriber called the modem: a DTMF prompt is played, the entered digits are
		/// read and filtered, and the remote number is dialled. A number that is too short is
		/// answered with an SMS back to the local subscriber.
		/// </summary>
		private bool OutgoingCallProcessing(string localPhone, out string remotePhone)
		{
			remotePhone = string.Empty;

            if (OnWatchingMessageSent != null)
            {
                OnWatchingMessageSent("Исходящий вызов\nАнализ DTMF");
            }

			modem.PlayDTMF();
            remotePhone = modem.WaitDTMFPhone();
			LogInfo("DTMF original: " + remotePhone);
            System.Diagnostics.Debug.WriteLine("DTMF original: " + remotePhone);
			string origPhone = remotePhone; 
			remotePhone = FilterPhone(remotePhone);
			if (remotePhone == "")
			{
				LogWarn("Remote Phone is smaller then 11 digits");
				SendSMSAndLog(localPhone, "Невозможно вызвать номер "+origPhone+", содержащий менее 11 цифр.");
				return false;
			}
				
			// FilterPhone passes null through, so a null number skips the empty-string branch
			// above and is caught here.
			if (remotePhone == null)
			{
				LogWarn("Remote Phone null");
				return false;
			}

			if (this.isStopWatchingRequest)
			{
				LogWarn("Stop Watching Request");
				return false;
			}

			LogInfo("DTMF: " + remotePhone);
            System.Diagnostics.Debug.WriteLine("DTMF: " + remotePhone);

			// Numbers not starting with 8 get a plus: "79123456789" becomes "+79123456789", while
			// "89123456789" is kept.
			if (FenbeLio.Properties.Settings.Default.OutgoingPhoneAddPlus)
			{
				if (!remotePhone.StartsWith("8"))
				{
					remotePhone = "+" + remotePhone;
					LogInfo("Phone changed: " + remotePhone);
				}
			}

			modem.ConferenceHoldAll();

			if (OnWatchingMessageSent != null)
			{
				OnWatchingMessageSent("Исходящий вызов: " + remotePhone + "\nНабор номера удалённого абонента");
			}

			modem.Dial(remotePhone);

			string abortReason = string.Empty;
			bool canRecord = modem.WaitConn(out abortReason);

			if (this.isStopWatchingRequest)
			{
				LogInfo("Stop Watching Request");
				return false;
			}

			if (canRecord)
			{
				// Played only after the remote party has connected, so the remote party hears it.
				if (FenbeLio.Properties.Settings.Default.OutgoingCallWarning == FenbeLio.Windows.CallWarning.Voice)
				{
					modem.PlayVoiceMessage();
				}
			}
			else
			{
				LogWarn("Not connected");
			}
			return canRecord;
		}

		/// <summary>
		/// Starts the tone thread for the length of modem.Record, then limits, normalizes and marks
		/// the audio and writes it as a WAV file. Finally it fills in the path, the duration and
		/// the Accepted result.
		/// </summary>
		private void RecordProcessing(string remotePhone, bool isIncoming, FenbeLio.Model.CallDb.CallInfo callInfo)
		{
			LogInfo("Recording");

			if (OnWatchingMessageSent != null)
			{
				OnWatchingMessageSent("Запись " + (isIncoming ? "входящего" : "исходящего") + " звонка: " + remotePhone);
			}

			// Set before Resume1400Thread so the tone thread reads this call's setting.
			callWarning = isIncoming ? 
				FenbeLio.Properties.Settings.Default.IncomingCallWarning : 
				FenbeLio.Properties.Settings.Default.OutgoingCallWarning;

			Resume1400Thread();

			byte[] data = modem.Record();
			
			Suspend1400Thread();

			if (this.isStopWatchingRequest)
			{
				return;
			}

			byte[] wheather = null;
			wheather = data;

			// Null activation counts as not activated. The audio is then cut to 192000 bytes,
			// which at the 16000 bytes per second used for duration below is 12 seconds.
			if (!modem.IsActivated.GetValueOrDefault())
			{
				int h = 192000;
				if (wheather.Length > h)
				{
					Array.Resize(ref wheather, h);
				}
			}

			if (FenbeLio.Properties.Settings.Default.Normalize)
			{
				FenbeLio.Internals.Stuff.Normalize(wheather);
			}
			// Mixes in place before the header is built, so the header length matches the written
			// data.
			this.AddMessages(wheather, callWarning);
			byte[] wavHeader = Internals.Stuff.CreateWavHeader(wheather.Length);

			string recordsDir = FenbeLio.Properties.Settings.Default.RecordsDirectory;
			if (FenbeLio.Properties.Settings.Default.ModemsRecordsSubDir)
			{
				recordsDir = Path.Combine(recordsDir, (this.index + 1).ToString());
			}
			if (!Directory.Exists(recordsDir))
			{
				Directory.CreateDirectory(recordsDir);
			}
			// Only the file name and the SMS see this; "89123456789" becomes "+79123456789".
			// callInfo.RemotePhone was set earlier by the caller.
			if (remotePhone.StartsWith("8"))
			{
				remotePhone = "+7" + remotePhone.Substring(1);
			}
			string fileName = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + "_" + remotePhone + "_" + (isIncoming?"in":"out") + ".wav";
			string wavFilePath = Path.Combine(recordsDir, fileName);
			LogInfo("Saving wav file");
			using (FileStream wavFileStream = new FileStream(wavFilePath, FileMode.Create))
			{
				wavFileStream.Write(wavHeader, 0, wavHeader.Length);
				wavFileStream.Write(wheather, 0, wheather.Length);
			}

			if (isIncoming)
			{
                if (FenbeLio.Properties.Settings.Default.SMSIncomingPhone) SendSMSAndLog(localAbonentPhone, remotePhone);
			}

			callInfo.RecordFilePath = wavFilePath;

			// Whole seconds, truncated: 200000 bytes gives 12 s.
			int durationInSeconds = wheather.Length / 16000;
			callInfo.Duration = TimeSpan.FromSeconds(durationInSeconds);

			callInfo.CallResult = CallDb.CallResult.Accepted;

			Debug.WriteLine("record saved");
		}

		/// <summary>
		/// Voice mixes the warning from the first byte. Other modes mix the tone at byte offset
		/// 288000 (18 s at 16000 bytes/s) and then every 240000 bytes (15 s) until the data ends.
		/// Tone1Min stops after 4 tones.
		/// </summary>
		private void AddMessages(byte[] wavData, FenbeLio.Windows.CallWarning callWarning)
		{
			Uri uri = new Uri("pack://application:,,,/Raw/Warning8000.raw");
			byte[] warningMessage = ConcurentModem.GetAudioFromResource(uri);

			uri = new Uri("pack://application:,,,/Raw/1400.raw");
			byte[] tone1400Message = ConcurentModem.GetAudioFromResource(uri);

			short[] warningMessageSamples = FromBytesToSamples(warningMessage);
			short[] tone1400Samples = FromBytesToSamples(tone1400Message);

			if (callWarning == FenbeLio.Windows.CallWarning.Voice)
			{
				AddSamples(wavData, warningMessageSamples, 0);
			}
			else
			{
				int warningMessageDelay = 48000;
				int tone1400Delay = 240000;
				int firstTonePos = warningMessageDelay + tone1400Delay;
				int count = 0;
				while (true)
				{
					if (AddSamples(wavData, tone1400Samples, firstTonePos))
					{
						break;
					}
					firstTonePos += tone1400Delay;
					count++;

					if (callWarning == FenbeLio.Windows.CallWarning.Tone1Min && count == 4)
					{
						break;
					}
				}
			}
		}

		private const int maxAbsSampleValue = 30000;
		/// <summary>
		/// Mixes 16-bit little-endian samples into the data starting at byte offset pos. It returns
		/// true when writing reached the end of the data, including when pos is already past it,
		/// which is what ends the loop in AddMessages. For example, 200 samples at pos 0 in 1000
		/// bytes stop at i = 400 and return false.
		/// </summary>
		private static bool AddSamples(byte[] data, short[] samples, int pos)
		{
			int i = 0;
			for (i = pos; i < data.Length; i += 2)
			{
				int n = (i - pos) / 2;
				if (n >= samples.Length)
				{
					break;
				}
				short value = (short)((data[i + 1] << 8) | data[i]);
				value = AddSample(value, samples[n]);
				data[i] = (byte)(value & 0xff);
				data[i + 1] = (byte)((value >> 8) & 0xff);
			}

			return i >= data.Length;
		}

		/// <summary>
		/// The sum is taken as int so it cannot wrap, then clamped: 20000 + 15000 gives 30000, and
		/// -25000 + -10000 gives -30000.
		/// </summary>
		private static short AddSample(short value, short sample)
		{
			int sum = value + sample;
			if (Math.Abs(sum) > maxAbsSampleValue)
			{
				if (sum > 0)
					value = maxAbsSampleValue;
				else
					value = -maxAbsSampleValue;
			}
			else
			{
				value = (short)sum;
			}
			return value;
		}

		private static short[] FromBytesToSamples(byte[] data)
		{
			return DTMFManager.DTMF.ToSamples(data, data.Length);
		}

		bool IsPhoneUnknown(string phone)
		{
			return phone == "";
		}

		/// <summary>
		/// An empty number is blocked only if unknown incomings are blocked. A known number is
		/// checked only when block lists are enabled, and the white list replaces the black list
		/// whenever it is enabled.
		/// </summary>
		bool CheckPhoneInBlockLists(string phone)
		{
			bool blocked = false;
			FenbeLio.Properties.Settings settings = FenbeLio.Properties.Settings.Default;
			if (this.IsPhoneUnknown(phone))
			{
				if (settings.IsBlockUnknownIncomings)
				{
					LogWarn("Incoming call from unknown phone blocked");
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				if (settings.IsBlockListEnabled)
				{
					if (settings.IsWhiteListEnabled)
					{
						if (!settings.WhiteList.Contains(phone))
						{
							LogWarn("Incoming call blocked by white list");
							blocked = true;
						}
					}
					else
					{
						if (settings.BlackList.Contains(phone))
						{
							LogWarn("Incoming call blocked by black list");
							blocked = true;
						}
					}
				}
				return blocked;
			}
		}

		/// <summary>
		/// The outer loop idles on recordResetEvent, and each inner pass handles one call. A
		/// ringing number equal to the local subscriber's means an outgoing request, any other
		/// means incoming. The result starts as Rejected and is updated by processing.
		/// </summary>
		void RecordThreadMethod()
		{
			Debug.WriteLine("RecordThread Started");
			FenbeLio.Model.CallDb.CallInfo callInfo = new FenbeLio.Model.CallDb.CallInfo();

			while (!isClosing)
			{
				recordResetEvent.WaitOne();

				if (isClosing) break;

				LogInfo("Watching Started");
				this.isWatching = true;

				// Read once per session, so SetLocalAbonentPhone takes effect at the next
				// StartWatching.
				string localPhone = this.localAbonentPhone;
				string remotePhone = string.Empty;
				bool isIncoming = false;
				bool canRecord = false;
				while (!this.isStopWatchingRequest)
				{
					if (OnWatchingStarted != null)
					{
						OnWatchingStarted();
					}

					// Clears any previous call before waiting for the next ring.
					modem.HangUp();
					callInfo = new FenbeLio.Model.CallDb.CallInfo();

					// wait anything
					string phone = modem.WaitRing();
					if (this.isStopWatchingRequest)
						break;

					if (phone == null)
						continue;

					// Exact string comparison, so the local number in another format counts as
					// incoming.
					isIncoming = (phone != localPhone);

					LogInfo(((isIncoming) ? "Incoming" : "Outgoing") + " call: " + phone);

					if (OnWatchingMessageSent != null)
					{
						OnWatchingMessageSent(((isIncoming) ? "Входящий" : "Исходящий") + " вызов");
					}

					callInfo.DateTime = DateTime.Now;
					callInfo.CallType = isIncoming ? CallDb.CallType.Incoming : CallDb.CallType.Outgoing;
					callInfo.LocalPhone = localPhone;
					callInfo.CallResult = CallDb.CallResult.Rejected;
					if (isIncoming)
					{
						if (CheckPhoneInBlockLists(phone))
						{
							callInfo.CallResult = CallDb.CallResult.Rejected;
							SaveCallInfo(callInfo);
							continue;
						}
					}

					modem.AnswerIncomingCall();
					modem.SwitchToVoiceMode();

					if (isIncoming)
					{
						remotePhone = phone;
						canRecord = this.IncomingCallProcessing(localPhone, remotePhone, callInfo);
					}
					else
					{
						canRecord = this.OutgoingCallProcessing(localPhone, out remotePhone);
					}

					LogInfo("CanRecord: " + canRecord.ToString());
					callInfo.RemotePhone = remotePhone;
					if (canRecord)
					{
						// Joins the held and new calls. On failure the conference is closed and
						// the local subscriber is told by SMS.
						bool conf = modem.ConferenceAddAbonent();
						Debug.WriteLine("Conference: " + conf.ToString());
						if (!conf)
						{
							LogError("Conference error");
							modem.ConferenceClose();

							string message = string.Empty;
							if (isIncoming)
							{
								message = "Вам звонили с номера: " + remotePhone + ", не удалось собрать конференцию.";
							}
							else
							{
								message = "Вы звонили на номер: " + remotePhone + ", не удалось собрать конференцию.";
							}
							SendSMSAndLog(localPhone, message);
						}
						else
						{
							RecordProcessing(remotePhone, isIncoming, callInfo);
						}

					}
					else
					{
						LogInfo("Abonent hang up");
					}

					SaveCallInfo(callInfo);
				}

				// Leaves no call up once the session ends.
				modem.HangUp();
				this.isWatching = false;
				LogInfo("Watching Stopped");

				if (OnWatchingStopped != null)
				{
					OnWatchingStopped();
				}
			}
			Debug.WriteLine("RecordThread Stopped");
		}

		private void Resume1400Thread()
		{
			this.isStopSignal1400Request = false;
			this.signal1400ResetEvent.Set();
		}

		/// <summary>
		/// Only sets the flag. The tone thread notices it after its current 15 s sleep, because
		/// that sleep breaks only on isClosing.
		/// </summary>
		private void Suspend1400Thread()
		{
			this.isStopSignal1400Request = true;
		}
		/// <summary>
		/// On each wake, Voice sends it back to waiting. Otherwise it plays a tone every 100 × 150
		/// ms = 15 s until suspended or an exception occurs. Tone1Min stops after 4 tones, at 15,
		/// 30, 45 and 60 s.
		/// </summary>
		private void Thread1400Method()
		{
			Debug.WriteLine("Thread1400 Started");

			while (!isClosing)
			{
				Debug.WriteLine("Thread1400 Waiting");
				this.signal1400ResetEvent.WaitOne();

				if (isClosing) break;

				if (FenbeLio.Windows.CallWarning.Voice == callWarning) continue;

				int count = 0;
				Debug.WriteLine("Thread1400 Running");
				LogInfo("Thread1400 Working");
				while (!this.isStopSignal1400Request)
				{
					for (int i = 0; i < 100; i++)
					{
						if (isClosing) break;
						Thread.Sleep(150);
					}

					if (this.isStopSignal1400Request) break;

					try
					{
						modem.PlayToneMessage();
					}
					catch (Exception ex)
					{
						Debug.WriteLine("Thread1400 exc");
						LogWarn("Thread1400 exc: " + ex.Message);
						break;
					}

					count++;
					if (FenbeLio.Windows.CallWarning.Tone1Min == callWarning && count == 4)
					{
						break;
					}
				}
			}
			Debug.WriteLine("Thread1400 Stopped");
		}

		/// <summary>
		/// The prefix puts the modem index on every log line from this manager.
		/// </summary>
		private void LogInfo(string message)
		{
            Tools.Log.Info("[ModemManager#" + this.index+ "] -> " + message);
		}
		private void LogWarn(string message)
		{
            Tools.Log.Warn("[ModemManager#" + this.index + "] -> " + message);
		}
		private void LogError(string message)
		{
            Tools.Log.Error("[ModemManager#" + this.index + "] -> " + message);
		}

		/// <summary>
		/// Fills in the modem name and IMEI at save time, inserts the call into the database and,
		/// if enabled, uploads it remotely.
		/// </summary>
		private void SaveCallInfo(FenbeLio.Model.CallDb.CallInfo callInfo)
		{
			callInfo.ModemName = this.parent.GetModemName();
			callInfo.ModemIMEI = modem.IMEI;

			FenbeLio.Tools.CallDbManager.InsertCall(callInfo);
			LogInfo("Call info saved to db");
            FenbeLio.Properties.Settings settings = FenbeLio.Properties.Settings.Default;
            if (settings.RemoteUpload)
                FenbeLio.Tools.RemoteUpload.UploadRecord(callInfo);
		}
	}
}
