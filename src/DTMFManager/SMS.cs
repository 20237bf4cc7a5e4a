using System;
using System.Linq;
using System.Text;

namespace FenbeLio.DTMFManager
{
    /// <summary>
    /// Builds the hex PDU of one SMS-SUBMIT for AT+CMGS in PDU mode.
    /// </summary>
    internal static class SMS
    {
        /// <summary>
        /// One UCS2 message holds at most 70 characters.
        /// </summary>
        private const int MaxTextLength = 70;

        /// <summary>
        /// The PDU starts with "00", the default SMSC of the SIM, which AT+CMGS does not count.
        /// A number with a leading + is sent as international (91), any other as unknown (81).
        /// Longer text is cut to one message.
        /// </summary>
        public static string SendSMS(string phone, string text)
        {
            string digits = new string(phone.Where(char.IsDigit).ToArray());
            if (text.Length > MaxTextLength)
            {
                text = text.Substring(0, MaxTextLength);
            }
            byte[] userData = Encoding.BigEndianUnicode.GetBytes(text);

            StringBuilder pdu = new StringBuilder();
            pdu.Append("00"); // SMSC
            pdu.Append("01"); // SMS-SUBMIT without validity period
            pdu.Append("00"); // message reference, set by the modem
            pdu.Append(digits.Length.ToString("X2"));
            pdu.Append(phone.StartsWith("+") ? "91" : "81");
            if (digits.Length % 2 != 0)
            {
                digits += "F";
            }
            for (int i = 0; i < digits.Length; i += 2)
            {
                pdu.Append(digits[i + 1]).Append(digits[i]);
            }
            pdu.Append("00"); // protocol identifier
            pdu.Append("08"); // data coding: UCS2
            pdu.Append(userData.Length.ToString("X2"));
            pdu.Append(BitConverter.ToString(userData).Replace("-", ""));
            return pdu.ToString();
        }
    }
}
