/*
 * Stored document contract with id, type, domain id, size and link, plus a shallow clone and
 * splitting into chunks or adding them.
 */
using System.Collections.Generic;
namespace Welronix.Remote.Storage
{
    public interface IDocument
    {
        string Id { get; set; }
        string Type { get; }
        long DomainId { get; }
        int Size { get; }
        string DocLink { get; }

        IDocument CloneShallow();
        IDocument[] GetChunks(int maxChunkSize);
        void AddChunks(List<IDocument> list);
    }
}
