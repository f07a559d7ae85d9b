/*
 * Probes the command channel at m.gateway.example on ports 143 and 506 and reports whether each
 * port answers the encrypted handshake. One 36-byte packet is built before the loop from a header,
 * the clear test serial and an AES block encrypted with TestEvents' key and IV, and it is sent
 * unchanged on every port. For each port the 4-byte reply header must show version 1, the expected
 * type byte and a 16-byte length, and the payload must decrypt under the same key and IV. Per-port
 * exceptions are stored in TestEvents.Result entries. Two passes report OK, one passes with a
 * warning, and none returns false.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace LormeRo
{
    public class TestManagement : BaseTest
    {
        /// <summary>
        /// The result messages index result[0] and result[1], so they assume exactly two entries.
        /// </summary>
        public static readonly int[] EVO_PORTS = new int[] { 143, 506 };

        public override string Name => "TALMENEX Cloud Commands accessibility test (SmartLAN/SI, Prime, SOL)";

        public TestManagement(int index) : base(index)
        {

        }

        public override bool Run()
        {
            try
            {
                // Shares TestEvents.TEST_HASH and TEST_IV, so editing those constants also changes
                // what this probe sends and how it decrypts.
                RijndaelManaged aesCipher = new RijndaelManaged() { Padding = PaddingMode.PKCS7, Mode = CipherMode.CBC, Key = TestEvents.TEST_HASH, IV = TestEvents.TEST_IV };

                // First message: IPCM
                byte[] msg1 = new byte[] { 83, 76, 0, 0, 0, 0, 0, 0 };
                byte[] reply;

                // Complete packet - Initialized with message 0x21 - IPCR
                byte[] packet = new byte[36];
                packet[0] = 1;
                // Byte 1 is 3 here, against 2 in TestEvents, while the serial copy and ciphertext
                // position are the same.
                packet[1] = 3;
                packet[2] = 32;
                Array.Copy(Encoding.ASCII.GetBytes("TESTTESTTESTTEST"), 0, packet, 4, 16);

                // Write message 0x21
                using (ICryptoTransform encryptor = aesCipher.CreateEncryptor())
                {
                    // msg1 holds no timestamp here, so its single 16-byte ciphertext is computed
                    // once and reused for both ports.
                    reply = encryptor.TransformFinalBlock(msg1, 0, msg1.Length);
                }

                Array.Copy(reply, 0, packet, 20, reply.Length);

                // Reply buffer
                byte[] replyBuffer = new byte[20];

                // Results
                TestEvents.Result[] result = new TestEvents.Result[EVO_PORTS.Length];
                int okCount = 0;

                for (int i = 0; i < EVO_PORTS.Length; i++)
                {
                    try
                    {
                        int port = EVO_PORTS[i];

                        result[i].Port = port;

                        UpdateStatus(ACTION_PLAYING, string.Format("Accessing command channel <m.gateway.example> on port {0}", port));

                        // The constructor resolves the name and connects, and a failure throws and
                        // is recorded for this port.
                        using (TcpClient cl = new TcpClient("m.gateway.example", port))
                        {
                            NetworkStream st = cl.GetStream();

                            st.Write(packet, 0, packet.Length);
                            st.Flush();

                            UpdateStatus(ACTION_PLAYING, string.Format("Reading reply from port {0}", port));

                            // Read message ver
                            int len = ReadAll(st, replyBuffer, 4);

                            // Fewer than 4 bytes means the server closed the connection before the
                            // header was complete.
                            if (len < 4)
                            {
                                throw new Exception(string.Format("Invalid response (len < 4 [{0}])", len));
                            }
                            else if (replyBuffer[0] != 1)
                            {
                                throw new Exception(string.Format("Unrecognized response (ver != 1) [{0}]", ToHexString(replyBuffer)));
                            }
                            else if (replyBuffer[1] != 133)
                            {
                                throw new Exception(string.Format("Unrecognized response (type != HS-NACK) [{0}]", ToHexString(replyBuffer)));
                            }

                            // Header bytes 2–3, read little-endian, give the payload size, and
                            // only 16 is accepted.
                            int plen = BitConverter.ToUInt16(replyBuffer, 2);

                            if (plen != 16)
                            {
                                throw new Exception("Unrecognized response (len != 16)");
                            }

                            reply = new byte[plen];

                            len = ReadAll(st, reply, plen);

                            // A short payload read fails the port, as with the header.
                            if (len != plen)
                            {
                                throw new Exception("Unrecognized response (read len != plen)");
                            }

                            // Decrypt and validade error code
                            using (ICryptoTransform decryptor = aesCipher.CreateDecryptor())
                            {
                                // Only whether the payload decrypts is checked, and the plaintext
                                // is thrown away. Bad PKCS7 padding throws.
                                decryptor.TransformFinalBlock(reply, 0, plen);
                            }

                            st.Dispose();

                            cl.Close();
                        }

                        result[i].OK = true;
                        okCount++;
                    }
                    catch (Exception ex)
                    {
                        // Stores just the message, and the loop then tries the next port.
                        result[i].Error = ex.Message;
                    }
                }

                // One working port still returns true, with an ACTION_WARNING.
                if (okCount == 2)
                {
                    UpdateStatus(ACTION_OK, string.Format("OK: command channel <m.gateway.example> [BOTH Port 143 and Port 506 working]"));
                }
                else if (okCount == 1)
                {
                    TestEvents.Result okResult, errorResult;

                    // One success means exactly one of the two entries is OK, so the other
                    // supplies the error.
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

                    UpdateStatus(ACTION_WARNING, string.Format("WARNING: command channel <m.gateway.example> working on port {0} but error on port {1} [{2}]", okResult.Port, errorResult.Port, errorResult.Error));
                }
                else
                {
                    UpdateStatus(ACTION_ERROR, string.Format("Error: command channel <m.gateway.example> -> Port {0} [error {1}]; Port {2} [error {3}]", result[0].Port, result[0].Error, result[1].Port, result[1].Error));

                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Reached for exceptions outside the loop's own handler, such as cipher setup.
                UpdateStatus(ACTION_ERROR, string.Format("Error: command channel <m.gateway.example> -> [{0}] {1}", ex.GetType().Name, ex.Message));
            }

            return false;
        }
    }
}
