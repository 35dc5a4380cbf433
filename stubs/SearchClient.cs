// Stand-in for the search client library of the search indexer host: the indexer interface the host
// calls, the document and query models, and the name analyzer.
namespace ArchestrA.Search.Client
{
    /// <summary>
    /// What the host asks the index to do with a document.
    /// </summary>
    public enum IndexActionType
    {
        /// <summary>Adds the document, or replaces the one with its id.</summary>
        Insert,

        /// <summary>Removes the document with its id.</summary>
        Delete,
    }

    /// <summary>
    /// A document and what to do with it.
    /// </summary>
    public class IndexAction
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IndexAction"/> class.
        /// </summary>
        /// <param name="actionType">What to do with the document.</param>
        /// <param name="document">The document.</param>
        public IndexAction(IndexActionType actionType, Models.Document document)
        {
            this.ActionType = actionType;
            this.Document = document;
        }

        /// <summary>Gets what to do with the document.</summary>
        public IndexActionType ActionType { get; }

        /// <summary>Gets the document.</summary>
        public Models.Document Document { get; }
    }
}

namespace ArchestrA.Search.Client.Models
{
    using System.Collections.Generic;
    using System.Net;

    /// <summary>
    /// A search document: its field values by field name.
    /// </summary>
    public class Document : Dictionary<string, object>
    {
    }

    /// <summary>
    /// What the host passes to a document query.
    /// </summary>
    public class DocumentQueryArgs
    {
        /// <summary>Gets or sets a value indicating whether every document is wanted again.</summary>
        public bool ReIndex { get; set; }

        /// <summary>Gets or sets the checkpoint that the last query returned.</summary>
        public object DocumentMarker { get; set; }
    }

    /// <summary>
    /// What a document query hands back to the host.
    /// </summary>
    public class DocumentQueryResult
    {
        /// <summary>Gets or sets the actions of this page.</summary>
        public List<IndexAction> Documents { get; set; }

        /// <summary>Gets or sets the checkpoint to pass to the next query.</summary>
        public string DocumentMarker { get; set; }

        /// <summary>Gets or sets why the query ended.</summary>
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// How the host's index took a page.
    /// </summary>
    public class DocumentIndexResponse
    {
        /// <summary>Gets or sets a value indicating whether the page was indexed.</summary>
        public bool Success { get; set; }

        /// <summary>Gets or sets the index's status code.</summary>
        public HttpStatusCode StatusCode { get; set; }
    }
}

namespace ArchestrA.Search.Client.Indexer
{
    using ArchestrA.Search.Client.Models;
    using System.Collections.Generic;

    /// <summary>
    /// The calls the search indexer host makes to a custom indexer.
    /// </summary>
    public interface IHistorianSearchIndexer
    {
        /// <summary>Returns the next page of actions from the query's checkpoint.</summary>
        bool QueryDocumentsToIndex(DocumentQueryArgs queryArgs, out DocumentQueryResult queryResult);

        /// <summary>Reports how the index took the last page.</summary>
        bool EndDocumentQuery(DocumentIndexResponse queryResponse);

        /// <summary>Returns the documents to delete from the index.</summary>
        bool GetDocumentsToDelete(out List<object> documents, out string strError);

        /// <summary>Returns a page of actions to index.</summary>
        bool GetDocumentsToIndex(int skipCount, int documentCount, out List<IndexAction> documents, out string strError);
    }
}

namespace ArchestrA.Search.Client.Util
{
    using System.Linq;

    /// <summary>
    /// Helpers of the search index client.
    /// </summary>
    public static class SearchIndexClient
    {
        /// <summary>
        /// Returns the lower-cased name's suffixes joined by spaces, so that a prefix search over
        /// those words matches any part of the name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>The suffixes, longest first.</returns>
        public static string SubstringAnalyzer(string name)
        {
            var lower = name.ToLowerInvariant();
            return string.Join(" ", Enumerable.Range(0, lower.Length).Select(i => lower.Substring(i)));
        }
    }
}
