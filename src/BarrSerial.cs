/*
 * Holds one set of RDS coder settings as public byte fields and moves them between a serial port
 * and a fixed 122-byte packet. SerialInit opens the port, after which SerialWrite and SerialRead
 * pass raw bytes. RDSStructInit loads default values. MessageParser fills the fields from a
 * received packet, and RDSMessageForm writes them back in the same order. The field order in
 * MessageParser and RDSMessageForm must stay identical, since the packet carries no field tags and
 * no length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;

namespace BarracudaRDS {
    public class BarrSerial {
        private SerialPort port;
        public byte PS_len;
        private byte PS_Index;
        public ushort PI_Code;
        public byte PTY_Code;
        public byte TP_Code;
        public byte TA_Code;
        public byte MS_Code;
        public byte DI_Stereo;
        public byte DI_ArtHead;
        public byte DI_Compressed;
        public byte DI_NoStaticPTY;
        private ushort DI_Code;
        public byte RT_Flag;
        private byte AB_Flag;
        public byte OutputLevel;
        private byte LenRadioText;
        public byte TimeChange;
        /// <summary>
        /// Travels as the last packet byte; RDSStructInit sets it to 0xA5 and MessageParser
        /// overwrites it with whatever the packet holds.
        /// </summary>
        private byte IsInit;

        /// <summary>
        /// Four 8-byte station name rows. The packet code copies exactly 8 bytes per row, so a row
        /// replaced by an array of another length changes RDSMessageForm's output length or makes
        /// MessageParser's copy throw.
        /// </summary>
        public byte[][] PS = new byte[4][] {new byte[8], new byte[8], new byte[8], new byte[8]};
        public ushort[] AF_Value = new ushort[4];
        /// <summary>
        /// Both packet methods depend on this being 64 bytes: the parser copies 0x40 bytes into it
        /// and RDSMessageForm appends the whole array.
        /// </summary>
        public byte[] RadioText = new byte[64];

        public BarrSerial() { }

        public bool SerialInit(string portName) {
            // Fixed at 115200 baud, 8 data bits, no parity and one stop bit. The port object is
            // stored before Open, so after a failed open the field holds a closed port and
            // SerialWrite would throw.
            port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
            try {
                port.Open();
                return true;
            }
            catch (Exception) {
                // Any open failure, such as a missing or busy port name, is reported only as false
                // and the exception text is dropped.
                return false;
            }
        }

        /// <summary>
        /// Writes the whole buffer synchronously; it always returns true, so failures surface only
        /// as exceptions from SerialPort.Write.
        /// </summary>
        public bool SerialWrite(byte[] buffer) {
            port.Write(buffer, 0, buffer.Length);
            return true;
        }

        public byte[] SerialRead() {
            // Takes only what is already buffered at this moment and does not wait for more, so a
            // reply still arriving comes back split across calls; the result may be an empty
            // array.
            int BytesInBuff = port.BytesToRead;
            byte[] bufferArr = new byte[BytesInBuff];
            // Mono's Read waits for data even when asked for no bytes, so nothing is read then.
            if (BytesInBuff > 0)
                port.Read(bufferArr, 0, BytesInBuff);
            return bufferArr;
        }

        /// <summary>
        /// Loads default values into the fields; only row 0 of PS is set here, and rows 1 to 3 keep
        /// whatever they held.
        /// </summary>
        public void RDSStructInit() {
            this.PS[0][0] = 0x2A;
            this.PS[0][1] = 0x4D;
            this.PS[0][2] = 0x45;
            this.PS[0][3] = 0x64;
            this.PS[0][4] = 0x56;
            this.PS[0][5] = 0x45;
            this.PS[0][6] = 0x44;
            this.PS[0][7] = 0x2A;
            this.PS_len = 0x01;
            this.PS_Index = 0;
            // AF values are stored as plain numbers and serialized as two bytes each, low byte
            // first: 896 becomes 0x80, 0x03.
            this.AF_Value[0] = 896;
            this.AF_Value[1] = 1000;
            this.AF_Value[2] = 1058;
            this.AF_Value[3] = 0;
            // Serializes as 0x01 then 0x74, low byte first like the AF values.
            this.PI_Code = 0x7401;
            this.PTY_Code = 0x01;
            this.TP_Code = 0x01;
            this.TA_Code = 0x00;
            this.MS_Code = 0x00;
            this.DI_Stereo = 0x01;
            this.DI_ArtHead = 0x01;
            this.DI_Compressed = 0x01;
            this.DI_NoStaticPTY = 0x01;
            this.RT_Flag = 0;
            this.AB_Flag = 0;
            this.OutputLevel = 0x0F;
            // A fresh zeroed array, so every byte past the encoded text stays 0; the encoded text
            // must fit in 64 bytes or CopyTo throws.
            this.RadioText = new byte[64];
            System.Text.Encoding.Default.GetBytes("RDS Coder \"YES_RDS\" ver.4.01 www.rds-encoder.example\x0D").CopyTo(this.RadioText, 0);

            this.LenRadioText = 0x00;
            this.TimeChange = 0x02;
            this.IsInit = 0xA5;
        }

        /// <summary>
        /// Paket must hold at least 122 bytes: 32 for PS, 2 for PS_len and PS_Index, 8 for AF, 2
        /// for PI, 11 single-byte fields, 64 of text and 3 trailing bytes. A shorter array makes
        /// Array.Copy or an index throw partway, with earlier fields already overwritten; extra
        /// bytes are ignored.
        /// </summary>
        public void MessageParser(byte[] Paket) {
        // МЕТОД РАСПАРСИНГА ПАКЕТА, ПРИНЯТОГО ПО UART

        // ПОЛУЧЕННЫЙ ПАКЕТ В ФОРМАТЕ, ПРЕДДАВАМЫЙ ПО TCP
        // [PsMassiv_1 (8 ByteS)] -> [PsMassiv_2 (8 ByteS)] -> [PsMassiv_3 (8 ByteS)] -> [PsMassiv_4 (8 ByteS)] ->
        // -> [PsLen] -> [PsIndex] -> [Af_Value_1 (2 ByteS)] -> [Af_Value_2 (2 ByteS)] -> [Af_Value_3 (2 ByteS)] -> [Af_Value_4 (2 ByteS)] ->
        // -> [PiCode (2 ByteS)] -> [PtyCode] -> [TpCode] -> [TaCode] -> [MsCode] -> [Stereo] -> [ArtHead] -> [Compressed] -> [No.-Static] ->
        // -> [Rt_On] -> [AbFlag] -> [Volume] -> [RtMassiv (64 ByteS)] -> [RdsTextLen] -> [DelayTime] -> [IsInit] (всего ~ 122 байта)

            short PacketIndex = 0x00;
            // ПРИСВАИВАЕМ ЗНАЧЕНИЯ СТАНЦИЙ
            Array.Copy(Paket, PacketIndex, this.PS[0], 0, 0x08);
            PacketIndex += 0x08;
            Array.Copy(Paket, PacketIndex, this.PS[1], 0x00, 0x08);
            PacketIndex += 0x08;
            Array.Copy(Paket, PacketIndex, this.PS[2], 0x00, 0x08);
            PacketIndex += 0x08;
            Array.Copy(Paket, PacketIndex, this.PS[3], 0x00, 0x08);
            PacketIndex += 0x08;
            this.PS_len = Paket[PacketIndex++];
            this.PS_Index = Paket[PacketIndex++];
            // ПРИСВАИВАЕМ ЧАСТОТЫ АВТОПОИСКА (AF_Value)
            this.AF_Value[0] = (ushort)(Paket[PacketIndex++] + Paket[PacketIndex++] * 256);
            this.AF_Value[1] = (ushort)(Paket[PacketIndex++] + Paket[PacketIndex++] * 256);
            this.AF_Value[2] = (ushort)(Paket[PacketIndex++] + Paket[PacketIndex++] * 256);
            this.AF_Value[3] = (ushort)(Paket[PacketIndex++] + Paket[PacketIndex++] * 256);
            // ПРИСВАИВАЕМ ДАННЫЕ КОДЕРА В ТАБЛИЦЕ D0
            this.PI_Code = (ushort)(Paket[PacketIndex++] + Paket[PacketIndex++] * 256);
            this.PTY_Code = Paket[PacketIndex++];
            this.TP_Code = Paket[PacketIndex++];
            this.TA_Code = Paket[PacketIndex++];
            this.MS_Code = Paket[PacketIndex++];
            this.DI_Stereo = Paket[PacketIndex++];
            this.DI_ArtHead = Paket[PacketIndex++];
            this.DI_Compressed = Paket[PacketIndex++];
            this.DI_NoStaticPTY = Paket[PacketIndex++];
            this.RT_Flag = Paket[PacketIndex++];
            this.AB_Flag = Paket[PacketIndex++];
            this.OutputLevel = Paket[PacketIndex++];
            // ПРИСВАИВАЕМ ДАННЫЕ RT
            this.RadioText = new byte[64];
            Array.Copy(Paket, PacketIndex, RadioText, 0x00, 0x40);
            PacketIndex += 0x40;

            this.LenRadioText = Paket[PacketIndex++];
            this.TimeChange = Paket[PacketIndex++];
            this.IsInit = Paket[PacketIndex++];
        }

        /// <summary>
        /// Builds the packet in the field order MessageParser reads. With 8-byte PS rows and a
        /// 64-byte RadioText it is 122 bytes long.
        /// </summary>
        public byte[] RDSMessageForm() {
            // МЕТОД ФОРМИРОВАНИЕ ПАКЕТА ДЛЯ ПЕРЕДАЧИ ПО UART

            // ФОРМИРУЕМ ПАКЕТ В ФОРМАТЕ, ПРЕДДАВАМЫЙ ПО TCP
            // [PsMassiv_1 (8 ByteS)] -> [PsMassiv_2 (8 ByteS)] -> [PsMassiv_3 (8 ByteS)] -> [PsMassiv_4 (8 ByteS)] ->
            // -> [PsLen] -> [PsIndex] -> [Af_Value_1 (2 ByteS)] -> [Af_Value_2 (2 ByteS)] -> [Af_Value_3 (2 ByteS)] -> [Af_Value_4 (2 ByteS)] ->
            // -> [PiCode (2 ByteS)] -> [PtyCode] -> [TpCode] -> [TaCode] -> [MsCode] -> [Stereo] -> [ArtHead] -> [Compressed] -> [No.-Static] ->
            // -> [Rt_On] -> [AbFlag] -> [Volume] -> [RtMassiv] -> [RdsTextLen] -> [DelayTime] -> [IsInit]

            //  ПЕРЕДАЁМ НАЗВАНИЕ СТАНЦИЙ
            List<byte> TransmitMessageList = new List<byte>();
            TransmitMessageList.AddRange(this.PS[0]);
            TransmitMessageList.AddRange(this.PS[1]);
            TransmitMessageList.AddRange(this.PS[2]);
            TransmitMessageList.AddRange(this.PS[3]);
            TransmitMessageList.Add(this.PS_len);
            TransmitMessageList.Add(this.PS_Index);
            //  ПЕРЕДАЁМ ЧАСТОТЫ АВТОПОИСКА (AF_Value)
            TransmitMessageList.AddRange(BitConverter.GetBytes(this.AF_Value[0]));
            TransmitMessageList.AddRange(BitConverter.GetBytes(this.AF_Value[1]));
            TransmitMessageList.AddRange(BitConverter.GetBytes(this.AF_Value[2]));
            TransmitMessageList.AddRange(BitConverter.GetBytes(this.AF_Value[3]));
            //  ПЕРЕДАЁМ ДАННЫЕ КОДЕРА В ТАБЛИЦЕ D0
            TransmitMessageList.AddRange(BitConverter.GetBytes(this.PI_Code));
            TransmitMessageList.Add(this.PTY_Code);
            TransmitMessageList.Add(this.TP_Code);
            TransmitMessageList.Add(this.TA_Code);
            TransmitMessageList.Add(this.MS_Code);
            TransmitMessageList.Add(this.DI_Stereo);
            TransmitMessageList.Add(this.DI_ArtHead);
            TransmitMessageList.Add(this.DI_Compressed);
            TransmitMessageList.Add(this.DI_NoStaticPTY);
            TransmitMessageList.Add(this.RT_Flag);
            TransmitMessageList.Add(this.AB_Flag);
            TransmitMessageList.Add(this.OutputLevel);
            //  ПЕРЕДАЁМ ДАННЫЕ RT 
            TransmitMessageList.AddRange(this.RadioText);
            TransmitMessageList.Add(this.LenRadioText);
            TransmitMessageList.Add(this.TimeChange);
            TransmitMessageList.Add(this.IsInit);

            return TransmitMessageList.ToArray();
        }
    }
}
