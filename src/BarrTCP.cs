/*
 * Talks to an RDS coder over TCP, wrapping each command in a frame of 0x7E, command code, two-byte
 * big-endian payload length, payload and 0x7E, and returning the reply payload as an ASCII string.
 * TransmitPacket opens a fresh connection per call through TransceivePacket, while
 * UpTransmitPacket and TransmitUpdateBlock reuse a caller's open connection through
 * UpTransceivePacket. All of them share the single TCPPacket buffer set and reset its lengths at
 * the start, so calls must not overlap. FirmwareRead loads a file into the firmware list, which
 * FirmwareUpdater then erases, sends in blocks and starts. BarrWrite and BarrWriteByteArray send
 * raw data without framing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using System.Threading;

namespace BarracudaRDS {
    internal class BarrTCP {
        /// <summary>
        /// FirmwareUpdater compares the reply's first payload byte with these codes. All are below
        /// 0x80, so they survive the ASCII decoding of the reply.
        /// </summary>
        public enum StatusType : byte {
            UPDATE_MODE = 0x01,
            CRC_RUN = 0x02,
            CRC_OK = 0x03,
            CRC_ERROR = 0x04,
            FLASH_ERASE_RUN = 0x05,
            FLASH_ERASE_OK = 0x06,
            FLASH_ERASE_ERROR = 0x07,
            FLASH_WRITE_RUN = 0x08,
            FLASH_WRITE_OK = 0x09,
            FLASH_WRITE_ERROR = 0x0A,
            ACK = 0x0B,
            NOT_ACK = 0x0C
        }

        /// <summary>
        /// The numeric value becomes the second byte of every frame.
        /// </summary>
        public enum CommType : byte {
            WR_PARAM = 0x01,
            WR_PARAM_TEXT = 0x02,
            WR_TEXT = 0x03,
            WR_TIME = 0x04,
            WR_LEVEL = 0x05,
            WR_ETHERNET = 0x06,
            WR_PS = 0x07,
            RD_PARAM = 0x08,
            RD_PARAM_TEXT = 0x09,
            RD_TEXT = 0x0A,
            RD_TIME = 0x0B,
            RD_LEVEL = 0x0C,
            RD_ETHERNET = 0x0D,
            RD_PS = 0x0E,
            ERASE_SECTOR = 0x0F,
            GET_OLD_METADATA = 0x10,
            GET_STATUS = 0x11,
            INIT_FIRMWARE = 0x12,
            SEND_BLOCK = 0x13,
            TEST_WORD = 0x14,
            OK_STATUS = 0x15
        }

        /// <summary>
        /// Host used by every method that opens its own TcpClient; it is public, so callers can
        /// point it at another coder before sending.
        /// </summary>
        public string server = "192.168.1.58"; // устанавливаем начальный ip-адрес IP-модуля по умолчанию
        int port = 80; // получаем TCP-порт, по которому IP-решение ожидает подключения                       
        /// <summary>
        /// TXBuffer holds the outgoing frame and RXBuffer the raw reply. TMPBuffer holds first the
        /// outgoing payload and then the extracted reply payload. Each length field counts the
        /// valid bytes of its buffer.
        /// </summary>
        private struct StructTCPPacket
        {
            public CommType CommandType;
            public byte[] TXBuffer;
            public byte[] RXBuffer;
            public byte[] TMPBuffer;
            public int TXBuffLen;
            public int RXBuffLen;
            public int TMPBuffLen;                        
        }

        private StructTCPPacket TCPPacket;
        /// <summary>
        /// Firmware image without its 8-byte header, filled by FirmwareRead and consumed by
        /// FirmwareUpdater.
        /// </summary>
        List<Byte> firmware = new List<Byte>();
        
        /* BarrTCP
         * STRUCT INITIALIZER
         */
        public BarrTCP() {
            // 543 bytes leave room for a 538-byte payload after the four header bytes and the end
            // byte; a 528-byte firmware block makes a 533-byte frame. Replies longer than 128
            // bytes are cut off when copied into RXBuffer.
            TCPPacket.TXBuffer = new byte[543];
            TCPPacket.RXBuffer = new byte[128];
            TCPPacket.TMPBuffer = new byte[543];
            TCPPacket.TXBuffLen = 0;
            TCPPacket.RXBuffLen = 0;
            TCPPacket.TMPBuffLen = 0;
        }

        /* ByteBuffAdd
         * METHOD FOR ADDING THE ByteS TO TRANSMITTED STRUCTURE
         */
        private void ByteBuffAdd(Byte Data) {
            // Has no length check of its own: writing past 543 bytes throws
            // IndexOutOfRangeException, and TXBuffLen must be reset to 0 before each new frame.
            TCPPacket.TXBuffer[TCPPacket.TXBuffLen] = Data;
            TCPPacket.TXBuffLen++;
        }

        /* AddTmpBuff
         * METHOD FOR ADDING A TEMP STRUCTURE
         */
        private void AddTmpBuff() {
			// Appends the first TMPBuffLen bytes of TMPBuffer, so TMPBuffLen must not exceed that
			// array's length.
			for (int tmpCount = 0; tmpCount < TCPPacket.TMPBuffLen; tmpCount++) {
                ByteBuffAdd(TCPPacket.TMPBuffer[tmpCount]);
            }
        }

        /* TransmitPacket
         * METHOD FOR TRANSMITTING A MESSAGE
         */
        public string TransmitPacket(CommType Command, string Message) {
            // ByteBuffAdd appends at TXBuffLen, so without this reset the new frame would follow
            // the previous one in TXBuffer.
            TCPPacket.TMPBuffLen = 0;
            TCPPacket.RXBuffLen = 0;
            TCPPacket.TXBuffLen = 0;
            TCPPacket.CommandType = Command;

            TCPPacket.TMPBuffer = Encoding.ASCII.GetBytes(Message);
            // ASCII encoding gives one byte per character, replacing non-ASCII characters with
            // '?', so the string length equals the byte count.
            TCPPacket.TMPBuffLen = Message.Length;

            FormPacket();
            TransceivePacket();

            // The reply payload starts at RXBuffer[3]. After a failed exchange RXBuffer is all
            // zeros, so the length is 0 and the method returns an empty string.
            TCPPacket.TMPBuffLen = ResponsePayloadLength();
            TCPPacket.TMPBuffer = new byte[TCPPacket.TMPBuffLen];

            for (int tmpCount = 0; tmpCount < TCPPacket.TMPBuffLen; tmpCount++) {
                TCPPacket.TMPBuffer[tmpCount] = TCPPacket.RXBuffer[tmpCount + 3];
            }

            // ASCII decoding turns any byte above 0x7F into '?', so only values below 0x80 can be
            // recovered by casting characters back to bytes.
            return Encoding.ASCII.GetString(TCPPacket.TMPBuffer);
        }

        /* TransmitPacket
         * METHOD FOR TRANSMITTING A BYTE ARRAY
         */
        public string TransmitPacket(CommType Command, byte[] ByteArray) {
			TCPPacket.TMPBuffLen = 0;
            TCPPacket.RXBuffLen = 0;
            TCPPacket.TXBuffLen = 0;
            TCPPacket.CommandType = Command;

            // The caller's array is stored without copying and is only read while the frame is
            // built.
            TCPPacket.TMPBuffer = ByteArray;
            TCPPacket.TMPBuffLen = ByteArray.Length;

            FormPacket();
            TransceivePacket();

            TCPPacket.TMPBuffLen = ResponsePayloadLength();
            TCPPacket.TMPBuffer = new byte[TCPPacket.TMPBuffLen];

            for (int tmpCount = 0; tmpCount < TCPPacket.TMPBuffLen; tmpCount++) {
                TCPPacket.TMPBuffer[tmpCount] = TCPPacket.RXBuffer[tmpCount + 3];
            }

            return Encoding.ASCII.GetString(TCPPacket.TMPBuffer);
        }

        /* UpTransmitPacket
         * METHOD FOR TRANSMITTING A MESSAGE FOR UPDATE
         */
        public string UpTransmitPacket(CommType Command, string Message, TcpClient client, NetworkStream stream) {
            TCPPacket.TMPBuffLen = 0;
            TCPPacket.RXBuffLen = 0;
            TCPPacket.TXBuffLen = 0;
            TCPPacket.CommandType = Command;

            TCPPacket.TMPBuffer = Encoding.ASCII.GetBytes(Message);
            TCPPacket.TMPBuffLen = Message.Length;

            FormPacket();
            // Uses the caller's open connection and leaves it open; any socket error propagates to
            // the caller instead of being shown in a message box.
            UpTransceivePacket(client, stream);

            TCPPacket.TMPBuffLen = ResponsePayloadLength();
            TCPPacket.TMPBuffer = new byte[TCPPacket.TMPBuffLen];

            for (int tmpCount = 0; tmpCount < TCPPacket.TMPBuffLen; tmpCount++) {
                TCPPacket.TMPBuffer[tmpCount] = TCPPacket.RXBuffer[tmpCount + 3];
            }

            return Encoding.ASCII.GetString(TCPPacket.TMPBuffer);
        }

        /* FormPacket
         * METHOD FOR FORMING A MESSAGE
         */
        private string FormPacket() {
            // A full frame, for example ERASE_SECTOR with the payload " ", is 7E 0F 00 01 20 7E.
            ByteBuffAdd(0x7E);                              // 1 ByteS - HEADER VALUE
            ByteBuffAdd(Convert.ToByte(TCPPacket.CommandType));    // 2 ByteS - COMMAND TYPE
            // The length is split big-endian: a 528-byte block gives 528 / 256 = 2 and 528 % 256 =
            // 16, so the bytes are 0x02, 0x10.
            ByteBuffAdd((byte)(TCPPacket.TMPBuffLen / 256));// 3 ByteS - 1 ByteS FROM MESSAGE LENGTH
            ByteBuffAdd((byte)(TCPPacket.TMPBuffLen % 256));// 4 ByteS - 2 ByteS FROM MESSAGE LENGTH

            AddTmpBuff();

            ByteBuffAdd(0x7E);                              // LAST ByteS - ENDING VALUE
            return "";
        }

        private int ResponsePayloadLength() {
            // The length is taken from the single byte RXBuffer[2] and capped so the copy stays
            // inside the 128-byte RXBuffer; a declared 200 is cut to 125.
            return Math.Min(TCPPacket.RXBuffer[2], TCPPacket.RXBuffer.Length - 3);
        }

        /* GetDefaultGateway
         * METHOD FOR RECEIVING DEFAULT GATEWAY
         */
        public static IPAddress GetDefaultGateway() {
            // Returns the first gateway address of any interface that is up, in the order the
            // system lists the interfaces, or null when none has a gateway.
            return NetworkInterface
                .GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().GatewayAddresses)
                .Select(g => g.Address)
                .FirstOrDefault();
        }

        /* UpTransceivePacket
         * METHOD FOR TRANSCEIVING PACKETS OVER AN OPEN UPDATE CONNECTION
         */
        private Byte[] UpTransceivePacket(TcpClient client, NetworkStream stream) {
            // Sends the frame, waits a fixed 500 ms and reads once. The read blocks until at least
            // one byte arrives, and only what that single read returns is kept.
            stream.Write(TCPPacket.TXBuffer, 0, TCPPacket.TXBuffLen); // Writing data to client

            Thread.Sleep(500);

            Byte[] rdData = new byte[client.ReceiveBufferSize];
            TCPPacket.RXBuffLen = stream.Read(rdData, 0, client.ReceiveBufferSize);          // Reading data from stream

            // Copies at most RXBuffer.Length bytes, dropping the rest of a longer reply.
            for (int tmpCount = 0; tmpCount < TCPPacket.RXBuffLen && tmpCount < TCPPacket.RXBuffer.Length; tmpCount++) {
                TCPPacket.RXBuffer[tmpCount] = rdData[tmpCount];
            }
            
            return TCPPacket.RXBuffer;
        }

        /* TransceivePacket()
         * METHOD FOR TRANSMITTING PACKETS
         */
        private Byte[] TransceivePacket() {
            // Start time for the 5-second reply timeout in the wait loop.
            DateTime aTime = DateTime.Now;
            try {
                // Opens a new connection for each exchange; a connection failure throws
                // SocketException, handled below.
                TcpClient client = new TcpClient(server, port);
                NetworkStream stream = client.GetStream();

                stream.Write(TCPPacket.TXBuffer, 0, TCPPacket.TXBuffLen);        // ОТПРАВЛЯЕМ ДАННЫЕ НА СТОРОНУ КЛИЕНТА

                // Polls every 10 ms until the coder has sent at least one byte. After 5 seconds
                // the connection is closed and the thrown exception reaches the general handler.
                while (true) {
                    if (client.Available > 0)
                        break;
                    if (DateTime.Now.Subtract(aTime).TotalSeconds > 5) {
                        client.Close();
                        throw new Exception("The coder did not respond at the specified time");
                    }
                    System.Threading.Thread.Sleep(10);
                }

                Byte[] data = new byte[client.ReceiveBufferSize];
                TCPPacket.RXBuffLen = stream.Read(data, 0, client.ReceiveBufferSize);     // ЧИТАЕМ ДАННЫЕ В ПОТОКЕ
                stream.Close();
                client.Close();
                // Each successful exchange takes at least 500 ms more after the connection closes,
                // which also spaces out consecutive calls such as firmware blocks.
                Thread.Sleep(500);

                for (int tmpCount = 0; tmpCount < TCPPacket.RXBuffLen && tmpCount < TCPPacket.RXBuffer.Length; tmpCount++) {
                    TCPPacket.RXBuffer[tmpCount] = data[tmpCount];
                }
				return TCPPacket.RXBuffer;
            }
            catch (SocketException e) {
                // Errors are shown to the user and turned into an all-zero RXBuffer. Its zero
                // length byte makes the calling method return an empty string, which callers treat
                // as no answer.
                MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Array.Clear(TCPPacket.RXBuffer, 0, TCPPacket.RXBuffer.Length);
                return TCPPacket.RXBuffer;
            }
            catch (Exception e) {
                // Catches the timeout thrown in the wait loop and any other failure, with the same
                // all-zero result.
                MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Array.Clear(TCPPacket.RXBuffer, 0, TCPPacket.RXBuffer.Length);
                return TCPPacket.RXBuffer;
            }
        }

        /* BarrWriteByteArray()
         * METHOD FOR WRITING BYTE ARRAY (OLD BarrWrite())
         */
        public byte[] BarrWriteByteArray(byte[] sendData) {
            // Sends sendData as is, without framing, waits a fixed second and reads once. It
            // returns the whole ReceiveBufferSize array, so the caller cannot tell how many bytes
            // arrived; exceptions are not caught.
            TcpClient client = new TcpClient(server, port);
                
                NetworkStream stream = client.GetStream();

                stream.Write(sendData, 0, sendData.Length);        // Writing data to client

                Thread.Sleep(1000);

                byte[] data = new byte[client.ReceiveBufferSize];
                stream.Read(data, 0, client.ReceiveBufferSize);     // Reading data from stream

                stream.Close();
                client.Close();

            return data;
        }

        /* BarrWrite()
         * METHOD FOR WRITING MESSAGE
         */
        public string BarrWrite(string messageTCP) {
                // Uses UTF-8 both ways and, unlike BarrWriteByteArray, decodes only the count
                // bytes actually read.
                TcpClient client = new TcpClient(server, port);
                NetworkStream stream = client.GetStream();

                byte[] sendData = Encoding.UTF8.GetBytes(messageTCP);

                stream.Write(sendData, 0, sendData.Length);        // Writing data to client

                Thread.Sleep(1000);

                byte[] data = new byte[client.ReceiveBufferSize];
                int count = stream.Read(data, 0, client.ReceiveBufferSize);     // Reading data from stream
                string message = Encoding.UTF8.GetString(data, 0, count);

                stream.Close();
                client.Close();

            return message;
        }

        private string TransmitUpdateBlock(CommType Command, byte[] blockData, TcpClient client, NetworkStream stream) {
            TCPPacket.TMPBuffLen = 0;
            TCPPacket.RXBuffLen = 0;
            TCPPacket.TXBuffLen = 0;
            TCPPacket.CommandType = Command;

            // Copies blockData, so the frame is built from a snapshot that later changes to the
            // caller's array cannot affect.
            TCPPacket.TMPBuffLen = blockData.Length;
            TCPPacket.TMPBuffer = new byte[TCPPacket.TMPBuffLen];
            blockData.CopyTo(TCPPacket.TMPBuffer, 0);

            FormPacket();
            UpTransceivePacket(client, stream);

            TCPPacket.TMPBuffLen = ResponsePayloadLength();
            TCPPacket.TMPBuffer = new byte[TCPPacket.TMPBuffLen];

            for (int tmpCount = 0; tmpCount < TCPPacket.TMPBuffLen; tmpCount++) {
                TCPPacket.TMPBuffer[tmpCount] = TCPPacket.RXBuffer[tmpCount + 3];
            }

            return Encoding.ASCII.GetString(TCPPacket.TMPBuffer);
        }

        /// <summary>
        /// Reads a .bin file: the first 8 bytes are returned as the header text, and the remainder
        /// replaces what firmware held. Returns empty if the dialog is cancelled.
        /// </summary>
        public string FirmwareRead() {
            // Stays null when the dialog is cancelled, which leaves firmware unchanged and makes
            // the method return an empty string.
            byte[] firmwareHeader = null;
            // Displays an OpenFileDialog so the user can select a firmware file  
            using (OpenFileDialog openFileDialog1 = new OpenFileDialog()) {
                openFileDialog1.InitialDirectory = @"e:\Barracuda_NEW\Barracuda_722_v1\EWARM\Barracuda_722_v1\Exe\";
                openFileDialog1.Filter = "bin files (*.bin)|*.bin|All files (*.*)|*.*";
                openFileDialog1.FilterIndex = 1;
                openFileDialog1.RestoreDirectory = true;

                if (openFileDialog1.ShowDialog() == DialogResult.OK) {  // Check that the user clicked OK  
                    Stream myStream = openFileDialog1.OpenFile();
                    using (BinaryReader reader = new BinaryReader(myStream)) {
                        firmwareHeader = reader.ReadBytes(8);
                        firmware.Clear();
                        // Asks for the full file length, but ReadBytes stops at the end of the
                        // stream, so a 1000-byte file yields 8 header bytes and 992 firmware
                        // bytes.
                        firmware.AddRange(reader.ReadBytes((int)myStream.Length));
                    }
                    myStream.Close();
                }
            }

            if (firmwareHeader == null)
                return "";

            // A file shorter than 8 bytes gives a shorter header and an empty firmware list.
            return Encoding.UTF8.GetString(firmwareHeader, 0, firmwareHeader.Length);
        }

        /// <summary>
        /// Erases flash, sends firmware in 528-byte blocks, then asks the device to start it. The
        /// first reply byte is compared with StatusType codes; an empty reply (no answer) stops it.
        /// </summary>
        public void FirmwareUpdater(ProgressBar UpdProgr) {
            // Each step goes through TransmitPacket, so every block opens its own connection and
            // has its own 5-second timeout. FirmwareRead must load the firmware first; with an
            // empty list only the erase and start commands are sent.
            string BLTCPanswer = "";
            byte status;
            BLTCPanswer = TransmitPacket(CommType.ERASE_SECTOR, " ");
            if (BLTCPanswer.Length == 0)
                return;
            status = (byte)BLTCPanswer[0];
            // Only FLASH_ERASE_ERROR stops here; any other status, including unexpected codes,
            // goes on to send blocks.
            if (status == (byte)StatusType.FLASH_ERASE_ERROR) {
                MessageBox.Show("Ошибка стирания памяти.\nКод - " + ((byte)BLTCPanswer[0]).ToString(), "Ошибка обновления", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else {
                UpdProgr.Maximum = firmware.Count;
                // Steps by 2 * 256 + 16 = 528 bytes. For 1100 bytes it sends 528 bytes at 0, 528
                // at 528, then the last 44 bytes at 1056.
                for (int i = 0; i < firmware.Count; i += 2 * 256 + 16) { // загружаем прошивку блоками, размеры блоков - 256 Word (+ 16 Byte)
                    // When i + 528 equals the count exactly, the else branch sends the same 528
                    // bytes through count - i.
                    if (i + 2 * 256 + 16 < firmware.Count)
                        BLTCPanswer = TransmitPacket(CommType.SEND_BLOCK, firmware.GetRange(i, 2 * 256 + 16).ToArray());
                    else {
                        BLTCPanswer = TransmitPacket(CommType.SEND_BLOCK, firmware.GetRange(i, firmware.Count - i).ToArray());
                    }
                    if (BLTCPanswer.Length == 0)
                        return;
                    status = (byte)BLTCPanswer[0];
                    // Only CRC_ERROR and FLASH_WRITE_ERROR abort; any other code lets the next
                    // block go.
                    if (status == (byte)StatusType.CRC_ERROR) {
                        MessageBox.Show("Ошибка контрольной суммы.", "Ошибка обновления", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    else if (status == (byte)StatusType.FLASH_WRITE_ERROR) {
                        MessageBox.Show("Ошибка записи.", "Ошибка обновления", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // Math.Min keeps Value within Maximum: for 1100 bytes the bar reads 528, 1056,
                    // then 1100.
                    UpdProgr.Value = Math.Min(i + 2 * 256 + 16, firmware.Count);
                }
                BLTCPanswer = TransmitPacket(CommType.INIT_FIRMWARE, " ");
                // An empty reply here is not reported; only a non-empty reply whose first byte is
                // not ACK shows an error with its code.
                if (BLTCPanswer.Length > 0 && (byte)BLTCPanswer[0] != (byte)StatusType.ACK) {
                    MessageBox.Show("Ошибка инициализации прошивки.\nКод - " + ((byte)BLTCPanswer[0]).ToString(), "Ошибка обновления", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
