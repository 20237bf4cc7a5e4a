/*
 * Checks the PDU hex string that SMS.SendSMS builds against hand-split fields, once for an
 * international number and once for a national one.
 */
using System.Linq;
using FenbeLio.DTMFManager;
using Xunit;

namespace FenbeLio.Tests
{
    public class SMSTests
    {
        [Fact]
        public void InternationalNumberWithRussianText()
        {
            string pdu = SMS.SendSMS("+79123456789", "Тест");

            // The digits go in swapped pairs padded with F (79123456789 becomes 97 21 43 65 87
            // F9). 91 marks an international number, and the four UCS-2 characters fill 08 bytes.
            Assert.Equal("00" + "01" + "00" + "0B" + "91" + "9721436587F9" + "00" + "08" + "08" + "0422043504410442", pdu);
            // ConcurentModem.SendSMS announces the length without the SMSC byte.
            Assert.Equal(21, pdu.Length / 2 - 1);
        }

        [Fact]
        public void NationalNumberAndTextCutToOneMessage()
        {
            string pdu = SMS.SendSMS("89123456789", new string('я', 100));

            // 81 marks a national number. The 100 characters are cut to 70, so the length byte is
            // 8C (140 bytes).
            Assert.Equal("0001000B819821436587F90008" + "8C" + string.Concat(Enumerable.Repeat("044F", 70)), pdu);
        }
    }
}
