namespace FenbeLio.Model
{
    using System;
    using System.IO.Ports;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    /// <summary>
    /// Drives a modem's command port for the tools of the modem settings dialog: a port test, the
    /// IMEI, a test call and waiting for a call to learn the caller's number. It uses the port
    /// settings and AT commands of ConcurentModem. Everything the modem sends is collected in one
    /// buffer, which each command clears before it is written.
    /// </summary>
    internal sealed class SimpleModem
    {
        private const int SendCommandTimeOut = 10000;

        private static readonly Regex RingRegex = new Regex("RING\\s+\\+CLIP: *\"([^\"]+)\"");
        private static readonly Regex IMEIRegex = new Regex("\\d{15}");

        private readonly SerialPort commandPort;
        private readonly object locker = new object();
        private readonly StringBuilder received = new StringBuilder();
        private readonly AutoResetEvent receivedResetEvent = new AutoResetEvent(false);

        private volatile bool isWaitRingCancelled;
        private volatile bool isWaitConnCancelled;

        public SimpleModem(string commandPort)
        {
            this.commandPort = new SerialPort(commandPort);
            this.commandPort.BaudRate = 115200;
            this.commandPort.Parity = Parity.None;
            this.commandPort.DataBits = 8;
            this.commandPort.StopBits = StopBits.One;
            this.commandPort.DataReceived += commandPort_DataReceived;
        }

        public bool IsWaitRingCancelled
        {
            get { return this.isWaitRingCancelled; }
        }

        public bool IsWaitConnCancelled
        {
            get { return this.isWaitConnCancelled; }
        }

        /// <summary>
        /// Opens the port and checks that the modem answers AT with OK. Opening errors are thrown.
        /// </summary>
        public bool Open()
        {
            this.commandPort.Open();
            return SendCommand("AT") != null;
        }

        /// <summary>
        /// Safe on a port that never opened.
        /// </summary>
        public void Close()
        {
            this.commandPort.DataReceived -= commandPort_DataReceived;
            this.commandPort.Close();
            this.commandPort.Dispose();
        }

        /// <summary>
        /// The 15-digit IMEI, or null when the modem does not give one.
        /// </summary>
        public string GetIMEI()
        {
            string answer = SendCommand("AT+CGSN");
            Match match = IMEIRegex.Match(answer ?? "");
            return match.Success ? match.Value : null;
        }

        public bool Call(string phone)
        {
            return SendCommand("ATD" + phone + ";") != null;
        }

        /// <summary>
        /// Blocks until the call dialled by Call is answered (^CONN) or ended (^CEND), or until
        /// WaitConnCancel.
        /// </summary>
        public void WaitConn()
        {
            Wait(s => s.Contains("^CONN") || s.Contains("^CEND"), () => this.isWaitConnCancelled);
        }

        public void WaitConnCancel()
        {
            this.isWaitConnCancelled = true;
            this.receivedResetEvent.Set();
        }

        public void HangUp()
        {
            SendCommand("AT+CHUP");
        }

        /// <summary>
        /// Turns caller ID on, then blocks until a RING arrives with the caller's number, which it
        /// returns. WaitRingCancel ends the wait with null.
        /// </summary>
        public string WaitRing()
        {
            SendCommand("AT+CLIP=1");
            string text = Wait(s => RingRegex.IsMatch(s), () => this.isWaitRingCancelled);
            return text == null ? null : RingRegex.Match(text).Groups[1].Value;
        }

        public void WaitRingCancel()
        {
            this.isWaitRingCancelled = true;
            this.receivedResetEvent.Set();
        }

        /// <summary>
        /// Writes the command and waits for OK or ERROR. Returns the reply on OK, and null on
        /// ERROR or when nothing comes within SendCommandTimeOut.
        /// </summary>
        private string SendCommand(string command)
        {
            lock (this.locker)
            {
                lock (this.received)
                {
                    this.received.Clear();
                }
                this.commandPort.Write(command + "\r");
                string answer = Wait(s => s.Contains("OK") || s.Contains("ERROR"), () => false, SendCommandTimeOut);
                return (answer != null && answer.Contains("OK")) ? answer : null;
            }
        }

        /// <summary>
        /// Checks everything received since the last command each time more arrives. Returns that
        /// text once isDone accepts it, or null on cancel or when nothing arrives for timeOut ms.
        /// </summary>
        private string Wait(Func<string, bool> isDone, Func<bool> isCancelled, int timeOut = Timeout.Infinite)
        {
            while (true)
            {
                string text;
                lock (this.received)
                {
                    text = this.received.ToString();
                }
                if (isDone(text))
                {
                    return text;
                }
                if (isCancelled() || !this.receivedResetEvent.WaitOne(timeOut))
                {
                    return null;
                }
            }
        }

        void commandPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            string s = this.commandPort.ReadExisting();
            lock (this.received)
            {
                this.received.Append(s);
            }
            this.receivedResetEvent.Set();
        }
    }
}
