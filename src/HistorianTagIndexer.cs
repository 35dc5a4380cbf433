namespace TagIndexer
{
   using ArchestrA;
   using ArchestrA.Diagnostics;
   using ArchestrA.Search.Client;
   using ArchestrA.Search.Client.Indexer;
   using ArchestrA.Search.Client.Models;
   using ArchestrA.Search.Client.Util;
   using System;
   using System.Collections.Generic;
   
   /// <summary>
   /// HistorianTagIndexer implements Search Indexer Client interface to support custom tag indexer. 
   /// </summary>
   public class HistorianTagIndexer : IHistorianSearchIndexer, IDisposable
   {
      /// <summary>
      /// The cookie of the "TagIndexer" log flag, shared by every instance; each constructor
      /// registers it before handing it to the new connector.
      /// </summary>
      private static int loggerCookie;
      private bool disposed;
      private MDSConnector mdsConnector;
      private int skipCount;

      /// <summary>
      /// Initializes a new instance of the <see cref="HistorianTagIndexer"/> class.
      /// </summary>
      public HistorianTagIndexer()
      {
         HistorianTagIndexer.loggerCookie = Logger.LogRegisterCustomFlag("TagIndexer");
         this.mdsConnector = new MDSConnector(HistorianTagIndexer.loggerCookie);
      }

      /// <summary>
      /// EndDocumentQuery is called after successfully processing a query page.
      /// </summary>
      /// <param name="queryResponse">The document query response.</param>
      /// <returns><c>true</c>if the operation is successful; else <c>false</c>.</returns>
      public bool EndDocumentQuery(DocumentIndexResponse queryResponse)
      {
         // Flags are reset only when the host reports success with a status below 300. Otherwise
         // the pending insert and delete flags stay set for the next round.
         if (queryResponse.Success && ((int)queryResponse.StatusCode) < 300)
         {
            this.mdsConnector.EndDocumentQuery();
         }
         
         // Always reports success to the host, even when the response was not accepted.
         return true;
      }

      /// <summary>
      /// GetDocumentsToDelete should check for any stale documents to be deleted from the search index store. 
      /// This should typically be all the documents that belong to the deleted tags.
      /// </summary>
      /// <param name="documents">The documents to be deleted from the search index.</param>
      /// <param name="strError">The error string that is set if the operation fails.</param>
      /// <returns>
      ///   <c>true</c>if the operation is successful; else <c>false</c>.
      /// </returns>
      public bool GetDocumentsToDelete(out List<object> documents, out string strError)
      {
         HistorianAccessError error;
         // A null list means the active tag lookup failed. An empty list means there is nothing to
         // delete.
         documents = mdsConnector.GetTagsToDelete(out error);
         if (documents == null)
         {
            strError = error.ErrorDescription;
            return false;
         }

         strError = string.Empty;
         return true;
      }

      /// <summary>
      /// GetDocumentsToIndex should be implemented by the derived custom indexer to fetch a list of documents to be indexed.
      /// This API will be continuously invoked by the host unless an empty list of documents is returned or failure is reported.
      /// </summary>
      /// <param name="skipCount">The number of documents to be skipped while fetching for document-query.</param>
      /// <param name="documentCount">The maximum number of documents needed to be returned.</param>
      /// <param name="documents">The list of actions to be indexed.</param>
      /// <param name="strError">The error string that is set if the operation fails.</param>
      /// <returns>
      ///   <c>true</c>if the operation is successful; else <c>false</c>.
      /// </returns>
      public bool GetDocumentsToIndex(int skipCount, int documentCount, out List<IndexAction> documents, out string strError)
      {
         HistorianAccessError error;
         // If the connector reports the server unavailable, it is retried once. Any other failure
         // falls through with documents possibly null.
         if (!this.mdsConnector.GetDocumentsToIndex(ref skipCount, documentCount, out documents, out error))
         {
            if (error.ErrorCode == HistorianAccessError.ErrorValue.PublishedServerNotAvailable)
            {
               if (!this.mdsConnector.GetDocumentsToIndex(ref skipCount, documentCount, out documents, out error))
               {
                  strError = error.ErrorDescription;
                  return false;
               }
            }
         }

         // An empty page is reported as a failure, which the host treats as the end of the
         // document query.
         if (documents.Count == 0)
         {
            strError = " No More Data";
            return false;
         }

         // Keeps the advanced skip position so the next QueryDocumentsToIndex call continues this
         // query instead of starting a new one.
         this.skipCount = skipCount;
         strError = string.Empty;
         return true;
      }

      /// <summary>
      /// QueryDocumentsToIndex should be implemented by the derived custom indexer to fetch a list of documents to be indexed.
      /// This API will be continuously invoked by the host unless an empty list of documents is returned or failure is reported.
      /// </summary>
      /// <param name="queryArgs">The document query arguments.</param>
      /// <param name="queryResult">The document query result.</param>
      /// <returns><c>true</c>if the operation is successful; else <c>false</c>.</returns>
      public bool QueryDocumentsToIndex(DocumentQueryArgs queryArgs, out DocumentQueryResult queryResult)
      {
         queryResult = new DocumentQueryResult();
         Logger.LogCustom(loggerCookie, "QueryDocumentsToIndex Begin ");
         string error;
         TagDocumentMarker documentMarker;
         // A reindex ignores the stored checkpoint and starts from zero versions, so every active
         // tag is fetched again.
         if (queryArgs.ReIndex)
         {
            documentMarker = new TagDocumentMarker();                
         }
         else
         {
            var markerJson = Convert.ToString(queryArgs.DocumentMarker);
            if (!string.IsNullOrEmpty(markerJson))
            {
               Logger.LogCustom(loggerCookie, $"QueryDocumentsToIndex DeSerialize DocumentMarker Marker {markerJson}");
               try
               {
                  documentMarker = Newtonsoft.Json.JsonConvert.DeserializeObject<TagDocumentMarker>(markerJson);
               }
               catch(Exception e)
               {
                  Logger.LogCustom(loggerCookie, $"QueryDocumentsToIndex DeSerialize DocumentMarker Exception {e.Message}");
                  documentMarker = new TagDocumentMarker();
               }
            }
            else
            {
               documentMarker = new TagDocumentMarker();
            }
         }

         Logger.LogStartStop($"QueryDocumentsToIndex Begin this.skipCount = {this.skipCount}, transactionVersion {documentMarker.InsertedTransactionVersion}");
         // A skip count of zero marks the first page of a query, so a fresh snapshot is taken only
         // then.
         if (this.skipCount == 0)
         {
            if (!this.StartDocumentQuery(documentMarker, out error))
            {
               // Reset so the next call retries the start rather than paging an uninitialised
               // query.
               this.skipCount = 0;
               return false;
            }
         }

         List<IndexAction> documents;
         // Fixed page size handed to the connector per call.
         int documentCount = 5000;
         if (this.GetDocumentsToIndex(this.skipCount, documentCount, out documents, out error))
         {
            queryResult.Documents = documents;
            // The checkpoint returned with each page is the serialized marker as the connector has
            // advanced it so far.
            queryResult.DocumentMarker = this.mdsConnector.GetUpdatedCheckSum();
            Logger.LogCustom(loggerCookie, $"QueryDocumentsToIndex GetDocumentsToIndex returned documents count {documents.Count} this.skipCount = {this.skipCount}, Marker {queryResult.DocumentMarker}");
            return true;
         }

         // Any failure, including the normal empty page at the end, ends the query so the next
         // call starts over.
         this.skipCount = 0;
         queryResult.Documents = documents;
         queryResult.ErrorMessage = error;
         Logger.LogCustom(loggerCookie, $"QueryDocumentsToIndex GetDocumentsToIndex failed with error:'{error}' returned documents count {documents.Count} this.skipCount = {this.skipCount}, Marker {queryResult.DocumentMarker}");
         return false;
      }

      /// <summary>
      /// StartDocumentQuery should be implemented by the derived custom indexer to initialize the references of the active tags.
      /// This API will be invoked by the host before the document-query call sequence begins and will not be not be invoked anytime during 
      /// the document-query.
      /// </summary>
      /// <param name="documentMarker">Represent the last checkpoint to return document changes from</param>
      /// <param name="strError">The error string that is set if the operation fails.</param>
      /// <returns>
      ///   <c>true</c>if the operation is successful; else <c>false</c>.
      /// </returns>
      public bool StartDocumentQuery(TagDocumentMarker documentMarker, out string strError)
      {
         strError = string.Empty;
         HistorianAccessError error;
         // Only an unavailable server triggers a reconnect, with a new connector and one more
         // attempt. Other errors are reported as a failure.
         if (!this.mdsConnector.StartDocumentQuery(documentMarker, out error))
         {
            if (error.ErrorCode == HistorianAccessError.ErrorValue.PublishedServerNotAvailable)
            {
               this.mdsConnector.Dispose();
               this.mdsConnector = new MDSConnector(loggerCookie);
               if (!this.mdsConnector.StartDocumentQuery(documentMarker, out error))
               {
                  strError = error.ErrorDescription;
                  return false;
               }
            }
            else
            {
               strError = error.ErrorDescription;
               return false;
            }
         }

         strError = string.Empty;
         return true;
      }

      /// <summary>
      /// Performs tasks associated with freeing, releasing, or resetting unmanaged resources.
      /// </summary>
      public void Dispose()
      {
         this.Dispose(true);
      }

      /// <summary>
      /// Performs tasks associated with freeing, releasing, or resetting unmanaged resources.
      /// </summary>
      /// <param name="disposing">
      /// If disposing equals true, the method has been called directly or indirectly by a user's
      /// code. Managed and unmanaged resources can be disposed.
      /// If disposing equals false, the method has been called by the
      /// runtime from inside the finalizer and you should not reference other
      /// objects. Only unmanaged resources can be disposed.
      /// </param>
      protected virtual void Dispose(bool disposing)
      {
         // Check to see if Dispose has already been called.
         if (!this.disposed)
         {
            // If disposing equals true, dispose all managed
            // and unmanaged resources.
            if (disposing)
            {
               // Dispose managed resources.
               this.mdsConnector.Dispose();
               // Logged at error level so that the unsubscribe is always visible in the log.
               Logger.LogError("Unsubscribing to this.mdsConnector");
            }

            // Note disposing has been done.
            this.disposed = true;
         }
      }
   }
}
