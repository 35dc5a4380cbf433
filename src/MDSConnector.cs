/*
 * Connects to a metadata server through a proxy session and turns its tag change sets into search
 * index actions. The constructor creates the session and subscribes to change notifications.
 * StartDocumentQuery takes the checkpoint marker, decides whether inserted and deleted tags must
 * be read, and loads the inserted tag names. GetDocumentsToIndex is then called repeatedly with a
 * skip count that it advances, returning delete actions first and then insert actions built from
 * tag metadata, until EndDocumentQuery clears the flags and the name list. The marker is shared
 * state: each lookup advances its versions, and GetUpdatedCheckSum serializes it for the caller to
 * store and pass back.
 */
namespace TagIndexer
{
    using ArchestrA;
    using ArchestrA.Diagnostics;
    using ArchestrA.Search.Client;
    using ArchestrA.Search.Client.Models;
    using ArchestrA.Search.Client.Util;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;

    public class MDSConnector : IDisposable
    {
        /// <summary>
        /// Written into the "type" field of every document built here, for both insert and delete
        /// actions.
        /// </summary>
        private const string TagDocumentType = "Tag";
        /// <summary>
        /// Static, so the cookie given to the most recently constructed connector is the one every
        /// instance logs with.
        /// </summary>
        private static int loggerCookie;
        private bool disposed;
        /// <summary>
        /// Set by StartDocumentQuery and cleared by GetDocumentsToIndex once the deleted tags have
        /// been read, so deletes go out only on the first page of a query.
        /// </summary>
        private bool isTagDeleted;
        /// <summary>
        /// Starts true, so a checkpoint with a zero inserted version, where StartDocumentQuery does
        /// not ask the server, still loads the inserted tag names.
        /// </summary>
        private bool isTagInserted = true;
        private MetadataServerProxy metadataServerProxy;
        /// <summary>
        /// Stays null when CreateSession fails; every public entry point checks it and reports
        /// PublishedServerNotAvailable instead of calling the proxy.
        /// </summary>
        private ValueType sessionId;
        /// <summary>
        /// The same object the caller passed to StartDocumentQuery, so version and checksum changes
        /// made here are visible through the caller's reference as well.
        /// </summary>
        private TagDocumentMarker tagDocumentMarker;
        /// <summary>
        /// Names of tags inserted since tagTransactionVersion, loaded only when isTagInserted is
        /// set at start; GetDocumentsToIndex pages through it by skip count.
        /// </summary>
        private StringCollection tagnameCollection;
        /// <summary>
        /// The start version passed to both the insert and delete lookups, copied from the marker
        /// at start before the lookups move the marker forward.
        /// </summary>
        private ulong tagTransactionVersion;
        /// <summary>
        /// Stores the cookie in the static field that logging uses, then connects.
        /// </summary>
        public MDSConnector(int loggerCookie)
        {
            MDSConnector.loggerCookie = loggerCookie;
            HistorianAccessError error;
            // The error is dropped here; a failed session shows up later as a null proxy session
            // check in the public methods.
            this.InitializeProxy(out error);
        }
        /// <summary>
        /// Runs the dispose path for unmanaged resources only, so no proxy call happens on the
        /// finalizer thread.
        /// </summary>
        ~MDSConnector()
        {
            this.Dispose(false);
        }
        public void EndDocumentQuery()
        {
            Logger.LogCustom(loggerCookie, "End DocumentQuery");
            // Null when the start did not load inserted tags.
            if (this.tagnameCollection != null)
            {
                this.tagnameCollection.Clear();
            }

            // With both flags cleared, any further GetDocumentsToIndex call before the next start
            // reports DataNotAvailable.
            this.isTagInserted = false;
            this.isTagDeleted = false;
        }

