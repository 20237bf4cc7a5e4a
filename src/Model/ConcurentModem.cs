/*
 * Drives one modem over two serial ports: AT commands and their replies travel on the command
 * port, and raw audio travels on the audio port. Every command goes through SendCommand, which
 * writes under a lock and then blocks until the DataReceived handler finds OK, ERROR or the >
 * prompt in the accumulated reply and signals an event; callers then read the returned text or the
 * shared success flag. The same handler also watches for ring, caller-ID and call-state notices
 * while WaitRing or WaitConn block on a second event, and CancelAllWait can release that event
 * early. Both ports exist only after ReOpen has created them, run the setup commands and set
 * Status, and each Status change is raised through OnModemStatusChanged. Audio is played in paced
 * 320-byte blocks, or read back until a stop flag is set, either for recording or for DTMF digit
 * entry.
 */
namespace FenbeLio.Model
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Ports;
    using System.Threading;
    using FenbeLio.DTMFManager;
    using FenbeLio.Properties;
    using FenbeLio.Internals;
    using FenbeLio.Tools;
    using System.Diagnostics;

    internal sealed class ConcurentModem
    {
        /// <summary>
        /// Timings are in milliseconds. After each write SendCommand pauses for SendCommandTimeOut,
        /// then waits up to DataReceiveTimeout for a final reply, or DataReceiveTimeoutSMS when the
        /// command ends with Ctrl-Z.
        /// </summary>
        private const int SendCommandTimeOut = 500;
        private const int DataReceiveTimeout = 10000;
        private const int DataReceiveTimeoutSMS = 15000;
        /// <summary>
        /// Read timeout for the audio port: a read that gets no data within this time throws
        /// TimeoutException.
        /// </summary>
        private const int AudioPortReadTimeOut = 500;
        /// <summary>
        /// PlayAudio sends one 320-byte block per AudioPortBlockTimeOut, so playback streams 320
        /// bytes every 20 ms, which is 16000 bytes per second. The read loops also sleep for
        /// AudioPortBlockTimeOut whenever a read returns nothing.
        /// </summary>
        private const int AudioBlockSize = 320;
        private const int AudioPortBlockTimeOut = 20;


        private string commandPortName;
        private string audioPortName;
        private SerialPort commandPort;
        private SerialPort audioPort;

        /// <summary>
        /// These flags are set from other threads. closeRequest and cancelRequest make SendCommand
        /// and _Open return early without touching the ports, and isRecording tells
        /// CheckRecordFinish that Record is running.
        /// </summary>
        private volatile bool closeRequest = false;
        private volatile bool cancelRequest = false;
        private volatile bool isRecording = false;
        
        /// <summary>
        /// Null while the modem is closed and during _Open, because _Close clears it first.
        /// </summary>
        private ModemStatus? status;
        private AutoResetEvent playWait = new AutoResetEvent(false);

        /// <summary>
        /// Reply text gathered across DataReceived chunks since the current command was written, so
        /// a final OK that is split over two reads is still found.
        /// </summary>
        private volatile string Answer;
        /// <summary>
        /// Serialises commands, SMS sending and reopening. Monitor locks are reentrant, so SendSMS
        /// and ReOpen can call SendCommand while they hold this lock.
        /// </summary>
        private object locker = new object();
        /// <summary>
        /// Set by the DataReceived handler when the current command has its final reply;
        /// SendCommand waits on it.
        /// </summary>
        private AutoResetEvent dataReceivedResetEvent = new AutoResetEvent(false);
        
        /// <summary>
        /// Shared with the DataReceived handler. waitAnswer holds the notice text for WaitRing and
        /// WaitConn. waitAnswerResult is true after OK or a &gt; prompt, and false after ERROR or a
        /// timeout. The is* flags choose which patterns the handler looks for.
        /// </summary>
        private volatile string waitAnswer;
        private volatile bool waitAnswerResult;
        private volatile bool waitConnected;
        private volatile bool isWaitRing;
        private volatile bool isWaitConn;
        private volatile bool isCheckOKError;
        private volatile bool isCheckGreaterThanError;

        /// <summary>
        /// Reused by every audio read in Record and WaitDTMFPhone, and each read overwrites it.
        /// </summary>
        private readonly byte[] audioBuf = new byte[AudioBlockSize];


        /// <summary>
        /// Set by the handler when it sees a ring or call-state notice, or by CancelAllWait.
        /// </summary>
        private AutoResetEvent waitResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// True only while the AT+CSQ sent by GetSignalLevel is in flight, so that NoCSQLog can
        /// keep those exchanges out of the detail log.
        /// </summary>
        private volatile bool isCSQcommand = false;

        /// <summary>
        /// Ends the WaitDTMFPhone and Record loops, and tells WaitRing it was cancelled rather than
        /// rung. CancelAllWait and CheckRecordFinish set it; WaitRing, WaitDTMFPhone and Record
        /// each clear it on entry.
        /// </summary>
        private volatile bool isStopWaitAudioRequest;

        /// <summary>
        /// Appears in every log prefix, and index + 1 names the per-modem recording subfolder.
        /// </summary>
        private int index;

        public ConcurentModem(int index)
        {
            this.index = index;
        }

        public void SetIndex(int index)
        {
            this.index = index;
        }

        public ModemStatus? Status
        {
            get { return this.status; }

            // The setter does its work only when the value really changes. Any state other than
            // Connected, null included, clears MobileOperator, IsSIMInserted and IsActivated
            // before subscribers are told.
            private set
            {
                if (value != this.status)
                {
                    Debug.WriteLine("STATUS: " + value);

                    this.status = value;

                    if (this.status != ModemStatus.Connected)
                    {
                        this.ResetModemParams();
                    }

                    if (this.OnModemStatusChanged != null)
                    {
                        this.OnModemStatusChanged(this.status);
                    }
                }
            }
        }

        /// <summary>
        /// Maps an AT+CSQ level from 0 to 31 onto 1 to 100 as (level + 1) / 32. For example, 15
        /// gives 50, 0 gives 3 and 31 gives 100. Any value outside 0 to 31, such as 99 or the -1
        /// from a failed parse, gives 0.
        /// </summary>
        public static int FromLevelToPercent(int level)
        {
            if ((level >= 0) && (level <= 31))
            {
                return (int)Math.Round((level + 1) / 32d * 100d);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Null until known. CheckActivation sets it, and the Status setter clears it together with
        /// IsSIMInserted and MobileOperator.
        /// </summary>
        public bool? IsActivated { get; private set; }

        public bool? IsSIMInserted { get; private set; }

        public string MobileOperator { get; private set; }

        public string IMEI { get; private set; }

        /// <summary>
        /// Closes and reopens with the current port names. Because the lock is held, SendCommand
        /// calls from other threads wait until the reopen has finished.
        /// </summary>
        public void ReOpen()
        {
            lock (locker)
            {
                _Close();
                _Open();
            }
        }

        /// <summary>
        /// Works like ReOpen(), but stores the new port names between the close and the open.
        /// </summary>
        public void ReOpen(string commandPort, string audioPort)
        {
            lock (locker)
            {
                _Close();
                this.commandPortName = commandPort;
                this.audioPortName = audioPort;
                _Open();
            }
        }

        /// <summary>
        /// A null IMEI, from no reply or a reply that can't be parsed, leaves activation unknown
        /// rather than false.
        /// </summary>
        public void CheckActivation()
        {
            string imei = GetIMEI();
            if (imei == null)
            {
                IsActivated = null;
            }
            else
            {
                IsActivated = Windows.ActivateWindow.CheckModem(imei);
            }

            this.IMEI = imei;
        }

        /// <summary>
        /// Returns the raw 0 to 31 level from +CSQ. It returns -1 when the reply can't be parsed,
        /// and null when the command timed out or was skipped because a close or cancel was
        /// pending.
        /// </summary>
        public int? GetSignalLevel()
        {
            isCSQcommand = true;
            var answer = SendCommand("AT+CSQ");
            isCSQcommand = false;
            return ParseSignalLevel(answer);
        }

        /// <summary>
        /// Only sets the flag. Nothing in this class clears it, so from then on SendCommand and
        /// _Open return without doing anything.
        /// </summary>
        internal void CloseRequest()
        {
            this.closeRequest = true;
        }

        /// <summary>
        /// Makes later commands return null at once until ResetCancelRequest is called; a command
        /// already waiting for its reply still finishes.
        /// </summary>
        internal void CancelRequest()
        {
            this.cancelRequest = true;
        }

        internal void ResetCancelRequest()
        {
            this.cancelRequest = false;
        }

        /// <summary>
        /// Blocks the caller until the handler sees +CLCC or +CLIP while isWaitRing is set, or
        /// until CancelAllWait releases it. Returns the caller's number, or null when the wait was
        /// cancelled or the number can't be parsed.
        /// </summary>
        public string WaitRing()
        {
            // Reset first so that a Set left over from an earlier notice or CancelAllWait doesn't
            // release this wait at once.
            waitResetEvent.Reset();
            isStopWaitAudioRequest = false;
            string phone = null;
            this.waitAnswer = "";
            this.isWaitRing = true;
            waitResetEvent.WaitOne();
            this.isWaitRing = false;
            if (!isStopWaitAudioRequest)
            {
                phone = ParsePhoneNumber(this.waitAnswer);
            }
            return phone;
        }

        /// <summary>
        /// Returns true on ^CONN, and false on ^CEND or when CancelAllWait releases it. Either way,
        /// result holds the last received chunk.
        /// </summary>
        public bool WaitConn(
            out string result)
        {
            Debug.WriteLine("Waiting Conn");
            waitResetEvent.Reset();
            this.waitAnswer = "";
            this.waitConnected = false;
            // The result fields are cleared before isWaitConn is raised, so the handler only ever
            // fills in fresh values.
            this.isWaitConn = true;
            waitResetEvent.WaitOne();
            this.isWaitConn = false;
            result = this.waitAnswer;
            Debug.WriteLine("Waiting Conn Done");
            return this.waitConnected;
        }

        /// <summary>
        /// Releases whichever of WaitRing or WaitConn is blocked, and stops the audio loops. The
        /// event is auto-reset, so a Set with no waiter stays pending until one of those methods
        /// resets it on entry.
        /// </summary>
        public void CancelAllWait()
        {
            waitResetEvent.Set();
            isStopWaitAudioRequest = true;
        }

        public void AnswerIncomingCall()
        {
            // ATA answers the ringing call. The result is not checked, so a failure shows only in
            // the log, and in Status on a timeout.
            SendCommand("ATA");
        }

        public void SwitchToVoiceMode()
        {
            SendCommand("AT^DDSETEX=2");
        }

        public void HangUp()
        {
            // AT+CHUP ends the current call.
            SendCommand("AT+CHUP");
        }

        public void PlayVoiceMessage()
        {
            // The three prompts are raw audio resources under /Raw/, played by PlayRawAudio.
            PlayRawAudio(@"Warning8000.raw");
        }

        public void PlayDTMF()
        {
            PlayRawAudio(@"DTMF.raw");
        }

        public void PlayToneMessage()
        {
            PlayRawAudio(@"1400.raw");
        }

        /// <summary>
        /// Reads audio blocks and decodes DTMF keys until '#' or a stop request, and returns the
        /// digits typed before '#'. A key counts only when the first and third consecutive
        /// non-silent blocks decode to the same key; after that the method waits for silence, so
        /// one press is not counted twice. Returns null if an audio read throws, and that includes
        /// a read timing out after AudioPortReadTimeOut.
        /// </summary>
        public string WaitDTMFPhone()
        {
            const int lookStep = 1;
            char currentKey = (char)0;
            int skip = 3;

            // Drops audio buffered before this call so that earlier sound isn't decoded.
            audioPort.ReadExisting();
            string phone = string.Empty;
            isStopWaitAudioRequest = false;
            int lookCounter = 0;
            bool waitSilence = false;
            int n = 0;
            int silenceCounter = 0;

            // Keeps every block read, so the whole entry can be saved as a WAV file when
            // RecordDTMFToFile is set.
            MemoryStream streamToSave = new MemoryStream();

            while (!isStopWaitAudioRequest)
            {
                try
                {
                    n = audioPort.Read(audioBuf, 0, audioBuf.Length);
                }
                catch (Exception ex)
                {
                    ErrorLog("Can't read from audio port, ex: " + ex.ToString());
                    return null;
                }

                if (n > 0)
                {
                    streamToSave.Write(audioBuf, 0, n);

                    // After a key, silence is tested only on every fifth block. silenceCounter
                    // counts up from 0 to 4; the test runs on the next block, and the counter goes
                    // back to 0.
                    if (waitSilence)
                    {
                        if (silenceCounter < 4)
                        {
                            silenceCounter++;
                        }
                        else
                        {
                            silenceCounter = 0;

                            if (DTMF.IsSilence(DTMF.ToSamples(audioBuf, n)))
                            {
                                // Silence restarts detection from a clean count.
                                lookCounter = 0;
                                waitSilence = false;
                            }
                        }
                    }
                    else
                    {
                        var samples = DTMF.ToSamples(audioBuf, n);

                        if (!DTMF.IsSilence(samples))
                        {
                            // With lookStep 1 and skip 3, the first non-silent block sets
                            // currentKey and the third confirms it. The second block, and any
                            // block after a third that doesn't match, is ignored until silence
                            // resets the count.
                            lookCounter++;

                            if (lookCounter == lookStep)
                            {
                                currentKey = DTMF.Decode(samples);
                            }
                            else if (lookCounter == skip)
                            {
                                var newKey = DTMF.Decode(samples);

                                if (currentKey == newKey)
                                {
                                    Debug.WriteLine("DTMF " + newKey);

                                    // '#' ends the entry and is not added to the number. The loop
                                    // exits without waiting for silence.
                                    if (newKey == '#')
                                    {
                                        break;
                                    }

                                    phone += newKey;

                                    Debug.WriteLine("DTMF " + phone);
                                    waitSilence = true;
                                }
                            }
                        }
                        else
                        {
                            lookCounter = 0;
                        }
                    }
                }
                else
                {
                    Thread.Sleep(AudioPortBlockTimeOut);
                }
            }

            // The file is saved when the loop ends through a stop request or '#', but not after a
            // failed read, which returns earlier. It holds a header from Stuff.CreateWavHeader
            // followed by the raw blocks, and is named from the local time with a _DTMF.wav
            // suffix.
            if (FenbeLio.Properties.Settings.Default.RecordDTMFToFile)
            {
                var data = streamToSave.ToArray();
                var header = Stuff.CreateWavHeader(data.Length);
                var directory = FenbeLio.Properties.Settings.Default.RecordsDirectory;

                if (FenbeLio.Properties.Settings.Default.ModemsRecordsSubDir)
                {
                    // With ModemsRecordsSubDir set, modem index 0 saves under subfolder 1.
                    directory = Path.Combine(directory, (this.index + 1).ToString());
                }

                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var filename = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + "_DTMF.wav";
                var path = Path.Combine(directory, filename);

                using (var fs = new FileStream(path, FileMode.Create))
                {
                    fs.Write(header, 0, header.Length);
                    fs.Write(data, 0, data.Length);
                }
            }

            return phone;
        }

        /// <summary>
        /// Captures audio until isStopWaitAudioRequest is set, normally by CheckRecordFinish or
        /// CancelAllWait, and returns the bytes in order. Unlike WaitDTMFPhone, a failed or
        /// timed-out read only logs and sleeps, so recording carries on across gaps in the audio
        /// stream.
        /// </summary>
        public byte[] Record()
        {
            // Set before reading starts, so that CheckRecordFinish begins polling the call state.
            this.isRecording = true;
            audioPort.ReadExisting();
            Debug.WriteLine("Recording");
            isStopWaitAudioRequest = false;
            using (MemoryStream ms = new MemoryStream())
            {
                int n = 0;
                while (!isStopWaitAudioRequest)
                {
                    try
                    {
                        n = audioPort.Read(audioBuf, 0, audioBuf.Length);
                    }
                    catch (Exception ex)
                    {
                        n = 0;
                        Debug.WriteLine(ex.Message);
                        ErrorLog("Can't read from audio port, ex: " + ex.ToString());
                    }

                    Debug.WriteLine("Red Bytes " + n);

                    if (n > 0)
                    {
                        ms.Write(audioBuf, 0, n);
                    }
                    else
                    {
                        Thread.Sleep(AudioPortBlockTimeOut);
                    }
                }

                this.isRecording = false;
                return ms.ToArray();
            }
        }



        /// <summary>
        /// AT+CHLD=3 adds the held call to the conversation. The result is true only after OK.
        /// </summary>
        public bool ConferenceAddAbonent()
        {
            SendCommand("AT+CHLD=3");
            return waitAnswerResult;
        }

        /// <summary>
        /// AT+CHLD=0 releases held or waiting calls, then AT+CHLD=2 puts the active calls on hold
        /// and accepts the other one. The second command is sent even if the first fails.
        /// </summary>
        public void ConferenceHoldAll()
        {
            SendCommand("AT+CHLD=0");
            SendCommand("AT+CHLD=2");
        }

        /// <summary>
        /// AT+CHLD=1 releases the active calls and accepts the held or waiting one.
        /// </summary>
        public void ConferenceClose()
        {
            SendCommand("AT+CHLD=1");
        }

        /// <summary>
        /// The trailing semicolon makes ATD place a voice call rather than a data call.
        /// </summary>
        public void Dial(string phone)
        {
            SendCommand("ATD" + phone + ";");
        }

        /// <summary>
        /// Sends one SMS in PDU mode in three steps under the lock, so no other command can come
        /// between them. The steps select PDU mode, announce the length and wait for the &gt;
        /// prompt, then send the body ended by Ctrl-Z. Returns false as soon as any step fails or
        /// times out.
        /// </summary>
        public bool SendSMS(string phone, string message)
        {
            lock (locker)
            {
                var sms = SMS.SendSMS(phone, message);

                


                SendCommand("AT+CMGF=0");

                if (waitAnswerResult)
                {
                    // The length is half the string's character count minus one; for example, a
                    // 40-character string announces AT+CMGS=19.
                    var gsmLen = "AT+CMGS=" + ((sms.Length / 2) - 1);
                    // checkGreaterThan makes the handler accept > as success, because +CMGS
                    // prompts for the body instead of replying OK.
                    SendCommand(gsmLen, checkGreaterThan:true);
                    if (waitAnswerResult)
                    {
                        // zCommand ends the body with Ctrl-Z (0x1A) instead of a carriage return,
                        // and uses the longer SMS timeout.
                        SendCommand(sms, zCommand: true);
                        return waitAnswerResult;
                    }
                }

            return false;
            }
        }

        public event Action<ModemStatus?> OnModemStatusChanged;

        /// <summary>
        /// Runs on the serial port's event thread for each chunk of incoming text. Notices for the
        /// ring and connect waits are checked first. Then the chunk is added to Answer, and the
        /// whole gathered reply is tested for the final result of the pending command.
        /// </summary>
        void commandPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            var s = commandPort.ReadExisting();
            if (FenbeLio.Properties.Settings.Default.FullDetailsLog)
            {
                if ((!FenbeLio.Properties.Settings.Default.NoCSQLog) || (!isCSQcommand))
                {
                    InfoLog("[read] : " + s);
                }
            }
            Debug.WriteLine("RCV: " + DateTime.Now + ": " + s);

            if (this.isWaitRing)
            {
                if (s.Contains("RING"))
                {
                    // RING sets the command event before this handler sends AT+CLCC itself. That
                    // SendCommand's wait is therefore already signalled, and it returns after its
                    // fixed 500 ms pause; the +CLCC reply then releases WaitRing when it arrives.
                    dataReceivedResetEvent.Set();
                    SendCommand("AT+CLCC");
                }
                if (s.Contains("+CLCC:"))
                {
                    waitAnswer = s;
                    waitResetEvent.Set();
                }
                if (s.Contains("+CLIP"))
                {
                    waitAnswer = s;
                    waitResetEvent.Set();
                }
            }
            else if (this.isWaitConn)
            {
                // Every chunk that arrives while waiting for a connection is kept, so WaitConn
                // reports the last one even if it holds neither notice.
                this.waitAnswer = s;
                
                if (s.Contains("^CONN"))
                {
                    this.waitConnected = true;
                    waitResetEvent.Set();
                }
                else if (s.Contains("^CEND"))
                {
                    this.waitConnected = false;
                    waitResetEvent.Set();
                }
            }
            
            // Because the text accumulates, OK, ERROR and > are found even when they are split
            // across chunks or come after notices. SendCommand clears Answer before each write.
            this.Answer += s;

            // Only one of the two checks is armed for each command, and neither is armed between
            // commands. OK is tested before ERROR, so a reply that contains both counts as
            // success.
            if (this.isCheckOKError)
            {
                Debug.WriteLine("Checking OK Error");
                Debug.WriteLine("Answer: " + Answer);

                if (Answer.Contains("OK"))
                {
                    Debug.WriteLine("Signal OK");
                    this.waitAnswerResult = true;
                    dataReceivedResetEvent.Set();
                }
                else if (Answer.Contains("ERROR"))
                {
                    this.waitAnswerResult = false;
                    dataReceivedResetEvent.Set();
                }
                else
                {
                    Debug.WriteLine("Signal none");
                }
            }
            else if (this.isCheckGreaterThanError)
            {
                Debug.WriteLine("Checking > Error");

                if (Answer.Contains(">"))
                {
                    this.waitAnswerResult = true;
                    dataReceivedResetEvent.Set();
                }
                else if (Answer.Contains("ERROR"))
                {
                    this.waitAnswerResult = false;
                    dataReceivedResetEvent.Set();
                }
            }
            else
            {
                Debug.WriteLine("Checking none none");
            }


        }

        /// <summary>
        /// Called by the Status setter whenever the modem leaves Connected.
        /// </summary>
        private void ResetModemParams()
        {
            this.MobileOperator = null;
            this.IsSIMInserted = null;
            this.IsActivated = null;
        }

        /// <summary>
        /// Runs inside the caller's lock. The outcome is Undefined when a port name is missing,
        /// Disconnected when the command port isn't listed or any step throws, and Connected once
        /// setup and both ports succeed. When a cancel or close is pending, Status stays null as
        /// _Close left it.
        /// </summary>
        private void _Open()
        {
            Debug.WriteLine("_Open b: " + DateTime.Now);
            
            if (string.IsNullOrWhiteSpace(this.commandPortName) || string.IsNullOrWhiteSpace(this.audioPortName))
            {
                this.Status = ModemStatus.Undefined;
                return;
            }

            // Checks through WMI that the device is present before opening, so a missing device
            // gives Disconnected without a port exception.
            if (!ModemsFinder.CheckConnection(this.commandPortName))
            {
                this.Status = ModemStatus.Disconnected;
                Debug.WriteLine("_Open 2: not exists: " + DateTime.Now);
                return;
            }

            try
            {
                if (this.cancelRequest)
                {
                    return;
                }

                if (this.closeRequest)
                {
                    return;
                }

                this.commandPort = new SerialPort(this.commandPortName);
                this.commandPort.BaudRate = 115200;
                this.commandPort.Parity = Parity.None;
                this.commandPort.DataBits = 8;
                this.commandPort.StopBits = StopBits.One;
                // The handler is attached before Open so no incoming text is missed; every command
                // below needs it in order to finish.
                this.commandPort.DataReceived += commandPort_DataReceived;
                this.commandPort.Open();

                Debug.WriteLine("_Open 2: " + DateTime.Now);

                // A null reply means the AT probe timed out or was skipped. On a timeout,
                // SendCommand has already set Disconnected.
                if (SendAT() != null)
                {
                    DisableRSSI();
                    EnableVoiceMode();

                    // Up to 10 attempts, 500 ms apart. Setup carries on even if all of them fail.
                    for (int i = 0; i < 10; i++)
                    {
                        if (EnableShowPhoneOnRING())
                        {
                            break;
                        }

                        Thread.Sleep(500);
                    }
                    
                    this.IsSIMInserted = CheckSIM();

                    // Up to 10 attempts, 500 ms apart. MobileOperator stays null if no reply
                    // parses.
                    for (int i = 0; i < 10; i++)
                    {
                        MobileOperator = GetMobileOperator();

                        if (MobileOperator != null)
                        {
                            break;
                        }

                        Thread.Sleep(500);
                    }


                    CheckActivation();

                    // The audio port is opened last and Connected is set only after it, so
                    // Connected means both ports are open. Moving to Connected doesn't clear the
                    // details set above, because the setter clears them only for other states.
                    this.audioPort = new SerialPort(this.audioPortName);
                    this.audioPort.ReadTimeout = AudioPortReadTimeOut;
                    this.audioPort.Open();
                    Debug.WriteLine("_Open 1: " + DateTime.Now);
                    this.Status = ModemStatus.Connected;
                }
            }
            catch (Exception)
            {
                // Any exception, including one from opening either port, leaves the modem
                // Disconnected.
                this.Status = ModemStatus.Disconnected;
            }

            Debug.WriteLine("_Open e: " + DateTime.Now);
        }

        /// <summary>
        /// Status is cleared first, which clears the modem details and notifies listeners. The
        /// handler is detached before the command port closes, so no late chunk reaches it. The
        /// pause at the end makes every reopen take at least one second.
        /// </summary>
        private void _Close()
        {
            Debug.WriteLine("_Close b: " + DateTime.Now);

            this.Status = null;

            if (this.audioPort != null)
            {
                this.audioPort.Close();
                this.audioPort.Dispose();
                this.audioPort = null;
            }

            if (this.commandPort != null)
            {
                this.commandPort.DataReceived -= commandPort_DataReceived;
                this.commandPort.Close();
                this.commandPort.Dispose();
                this.commandPort = null;
            }

            GC.Collect();
            Thread.Sleep(1000);

            Debug.WriteLine("_Close e: " + DateTime.Now);
        }

        /// <summary>
        /// Sends one command and waits for its final reply. It returns the gathered reply text even
        /// when that text holds ERROR, so callers that care about success read waitAnswerResult.
        /// Without sending anything it returns null when a cancel or close is pending. It also
        /// returns null after a write failure or a timeout, and both of these set Status to
        /// Disconnected. The timeout is 10 s, or 15 s for Ctrl-Z bodies, counted after the fixed
        /// 500 ms pause.
        /// </summary>
        private string SendCommand(string command, bool checkGreaterThan = false, bool zCommand = false)
        {
            if (this.cancelRequest)
            {
                return null;
            }

            if (this.closeRequest)
            {
                return null;
            }

            lock (locker)
            {           
                Debug.WriteLine("-------------- " + command + " ---------------");
                this.Answer = "";
                Exception ex = null;
                bool err = false;
                // Exactly one reply check is armed: the > prompt when checkGreaterThan is set,
                // otherwise OK or ERROR.
                this.isCheckGreaterThanError = checkGreaterThan;
                this.isCheckOKError = !this.isCheckGreaterThanError;

				string c = null;
                
                try
                {
                    c = command + ((zCommand) ? '\x1a' : '\r');
					commandPort.Write(c);
					if (FenbeLio.Properties.Settings.Default.FullDetailsLog)
					{
						if ((!FenbeLio.Properties.Settings.Default.NoCSQLog) || (!isCSQcommand))
						{
							InfoLog("[write] : " + c);
						}
					}

                    // Fixed pause after every write, so each command takes at least 500 ms even if
                    // the reply came sooner.
                    Thread.Sleep(SendCommandTimeOut);
                }
                catch (Exception errEx)
                {
                    Debug.WriteLine("SendCommand: err1");
                    err = true;
                    ex = errEx;
                }

                if (!err)
                {
                    Debug.WriteLine("SendCommand: w8");
                    err = !dataReceivedResetEvent.WaitOne(zCommand ? DataReceiveTimeoutSMS : DataReceiveTimeout);
                    Debug.WriteLine("SendCommand: w8 " + DateTime.Now + " : " + (!err).ToString());
                }

                // Disarms both checks, so text that arrives from now on won't signal the event.
                this.isCheckGreaterThanError = this.isCheckOKError = false;

                if (err)
                {
                    ErrorLog("Command: " + command + ", ConnectionBreak: " + (ex == null ? "time out" : "ex: " + ex.Message));

                    Debug.WriteLine("SendCommand: err2");
                    this.waitAnswerResult = false;

                    
                    this.Status = ModemStatus.Disconnected;

                    return null;
                }

                // An ERROR reply is logged and still returned; it is not treated as a lost
                // connection.
                if (!this.waitAnswerResult)
                {
                    ErrorLog("Command: " + command + ", Error: " + Answer);
                    Debug.WriteLine("Command: " + command + ", Error: " + Answer);
                }

                return Answer;
            }
        }

        private string SendAT()
        {
            return SendCommand("AT");
        }

        private void DisableRSSI()
        {
            SendCommand("AT^CURC=0");
        }

        private void EnableVoiceMode()
        {
            SendCommand("AT^CVOICE=0");
        }

        private bool EnableShowPhoneOnRING()
        {
            SendCommand("AT+CLIP=1");
            return waitAnswerResult;
        }

        /// <summary>
        /// The reply text is not examined; only OK versus ERROR or a timeout decides the result.
        /// </summary>
        private bool CheckSIM()
        {
            SendCommand("AT+CPIN?");
            return waitAnswerResult;
        }

         /// <summary>
         /// AT+COPS=3,0 selects the long alphanumeric name format, so the AT+COPS? that follows
         /// reports the operator as quoted text.
         /// </summary>
         private string GetMobileOperator()
        {
            SendCommand("AT+COPS=3,0");
            var res = SendCommand("AT+COPS?");
            InfoLog("Mobile operator: " + res);
            return ParseMobileOperator(res);
        }

        private string GetIMEI()
        {
            var res = SendCommand("AT +CGSN");
            return ParseIMEI(res);
        }

        /// <summary>
        /// Takes the 15 characters that end four characters before the first OK. For example, with
        /// OK at index 40 the result is characters 21 to 35. A reply without OK gives null.
        /// </summary>
        private string ParseIMEI(string answer)
        {
            if (answer == null)
            {
                ErrorLog("ParseIMEI Error: null");
                return null;
            }

            string res = null;

            const int read = 15;
            int i = answer.IndexOf("OK");

            if (i != -1)
            {
                i -= 4;
                int startIndex = i - read;
                res = answer.Substring(startIndex, i - startIndex);
            }

            if (res == null)
            {
                ErrorLog("ParseIMEI Error: " + answer);
            }

            return res;
        }

        /// <summary>
        /// Reads the integer between the colon after +CSQ: and the next comma. For example, "+CSQ:
        /// 17,99" gives 17, because int.Parse accepts the leading space. Returns -1 when the
        /// pattern is missing or the number doesn't parse, and null for a null reply.
        /// </summary>
        private int? ParseSignalLevel(string answer)
        {
            int? res = -1;

            if (answer == null)
            {
                ErrorLog("ParseSignalLevel Error: null");
                return null;
            }

            int i = answer.IndexOf("+CSQ:");

            if (i != -1)
            {
                i = answer.IndexOf(":", i);
                if (i != -1)
                {
                    i++;
                    var e = answer.IndexOf(",", i);
                    if (e != -1)
                    {
                        try
                        {
                            res = int.Parse(answer.Substring(i, e - i));
                        }
                        catch
                        {
                        }
                    }
                }
            }

            if (res == -1)
            {
                ErrorLog("ParseSignalLevel Error: " + answer);
            }

            return res;
        }

        /// <summary>
        /// Takes the first quoted field after +COPS:. For example, +COPS: 0,0,"Name",2 gives Name.
        /// Any missing piece gives null.
        /// </summary>
        private string ParseMobileOperator(string answer)
        {
            string res = null;

            if (answer != null)
            {
                int i = answer.IndexOf("+COPS:");
                if (i != -1)
                {
                    i = answer.IndexOf("\"", i);
                    if (i != -1)
                    {
                        i++;
                        var e = answer.IndexOf("\"", i);
                        if (e != -1)
                        {
                            res = answer.Substring(i, e - i);
                        }
                    }
                }
            }

            if (res == null)
            {
                ErrorLog("ParseMobileOperator Error: " + (answer ?? "null"));
            }

            return res;
        }

        /// <summary>
        /// Takes the first quoted field after +CLCC, or after +CLIP when the reply carries no
        /// +CLCC.
        /// </summary>
        private string ParsePhoneNumber(string s)
        {
            // For example, +CLIP: "123",129 yields 123.
            string res = null;

            int i = s.IndexOf("+CLCC");
            if (i == -1)
            {
                i = s.IndexOf("+CLIP");
            }
            if (i != -1)
            {
                int i1 = s.IndexOf('"', i);

                if (i1 != -1)
                {
                    i1++;
                    int i2 = s.IndexOf('"', i1);

                    if (i2 != -1)
                    {
                        res = s.Substring(i1, i2 - i1);
                    }
                }
            }

            if (res == null)
            {
                ErrorLog("ParsePhoneNumber Error: \"" + (s ?? "null") + "\"");
            }

            return res;
        }

        /// <summary>
        /// Waits 500 ms, then loads the whole resource into memory before playing it.
        /// </summary>
        private void PlayRawAudio(string rawFileName)
        {
            Thread.Sleep(500);
            Uri uri = new Uri("pack://application:,,,/Raw/" + rawFileName);
            var bytes = GetAudioFromResource(uri);
            PlayAudio(bytes);
            InfoLog("Audio played: " + rawFileName);
        }

        /// <summary>
        /// Loads a WPF pack resource, so the URI must name a resource built into the application.
        /// </summary>
        internal static byte[] GetAudioFromResource(Uri uri)
        {
            byte[] bytes = null;
            System.Windows.Resources.StreamResourceInfo info = System.Windows.Application.GetResourceStream(uri);
            using (Stream readerStream = info.Stream)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    readerStream.CopyTo(ms);
                    bytes = ms.ToArray();
                }
            }

            return bytes;
        }

        /// <summary>
        /// Writes whole blocks on a fixed schedule measured from the start, so a late block is
        /// followed by shorter waits until playback is back on time. Any leftover bytes are written
        /// at the end with no wait.
        /// </summary>
        private void PlayAudio(byte[] bytes)
        {
            Debug.WriteLine("PlayAudio started");

            int blocks = bytes.Length / AudioBlockSize;
            var startTime = DateTime.Now;
            var tm = AudioPortBlockTimeOut;

            for (int i = 0; i < blocks; i++)
            {
                var ts = DateTime.Now - startTime;

                // The offset is AudioPortBlockTimeOut, 20 ms, per block. For example, block 5 is
                // due at 100 ms.
                var diff = ts.TotalMilliseconds - (i * AudioPortBlockTimeOut);

                // Waits for what remains of this block's slot. At 95 ms into block 5, diff is -5
                // and the wait is 25 ms; at 130 ms, diff is 30 and the wait is clamped to 0.
                tm = AudioPortBlockTimeOut - (int)diff;
                if (tm < 0)
                {
                    tm = 0;
                }

                audioPort.Write(bytes, i * AudioBlockSize, AudioBlockSize);
                playWait.WaitOne(tm);

                
            }

            int rest = bytes.Length % AudioBlockSize;

            if (rest != 0)
            {
                audioPort.Write(bytes, blocks * AudioBlockSize, rest);
            }

            Debug.WriteLine("PlayAudio ended");
        }

        /// <summary>
        /// Does nothing unless isRecording is set. Otherwise it sends AT+CLCC and lets
        /// TestFinishRecord decide whether Record should stop.
        /// </summary>
        internal void CheckRecordFinish()
        {
            if (this.isRecording)
            {
                var answer = SendCommand("AT+CLCC");
                var res = TestFinishRecord(answer);

                if (res)
                {
                    InfoLog("Finishing recording");
                }
                isStopWaitAudioRequest = res;
            }
        }

        /// <summary>
        /// Counts CLCC entries that contain ",0,0,1,". Fewer than two means the call being recorded
        /// has ended. A null reply (a timeout, or a closed or cancelled request) ends it too.
        /// </summary>
        private bool TestFinishRecord(string s)
        {
            if (s == null)
                return true;

            bool r = false;

            // Each match moves the search past itself, so each entry is counted once. For example,
            // a reply with two matching lines gives a count of 2 and recording continues.
            int count = 0;
            int i = 0;

            while (true)
            {
                i = s.IndexOf(",0,0,1,", i);

                if (i < 0)
                {
                    break;
                }

                count++;

                i += ",0,0,1,".Length;
            }

            if (count < 2)
            {
                r = true;
            }

            return r;
        }
        
        /// <summary>
        /// All three log helpers put the modem index in front of the message, for example [Modem#0]
        /// -&gt; .
        /// </summary>
        private void InfoLog(string message)
        {
            Log.Info("[Modem#" + this.index + "] -> " + message);
        }
        private void WarnLog(string message)
        {
            Log.Warn("[Modem#" + this.index + "] -> " + message);
        }
        private void ErrorLog(string message)
        {
            Log.Error("[Modem#" + this.index + "] -> " + message);
        }
    }
}
