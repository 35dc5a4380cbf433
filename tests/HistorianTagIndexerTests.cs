[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TagIndexer.Tests
{
    using ArchestrA;
    using ArchestrA.Search.Client;
    using ArchestrA.Search.Client.Models;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using Xunit;

    /// <summary>
    /// Drives HistorianTagIndexer as the search indexer host does, one test a job.
    /// </summary>
    public class HistorianTagIndexerTests
    {
        private static readonly DocumentIndexResponse Indexed = new DocumentIndexResponse { Success = true, StatusCode = HttpStatusCode.OK };

        /// <summary>
        /// Initializes a new instance of the <see cref="HistorianTagIndexerTests"/> class on an empty server.
        /// </summary>
        public HistorianTagIndexerTests()
        {
            MetadataServer.Reset();
        }

        /// <summary>With no marker, or a malformed one, every tag is inserted with its fields and kind.</summary>
        [Fact]
        public void IndexesEveryTagWithNoMarker()
        {
            Load("D,Pump,,Digital,", "A,Level,m,Int4,", "S,Batch,,WString,", "E,Trip,,Event,", "AS,Sum,m,Structure,AnalogSummary", "SS,State,,Structure,StateSummary");
            var indexer = new HistorianTagIndexer();
            Assert.True(Query(indexer, out var result, "not json"));
            Assert.All(result.Documents, a => Assert.Equal(IndexActionType.Insert, a.ActionType));
            Assert.Equal(new object[] { "Discrete", "Analog", "String", "Event", "AnalogSummary", "StateSummary" }, result.Documents.Select(a => a.Document["tagtype"]));
            var document = result.Documents[1].Document;
            Assert.Equal(new object[] { "A", "Tag", "A", "Level", "m", "Analog", "a" }, new[] { "id", "type", "tagname", "description", "engunit", "tagtype", "custom_tagname" }.Select(f => document[f]));
            var marker = JsonConvert.DeserializeObject<TagDocumentMarker>(result.DocumentMarker);
            Assert.Equal((7UL, 7UL), (marker.InsertedTransactionVersion, marker.DeletedTransactionVersion));
            Assert.False(Query(indexer, out result, result.DocumentMarker));
            Assert.Equal(" No More Data", result.ErrorMessage);
        }

        /// <summary>A round from the marker gives nothing when nothing changed, else deletes ahead of the inserts.</summary>
        [Fact]
        public void ResumesFromTheMarker()
        {
            var indexer = new HistorianTagIndexer();
            Load("A,a,,Float,", "B,b,,Float,", "C,c,,Float,");
            var marker = Round(indexer).Marker;
            var unchanged = Round(indexer, marker);
            Assert.Empty(unchanged.Actions);
            Assert.Equal(" No More Data", unchanged.Error);
            Load("A,a,,Float,", "C,changed,,Float,", "D,d,,Float,");
            var changed = Round(indexer, marker).Actions.Select(a => $"{a.ActionType} {a.Document["id"]}");
            Assert.Equal(new[] { "Delete B", "Insert C", "Insert D" }, changed);
        }

        /// <summary>A reindex gives every active tag again, though the marker is up to date.</summary>
        [Fact]
        public void ReindexesOnRequest()
        {
            var indexer = new HistorianTagIndexer();
            Load("A,a,,Float,", "B,b,,Float,");
            var marker = Round(indexer).Marker;
            Assert.Equal(new object[] { "A", "B" }, Round(indexer, marker, true).Actions.Select(a => a.Document["id"]));
        }

        /// <summary>A large tag set comes in pages of at most 5000, then the query ends.</summary>
        [Fact]
        public void PagesALargeTagSet()
        {
            Load(Enumerable.Range(0, 12000).Select(i => $"T{i},t,,Double,").ToArray());
            var indexer = new HistorianTagIndexer();
            var pages = new List<int>();
            while (Query(indexer, out var result))
            {
                pages.Add(result.Documents.Count);
            }

            Assert.Equal(new[] { 5000, 5000, 2000 }, pages);
        }

        /// <summary>A marker whose versions match but whose cache hash doesn't brings a full reindex.</summary>
        [Fact]
        public void CatchesDrift()
        {
            var indexer = new HistorianTagIndexer();
            Load("A,a,,Float,", "B,b,,Float,");
            var marker = Round(indexer).Marker;
            MetadataServer.Reset();
            Load("X,x,,Float,", "Y,y,,Float,");
            Assert.Equal(new object[] { "X", "Y" }, Round(indexer, marker).Actions.Select(a => a.Document["id"]));
        }

        /// <summary>Only a success with a status under 300 ends the query; a failed response leaves the next page coming.</summary>
        [Fact]
        public void AcknowledgesTheIndexedPages()
        {
            Load(Enumerable.Range(0, 12000).Select(i => $"T{i},t,,Double,").ToArray());
            var indexer = new HistorianTagIndexer();
            Assert.True(Query(indexer, out _));
            indexer.EndDocumentQuery(new DocumentIndexResponse { Success = false, StatusCode = HttpStatusCode.OK });
            Assert.True(Query(indexer, out _));
            indexer.EndDocumentQuery(new DocumentIndexResponse { Success = true, StatusCode = HttpStatusCode.InternalServerError });
            Assert.True(Query(indexer, out _));
            Assert.False(Query(indexer, out _));
            Assert.True(Query(indexer, out _, reIndex: true));
            indexer.EndDocumentQuery(Indexed);
            Assert.False(Query(indexer, out var result));
            Assert.Equal(" No More Data", result.ErrorMessage);
        }

        /// <summary>After a query every active tag is listed for deletion; while the server is down, its error.</summary>
        [Fact]
        public void ListsDocumentsToDelete()
        {
            Load("A,a,,Float,", "B,b,,Float,");
            var indexer = new HistorianTagIndexer();
            Round(indexer);
            Assert.True(indexer.GetDocumentsToDelete(out var documents, out _));
            Assert.Equal(new[] { "Delete A", "Delete B" }, documents.Cast<IndexAction>().Select(a => $"{a.ActionType} {a.Document["id"]}"));
            MetadataServer.Available = false;
            Assert.False(indexer.GetDocumentsToDelete(out _, out var error));
            Assert.False(Query(indexer, out _));
            Assert.False(indexer.GetDocumentsToDelete(out _, out error));
            Assert.Equal(new HistorianAccessError(HistorianAccessError.ErrorTypeValue.Network, HistorianAccessError.ErrorValue.PublishedServerNotAvailable).ErrorDescription, error);
        }

        /// <summary>While the server is down a query fails; once it is back the next query reconnects.</summary>
        [Fact]
        public void ReconnectsToTheServer()
        {
            Load("A,a,,Float,");
            var indexer = new HistorianTagIndexer();
            MetadataServer.Available = false;
            Assert.False(Query(indexer, out _));
            MetadataServer.Available = true;
            Assert.True(Query(indexer, out var result));
            Assert.Equal("A", result.Documents.Single().Document["id"]);
        }

        /// <summary>The indexer's and the connector's lines, up to the unsubscribe on Dispose, go out under the TagIndexer flag.</summary>
        [Fact]
        public void LogsUnderTheTagIndexerFlag()
        {
            var log = new StringWriter();
            var standardError = Console.Error;
            Console.SetError(log);
            try
            {
                Load("A,a,,Float,", "B,b,,Float,");
                var indexer = new HistorianTagIndexer();
                Round(indexer);
                indexer.Dispose();
            }
            finally
            {
                Console.SetError(standardError);
            }

            Assert.Contains("TagIndexer: QueryDocumentsToIndex Begin", log.ToString());
            Assert.Contains("TagIndexer: Begin StartDocumentQuery All tags Count = 2", log.ToString());
            Assert.Contains("TagIndexer: UnSubscribeToRuntimeChanges", log.ToString());
        }

        private static void Load(params string[] tags)
        {
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, tags.Prepend("name,description,engunit,datatype,summary"));
            MetadataServer.Load(path);
            File.Delete(path);
        }

        private static bool Query(HistorianTagIndexer indexer, out DocumentQueryResult result, string marker = null, bool reIndex = false)
        {
            return indexer.QueryDocumentsToIndex(new DocumentQueryArgs { DocumentMarker = marker, ReIndex = reIndex }, out result);
        }

        /// <summary>One round as the host runs it: queries until the end, then acknowledges.</summary>
        private static (List<IndexAction> Actions, string Marker, string Error) Round(HistorianTagIndexer indexer, string marker = null, bool reIndex = false)
        {
            var actions = new List<IndexAction>();
            DocumentQueryResult result;
            while (Query(indexer, out result, marker, reIndex))
            {
                actions.AddRange(result.Documents);
                marker = result.DocumentMarker;
            }

            indexer.EndDocumentQuery(HistorianTagIndexerTests.Indexed);
            return (actions, marker, result.ErrorMessage);
        }
    }
}