        /// <summary>
        /// Fills one page: delete actions for deleted tags, then insert actions for the next slice
        /// of inserted names. skipCount comes in as the position reached by the previous page and
        /// goes out advanced past the names used, for the caller to pass back. A successful call
        /// may return an empty list when nothing is left.
        /// </summary>
        public bool GetDocumentsToIndex(ref int skipCount, int documentCount, out List<IndexAction> documents, out HistorianAccessError error)
        {
            if (this.metadataServerProxy == null || this.sessionId == null)
            {
                error = new HistorianAccessError(HistorianAccessError.ErrorTypeValue.Network, HistorianAccessError.ErrorValue.PublishedServerNotAvailable);
                documents = null;
                Logger.LogCustom(loggerCookie, "Failed to retrieve the tag documents." + error.ErrorDescription);
                return false;
            }

            error = null;
            documents = new List<IndexAction>();
            Logger.LogStartStop($"Begin GetDocumentsToIndex Current TransactionVersion = {this.tagTransactionVersion}");
            // Both flags are false after EndDocumentQuery, or when StartDocumentQuery found no
            // change in versions or cache hash.
            if (!this.isTagInserted && !this.isTagDeleted)
            {
                error = new HistorianAccessError(HistorianAccessError.ErrorTypeValue.Network, HistorianAccessError.ErrorValue.DataNotAvailable);
                Logger.LogCustom(loggerCookie, "Failed to retrieve the tag documents." + error.ErrorDescription);
                return false;
            }

            // The session is confirmed before any lookup; a lost session is reported as
            // PublishedServerNotAvailable so the caller can rebuild the connector.
            if (!this.metadataServerProxy.ConfirmSession(this.sessionId.ToString(), out error))
            {
                error = new HistorianAccessError(HistorianAccessError.ErrorTypeValue.Network, HistorianAccessError.ErrorValue.PublishedServerNotAvailable);
                Logger.LogCustom(loggerCookie, "Begin GetTags Reset the Connection and TagTransactionVersion." + error.ErrorDescription);
                return false;
            }

            if (this.isTagDeleted)
            {
                Logger.LogCustom(loggerCookie, $"GetDeletedTags for  Current TransactionVersion = {this.tagTransactionVersion} ");
                // Filled by the lookup; if the lookup leaves it at 0 the deleted checkpoint
                // becomes 1.
                ulong toTransactionVersion = 0;
                error = this.GetDeletedTags(ref toTransactionVersion, ref documents);
                if (error != null)
                {
                    Logger.LogCustom(loggerCookie, $"GetDeletedTags for  Current TransactionVersion = {this.tagTransactionVersion} return error = {error.ErrorDescription}");
                    // Only a lost server aborts the page; other errors go on with whatever delete
                    // actions were added.
                    if (error.ErrorCode == HistorianAccessError.ErrorValue.PublishedServerNotAvailable)
                    {
                        error = new HistorianAccessError(HistorianAccessError.ErrorTypeValue.Network, HistorianAccessError.ErrorValue.PublishedServerNotAvailable);
                        return false;
                    }
                }

                // The insert slice shrinks by the number of deletes: 5000 requested with 120
                // deletes leaves 4880 names. If deletes fill the page, for example 6000 deletes
                // against 5000, one name is still read.
                if (documents.Count < documentCount)
                {
                    documentCount = documentCount - documents.Count;
                }
                else
                {
                    documentCount = 1;
                }

                this.isTagDeleted = false;
                // Moves the checkpoint one past the last deleted version read, so the next query
                // starts after it.
                this.tagDocumentMarker.DeletedTransactionVersion = toTransactionVersion + 1;
            }

            // The order of this test keeps Count from being read when the names were never loaded;
            // in these cases skipCount still advances, so a deletes-only page returns a non-zero
            // skip count.
            if (!this.isTagInserted || this.tagnameCollection.Count == 0)
            {
                skipCount = skipCount + documentCount;
            }
      
            if (this.isTagInserted && documentCount > 0)
            {
                // Once skipCount reaches the name count, the page returns only what the delete
                // step produced.
                if (skipCount < this.tagnameCollection.Count)
                {
                    // Keeps reading further slices while a slice has produced no documents, so an
                    // empty metadata result for one slice does not end the paging early.
                    do
                    {
                        Logger.LogCustom(loggerCookie, $"GetInsertedTags for  Current TransactionVersion = {this.tagTransactionVersion} ");
                        StringCollection collection = new StringCollection();
                        // With 12000 names, skipCount 5000 and documentCount 5000, names 5000 to
                        // 9999 are sent. When the collection is no larger than the page, the whole
                        // collection is sent whatever skipCount is.
                        if (this.tagnameCollection.Count > documentCount)
                        {
                            collection.AddRange(this.tagnameCollection.Cast<string>().Skip(skipCount).Take(documentCount).ToArray());
                        }
                        else
                        {
                            collection.AddRange(this.tagnameCollection.Cast<string>().ToArray());
                        }

                        // On failure the page is abandoned and false returned, though delete
                        // actions already added stay in the list.
                        if (!this.GetInsertedTags(collection, ref documents, out error))
                        {
                            collection.Clear();
                            return false;
                        }

                        collection.Clear();
                        // Advances by the slice size asked for, not by the number of documents
                        // returned.
                        skipCount = skipCount + documentCount;
                    }
                    while (documents.Count == 0 && skipCount < this.tagnameCollection.Count);
                }
            }

            return true;
        }

