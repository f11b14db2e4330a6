using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using BarracudaRDS.Stubs;
using CommType = BarracudaRDS.BarrTCP.CommType;

namespace BarracudaRDS.Tests {
    /// <summary>
    /// The TCP, serial and firmware jobs against the stand-in encoder; one class, so they never
    /// run in parallel.
    /// </summary>
    public class EncoderJobsTests : IClassFixture<EncoderStandIn> {
        private const string Ack = "\x0B";
        private readonly EncoderStandIn encoder;
        private readonly BarrTCP tcp = new BarrTCP { server = "127.0.0.1" };

        public EncoderJobsTests(EncoderStandIn encoder) {
            this.encoder = encoder;
        }

        [Fact]
        public void TransmitPacketWritesThenReadsBack() {
            Assert.Equal(Ack, this.tcp.TransmitPacket(CommType.WR_TEXT, "Hello, radio"));
            Assert.Equal("Hello, radio", this.tcp.TransmitPacket(CommType.RD_TEXT, ""));

            // The byte-array overload, checked the same way with a station name.
            Assert.Equal(Ack, this.tcp.TransmitPacket(CommType.WR_PS, Encoding.ASCII.GetBytes("STATION1")));
            Assert.Equal("STATION1", this.tcp.TransmitPacket(CommType.RD_PS, new byte[0]));

            // Nothing listens there: the answer is empty, not the last ACK.
            this.tcp.server = "127.0.0.2";
            // Wrapped because the failed connection shows an error box.
            Assert.Equal("", ClosingMessageBoxes(() => this.tcp.TransmitPacket(CommType.RD_TEXT, "")));
        }

        [Fact]
        public void UpTransmitPacketKeepsOneConnection() {
            // The test opens its own connection and passes it in, so both frames use that one
            // stream.
            using (TcpClient client = new TcpClient("127.0.0.1", 80)) {
                NetworkStream stream = client.GetStream();
                Assert.Equal(Ack, this.tcp.UpTransmitPacket(CommType.WR_TIME, "12:30", client, stream));
                Assert.Equal("12:30", this.tcp.UpTransmitPacket(CommType.RD_TIME, "", client, stream));
            }
        }

        [Fact]
        public void RawWritesGetTheAnswerFrame() {
            Assert.StartsWith("\x7E\x14\x02hi\x7E", this.tcp.BarrWrite("\x7E\x14\x00\x02hi\x7E"));

            byte[] frame = { 0x7E, 0x14, 0x00, 0x03, 1, 2, 3, 0x7E };
            Assert.Equal(new byte[] { 0x7E, 0x14, 0x03, 1, 2, 3, 0x7E },
                this.tcp.BarrWriteByteArray(frame).Take(7).ToArray());
        }

        [Fact]
        public void FirmwareUpdaterSendsTheWholeImage() {
            // Values i * 7 + 3 wrap at 256 (i = 37 gives 6), so a lost or reordered block changes
            // the flash content.
            byte[] image = Enumerable.Range(0, 1200).Select(i => (byte)(i * 7 + 3)).ToArray();
            // Fills the private firmware list directly, in place of FirmwareRead.
            FieldInfo firmware = typeof(BarrTCP).GetField("firmware", BindingFlags.NonPublic | BindingFlags.Instance);
            ((List<byte>)firmware.GetValue(this.tcp)).AddRange(image);
            ProgressBar bar = new ProgressBar();

            this.tcp.FirmwareUpdater(bar);

            Assert.Equal(image, this.encoder.Flash.ToArray());
            Assert.Equal(bar.Maximum, bar.Value);

            // No encoder at the address: the update stops at the erase and sends nothing.
            this.tcp.server = "127.0.0.2";
            bar.Value = 0;
            // Returns 0 only because ClosingMessageBoxes takes a Func.
            ClosingMessageBoxes(() => { this.tcp.FirmwareUpdater(bar); return 0; });
            Assert.Equal(0, bar.Value);
        }

        [Fact]
        public void SerialWritesSettingsAndReadsThemBack() {
            Assert.False(new BarrSerial().SerialInit("/tmp/no-such-port"));

            BarrSerial serial = new BarrSerial();
            Assert.True(serial.SerialInit(EncoderStandIn.PortPath));
            // Runs in a task with a 2-second limit, so a read that blocks fails the test rather
            // than hanging it.
            Task<byte[]> nothingYet = Task.Run(() => serial.SerialRead());
            Assert.True(nothingYet.Wait(2000), "SerialRead waits when nothing came");
            Assert.Empty(nothingYet.Result);
            serial.RDSStructInit();
            serial.PI_Code = 0x1234;
            byte[] packet = serial.RDSMessageForm();
            Assert.True(serial.SerialWrite(packet));

            List<byte> answer = new List<byte>();
            // Polls up to 100 times, 50 ms apart, because the 122 echoed bytes can arrive over
            // several reads.
            for (int wait = 0; wait < 100 && answer.Count < packet.Length; wait++) {
                Thread.Sleep(50);
                answer.AddRange(serial.SerialRead());
            }
            BarrSerial read = new BarrSerial();
            read.MessageParser(answer.ToArray());
            Assert.Equal(packet, read.RDSMessageForm());
        }

        /// <summary>
        /// Runs the call while a timer on this thread closes the error boxes it shows.
        /// </summary>
        private static T ClosingMessageBoxes<T>(Func<T> call) {
            // A Windows Forms timer ticks only while this thread pumps messages, which happens
            // here inside a modal loop run by the call.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 }) {
                timer.Tick += (sender, e) => {
                    // The list is copied first because closing a form changes
                    // Application.OpenForms while it is being enumerated.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                        form.Close();
                };
                timer.Start();
                return call();
            }
        }

        [Fact]
        public void DefaultGatewayIsTheRoutingTables() {
            // Skips the header row and takes the first route whose destination is 00000000. Its
            // gateway hex holds the first octet in the lowest byte, which is the order the
            // IPAddress long constructor expects. With no default route the result is null.
            IPAddress expected = File.ReadAllLines("/proc/net/route").Skip(1)
                .Select(line => line.Split('\t'))
                .Where(fields => fields[1] == "00000000")
                .Select(fields => new IPAddress(Convert.ToInt64(fields[2], 16)))
                .FirstOrDefault();
            Assert.Equal(expected, BarrTCP.GetDefaultGateway());
        }
    }
}
