/*
 * Holds the checkpoint a tag query resumes from: the next inserted and deleted transaction
 * versions and the last runtime cache hash seen. MDSConnector advances it during a query and
 * serializes it to JSON.
 */
namespace TagIndexer
{
    public class TagDocumentMarker
    {
        private ulong deletedTransactionVersion;
        private ulong insertedTransactionVersion;
        private ulong runtimeCacheCheckSum;
        public TagDocumentMarker()
        {
        }

        public ulong DeletedTransactionVersion { get => this.deletedTransactionVersion; set => this.deletedTransactionVersion = value; }

        public ulong InsertedTransactionVersion { get => this.insertedTransactionVersion; set => this.insertedTransactionVersion = value; }

        public ulong RuntimeCacheCheckSum { get => this.runtimeCacheCheckSum; set => this.runtimeCacheCheckSum = value; }
    }
}