        /// <summary>
        /// Builds a delete action for every name the inserted-tag lookup returns from
        /// tagTransactionVersion on, and returns null with the error when the session is missing or
        /// the lookup fails.
        /// </summary>
        public List<object> GetTagsToDelete(out HistorianAccessError error)
        {
            if (this.metadataServerProxy == null || this.sessionId == null)
            {
                error = new HistorianAccessError(HistorianAccessError.ErrorTypeValue.Network, HistorianAccessError.ErrorValue.PublishedServerNotAvailable);
                return null;
            }

            StringCollection activeTagnames;
            // This lookup also moves the marker's inserted version forward, as it does during a
            // query.
            GetInsertedTags(out error, out activeTagnames);
            if (activeTagnames == null)
            {
                return null;
            }

            var allDocuments = new List<object>();
            foreach (var tag in activeTagnames)
            {
                var document = new Document();
                document["id"] = tag;
                document["type"] = TagDocumentType;
                Logger.LogCustom(loggerCookie, $"GetTagsToDelete Deleted TagName={tag}");
                var indexAction = new IndexAction(IndexActionType.Delete, document);
                allDocuments.Add(indexAction);
            }

            return allDocuments;
        }

        public string GetUpdatedCheckSum()
        {
            // The JSON holds whatever versions and checksum the query has reached so far; the
            // caller stores it as the document marker and deserializes it back into a
            // TagDocumentMarker for the next query.
            return JsonConvert.SerializeObject(this.tagDocumentMarker);
        }

