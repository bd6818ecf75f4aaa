using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace GnProtocolUtilities
{
    public static class GnpFileUtilities
    {
        private const Byte GNP_FILE_CMD = 0x03;

        private const Byte GNP_FILE_WRITE_CMD = 0x00;
        private const Byte GNP_FILE_GET_DIR_CMD = 0x03;
        private const Byte GNP_FILE_DELETE_CMD = 0x04;

        private const Byte FIRST_BLOCK = 0x00;
        private const Byte NEXT_BLOCK = 0x01;
        private const Byte CANCEL = 0x02;

        /// <summary>
        /// With this limit a data block's length field is at most 56 (55 data bytes plus the
        /// sequence byte), which stays within the six-bit field of byte 1.
        /// </summary>
        private const Byte MAX_FILEDATA_BYTES_PER_BLOCK = 55;

        public delegate Boolean ProgressEventHandler(Int32 percent, Int32 bytesTransferred, Int32 totalBytes);

        public static void DeleteFile(GnProtocol.IGnProtocol gnpInterface, Byte gnpDestinationAddress, String filename)
        {
            // send start packet requesting deletion of this file
            GnProtocol.GnpPacket packet = new GnProtocol.GnpPacket()
            {
                Command = GNP_FILE_CMD,
                Type = GnProtocol.GnpPacket.PacketType.Cack,
                DestinationAddress = gnpDestinationAddress
            };

            Byte[] filenameBytes = System.Text.Encoding.ASCII.GetBytes(filename);

            // packet data consists of file delete command (0x04) and then filename byte array
            packet.Data = new Byte[filenameBytes.Length + 2];

            packet.Data[0] = GNP_FILE_DELETE_CMD;
            // The top two bits of byte 1 carry the block kind and the low six bits carry the
            // payload length. Filenames longer than 63 ASCII bytes spill into the kind bits.
            packet.Data[1] = (Byte)((FIRST_BLOCK << 6) | filenameBytes.Length);

            Array.Copy(filenameBytes, 0, packet.Data, 2, filenameBytes.Length);

            // send packet and wait for response
            gnpInterface.SendGnProtocolPacketAndWaitForResponse(packet);
        }

        public static void WriteFile(GnProtocol.IGnProtocol gnpInterface, Byte gnpDestinationAddress, Boolean deleteExistingFile, 
		    String filename, Byte[] fileData, ProgressEventHandler progressHandler)
        {
            GnProtocol.GnpPacket packet;
            if (deleteExistingFile)
            {
                //Get directory listing, see if the file exists
                FileInfo file = GetFileInfo(gnpInterface, gnpDestinationAddress).FirstOrDefault(f => f.Name == filename);
                if (file != null)
                {
                    //If yes, delete the file
                    DeleteFile(gnpInterface, gnpDestinationAddress, filename);
                    Int32 counter = 0;
                    do
                    {
                        Thread.Sleep(1000);
                        counter++;

                        if (progressHandler != null)
                        {
                            // Estimates delete progress from elapsed seconds against file size,
                            // capped at 50 so the delete phase fills the first half of the bar.
                            // For example, a 3,584,000 byte file reaches 25 percent after fifty
                            // seconds, and any file of 35,840 bytes or less shows 50 after the
                            // first second. The product is taken in 64 bits, so a long wait does
                            // not overflow.
                            Int32 percent = (Int32)Math.Min(50, (1792000L * counter / Math.Max(1, file.Size)));
                            progressHandler(percent, 0, 0);
                        }

                        packet = new GnProtocol.GnpPacket()
                        {
                            Command = GNP_FILE_CMD,
                            Type = GnProtocol.GnpPacket.PacketType.C,
                            DestinationAddress = gnpDestinationAddress,
                            Data = new Byte[] { GNP_FILE_DELETE_CMD}
                        };
                    } while (gnpInterface.SendGnProtocolPacketAndWaitForResponse(packet).Data[1] == 0);
                }
            }

            // send start packet requesting writing of this file
            packet = new GnProtocol.GnpPacket()
            {
                Command = GNP_FILE_CMD,
                Type = GnProtocol.GnpPacket.PacketType.Cack,
                DestinationAddress = gnpDestinationAddress
            };

            Byte[] filenameBytes = System.Text.Encoding.ASCII.GetBytes(filename);

            // packet data consists of file transfer write command (0x00), file length and then filename byte array
            packet.Data = new Byte[filenameBytes.Length + 6];

            packet.Data[0] = GNP_FILE_WRITE_CMD;
            // The length field here counts the four size bytes plus the name, so the filename must
            // stay at or below 59 bytes to fit in six bits.
            packet.Data[1] = (Byte)((FIRST_BLOCK << 6) | (filenameBytes.Length + 4));
            // The file size is sent big-endian. For example, 1,000 bytes goes out as 00 00 03 E8.
            packet.Data[2] = (Byte)((fileData.Length & 0xFF000000) >> 24);
            packet.Data[3] = (Byte)((fileData.Length & 0x00FF0000) >> 16);
            packet.Data[4] = (Byte)((fileData.Length & 0x0000FF00) >> 8);
            packet.Data[5] = (Byte)(fileData.Length & 0x000000FF);

            Array.Copy(filenameBytes, 0, packet.Data, 6, filenameBytes.Length);

            // send packet and wait for response
            gnpInterface.SendGnProtocolPacketAndWaitForResponse(packet);

            int offset = 0;
            byte seqNum = 0;

            Int32 previousPercent = -1;
            // An empty file sends only the start packet and no data blocks, and it never reports
            // progress.
            while (offset < fileData.Length)
            {
                int bytesThisBlock = Math.Min(fileData.Length - offset, MAX_FILEDATA_BYTES_PER_BLOCK);
                packet.SequenceNumber = 0;
                packet.Data = new Byte[bytesThisBlock + 3];
                packet.Data[0] = GNP_FILE_WRITE_CMD;
                packet.Data[1] = (Byte)((NEXT_BLOCK << 6) | (bytesThisBlock + 1));
                // The sequence byte wraps from 255 back to 0, so files over 14,080 bytes reuse
                // sequence values.
                packet.Data[2] = seqNum;
                Array.Copy(fileData, offset, packet.Data, 3, bytesThisBlock);

                // send packet and wait for response
                gnpInterface.SendGnProtocolPacketAndWaitForResponse(packet);
                offset += bytesThisBlock;
                seqNum++;

                if (progressHandler != null)
                {
                    // file data transfer (50-100%)
                    Int32 percent = 50 + 50 * offset / fileData.Length;
                    if (percent != previousPercent)
                    {
                        previousPercent = percent;
                        try
                        {
                            // Returning false cancels the transfer, except after the final block,
                            // when there is nothing left to abort.
                            if (!progressHandler(percent, offset, fileData.Length) && offset < fileData.Length)
                            {
                                // abort the transfer
                                packet = new GnProtocol.GnpPacket()
                                {
                                    Command = GNP_FILE_CMD,
                                    Type = GnProtocol.GnpPacket.PacketType.Cack,
                                    DestinationAddress = gnpDestinationAddress,
                                    Data = new Byte[] { GNP_FILE_WRITE_CMD, CANCEL << 6 }
                                };

                                gnpInterface.SendGnProtocolPacketAndWaitForResponse(packet);
                                break;
                            }
                        }
                        catch (Exception)
                        {
                            // user callback generated an exception
                        }
                    }
                }
            }
        }

        public static IEnumerable<FileInfo> GetFileInfo(GnProtocol.IGnProtocol gnpInterface, Byte gnpDestinationAddress)
        {
            var files = new List<FileInfo>();

            // send start packet requesting a file listing
            GnProtocol.GnpPacket packet = new GnProtocol.GnpPacket()
            {
                Command = GNP_FILE_CMD,
                Type = GnProtocol.GnpPacket.PacketType.C,
                DestinationAddress = gnpDestinationAddress,
                Data = new Byte[] { GNP_FILE_GET_DIR_CMD, 0 }
            };
            
            // send packet and wait for response
            GnProtocol.GnpPacket response = gnpInterface.SendGnProtocolPacketAndWaitForResponse(packet);

            // Byte 2 of the first reply gives the number of directory entries, and each one is
            // fetched with a separate request.
            Int32 numBlocksAvailable = response.Data[2];

            for (int blockNum = 0; blockNum < numBlocksAvailable; blockNum++)
            {
                // request next block of directory information
                packet.SequenceNumber = 0;
                packet.Data = new Byte[] { GNP_FILE_GET_DIR_CMD, NEXT_BLOCK << 6 };

                // send packet and wait for response
                response = gnpInterface.SendGnProtocolPacketAndWaitForResponse(packet);

                Int32 bytesInCurArray = response.Data[1] & 0x3F;
                // Each directory block holds the MD5 at bytes 6–21, a big-endian size at bytes
                // 22–25, and the name from byte 26 onward.
                Int32 bytesInFile = (response.Data[22] << 24) + (response.Data[23] << 16) + (response.Data[24] << 8) + response.Data[25];

                var file = new FileInfo()
                {
                    Md5Checksum = new Byte[16],
                    Size = bytesInFile,
                };

                Array.Copy(response.Data, 6, file.Md5Checksum, 0, 16);

                // 24 bytes precede the file name, including the MD5 (16) and file size (4). Take the rest of the bytes in the packet as the filename
                file.Name = Encoding.ASCII.GetString(response.Data, 26, bytesInCurArray - 24);

                files.Add(file);
            }

            return files;
        }

        public class FileInfo
        {
            public String Name { get; set; }
            public Int32 Size { get; set; }
            public Byte[] Md5Checksum { get; set; }
        }
    }
}
