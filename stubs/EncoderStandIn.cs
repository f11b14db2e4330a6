/* Stand-in for the RDS encoder and its IP module, not the device: it does the device's side of
 * BarrTCP's frames on 127.0.0.1:80 and of BarrSerial's 122-byte packets on the device's end of
 * a pty pair made by socat (the program opens /tmp/ttyRDS), so the program runs with no
 * hardware. Run it with stubs/run-encoder.sh; the tests host it in-process. */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BarracudaRDS.Stubs {
    public class EncoderStandIn : IDisposable {
        public const string PortPath = "/tmp/ttyRDS";
        const byte WR_PARAM = 0x01, WR_PS = 0x07, RD_PARAM = 0x08, RD_PS = 0x0E;
        const byte ERASE_SECTOR = 0x0F, GET_STATUS = 0x11, INIT_FIRMWARE = 0x12, SEND_BLOCK = 0x13, TEST_WORD = 0x14;
        const byte FLASH_ERASE_OK = 0x06, FLASH_WRITE_OK = 0x09, ACK = 0x0B, NOT_ACK = 0x0C;
        const int PacketLength = 122;

        public readonly List<byte> Flash = new List<byte>();
        private readonly byte[][] kept = new byte[WR_PS + 1][];
        private byte[] status = new byte[0];
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 80);
        private readonly Process socat;
        private readonly SerialPort line;

        /* EncoderStandIn
         * STARTS THE TCP LISTENER AND THE SERIAL LINE
         */
        public EncoderStandIn() {
            this.listener.Start();
            StartThread(() => {
                try {
                    while (true) {
                        TcpClient client = this.listener.AcceptTcpClient();
                        StartThread(() => Serve(client));
                    }
                }
                catch (SocketException) {
                    // The listener was stopped by Dispose.
                }
            });

            string devicePath = PortPath + "-device";
            File.Delete(devicePath);
            File.Delete(PortPath);
            ProcessStartInfo start = new ProcessStartInfo("socat",
                "pty,raw,echo=0,link=" + devicePath + " pty,raw,echo=0,link=" + PortPath);
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            this.socat = Process.Start(start);
            for (int wait = 0; wait < 100 && !(File.Exists(devicePath) && File.Exists(PortPath)); wait++) {
                Thread.Sleep(50);
            }
            this.line = new SerialPort(devicePath, 115200, Parity.None, 8, StopBits.One);
            this.line.Open();
            StartThread(ServeLine);
        }

        public static void Main() {
            using (new EncoderStandIn()) {
                Console.WriteLine("Stand-in encoder: TCP on 127.0.0.1:80, serial line at " + PortPath);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private static void StartThread(ThreadStart body) {
            new Thread(body) { IsBackground = true }.Start();
        }

        /* Answer
         * DOES ONE COMMAND AND GIVES THE ANSWER'S PAYLOAD
         */
        private byte[] Answer(byte command, byte[] payload) {
            lock (this.kept) {
                Console.WriteLine("frame: command 0x{0:X2}, payload {1} bytes", command, payload.Length);
                if (command >= WR_PARAM && command <= WR_PS) {
                    this.kept[command] = payload;
                    return Status(ACK);
                }
                if (command >= RD_PARAM && command <= RD_PS) {
                    return this.kept[command - RD_PARAM + WR_PARAM] ?? new byte[0];
                }
                switch (command) {
                    case ERASE_SECTOR:
                        this.Flash.Clear();
                        return Status(FLASH_ERASE_OK);
                    case SEND_BLOCK:
                        this.Flash.AddRange(payload);
                        return Status(FLASH_WRITE_OK);
                    case INIT_FIRMWARE:
                        Console.WriteLine("flash: {0} bytes", this.Flash.Count);
                        return Status(ACK);
                    case GET_STATUS:
                        return this.status;
                    case TEST_WORD:
                        return payload;
                    default:
                        return Status(NOT_ACK);
                }
            }
        }

        private byte[] Status(byte code) {
            return this.status = new byte[] { code };
        }

        /* Serve
         * ANSWERS THE FRAMES OF ONE CONNECTION: 0x7E, COMMAND, LENGTH (2 BYTES), PAYLOAD, 0x7E
         */
        private void Serve(TcpClient client) {
            using (client) {
                try {
                    NetworkStream stream = client.GetStream();
                    while (true) {
                        int start;
                        do {
                            start = stream.ReadByte();
                        } while (start >= 0 && start != 0x7E);
                        byte[] head = start < 0 ? null : ReadExactly(stream, 3);
                        byte[] payload = head == null ? null : ReadExactly(stream, head[1] * 256 + head[2]);
                        if (payload == null || ReadExactly(stream, 1) == null) {
                            return;
                        }
                        byte[] answer = Answer(head[0], payload);
                        int length = Math.Min(answer.Length, 255);
                        List<byte> frame = new List<byte> { 0x7E, head[0], (byte)length };
                        frame.AddRange(new ArraySegment<byte>(answer, 0, length));
                        frame.Add(0x7E);
                        stream.Write(frame.ToArray(), 0, frame.Count);
                    }
                }
                catch (IOException) {
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count) {
            byte[] buffer = new byte[count];
            for (int done = 0, got; done < count; done += got) {
                if ((got = stream.Read(buffer, done, count - done)) <= 0) {
                    return null;
                }
            }
            return buffer;
        }

        /* ServeLine
         * KEEPS EACH 122-BYTE SETTINGS PACKET FROM THE SERIAL LINE AND ANSWERS WITH THE SETTINGS KEPT
         */
        private void ServeLine() {
            List<byte> received = new List<byte>();
            byte[] buffer = new byte[256];
            try {
                while (true) {
                    int got = this.line.Read(buffer, 0, buffer.Length);
                    received.AddRange(new ArraySegment<byte>(buffer, 0, got));
                    while (received.Count >= PacketLength) {
                        byte[] settings;
                        lock (this.kept) {
                            settings = this.kept[WR_PARAM] = received.GetRange(0, PacketLength).ToArray();
                        }
                        received.RemoveRange(0, PacketLength);
                        Console.WriteLine("serial: settings packet, {0} bytes", PacketLength);
                        this.line.Write(settings, 0, settings.Length);
                    }
                }
            }
            catch (Exception) {
                // The line was closed by Dispose.
            }
        }

        public void Dispose() {
            this.listener.Stop();
            this.line.Close();
            this.socat.Kill();
            this.socat.WaitForExit();
        }
    }
}
