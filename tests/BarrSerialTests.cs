/*
 * Checks that the default settings packet is 122 bytes long with AF_Value[2] low byte first, and
 * that MessageParser followed by RDSMessageForm rebuilds it byte for byte.
 */
using System;
using Xunit;
using BarracudaRDS;

namespace BarracudaRDS.Tests {
    public class BarrSerialTests {
        [Fact]
        public void DefaultPacketIs122BytesAndParsesBack() {
            BarrSerial first = new BarrSerial();
            first.RDSStructInit();
            byte[] packet = first.RDSMessageForm();
            Assert.Equal(122, packet.Length);
            // AF_Value[2] = 1058 after 32 bytes of PS, PS_len, PS_Index and two AF values.
            Assert.Equal(new byte[] { 0x22, 0x04 }, new[] { packet[38], packet[39] });

            BarrSerial second = new BarrSerial();
            second.MessageParser(packet);
            Assert.Equal(packet, second.RDSMessageForm());
        }
    }
}