        /// <summary>
        /// Decides which change sets the coming pages read and loads the inserted tag names. A
        /// marker equal to the server's active version plus one counts as up to date; a differing
        /// version, or a cache hash that changed with no version change, forces a read.
        /// </summary>
        public bool StartDocumentQuery(TagDocumentMarker documentMarker, out HistorianAccessError error)
        {
            Logger.LogStartStop($"Begin StartDocumentQuery Current TransactionVersion = {documentMarker.InsertedTransactionVersion} CheckSum = {documentMarker.RuntimeCacheCheckSum}");
            // Stored before the session checks, so even a failed start replaces the marker that
            // GetUpdatedCheckSum serializes.
            this.tagDocumentMarker = documentMarker;
            if (this.metadataServerProxy == null || this.sessionId == null)
            {
                error = new HistorianAccessError(HistorianAccessError.ErrorTypeValue.Network, HistorianAccessError.ErrorValue.PublishedServerNotAvailable);
                return false;
            }

            if (!this.metadataServerProxy.ConfirmSession(this.sessionId.ToString(), out error))
            {
                Logger.LogCustom(loggerCookie, "Begin GetTags Reset the Connection and TagTransactionVersion");
                error = new HistorianAccessError(HistorianAccessError.ErrorTypeValue.Network, HistorianAccessError.ErrorValue.PublishedServerNotAvailable);
                return false;
            }

            // For a nonzero checkpoint the server's own flag decides; a zero checkpoint leaves the
            // flag as it is.
            if (this.tagDocumentMarker.InsertedTransactionVersion > 0)
            {
                this.isTagInserted = this.metadataServerProxy.IsTagInserted();
            }

            if (this.tagDocumentMarker.DeletedTransactionVersion > 0)
            {
                this.isTagDeleted = this.metadataServerProxy.IsTagDeleted();
            }

            error = null;
                ulong activeVersion = 0;
                // If this call fails, the flags keep the values set above and the versions are not
                // compared.
                if (this.metadataServerProxy.GetActiveTransactionNumber(
                this.sessionId.ToString(),
                string.Empty,
                string.Empty,
                string.Empty,
                ref activeVersion, 
                ref error))
            {
                // With active version 40, a marker at 41 is current and leaves the flag alone; a
                // marker at 30 sets it. A deleted version of 0 differs from any active version
                // plus one, so a fresh marker always reads deletes.
                if (this.tagDocumentMarker.InsertedTransactionVersion != activeVersion + 1)
                {
                    this.isTagInserted = true;
                }

                if (this.tagDocumentMarker.DeletedTransactionVersion != activeVersion + 1)
                {
                    this.isTagDeleted = true;
                }

                // A marker ahead of the server, such as 50 against an active 40, is pulled back to
                // 40 so the insert lookup starts inside the server's range.
                if (this.tagDocumentMarker.InsertedTransactionVersion > activeVersion + 1)
                {
                    this.tagDocumentMarker.InsertedTransactionVersion = activeVersion;
                }

                Logger.LogCustom(loggerCookie, $"StartDocumentQuery: ActiveTransactionVersion = {activeVersion}");
            }

            ulong runtimeCachehash = 0;
            if (this.metadataServerProxy.GetRuntimeCacheHash(
          this.sessionId.ToString(),
          string.Empty,
          string.Empty,
          string.Empty,
              ref runtimeCachehash, 
          ref error))
            {
                // Only when no version change was found does the hash decide: a different hash
                // resets the inserted version to 0 and sets both flags, so every tag is read again
                // from version 0.
                if (!this.isTagInserted && !this.isTagDeleted)
                {
                    if (this.tagDocumentMarker.RuntimeCacheCheckSum != runtimeCachehash)
                    {
                        this.tagDocumentMarker.InsertedTransactionVersion = 0;
                        this.isTagInserted = true;
                        this.isTagDeleted = true;
                        Logger.LogCustom(loggerCookie, $"StartDocumentQuery: Start Reindex ActiveTransactionVersion = {this.tagDocumentMarker.InsertedTransactionVersion} old CheckSum {this.tagDocumentMarker.RuntimeCacheCheckSum} new CheckSum = {runtimeCachehash}");
                        this.tagDocumentMarker.RuntimeCacheCheckSum = runtimeCachehash;
                    }
                }
                else
                {
                    // When changes are already due, the new hash is just recorded so the next
                    // query compares against it.
                    this.tagDocumentMarker.RuntimeCacheCheckSum = runtimeCachehash;
                }
            }

            // Copied after the resets above, so the lookups start from the adjusted version.
            this.tagTransactionVersion = this.tagDocumentMarker.InsertedTransactionVersion;
            if (this.isTagInserted)
            {
                // If this lookup fails the collection is null, and the start fails with its error.
                this.GetInsertedTags(out error, out this.tagnameCollection);
                if (this.tagnameCollection == null)
                {
                    return false;
                }

                Logger.LogCustom(loggerCookie, $"Begin StartDocumentQuery All tags Count = {this.tagnameCollection.Count}");
            }

            return true;
        }

