namespace TagIndexer.Example
{
    using ArchestrA;
    using ArchestrA.Search.Client;
    using ArchestrA.Search.Client.Models;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Net;

    /// <summary>
    /// Does the search indexer host's part: for each tag file, one round of document queries
    /// against the metadata server loaded from that file; then the documents to delete.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs one round for each FILE, in turn.
        /// </summary>
        /// <param name="args">[--reindex] FILE [[--reindex] FILE ...].</param>
        /// <returns>0 when every round ran, 1 for a malformed file, 2 for no FILE.</returns>
        public static int Main(string[] args)
        {
            var rounds = new List<(bool ReIndex, string File)>();
            for (int i = 0; i < args.Length; i++)
            {
                bool reIndex = args[i] == "--reindex" && i + 1 < args.Length;
                rounds.Add((reIndex, args[reIndex ? ++i : i]));
            }

            if (rounds.Count == 0)
            {
                Console.WriteLine("usage: dotnet run --project example -- [--reindex] FILE [[--reindex] FILE ...]");
                return 2;
            }

            var indexer = new HistorianTagIndexer();
            string marker = null;
            foreach (var round in rounds)
            {
                try
                {
                    MetadataServer.Load(round.File);
                }
                catch (FormatException e)
                {
                    Console.WriteLine(e.Message);
                    return 1;
                }

                Console.WriteLine($"Round {round.File}{(round.ReIndex ? " (reindex)" : string.Empty)}");
                DocumentQueryResult result;
                while (indexer.QueryDocumentsToIndex(new DocumentQueryArgs { ReIndex = round.ReIndex, DocumentMarker = marker }, out result))
                {
                    foreach (var action in result.Documents)
                    {
                        Console.WriteLine($"{action.ActionType} {JsonConvert.SerializeObject(action.Document)}");
                    }

                    marker = result.DocumentMarker;
                    Console.WriteLine($"Marker {result.DocumentMarker}");
                }

                Console.WriteLine($"End:{result.ErrorMessage}");
                indexer.EndDocumentQuery(new DocumentIndexResponse { Success = true, StatusCode = HttpStatusCode.OK });
            }

            if (indexer.GetDocumentsToDelete(out var documents, out var error))
            {
                Console.WriteLine($"Documents to delete: {documents.Count}");
                foreach (IndexAction action in documents)
                {
                    Console.WriteLine($"  {action.Document["id"]}");
                }
            }
            else
            {
                Console.WriteLine($"Documents to delete: {error}");
            }

            indexer.Dispose();
            return 0;
        }
    }
}
