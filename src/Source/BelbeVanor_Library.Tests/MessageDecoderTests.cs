/*
 * Checks that MessageDecoder puts framed messages back together whatever the size of the reads. A
 * text frame, a file frame and a version frame are fed in pieces of 120, 76 and 28 bytes. Exactly
 * three events must follow, in that order. The file event's FileDetails must name a file in a
 * fresh import directory that holds exactly the sent bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using Peer = BelbeVan.RemotePeer.RemotePeer;

namespace BelbeVan.Library.Tests
{
    public class MessageDecoderTests
    {
        /// <summary>
        /// Hands the frame over in consecutive pieces of pieceSize bytes, with the last one
        /// shorter: the 224-byte text frame (20 header, 200 data, 4 checksum) goes as 120 and then
        /// 104.
        /// </summary>
        private static void Feed(MessageDecoder decoder, byte[] message, int pieceSize)
        {
            for (int start = 0; start < message.Length; start += pieceSize)
            {
                byte[] piece = message.Skip(start).Take(pieceSize).ToArray();
                decoder.Decode(piece, piece.Length);
            }
        }

        [Fact]
        public void MessagesCutBetweenReadsAreReportedOnceAndWhole()
        {
            TestSettings settings = new TestSettings { ImportDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName };
            MessageDecoder decoder = new MessageDecoder(settings);
            List<object> received = new List<object>();
            decoder.ReceivedTextMessage += received.Add;
            decoder.ReceivedFile += received.Add;
            decoder.ReceivedProtocolVersion += version => received.Add(version);
            // Errors go into the same list, so a decode error would show up as a wrong count or
            // order.
            decoder.Error += received.Add;

            string text = new string('t', 200);
            Feed(decoder, Peer.Frame(MessageType.TextMessage, Encoding.ASCII.GetBytes(text)), 120);
            string fileName = new string('n', 60) + ".bin";
            // The file frame has 20080 data bytes (16 of header fields, 64 of name, 20000 of
            // file), 20104 bytes in all, fed as 264 pieces of 76 and a last piece of 40.
            byte[] fileBytes = new byte[20000];
            new Random(2).NextBytes(fileBytes);
            // the first piece ends 40 bytes into the name, the file bytes come in many pieces
            Feed(decoder, Peer.Frame(MessageType.SendFile, Peer.SendFileData(1, 1, 20, fileName, fileBytes)), 76);
            // A version frame is 20 + 4 + 4 = 28 bytes, so it goes in one piece.
            Feed(decoder, Peer.Frame(MessageType.ProtocolVersion, BitConverter.GetBytes(1)), 28);

            Assert.Equal(3, received.Count);
            Assert.Equal(text, received[0]);
            FileDetails fileDetails = (FileDetails)received[1];
            Assert.Equal(Path.Combine(settings.ImportDirectory, fileName), fileDetails.FileName);
            Assert.Equal(fileBytes, File.ReadAllBytes(fileDetails.FileName));
            Assert.Equal(1, received[2]);
            Directory.Delete(settings.ImportDirectory, true);
        }
    }
}