        /// <summary>
        /// Reports a missing session or a failed subscription as false with the error;
        /// InitializeProxy calls it a second time when the first attempt fails.
        /// </summary>
        public bool SubscribeToRuntimeCacheNotificationChanges(out HistorianAccessError error)
        {
            if (this.metadataServerProxy == null || this.sessionId == null)
            {
                error = new HistorianAccessError(HistorianAccessError.ErrorTypeValue.Network, HistorianAccessError.ErrorValue.PublishedServerNotAvailable);
                return false;
            }

            Logger.LogCustom(loggerCookie, "SubscribeToRuntimeCacheNotificationChanges Begin");


            if (!this.metadataServerProxy.SubscribetoRuntimeCacheChangeNotification(out error))
            {
                Logger.LogWarning($"SubscribeToRuntimeCacheNotificationChanges Error = {error.ErrorDescription}");
                return false;
            }

            Logger.LogCustom(loggerCookie, "SubscribeToRuntimeCacheNotificationChanges End");
            return true;
        }

        /// <summary>
        /// Subscribes to inserted and then deleted tag changes, stopping at the first failure, so a
        /// false result may leave the insert subscription in place.
        /// </summary>
        public bool SubscribeToRuntimeChanges(out HistorianAccessError error)
        {
            if (this.metadataServerProxy == null || this.sessionId == null)
            {
                error = new HistorianAccessError(HistorianAccessError.ErrorTypeValue.Network, HistorianAccessError.ErrorValue.PublishedServerNotAvailable);
                return false;
            }

            // Subscribe to Tag Insertion
            if (!this.metadataServerProxy.SubscribeToRuntimeCacheChanges(
            this.sessionId.ToString(), string.Empty, string.Empty, string.Empty, "TagsInserted", out error))
            {
                Logger.LogCustom(loggerCookie, $"SubscribeToRuntimeChanges TagsInserted Error = {error.ErrorDescription}");
                return false;
            }

            // Subscribe to Tag Deletion
            if (!this.metadataServerProxy.SubscribeToRuntimeCacheChanges(
            this.sessionId.ToString(), string.Empty, string.Empty, string.Empty, "TagsDeleted", out error))
            {
                Logger.LogCustom(loggerCookie, $"SubscribeToRuntimeChanges TagsDeleted Error = {error.ErrorDescription}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Unsubscribes from both change kinds when the session is present and confirmed; the
        /// unsubscribe results are not checked.
        /// </summary>
        public void UnSubscribeToRuntimeChanges()
        {
            Logger.LogCustom(loggerCookie, "UnSubscribeToRuntimeChanges");
            if (this.metadataServerProxy != null && this.sessionId != null)
            {
                if (!this.metadataServerProxy.ConfirmSession(this.sessionId.ToString(), out HistorianAccessError error))
                {
                    Logger.LogCustom(loggerCookie, "No Valid Connection");
                    error = new HistorianAccessError(HistorianAccessError.ErrorTypeValue.Network, HistorianAccessError.ErrorValue.PublishedServerNotAvailable);
                    return;
                }

                this.metadataServerProxy.UnSubscribeToRuntimeCacheChanges(this.sessionId.ToString(), string.Empty, string.Empty, string.Empty, "TagsInserted", ref error);
                this.metadataServerProxy.UnSubscribeToRuntimeCacheChanges(this.sessionId.ToString(), string.Empty, string.Empty, string.Empty, "TagsDeleted", ref error);
            }
        }

        public void Dispose()
        {
            // Dispose of unmanaged resources.
            this.Dispose(true);
        }

        /// <summary>
        /// Maps a tag's data type to the category string stored in the "tagtype" field; types not
        /// listed map to "String", and structures are classified by their summary flags.
        /// </summary>
        internal static string GetTagTypeFromTagDataType(HistorianTag historianTag)
        {
            switch (historianTag.TagDataType)
            {
                case HistorianDataType.Digital:
                    return "Discrete";
                case HistorianDataType.Int2:
                case HistorianDataType.UInt2:
                case HistorianDataType.Int4:
                case HistorianDataType.UInt4:
                case HistorianDataType.Float:
                case HistorianDataType.Double:
                    return "Analog";
                case HistorianDataType.String:
                case HistorianDataType.WString:
                    return "String";
                case HistorianDataType.Event:
                    return "Event";
                case HistorianDataType.Structure:
                    return GetTagTypeFromStructureType(historianTag);
                default:
                    return "String";
            }
        }

        /// <summary>
        /// With disposing true, the change subscriptions are removed while the proxy and session
        /// are still usable, then the proxy is destroyed and dropped. The finalizer path only marks
        /// the instance disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                     this.UnSubscribeToRuntimeChanges();
                     this.metadataServerProxy.UnSubscribetoRuntimeCacheChangeNotification(out HistorianAccessError error);
                     Logger.LogCustom(loggerCookie, "Unsubscribing to Runtime Changes");
                    if (this.metadataServerProxy != null)
                    {
                        this.metadataServerProxy.DestroyImpl();
                    }

                    this.metadataServerProxy = null;
                }

                this.disposed = true;
            }
        }

