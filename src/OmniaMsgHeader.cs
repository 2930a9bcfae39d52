/*
 * Reads and writes an 18-byte binary message header and provides little-endian integer and
 * two-digit-year timestamp helpers for building and parsing packets. FromByteArray fills the
 * public fields from a received buffer and ToByteArray writes them back at the same offsets, so
 * the two must stay in step: bytes 0-3 sender id, 4-7 addressee id, 8 sender type, 9 addressee
 * type, 10 class, 11 type, 12-17 timestamp. GetMessageKey and GetIPAddressFromString convert
 * between address bytes and dotted text.
 */
using System;
using System.Linq;
using System.Text;

namespace OmniaWCMService
{
    public class OmniaMsgHeader
    {
        /// <summary>
        /// Values of bClass: what a message is and so which task handles it.
        /// </summary>
        public enum TYPE : byte
        {
            IPCCLIENT = 0x01,       // SGM packet for the web clients
            EMERGENCY = 0x02,       // BrokerEmergencyMsg
            SGDCLIENT = 0x03,       // BrokerSgdMsg
            IPCSERVER = 0x06,       // web client packet for SGM
            SIGNALOGDATA = 0x07     // diagnostic status for the web clients
        }

        public static readonly byte eObjectTypeCentre = 0;
        public static readonly byte eObjectTypeRS1 = 2;
        public static readonly byte eObjectTypeContr = 3;
        public static readonly byte eObjectTypeDet1 = 12;

        public int idSender;            // mittente
        public int idAddressee;         // destinatario
        public byte bSenderType;        // mittente (oggetto che invia il messaggio)
        public byte bAddresseeType;     // destinatario (oggetto che riceve il messaggio)
        public byte bClass;             // classe del messaggio
        public byte bType;              // tipo del messaggio (0x10, 0x32, ...)
        public DateTime timestamp;      // data e ora di invio del messaggio

        /// <summary>
        /// Sum of the fields written by ToByteArray: 4 + 4 + 1 + 1 + 1 + 1 + 6 timestamp bytes =
        /// 18; buffers passed in must hold at least this many bytes.
        /// </summary>
        public const int iHeadSize = 18;


        /// <summary>
        /// Writes six bytes: the year modulo 100, then month, day, hour, minute and second. Because
        /// GetTimestamp adds 2000, only years 2000-2099 round-trip unchanged.
        /// </summary>
        public static void PutTimestamp(byte[] vBody, int iPos, DateTime t)
        {
            vBody[iPos++] = (byte)(t.Year % 100);
            vBody[iPos++] = (byte)(t.Month);
            vBody[iPos++] = (byte)(t.Day);
            vBody[iPos++] = (byte)(t.Hour);
            vBody[iPos++] = (byte)(t.Minute);
            vBody[iPos++] = (byte)(t.Second);
        }

        /// <summary>
        /// Falls back to the current local time when the six bytes do not form a valid date, such
        /// as month 0 or 13. An index past the end of the buffer is also caught here rather than
        /// thrown.
        /// </summary>
        public static DateTime GetTimestamp(byte[] vBody, int iPos)
        {
            DateTime t = DateTime.Now;
            try
            {
                t = new DateTime(2000 + vBody[iPos],
                                        vBody[iPos + 1],
                                        vBody[iPos + 2],
                                        vBody[iPos + 3],
                                        vBody[iPos + 4],
                                        vBody[iPos + 5]);
            }
            catch (Exception ) { }
            return t;
        }

        /// <summary>
        /// Little-endian, least significant byte first: 0x01020304 is written as 04 03 02 01. Four
        /// bytes from iPos must fit in vBody.
        /// </summary>
        public static void IntToByteArray(byte[] vBody, int iPos, int iValue)
        {
            vBody[iPos++] = (byte)iValue;
            vBody[iPos++] = (byte)(iValue >> 8);
            vBody[iPos++] = (byte)(iValue >> 16);
            vBody[iPos++] = (byte)(iValue >> 24);
        }

        /// <summary>
        /// Inverse of IntToByteArray. The top byte shifted by 24 lands in the sign bit, so bytes FF
        /// FF FF FF read back as -1.
        /// </summary>
        public static int ByteArrayToInt(byte[] vBody, int iPos)
        {
            return (vBody[iPos] |
                    (vBody[iPos + 1] << 8) |
                    (vBody[iPos + 2] << 16) |
                    (vBody[iPos + 3] << 24));
        }

