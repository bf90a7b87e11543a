/*
 * Base class for stored documents serialized to JSON with Newtonsoft. It holds a type, an id, a
 * domain id, a size, the raw data and a link to another document. GetChunks splits a large
 * document into a chain of pieces of the same type linked through DocLink, and AddChunks appends
 * such pieces back onto the first one. Copies are made with CloneShallow, which creates the
 * runtime subclass, so each subclass needs a public parameterless constructor.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Welronix.Util;

namespace Welronix.Remote.Storage
{
    public abstract class DocumentBase : IDocument
    {
        #region IDocument members
        [JsonProperty("type")]
        public abstract string Type { get; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("domainid")]
        public long DomainId { get; set; }
        
        [JsonProperty("size")]
        public int Size { get; set; }

        [JsonProperty("data")]
        public byte[] Data { get; set; }

        [JsonProperty("doclink")]
        public string DocLink { get; set; }
        #endregion

        protected DocumentBase()
        {

        }

        public DocumentBase(string id, long domainid, int size, byte[] data)
        {
            Id = id;
            DomainId = domainid;
            Size = size;
            Data = data;
            DocLink = null;
        }

        public override string ToString()
        {
            return string.Format("{0}(id={1} size={2} domainid={3})", Type, StringUtil.NotNull(Id), Size, DomainId);
        }

        /// <summary>
        /// Creates an instance of the actual runtime type and copies the fields into it. Data ends
        /// up as the same array in both documents, not a copy.
        /// </summary>
        public virtual IDocument CloneShallow()
        {
            DocumentBase doc = Activator.CreateInstance(GetType()) as DocumentBase;
            doc.Id = Id;
            doc.DomainId = DomainId;
            doc.Size = Size;
            doc.Data = Data;
            doc.DocLink = DocLink;
            return doc;
        }

        /// <summary>
        /// Appends the data of each given document after this one's own data, in list order, then
        /// sets Size to the total and clears DocLink. Lengths come from Data.Length, not Size.
        /// Every list item must be a DocumentBase, or the foreach cast throws InvalidCastException.
        /// Example: own data of 4 bytes plus chunks of 4 and 2 bytes gives Size 10.
        /// </summary>
        public void AddChunks(List<IDocument> list)
        {
            int size = Data.Length;
            foreach (DocumentBase chunk in list)
            {
                size += chunk.Data.Length;
            }

            byte[] data = new byte[size];
            Buffer.BlockCopy(Data, 0, data, 0, Data.Length);
            int offset = Data.Length;
            foreach (DocumentBase chunk in list)
            {
                Buffer.BlockCopy(chunk.Data, 0, data, offset, chunk.Data.Length);
                offset += chunk.Data.Length;
            }
            Size = size;
            DocLink = null;
            Data = data;
        }

        /// <summary>
        /// Splits Data into pieces of at most maxChunkSize bytes. The bounds come from Size, so
        /// Size must not exceed Data.Length. Example: id "a", Size 10 and a limit of 4 give pieces
        /// of 4, 4 and 2 bytes with ids "a", "a#1" and "a#2", whose DocLink values are "a#1", "a#2"
        /// and null.
        /// </summary>
        public IDocument[] GetChunks(int maxChunkSize)
        {
            if (this.Size < maxChunkSize)
            {
                // A document below the limit is returned as itself, not a copy. One exactly at the
                // limit goes through the loop instead and comes back as a single clone with
                // DocLink null.
                return new IDocument[] { this };
            }

            int offset = 0;
            int chunkIndex = 0;
            List<IDocument> list = new List<IDocument>();
            while (offset < this.Size)
            {
                int len = Math.Min(this.Size - offset, maxChunkSize);
                byte[] chunk = new byte[len];
                Buffer.BlockCopy(this.Data, offset, chunk, 0, len);

                // The first piece keeps the original id, so the chain can be started from the id
                // of the whole document.
                string chunkId = chunkIndex > 0 ? this.Id + "#" + chunkIndex : this.Id;
                string nextChunkId = (offset + len) < this.Size ? this.Id + "#" + (chunkIndex + 1) : null;

                DocumentBase item = this.CloneShallow() as DocumentBase;

                item.Id = chunkId;
                item.Size = len;
                item.Data = chunk;
                item.DocLink = nextChunkId;

                list.Add(item);

                chunkIndex++;
                offset += len;
            }

            return list.ToArray();
        }
    }
}