        /// <summary>
        /// The analog summary flag is checked first, so a tag with both flags is reported as
        /// AnalogSummary; a tag with neither is "Unknown".
        /// </summary>
        private static string GetTagTypeFromStructureType(HistorianTag historianTag)
        {
            if (historianTag.AnalogSummaryTag)
            {
                return "AnalogSummary";
            }

            if (historianTag.StateSummaryTag)
            {
                return "StateSummary";
            }

            return "Unknown";
        }

        /// <summary>
        /// Returns null names on failure. On success it advances the insert checkpoint to the
        /// returned version plus one.
        /// </summary>
        private void GetInsertedTags(out HistorianAccessError error, out StringCollection activeTagnames)
        {
            error = null;
            activeTagnames = null;
            ulong toTransactionVersion = 0;
            // Reads names inserted from tagTransactionVersion on; on failure the names are set
            // back to null even if the proxy filled them.
            if (!this.metadataServerProxy.GetActiveTagnamesInserted(
            this.sessionId.ToString(), string.Empty, string.Empty, string.Empty, 
                this.tagTransactionVersion, 
                ref toTransactionVersion,
                ref activeTagnames, 
                ref error))
            {
                Logger.LogCustom(loggerCookie, $"GetTags GetInsertedTags Failed={error.ErrorDescription}");
                activeTagnames = null;
                return;
            }

            // The lookup reaching version 57 sets the checkpoint to 58, which StartDocumentQuery
            // treats as current when the server's active version is still 57.
            this.tagDocumentMarker.InsertedTransactionVersion = toTransactionVersion + 1;
        }

        /// <summary>
        /// Appends a delete action per deleted tag name and returns the lookup's error, which is
        /// null on success. A failed lookup that still returned names yields both the actions and
        /// the error.
        /// </summary>
        private HistorianAccessError GetDeletedTags(ref ulong toTransactionVersion, ref List<IndexAction> documents)
        {
            HistorianAccessError error = null;
            StringCollection deletedTagnames = null;

            if (!this.metadataServerProxy.GetActiveTagnamesDeleted(this.sessionId.ToString(), string.Empty, string.Empty, string.Empty, this.tagTransactionVersion, ref toTransactionVersion, ref deletedTagnames, ref error))
            {
                Logger.LogCustom(loggerCookie, $"GetTags GetActiveTagnamesDeleted Failed={error.ErrorDescription}");
            }

            // No names means nothing to add; the error returned may still be null when the lookup
            // succeeded.
            if (deletedTagnames == null)
            {
                return error;
            }

            foreach (var tag in deletedTagnames)
            {
                var document = new Document();
                document["id"] = tag;
                document["type"] = TagDocumentType;
                var indexAction = new IndexAction(IndexActionType.Delete, document);
                documents.Add(indexAction);
            }

            // Cleared only after every name has been copied into a document.
            deletedTagnames.Clear();
            return error;
        }

