/*
 * Stores a document whose serialized type is "certificate"; it adds nothing to the DocumentBase
 * fields except that type name.
 */
using System;
using Newtonsoft.Json;

namespace Welronix.Remote.Storage
{
    public class CertDocument : DocumentBase
    {
        /// <summary>
        /// The public parameterless constructor is what Activator.CreateInstance needs when
        /// DocumentBase copies this type in CloneShallow and GetChunks.
        /// </summary>
        public CertDocument()
        {
            Id = null;
            Size = 0;
            DomainId = 0;
            Data = null;
            DocLink = null;
        }

        public CertDocument(string id, long domainid, int size, byte[] data)
        {
            Id = id;
            DomainId = domainid;
            Size = size;
            Data = data;
            DocLink = null;
        }

        [JsonProperty("type")]
        public override string Type
        {
            get
            {
                return "certificate";
            }
        }
    }
}
