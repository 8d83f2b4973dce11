/*
 * Tests line framing over a chunked byte transport, and content-based equality of ComparableList
 * and ComparableDictionary. ChunkCommunication hands out one queued string per Read, throws
 * IOException once the queue is empty, and records every Send as text.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Xunit;

namespace Shared.Tests.Base
{
    public class StreamAndCollectionTests
    {
        private class ChunkCommunication : ICommunication
        {
            public readonly Queue<string> Chunks = new Queue<string>();
            public readonly List<string> Sent = new List<string>();

            public void Send(byte[] data) => Sent.Add(Encoding.UTF8.GetString(data));

            /// <summary>
            /// An empty queue throws, standing in for a closed connection.
            /// </summary>
            public byte[] Read(int extraTimeout = 0) =>
                Chunks.Count > 0 ? Encoding.UTF8.GetBytes(Chunks.Dequeue()) : throw new IOException("closed");

            public void Connect(string ipAddress = null)
            {
            }

            public void Dispose()
            {
            }
        }

        [Fact]
        public void LinesAreFramedAcrossChunks()
        {
            var communication = new ChunkCommunication();
            // The first chunk ends mid-message, so the second line has to be assembled from two
            // Reads.
            communication.Chunks.Enqueue("{\"a\":1}\r\n{\"b\"");
            communication.Chunks.Enqueue(":2}\n");
            var lines = new TextLineStreamToMessageCommunication(communication);

            // Lines split on \n alone: the \r of a CRLF stays at the end of the first message.
            Assert.Equal("{\"a\":1}\r", lines.ReadMessage());
            Assert.Equal("{\"b\":2}", lines.ReadMessage());
            // With no chunks left, the IOException from Read reaches the caller.
            Assert.Throws<IOException>(() => lines.ReadMessage());

            lines.SendMessage("x");
            // SendMessage appends CRLF to the text.
            Assert.Equal("x\r\n", communication.Sent[0]);
        }

        [Fact]
        public void ComparableCollectionsCompareByContent()
        {
            Assert.Equal(new ComparableList(new[] { "a", "b" }), new ComparableList(new[] { "a", "b" }));
            // Order counts in ComparableList equality.
            Assert.NotEqual(new ComparableList(new[] { "a", "b" }), new ComparableList(new[] { "b", "a" }));

            ComparableDictionary Make(string value) => new ComparableDictionary(new Dictionary<string, object>
            {
                ["list"] = new ComparableList(new[] { value }),
                ["n"] = 1
            });
            // Equality reaches into nested ComparableList values.
            Assert.Equal(Make("x"), Make("x"));
            Assert.NotEqual(Make("x"), Make("y"));
            // A dictionary that lacks the list key is not equal to one that has it.
            Assert.NotEqual(Make("x"), new ComparableDictionary(new Dictionary<string, object> { ["n"] = 1 }));
        }
    }
}
