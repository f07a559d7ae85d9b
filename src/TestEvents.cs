/*
 * Probes the cloud events channel by sending one encrypted, timestamped request to HOST on each
 * port in EVT_PORTS and requiring a specific encrypted rejection back. The static helpers turn the
 * hex constant into the AES key and derive the IV from it. Run builds one 36-byte packet, rewrites
 * its timestamp and ciphertext for each port, and records each port's outcome in a Result. Ports
 * fail independently, so one working port still passes with a warning. TestManagement reuses
 * TEST_HASH, TEST_IV and Result, and TestFireManagement reuses Result.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace LormeRo
{
    public class TestEvents : BaseTest
    {
        /// <summary>
        /// 32 hex characters parse to 16 bytes, which sets a 128-bit AES key when assigned to
        /// RijndaelManaged.
        /// </summary>
        public static readonly byte[] TEST_HASH = ParseHexString("00000000000000000000000000000000");
        /// <summary>
        /// The IV is the same parsed bytes with each byte XORed by its index, so key and IV differ
        /// in every byte but the first.
        /// </summary>
        public static readonly byte[] TEST_IV = ToInitializationVector(ParseHexString("00000000000000000000000000000000"));

        /// <summary>
        /// Timestamps sent to the server are counted in seconds from this UTC instant.
        /// </summary>
        public static readonly DateTime TALMENEX_EPOCH = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Run's summary reads result[0] and result[1] directly, so this array must keep exactly
        /// two ports.
        /// </summary>
        public static readonly int[] EVT_PORTS = new int[] { 110, 505 };

        /// <summary>
        /// Per-port outcome: Error holds the caught exception message and stays null when OK is
        /// true.
        /// </summary>
        public struct Result
        {
            public int Port;
            public bool OK;
            public string Error;
        }

        public override string Name => "TALMENEX Cloud Events accessibility test (SmartLAN/SI, Prime, SOL)";

        public TestEvents(int index) : base(index)
        {

        }

        /// <summary>
        /// Reads two hex digits per byte and ignores a trailing odd character, so "ABC" yields the
        /// single byte 0xAB. A malformed pair stops parsing, but the partly filled array is still
        /// returned with the remaining bytes left zero. Null input returns null.
        /// </summary>
        public static byte[] ParseHexString(string input)
        {
            if (input == null)
            {
                return null;
            }

            int len = input.Length / 2;
            byte[] result = new byte[len];

            try
            {
                for (int i = 0; i < len; i++)
                {
                    result[i] = Convert.ToByte(input.Substring(i * 2, 2), 16);
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Copies size bytes from offset and XORs each with its position in the output, so {0x10,
        /// 0x10} becomes {0x10, 0x11}. A size of -1 means everything from offset to the end.
        /// </summary>
        public static byte[] ToInitializationVector(byte[] array, int offset = 0, int size = -1)
        {
            if (size == -1)
            {
                size = array.Length - offset;
            }

            byte[] iv = new byte[size];

            for (byte i = 0; i < size; i++)
            {
                iv[i] = (byte)(i ^ array[i + offset]);
            }

            return iv;
        }

        public override bool Run()
        {
            try
            {
                // Key and IV are fixed, and each port creates its own encryptor and decryptor from
                // this one object, so every encryption restarts CBC from the same IV.
                RijndaelManaged aesCipher = new RijndaelManaged() { Padding = PaddingMode.PKCS7, Mode = CipherMode.CBC, Key = TEST_HASH, IV = TEST_IV };

                // First message: IPCM
                byte[] msg1 = new byte[] { 83, 76, 0, 0, 0, 0, 0, 0 };

                // Second message: Test timestamp
                byte[] reply;

                // Complete packet - Initialized with message 0x20 - IPCM
                byte[] packet = new byte[36];
                packet[0] = 1;
                packet[1] = 2;
                packet[2] = 32;
                Array.Copy(Encoding.ASCII.GetBytes("TESTTESTTESTTEST"), 0, packet, 4, 16);

                // Reply buffer
                byte[] replyBuffer = new byte[20];
                byte[] decrypted;

                // Results
                Result[] result = new Result[EVT_PORTS.Length];
                int okCount = 0;

                for (int i = 0; i < EVT_PORTS.Length; i++)
                {
                    try
                    {
                        int port = EVT_PORTS[i];

                        result[i].Port = port;

                        UpdateStatus(ACTION_PLAYING, string.Format("Accessing event channel <e.gateway.example> on port {0}", port));

                        using (TcpClient cl = new TcpClient(HOST, port))
                        {
                            // Write message 1
                            // Whole seconds since 2000 UTC, written little-endian into bytes 4–7
                            // of msg1 for each port.
                            TimeSpan timeSpan = DateTime.UtcNow.Subtract(TALMENEX_EPOCH);

                            // For example, 100 seconds after the epoch writes bytes 64 00 00 00 at
                            // positions 4–7 on a little-endian machine.
                            Array.Copy(BitConverter.GetBytes((uint)timeSpan.TotalSeconds), 0, msg1, 4, 4);

                            using (ICryptoTransform encryptor = aesCipher.CreateEncryptor())
                            {
                                // PKCS7 pads the 8-byte message to one 16-byte block, so reply is
                                // 16 bytes and exactly fills packet positions 20–35.
                                reply = encryptor.TransformFinalBlock(msg1, 0, msg1.Length);
                            }

                            Array.Copy(reply, 0, packet, 20, reply.Length);

                            NetworkStream st = cl.GetStream();

                            st.Write(packet, 0, packet.Length);
                            st.Flush();

                            UpdateStatus(ACTION_PLAYING, string.Format("Reading reply from port {0}", port));

                            // Read message ver
                            int len = ReadAll(st, replyBuffer, 4);

                            // Fewer bytes mean the server closed the connection before a whole
                            // header arrived.
                            if (len < 4)
                            {
                                throw new Exception(string.Format("Invalid response (len < 4 [{0}])", len));
                            }
                            else if (replyBuffer[0] != 1)
                            {
                                throw new Exception(string.Format("Unrecognized response (ver != 1) [{0}]", ToHexString(replyBuffer)));
                            }
                            else if (replyBuffer[1] != 129)
                            {
                                throw new Exception(string.Format("Unrecognized response (type != NACK) [{0}]", ToHexString(replyBuffer)));
                            }

                            // Bytes 2–3 are the payload length. For example, bytes 10 00 give 16
                            // on a little-endian machine, the only value accepted.
                            int plen = BitConverter.ToUInt16(replyBuffer, 2);

                            if (plen != 16)
                            {
                                throw new Exception("Unrecognized response (len != 16)");
                            }

                            reply = new byte[plen];

                            len = ReadAll(st, reply, plen);

                            if (len != plen)
                            {
                                throw new Exception("Unrecognized response (read len != plen)");
                            }

                            // Decrypt and validade error code
                            using (ICryptoTransform decryptor = aesCipher.CreateDecryptor())
                            {
                                // A block with invalid PKCS7 padding makes TransformFinalBlock
                                // throw, which fails this port. Valid padding leaves at most 15
                                // bytes.
                                decrypted = decryptor.TransformFinalBlock(reply, 0, plen);
                            }

                            // Reads the uint at plaintext bytes 8–11. A plaintext shorter than 12
                            // bytes makes ToUInt32 throw, which also fails the port.
                            if (BitConverter.ToUInt32(decrypted, 8) != 0x300)
                            {
                                throw new Exception(string.Format("Unrecognized response (error code != UserErrorOTPSizeMismatch) [{0}]", ToHexString(decrypted, 0, 12)));
                            }

                            st.Close();
                            st.Dispose();

                            cl.Close();
                        }

                        result[i].OK = true;
                        okCount++;
                    }
                    catch (Exception ex)
                    {
                        // Any exception in this port's attempt, including connect failures and the
                        // checks above, is recorded here, and the loop moves on to the next port.
                        result[i].Error = ex.Message;
                    }
                }

                // Two passes report ACTION_OK. One pass reports ACTION_WARNING but still returns
                // true.
                if (okCount == 2)
                {
                    UpdateStatus(ACTION_OK, string.Format("OK: event channel <e.gateway.example> [BOTH Port 110 and Port 505 working]"));
                }
                else if (okCount == 1)
                {
                    Result okResult, errorResult;

                    // With exactly one success, whichever entry is not OK holds the error message
                    // to report.
                    if (result[0].OK)
                    {
                        okResult = result[0];
                        errorResult = result[1];
                    }
                    else
                    {
                        okResult = result[1];
                        errorResult = result[0];
                    }

                    UpdateStatus(ACTION_WARNING, string.Format("WARNING: event channel <e.gateway.example> working on port {0} but error on port {1} [{2}]", okResult.Port, errorResult.Port, errorResult.Error));
                }
                else
                {
                    UpdateStatus(ACTION_ERROR, string.Format("Error: event channel <e.gateway.example> -> Port {0} [error {1}]; Port {2} [error {3}]", result[0].Port, result[0].Error, result[1].Port, result[1].Error));

                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Reached only for exceptions outside the per-port handler, such as cipher setup.
                UpdateStatus(ACTION_ERROR, string.Format("Error: event channel <e.gateway.example> -> [{0}] {1}", ex.GetType().Name, ex.Message));
            }

            return false;
        }
    }
}