        /// <summary>
        /// Builds an insert action per tag from its metadata. If the metadata lookup fails but
        /// still returned some tags, those are indexed and true is returned; only a failure with no
        /// tags returns false.
        /// </summary>
        private bool GetInsertedTags(StringCollection tagNames, ref List<IndexAction> documents, out HistorianAccessError error)
        {
            Logger.LogCustom(loggerCookie, $"GetActiveTagnamesQueryValues Begin Tags Count={tagNames.Count} ");
            if (!this.metadataServerProxy.ConfirmSession(this.sessionId.ToString(), out error))
            {
                Logger.LogCustom(loggerCookie, $"No Valid Connection. Error:{error.ErrorDescription}");
                error = new HistorianAccessError(HistorianAccessError.ErrorTypeValue.Network, HistorianAccessError.ErrorValue.PublishedServerNotAvailable);
                return false;
            }

            List<HistorianTag> tagMetadatas = null;
            MetadataNamespace metadataNamespace = new MetadataNamespace
            {
                Account = string.Empty,
                Namespace = string.Empty,
                Password = string.Empty
            };

            if (!this.metadataServerProxy.GetActiveTagMetadataByTagnames(
                sessionId.ToString(),
                metadataNamespace, 
                tagNames,
                ref tagMetadatas, 
                ref error))
            {
                Logger.LogCustom(loggerCookie, $"GetTags GetActiveTagMetadataByTagnames Failed={error.ErrorDescription}");
                if (tagMetadatas == null || tagMetadatas.Count == 0)
                {
                    return false;
                }
            }

            Logger.LogCustom(loggerCookie, $"GetActiveTagnamesQueryValues tagMetadatas={tagMetadatas.Count}");
            foreach (HistorianTag tag in tagMetadatas)
            {
                var document = new Document();
                document["id"] = tag.TagName;
                document["type"] = TagDocumentType;
                document["tagname"] = tag.TagName;
                document["description"] = tag.TagDescription;
                document["engunit"] = tag.EngineeringUnit;
                document["tagtype"] = GetTagTypeFromTagDataType(tag);
                document["custom_tagname"] = SearchIndexClient.SubstringAnalyzer(tag.TagName);
                var indexAction = new IndexAction(IndexActionType.Insert, document);
                documents.Add(indexAction);
            }

            // Cleared after the tags have been copied into documents.
            if (tagMetadatas != null)
            {
                tagMetadatas.Clear();
            }

            return true;
        }

        /// <summary>
        /// Creates and confirms a session, then subscribes to change notifications with one retry;
        /// only when that succeeds does it subscribe to inserted and deleted tag changes, again
        /// with one retry.
        /// </summary>
        private void InitializeProxy(out HistorianAccessError error)
        {
            error = null;
            this.metadataServerProxy = new MetadataServerProxy(string.Empty, string.Empty, string.Empty, false);
            this.metadataServerProxy.CreateSession("TagIndexer", 0, ref this.sessionId, ref error);
            if (this.sessionId == null)
            {
                Logger.LogCustom(loggerCookie, "No Valid Connection");
                error = new HistorianAccessError(HistorianAccessError.ErrorTypeValue.Network, HistorianAccessError.ErrorValue.PublishedServerNotAvailable);
                return;
            }

            bool subscribeToRuntimeCacheChanges = false;
            if (!this.metadataServerProxy.ConfirmSession(this.sessionId.ToString(), out error))
            {
                Logger.LogCustom(loggerCookie, "No Valid Connection");
                error = new HistorianAccessError(HistorianAccessError.ErrorTypeValue.Network, HistorianAccessError.ErrorValue.PublishedServerNotAvailable);
                return;
            }

            if (!this.SubscribeToRuntimeCacheNotificationChanges(out error))
            {
                if (this.SubscribeToRuntimeCacheNotificationChanges(out error))
                {
                    subscribeToRuntimeCacheChanges = true;
                }
            }
            else
            {
                subscribeToRuntimeCacheChanges = true;
            }

            if (subscribeToRuntimeCacheChanges)
            {
                if (!this.SubscribeToRuntimeChanges(out error))
                {
                    this.SubscribeToRuntimeChanges(out error);
                }
            }

            // An error left after the retries closes the session.
            if (error != null && error.ErrorCode != HistorianAccessError.ErrorValue.Success)
            {
                this.metadataServerProxy.CloseSession(this.sessionId.ToString(), ref error);
            }
        }
    }
}
