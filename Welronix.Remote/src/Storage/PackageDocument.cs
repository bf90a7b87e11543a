/*
 * Stores a document whose serialized type is "package"; it adds nothing to the DocumentBase fields
 * except that type name.
 */
using System;
using Newtonsoft.Json;

namespace Welronix.Remote.Storage
{
    public class PackageDocument : DocumentBase
    {
        /// <summary>
        /// The public parameterless constructor lets DocumentBase create copies of this type
        /// through Activator.CreateInstance.
        /// </summary>
        public PackageDocument()
        {
            Id = null;
            Size = 0;
            DomainId = 0;
            Data = null;
            DocLink = null;
        }

        public PackageDocument(string id, long domainid, int size, byte[] data)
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
                return "package";
            }
        }
    }
}