        public static void ShortToByteArray(byte[] vBody, int iPos, short iValue)
        {
            vBody[iPos++] = (byte)iValue;
            vBody[iPos++] = (byte)(iValue >> 8);
        }

        /// <summary>
        /// Reads the same two bytes as ByteArrayToUShort but as a signed value: FF FF gives -1 here
        /// and 65535 there.
        /// </summary>
        public static short ByteArrayToShort(byte[] vBody, int iPos)
        {
            return (short)(vBody[iPos] | (vBody[iPos + 1] << 8));
        }

        public static ushort ByteArrayToUShort(byte[] vBody, int iPos)
        {
            return (ushort)(vBody[iPos] | (vBody[iPos + 1] << 8));
        }

        /// <summary>
        /// The id, type and class fields are assigned before the timestamp is checked. When -2 is
        /// returned they are already overwritten, and timestamp keeps its previous value.
        /// </summary>
        public virtual int FromByteArray(byte[] vMsg, int iLen)
        {
            // Errori possibili:
            // -1 -> messaggio troppo corto
            // -2 -> data e ora del messaggio non valida
            if (iHeadSize > iLen || iLen > vMsg.Length)
                return -1;

            idSender = OmniaMsgHeader.ByteArrayToInt(vMsg, 0);
            idAddressee = OmniaMsgHeader.ByteArrayToInt(vMsg, 4);
            bSenderType = vMsg[8];
            bAddresseeType = vMsg[9];
            bClass = vMsg[10];
            bType = vMsg[11];
            try
            {
                timestamp = new DateTime(2000 + vMsg[12],
                        vMsg[13],
                        vMsg[14],
                        vMsg[15],
                        vMsg[16],
                        vMsg[17]);
            }
            catch (Exception)    // DateTime exception (valori fuori dimensione)
            {
                return -2;
            }
            return 0;
        }

        /// <summary>
        /// Does no length check, so vMsg must hold at least iHeadSize bytes. The year is written
        /// modulo 100, so FromByteArray reads it back within 2000-2099.
        /// </summary>
        public virtual void ToByteArray(byte[] vMsg)
        {
            OmniaMsgHeader.IntToByteArray(vMsg, 0, idSender);
            OmniaMsgHeader.IntToByteArray(vMsg, 4, idAddressee);
            vMsg[8] = bSenderType;
            vMsg[9] = bAddresseeType;
            vMsg[10] = bClass;
            vMsg[11] = bType;
            OmniaMsgHeader.PutTimestamp(vMsg, 12, timestamp);
        }

        /// <summary>
        /// Builds "a.b.c.d-port" from bytes 1-4 as the address and bytes 5-6 as a little-endian
        /// port; byte 0 is not read. An all-zero address is replaced by the loopback address, and
        /// port bytes 0x50, 0x00 give port 80.
        /// </summary>
        public static string GetMessageKey(byte[] vRec)
        {
            StringBuilder key = new StringBuilder();
            key.Append(vRec[1].ToString());
            key.Append(".");
            key.Append(vRec[2].ToString());
            key.Append(".");
            key.Append(vRec[3].ToString());
            key.Append(".");
            key.Append(vRec[4].ToString());
            if (key.ToString() == "0.0.0.0")
            {
                key.Clear();
                key.Append("127.0.0.1");
            }
            key.Append("-");
            key.Append(ByteArrayToUShort(vRec, 5).ToString());

            return key.ToString();
        }


        /// <summary>
        /// With exactly four dot-separated parts, each part is parsed as a byte. If a part fails to
        /// parse, the earlier parts are kept and the rest stay 0, so "10.x.1.1" gives 10,0,0,0. Any
        /// other part count yields the loopback bytes.
        /// </summary>
        public static byte[] GetIPAddressFromString(string ip)
        {
            byte[] ip_addr = new byte[4];
            string[] ip_parts = ip.Split('.');
            if (ip_parts.Length == 4)
            {
                try
                {
                    ip_addr[0] = byte.Parse(ip_parts[0]);
                    ip_addr[1] = byte.Parse(ip_parts[1]);
                    ip_addr[2] = byte.Parse(ip_parts[2]);
                    ip_addr[3] = byte.Parse(ip_parts[3]);
                }
                catch { }
            }
            else
            {
                ip_addr[0] = 127;
                ip_addr[1] = 0;
                ip_addr[2] = 0;
                ip_addr[3] = 1;
            }

            return ip_addr;
        }
    }
}
