/*
 * Checks GnpFileUtilities writing, listing and deleting files against FileDevice, an in-memory
 * device that answers GN protocol file packets. FileDevice records a copy of each request and
 * dispatches on the first data byte. It reads a two-bit kind and a six-bit length from the second
 * byte. Its fields carry a write, a listing cursor or a deletion poll count from one call to the
 * next, so the utilities must send their requests in the order each exchange expects. The tests
 * then assert progress values, raw request bytes and the resulting files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using GnProtocol;
using GnProtocolUtilities;
using Xunit;

namespace Tests.GnProtocolUtilities
{
    public class GnpFileUtilitiesTests
    {
        /// <summary>
        /// Every request must carry this destination address, and the device asserts it on each
        /// packet.
        /// </summary>
        private const byte Address = 0x21;

        /// <summary>
        /// Answers the GN protocol file commands (0x03) as a device with a small file system would.
        /// </summary>
        private class FileDevice : IGnProtocol
        {
            /// <summary>
            /// Stored files by name. A write lands here only when its last block completes, and
            /// listing walks the dictionary in enumeration order.
            /// </summary>
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            /// <summary>
            /// Holds copies of every packet received, so the tests can inspect them by index.
            /// </summary>
            public readonly List<GnpPacket> Requests = new List<GnpPacket>();
            /// <summary>
            /// Name and announced size of the write in progress, set by its kind-0 header; received
            /// gathers the bytes of its blocks.
            /// </summary>
            private string writing;
            private int expected;
            private List<byte> received;
            /// <summary>
            /// Counts the single-byte delete polls since the last delete request; listed is the
            /// index of the next file to describe and is reset by each listing header.
            /// </summary>
            private int deletePolls;
            private int listed;

            public GnpPacket SendGnProtocolPacketAndWaitForResponse(GnpPacket request)
            {
                // The data is copied so that a recorded request keeps the bytes as they were sent.
                this.Requests.Add(new GnpPacket { Command = request.Command, Type = request.Type, DestinationAddress = request.DestinationAddress, Data = request.Data.ToArray() });
                Assert.Equal(0x03, request.Command);
                Assert.Equal(Address, request.DestinationAddress);
                var data = request.Data;
                // Kind is the top two bits of the second byte and length is the low six; 0x40|56
                // gives kind 1 and length 56. A one-byte request gets kind -1 and length 0.
                var kind = data.Length > 1 ? data[1] >> 6 : -1;
                var length = data.Length > 1 ? data[1] & 0x3F : 0;
                switch (data[0])
                {
                    // Listing: a kind-0 request resets the cursor and answers with the file count.
                    // Each later request returns the next file, and asking past the last one
                    // throws from ElementAt.
                    case 0x03:
                        if (kind == 0)
                        {
                            this.listed = 0;
                            return Answer(0x03, 0, (byte)this.Files.Count);
                        }

                        var file = this.Files.ElementAt(this.listed++);
                        var name = Encoding.ASCII.GetBytes(file.Key);
                        // Entry layout after the two header bytes: four zero bytes, the 16-byte
                        // MD5 at index 6, the size big-endian at 22 to 25, then the ASCII name.
                        // The length field is therefore 24 plus the name length, which is 32 for
                        // "ring.wav".
                        var block = new byte[26 + name.Length];
                        block[0] = 0x03;
                        block[1] = (byte)(0x40 | (24 + name.Length));
                        Array.Copy(MD5.Create().ComputeHash(file.Value), 0, block, 6, 16);
                        block[22] = (byte)(file.Value.Length >> 24);
                        block[23] = (byte)(file.Value.Length >> 16);
                        block[24] = (byte)(file.Value.Length >> 8);
                        block[25] = (byte)file.Value.Length;
                        Array.Copy(name, 0, block, 26, name.Length);
                        return new GnpPacket { Command = 0x03, Data = block };
                    // Delete: a request carrying a name (length bytes from index 2) removes the
                    // file at once and restarts the poll count. Single-byte polls then answer 0 on
                    // the first poll and 1 from the second on.
                    case 0x04:
                        if (data.Length > 1)
                        {
                            this.Files.Remove(Encoding.ASCII.GetString(data, 2, length));
                            this.deletePolls = 0;
                            return Answer(0x04, 0);
                        }

                        // the deletion takes two polls to finish
                        return Answer(0x04, (byte)(++this.deletePolls >= 2 ? 1 : 0));
                    // Every other sub-command is treated as a write.
                    default:
                        if (kind == 0)
                        {
                            // In the header, bytes 2 to 5 hold the size big-endian and the name
                            // follows, so the name is length minus 4 bytes long.
                            this.expected = (data[2] << 24) | (data[3] << 16) | (data[4] << 8) | data[5];
                            this.writing = Encoding.ASCII.GetString(data, 6, length - 4);
                            this.received = new List<byte>();
                        }
                        else if (kind == 1)
                        {
                            // A block's length counts byte 2, which the tests show is the block
                            // index, plus its data bytes, so a length of 56 means 55 data bytes.
                            Assert.Equal(length - 1, data.Length - 3);
                            this.received.AddRange(data.Skip(3));
                            // The file is stored only once exactly the announced number of bytes
                            // has arrived, so a cancelled write leaves Files unchanged.
                            if (this.received.Count == this.expected)
                            {
                                this.Files[this.writing] = this.received.ToArray();
                            }
                        }
                        else
                        {
                            // Kinds 2 and 3 end the write without storing it; the cancel test
                            // sends 0x80 here, which is kind 2 with length 0.
                            this.writing = null;
                        }

                        return Answer(0x00, 0);
                }
            }

            private static GnpPacket Answer(params byte[] data)
            {
                return new GnpPacket { Command = 0x03, Data = data };
            }
        }

        [Fact]
        public void WriteFileSendsTheDataInBlocksAndTheListingShowsIt()
        {
            var device = new FileDevice();
            // These 200 bytes go out as blocks of 55, 55, 55 and 35.
            var data = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
            var progress = new List<int>();

            GnpFileUtilities.WriteFile(device, Address, false, "ring.wav", data, (percent, done, total) =>
            {
                progress.Add(percent);
                Assert.Equal(200, total);
                return true;
            });

            // The percentages match 50 + 50·done/total rounded down: 55 of 200 gives 63, 110 gives
            // 77, 165 gives 91 and 200 gives 100.
            Assert.Equal(new[] { 63, 77, 91, 100 }, progress);
            // Requests[0] is the header, so the first block is Requests[1] with index 0. The
            // fourth block, Requests[4], carries index 3 and its length of 36 means 35 data bytes.
            Assert.Equal(new byte[] { 0, 0x40 | 56, 0 }, device.Requests[1].Data.Take(3));
            Assert.Equal(new byte[] { 0, 0x40 | 36, 3 }, device.Requests[4].Data.Take(3));
            // The listing reads back the size and the MD5 that the device computed from the stored
            // bytes.
            var file = GnpFileUtilities.GetFileInfo(device, Address).Single();
            Assert.Equal("ring.wav", file.Name);
            Assert.Equal(200, file.Size);
            Assert.Equal(MD5.Create().ComputeHash(data), file.Md5Checksum);
        }

        [Fact]
        public void WriteFileDeletesAnExistingFileFirstAndDeleteFileRemovesIt()
        {
            var device = new FileDevice();
            device.Files["other.bin"] = new byte[] { 9 };
            device.Files["ring.wav"] = new byte[] { 1, 2, 3 };
            var progress = new List<int>();

            GnpFileUtilities.WriteFile(device, Address, true, "ring.wav", new byte[] { 7, 8 }, (percent, done, total) =>
            {
                progress.Add(percent);
                return true;
            });

            // The two 50s appear only in this test, where the existing file is deleted first; the
            // single 2-byte block then gives 100.
            Assert.Equal(new[] { 50, 50, 100 }, progress);
            Assert.Equal(new byte[] { 7, 8 }, device.Files["ring.wav"]);
            // WriteFile must keep polling until the device answers 1, which FileDevice returns on
            // the second poll.
            Assert.Equal(2, device.Requests.Count(r => r.Data[0] == 0x04 && r.Data.Length == 1));

            GnpFileUtilities.DeleteFile(device, Address, "other.bin");
            Assert.Equal(new[] { "ring.wav" }, GnpFileUtilities.GetFileInfo(device, Address).Select(f => f.Name));
        }

        [Fact]
        public void AFalseFromTheProgressHandlerCancelsTheTransfer()
        {
            var device = new FileDevice();

            GnpFileUtilities.WriteFile(device, Address, false, "big.bin", new byte[300], (percent, done, total) => false);

            // The handler's false after the first block makes WriteFile send the end packet 0x00,
            // 0x80 instead of further blocks. The header, one block and that packet make three
            // requests.
            Assert.Equal(new byte[] { 0x00, 0x80 }, device.Requests.Last().Data);
            Assert.Equal(3, device.Requests.Count);
            Assert.Empty(device.Files);
        }
    }
}
