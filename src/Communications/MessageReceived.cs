/*
 * An incoming message assembled byte by byte by a decoder. Bytes go into a growable receive buffer
 * with Index as the fill count. CompleteMessage copies the filled part into Data and resets Index,
 * so CheckCRC must run before completion. Consumers can mark it Consumed, which raises
 * MessageConsumed.
 */
using System;

namespace SolmeRix.Communications
{
    public class MessageReceived:Message
    {
        byte[] rcvBuffer;

        private bool consumed = false;

        public event EventHandler MessageConsumed;

        public bool Consumed
        {
            get { return consumed; }
            set
            {
                consumed = value;
                // Raised only when set to true, with null event args; setting true twice raises it
                // twice.
                if (value == true && MessageConsumed != null)
                    MessageConsumed(this, null);
            }
        }
        
        private int index;

        public int Index
        {
            get { return index; }
            set { index = value; }
        }

        public MessageReceived()
        {
            index = 0;
            rcvBuffer = new byte[512];
        }

        /// <summary>
        /// Grows to fit the new bytes plus 512 spare: index 500 plus 20 new bytes resizes the
        /// buffer to 1032.
        /// </summary>
        public void AddData(byte[] dataToAdd)
        {
            if( (index + dataToAdd.Length) >= rcvBuffer.Length)
            {
                Array.Resize<byte>(ref rcvBuffer, index + dataToAdd.Length + 512);
            }
            Buffer.BlockCopy(dataToAdd, 0, rcvBuffer, index, dataToAdd.Length);
            index += dataToAdd.Length;
        }

        /// <summary>
        /// Grows as soon as the buffer fills, so the next call has a free slot; the 512th byte
        /// resizes the buffer to 1024.
        /// </summary>
        public void AddByte(byte byteToAdd)
        {
            rcvBuffer[index] = byteToAdd;
            index++;
            if (index == rcvBuffer.Length)
            {
                Array.Resize<byte>(ref rcvBuffer, index + 512);
            }
        }

        public void CompleteMessage()
        {
            //shrink rcvBuffer into data[]
            data = new byte[index];
            Buffer.BlockCopy(rcvBuffer, 0, data, 0, index);
            index = 0;
        }

        public byte[] RcvBuffer
        {
            get { return rcvBuffer; }
        }

        public bool CheckCRC(uint crc)
        {
            switch (type)
            {
                case MessageType.MPT:
                    return CheckCRCMPT(crc);

                case MessageType.REMOTE:
                    return CheckCRCRemote(crc);
            }

            // Types other than MPT and REMOTE never pass the check.
            return false;
        }

        /// <summary>
        /// The CRC input is Index as two little-endian bytes followed by the payload; for example,
        /// 3 bytes give {03, 00, b0, b1, b2}. CheckCRCRemote builds the same input.
        /// </summary>
        private bool CheckCRCMPT(uint crc)
        {
            byte[] totalData = new byte[index + 2];

            totalData[0] = (byte)(index & 0xFF);
            totalData[1] = (byte)((index >> 8) & 0xFF);

            Buffer.BlockCopy(rcvBuffer, 0, totalData, 2, index);

            return (Doppler.CRC.CRCCalculator.CalcCRC(totalData) == crc);
            
        }

        private bool CheckCRCRemote(uint crc)
        {
            byte[] totalData = new byte[index + 2];

            totalData[0] = (byte)(index & 0xFF);
            totalData[1] = (byte)((index >> 8) & 0xFF);

            Buffer.BlockCopy(rcvBuffer, 0, totalData, 2, index);

            return (Doppler.CRC.CRCCalculator.CalcCRC(totalData) == crc);
        }
    }
}
