/*
 * Probes the fire command channel at mfire.service.example on ports 143 and 506 with one prebuilt
 * packet. The packet holds a 4-byte header, TestFireEvents.TEST_SERIAL in clear, and one AES block
 * encrypted with TestFireEvents' key and IV. The message carries no timestamp, so it is encrypted
 * once before the loop and the same bytes go to both ports. A port passes when the reply header
 * has version 1, the expected type byte and length 16, and the 16-byte payload decrypts. Outcomes
 * go into TestEvents.Result entries and are summarized as OK, as a warning that still returns
 * true, or as an error that returns false.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace LormeRo
{
    public class TestFireManagement : BaseTest
    {
        /// <summary>
        /// The summary branches read result[0] and result[1], so this must hold two ports.
        /// </summary>
        public static readonly int[] EVO_PORTS = new int[] { 143, 506 };

        public override string Name => "TALMENEX Cloud Commands accessibility test (Previdia)";

        public TestFireManagement(int index) : base(index)
        {

        }

        public override bool Run()
        {
            try
            {
                // Changing TestFireEvents.TEST_HASH_STRING changes this probe's key and IV as
                // well.
                RijndaelManaged aesCipher = new RijndaelManaged() { Padding = PaddingMode.PKCS7, Mode = CipherMode.CBC, Key = TestFireEvents.TEST_HASH, IV = TestFireEvents.TEST_IV };

                // First message: IPCM
                byte[] msg1 = new byte[] { 83, 76, 0, 64, 0, 0, 0, 0 };
                byte[] reply;

                // Complete packet - Initialized with message 0x21 - IPCR
                byte[] packet = new byte[36];
                packet[0] = 1;
                // Byte 1 is 3 here, where the events probes send 2. The rest of the header matches
                // theirs.
                packet[1] = 3;
                packet[2] = 32;
                Array.Copy(Encoding.ASCII.GetBytes(TestFireEvents.TEST_SERIAL), 0, packet, 4, 16);

                // Write message 0x21
                using (ICryptoTransform encryptor = aesCipher.CreateEncryptor())
                {
                    // No timestamp is written into msg1, so encryption runs once, and reply is a
                    // 16-byte block (8 bytes plus PKCS7 padding).
                    reply = encryptor.TransformFinalBlock(msg1, 0, msg1.Length);
                }

                // packet is complete from here on, and the loop only sends it.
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

                        UpdateStatus(ACTION_PLAYING, string.Format("Accessing command channel <mfire.service.example> on port {0}", port));

                        using (TcpClient cl = new TcpClient("mfire.service.example", port))
                        {
                            NetworkStream st = cl.GetStream();

                            st.Write(packet, 0, packet.Length);
                            st.Flush();

                            UpdateStatus(ACTION_PLAYING, string.Format("Reading reply from port {0}", port));

                            // Read message ver
                            int len = ReadAll(st, replyBuffer, 4);

                            // A short read means the connection ended before the 4-byte header was
                            // complete, and it fails only this port.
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

                            // Bytes 2–3 are read as a little-endian length, so 10 00 gives 16, the
                            // only accepted payload size.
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
                                // The plaintext is discarded, so the payload passes as long as it
                                // decrypts. Invalid padding throws and fails the port.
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
                        // Any failure for this port, including a refused connection from the
                        // TcpClient constructor, lands here with only its message kept.
                        result[i].Error = ex.Message;
                    }
                }

                // Success for both ports reports ACTION_OK. Success for one returns true with an
                // ACTION_WARNING.
                if (okCount == 2)
                {
                    UpdateStatus(ACTION_OK, string.Format("OK: command channel <mfire.service.example> [BOTH Port 143 and Port 506 working]"));
                }
                else if (okCount == 1)
                {
                    TestEvents.Result okResult, errorResult;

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

                    UpdateStatus(ACTION_WARNING, string.Format("WARNING: command channel <mfire.service.example> working on port {0} but error on port {1} [{2}]", okResult.Port, errorResult.Port, errorResult.Error));
                }
                else
                {
                    // With no port passing, both Result entries carry an error message.
                    UpdateStatus(ACTION_ERROR, string.Format("Error: command channel <mfire.service.example> -> Port {0} [error {1}]; Port {2} [error {3}]", result[0].Port, result[0].Error, result[1].Port, result[1].Error));

                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Only exceptions outside the per-port handler reach here, for example from cipher
                // setup before the loop.
                UpdateStatus(ACTION_ERROR, string.Format("Error: command channel <mfire.service.example> -> [{0}] {1}", ex.GetType().Name, ex.Message));
            }

            return false;
        }
    }
}
