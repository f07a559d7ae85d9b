/*
 * Probes the fire events channel at efire.service.example. Each port in EVT_PORTS gets a 36-byte
 * packet carrying the clear serial and an AES-encrypted, timestamped message, and the reply must
 * be a 16-byte encrypted payload with the expected code. TEST_HASH supplies the key and TEST_IV a
 * per-byte variant of it, and TestFireManagement reuses both along with TEST_SERIAL. Each port is
 * tried in its own try block and tallied, so one working port gives a warning and a true result,
 * while none gives false.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace LormeRo
{
    public class TestFireEvents : BaseTest
    {
        public const string TEST_SERIAL = "TESTTESTTESTTEST";
        /// <summary>
        /// ParseHexString turns this into the key, so its length sets the AES key size. Lengths
        /// other than 32, 48 or 64 hex characters give a key that RijndaelManaged rejects.
        /// </summary>
        public const string TEST_HASH_STRING = "11111111111111111111111111111111";

        public static readonly byte[] TEST_HASH = ParseHexString(TEST_HASH_STRING);
        /// <summary>
        /// The hex string is parsed a second time, so the IV array is separate from the key array.
        /// Byte i of the IV is key byte i XOR i.
        /// </summary>
        public static readonly byte[] TEST_IV = ToInitializationVector(ParseHexString(TEST_HASH_STRING));

        public static readonly DateTime TALMENEX_EPOCH = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// The one-success and all-fail messages index result[0] and result[1], so this array needs
        /// exactly two ports.
        /// </summary>
        public static readonly int[] EVT_PORTS = new int[] { 110, 505 };

        /// <summary>
        /// Filled in place through result[i], which works because elements of a struct array are
        /// variables, not copies.
        /// </summary>
        public struct Result
        {
            public int Port;
            public bool OK;
            public string Error;
        }

        public override string Name => "TALMENEX Cloud Events accessibility test (Previdia)";

        public TestFireEvents(int index) : base(index)
        {

        }

        /// <summary>
        /// Converts each pair of hex digits in order, so "0aff" gives {0x0A, 0xFF}. An odd last
        /// digit is dropped. On an invalid pair the exception is swallowed, leaving that byte and
        /// every byte after it zero.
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
        /// Output byte i equals array[offset + i] XOR i, so offset 2 and size 2 on {5, 6, 7, 7}
        /// give {7, 6}. A size of -1 takes all bytes from offset to the end.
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
                // The same key and IV serve encryption and decryption, so the server's reply must
                // be encrypted under this key and IV for the decrypt step to pass.
                RijndaelManaged aesCipher = new RijndaelManaged() { Padding = PaddingMode.PKCS7, Mode = CipherMode.CBC, Key = TEST_HASH, IV = TEST_IV };

                // First message: IPCM
                byte[] msg1 = new byte[] { 83, 76, 0, 64, 0, 0, 0, 0 };

                // Second message: Test timestamp
                byte[] reply;

                // Complete packet - Initialized with message 0x20 - IPCM
                byte[] packet = new byte[36];
                packet[0] = 1;
                packet[1] = 2;
                packet[2] = 32;
                // The 16 ASCII characters of TEST_SERIAL fill bytes 4–19 unencrypted. A shorter
                // serial makes Array.Copy throw, and a longer one is cut to 16.
                Array.Copy(Encoding.ASCII.GetBytes(TEST_SERIAL), 0, packet, 4, 16);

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

                        UpdateStatus(ACTION_PLAYING, string.Format("Accessing event channel <efire.service.example.> on port {0}", port));

                        using (TcpClient cl = new TcpClient("efire.service.example", port))
                        {
                            // Write message 1
                            // The uint cast truncates to whole seconds. Seconds since 2000 fit in
                            // 32 bits until 2136.
                            TimeSpan timeSpan = DateTime.UtcNow.Subtract(TALMENEX_EPOCH);

                            // msg1 is shared across ports, so each iteration overwrites bytes 4–7
                            // with a fresh count before encrypting. For example, 1000 seconds
                            // writes E8 03 00 00.
                            Array.Copy(BitConverter.GetBytes((uint)timeSpan.TotalSeconds), 0, msg1, 4, 4);

                            using (ICryptoTransform encryptor = aesCipher.CreateEncryptor())
                            {
                                reply = encryptor.TransformFinalBlock(msg1, 0, msg1.Length);
                            }

                            // The ciphertext is one 16-byte block and overwrites the previous
                            // port's ciphertext at bytes 20–35.
                            Array.Copy(reply, 0, packet, 20, reply.Length);

                            NetworkStream st = cl.GetStream();

                            st.Write(packet, 0, packet.Length);
                            st.Flush();

                            UpdateStatus(ACTION_PLAYING, string.Format("Reading reply from port {0}", port));

                            // Read message ver
                            int len = ReadAll(st, replyBuffer, 4);

                            // ReadAll reads again while a reply comes split across TCP segments, so
                            // fewer bytes mean the server closed the connection first.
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

                            // The length sits in header bytes 2–3, read little-endian. Anything
                            // but 16 is rejected before the payload is read.
                            int plen = BitConverter.ToUInt16(replyBuffer, 2);

                            if (plen != 16)
                            {
                                throw new Exception("Unrecognized response (len != 16)");
                            }

                            reply = new byte[plen];

                            // Like the header read, a connection closed early counts as a failure.
                            len = ReadAll(st, reply, plen);

                            if (len != plen)
                            {
                                throw new Exception("Unrecognized response (read len != plen)");
                            }

                            // Decrypt and validade error code
                            using (ICryptoTransform decryptor = aesCipher.CreateDecryptor())
                            {
                                // Padding is checked here. A payload that does not decrypt to
                                // valid PKCS7 padding throws and fails this port.
                                decrypted = decryptor.TransformFinalBlock(reply, 0, plen);
                            }

                            // The code sits in plaintext bytes 8–11, so a block that decrypts to
                            // fewer than 12 bytes throws from ToUInt32.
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
                        // Only the message is kept here, while the outer handler's report also
                        // names the exception type.
                        result[i].Error = ex.Message;
                    }
                }

                // Success for both ports reports ACTION_OK. Success for one reports ACTION_WARNING
                // but Run still returns true.
                if (okCount == 2)
                {
                    UpdateStatus(ACTION_OK, string.Format("OK: event channel <efire.service.example> [BOTH Port 110 and Port 505 working]"));
                }
                else if (okCount == 1)
                {
                    Result okResult, errorResult;

                    // okCount is 1, so exactly one entry has OK set and the other entry's Error
                    // describes the failure.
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

                    UpdateStatus(ACTION_WARNING, string.Format("WARNING: event channel <efire.service.example> working on port {0} but error on port {1} [{2}]", okResult.Port, errorResult.Port, errorResult.Error));
                }
                else
                {
                    UpdateStatus(ACTION_ERROR, string.Format("Error: event channel <efire.service.example> -> Port {0} [error {1}]; Port {2} [error {3}]", result[0].Port, result[0].Error, result[1].Port, result[1].Error));

                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Catches failures before the loop, such as assigning the key or IV to the cipher.
                UpdateStatus(ACTION_ERROR, string.Format("Error: event channel <efire.service.example> -> [{0}] {1}", ex.GetType().Name, ex.Message));
            }

            return false;
        }
    }
}
