// Stand-in for the tag metadata server and its client proxy: one small in-process server, shared by
// every proxy, that keeps the tag configuration and numbers each tag insert and delete.
namespace ArchestrA
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// The server's input side: brings it to the tag set of a CSV file. Every member is safe to call
    /// from any thread.
    /// </summary>
    public static class MetadataServer
    {
        /// <summary>Guards every field below.</summary>
        internal static readonly object Sync = new object();

        /// <summary>The active tags by name.</summary>
        internal static readonly Dictionary<string, HistorianTag> Tags = new Dictionary<string, HistorianTag>();

        /// <summary>The version that inserted each active tag.</summary>
        internal static readonly Dictionary<string, ulong> Inserted = new Dictionary<string, ulong>();

        /// <summary>The version that deleted each name that is not active again.</summary>
        internal static readonly Dictionary<string, ulong> Deleted = new Dictionary<string, ulong>();

        /// <summary>The open sessions, with the proxy that opened each.</summary>
        internal static readonly Dictionary<string, MetadataServerProxy> Sessions = new Dictionary<string, MetadataServerProxy>();

        /// <summary>Each proxy's subscriptions, and whether that change happened since it last asked.</summary>
        internal static readonly Dictionary<(MetadataServerProxy Proxy, string Change), bool> Subscriptions = new Dictionary<(MetadataServerProxy Proxy, string Change), bool>();

        /// <summary>The current transaction version.</summary>
        internal static ulong Version;

        private const string Header = "name,description,engunit,datatype,summary";

        /// <summary>
        /// Gets or sets a value indicating whether sessions can be created and confirmed.
        /// </summary>
        public static bool Available { get; set; } = true;

        /// <summary>
        /// Brings the server to the tag set of a CSV file: inserts each tag that is new or whose fields
        /// differ, in file order, then deletes each active tag that the file lacks.
        /// </summary>
        /// <param name="path">The file: a header line, then name,description,engunit,datatype,summary.</param>
        public static void Load(string path)
        {
            var lines = File.ReadAllLines(path);
            if (lines.Length == 0 || lines[0].Trim() != MetadataServer.Header)
            {
                throw new FormatException($"{path}, line 1: the header must be {MetadataServer.Header}");
            }

            var tags = new List<HistorianTag>();
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Trim().Length == 0)
                {
                    continue;
                }

                var fields = lines[i].Split(',');
                if (fields.Length != 5 || fields[0].Length == 0 || !Enum.TryParse(fields[3], out HistorianDataType type) || !new[] { string.Empty, "AnalogSummary", "StateSummary" }.Contains(fields[4]))
                {
                    throw new FormatException($"{path}, line {i + 1}: not a tag of the form {MetadataServer.Header}");
                }

                tags.Add(new HistorianTag { TagName = fields[0], TagDescription = fields[1], EngineeringUnit = fields[2], TagDataType = type, AnalogSummaryTag = fields[4] == "AnalogSummary", StateSummaryTag = fields[4] == "StateSummary" });
            }

            lock (MetadataServer.Sync)
            {
                foreach (var tag in tags)
                {
                    if (!MetadataServer.Tags.TryGetValue(tag.TagName, out var old) || MetadataServer.Describe(old) != MetadataServer.Describe(tag))
                    {
                        MetadataServer.Commit(tag.TagName, MetadataServer.Inserted, MetadataServer.Deleted, "TagsInserted");
                        MetadataServer.Tags[tag.TagName] = tag;
                    }
                }

                foreach (var name in MetadataServer.Inserted.OrderBy(p => p.Value).Select(p => p.Key).Except(tags.Select(t => t.TagName)).ToList())
                {
                    MetadataServer.Commit(name, MetadataServer.Deleted, MetadataServer.Inserted, "TagsDeleted");
                    MetadataServer.Tags.Remove(name);
                }
            }
        }

        /// <summary>
        /// Empties the server, sessions and subscriptions included, as a restart would.
        /// </summary>
        public static void Reset()
        {
            lock (MetadataServer.Sync)
            {
                MetadataServer.Tags.Clear();
                MetadataServer.Inserted.Clear();
                MetadataServer.Deleted.Clear();
                MetadataServer.Sessions.Clear();
                MetadataServer.Subscriptions.Clear();
                MetadataServer.Version = 0;
                MetadataServer.Available = true;
            }
        }

        /// <summary>
        /// Returns an FNV-1a 64 hash of the active tags and their fields, sorted by name, so that it is
        /// the same in every process for the same tag set.
        /// </summary>
        internal static ulong Hash()
        {
            ulong hash = 14695981039346656037;
            var text = string.Concat(MetadataServer.Tags.Values.Select(MetadataServer.Describe).OrderBy(d => d, StringComparer.Ordinal));
            foreach (var b in Encoding.UTF8.GetBytes(text))
            {
                hash = (hash ^ b) * 1099511628211;
            }

            return hash;
        }

        private static string Describe(HistorianTag tag)
        {
            return $"{tag.TagName}\n{tag.TagDescription}\n{tag.EngineeringUnit}\n{tag.TagDataType}\n{tag.AnalogSummaryTag}\n{tag.StateSummaryTag}\n";
        }

        /// <summary>
        /// One transaction: moves the name from one version table to the other at the next version,
        /// and marks the change for its subscribers.
        /// </summary>
        private static void Commit(string name, Dictionary<string, ulong> into, Dictionary<string, ulong> from, string change)
        {
            MetadataServer.Version++;
            from.Remove(name);
            into[name] = MetadataServer.Version;
            foreach (var key in MetadataServer.Subscriptions.Keys.Where(k => k.Change == change).ToList())
            {
                MetadataServer.Subscriptions[key] = true;
            }
        }
    }

    /// <summary>
    /// A client's connection to the tag metadata server. Each call that takes a session fails with
    /// PublishedServerNotAvailable when the session can't be confirmed; on success the error is null.
    /// </summary>
    public class MetadataServerProxy
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataServerProxy"/> class.
        /// </summary>
        /// <param name="server">The server's name; the in-process server needs none.</param>
        /// <param name="user">The user.</param>
        /// <param name="password">The password.</param>
        /// <param name="flag">Unused here.</param>
        public MetadataServerProxy(string server, string user, string password, bool flag)
        {
        }

        /// <summary>Opens a session while the server is available; else leaves the id null.</summary>
        public bool CreateSession(string clientName, int timeout, ref ValueType sessionId, ref HistorianAccessError error)
        {
            lock (MetadataServer.Sync)
            {
                if (!MetadataServer.Available)
                {
                    sessionId = null;
                    return MetadataServerProxy.Fail(out error);
                }

                var id = Guid.NewGuid();
                MetadataServer.Sessions[id.ToString()] = this;
                sessionId = id;
                return true;
            }
        }

        /// <summary>Returns whether the server is available and the session open.</summary>
        public bool ConfirmSession(string sessionId, out HistorianAccessError error)
        {
            lock (MetadataServer.Sync)
            {
                error = null;
                return (MetadataServer.Available && MetadataServer.Sessions.ContainsKey(sessionId)) || MetadataServerProxy.Fail(out error);
            }
        }

        /// <summary>Closes the session.</summary>
        public bool CloseSession(string sessionId, ref HistorianAccessError error)
        {
            lock (MetadataServer.Sync)
            {
                return MetadataServer.Sessions.Remove(sessionId);
            }
        }

        /// <summary>Closes this proxy's sessions and drops its subscriptions.</summary>
        public void DestroyImpl()
        {
            lock (MetadataServer.Sync)
            {
                foreach (var id in MetadataServer.Sessions.Where(p => p.Value == this).Select(p => p.Key).ToList())
                {
                    MetadataServer.Sessions.Remove(id);
                }

                foreach (var key in MetadataServer.Subscriptions.Keys.Where(k => k.Proxy == this).ToList())
                {
                    MetadataServer.Subscriptions.Remove(key);
                }
            }
        }

        /// <summary>Subscribes to cache change notification while the server is available.</summary>
        public bool SubscribetoRuntimeCacheChangeNotification(out HistorianAccessError error)
        {
            error = null;
            return MetadataServer.Available || MetadataServerProxy.Fail(out error);
        }

        /// <summary>Drops the cache change notification while the server is available.</summary>
        public bool UnSubscribetoRuntimeCacheChangeNotification(out HistorianAccessError error)
        {
            error = null;
            return MetadataServer.Available || MetadataServerProxy.Fail(out error);
        }

        /// <summary>Subscribes to a change: "TagsInserted" or "TagsDeleted".</summary>
        public bool SubscribeToRuntimeCacheChanges(string sessionId, string account, string nameSpace, string password, string changeName, out HistorianAccessError error)
        {
            lock (MetadataServer.Sync)
            {
                if (!this.ConfirmSession(sessionId, out error))
                {
                    return false;
                }

                MetadataServer.Subscriptions[(this, changeName)] = false;
                return true;
            }
        }

        /// <summary>Drops the subscription to a change.</summary>
        public bool UnSubscribeToRuntimeCacheChanges(string sessionId, string account, string nameSpace, string password, string changeName, ref HistorianAccessError error)
        {
            lock (MetadataServer.Sync)
            {
                return this.ConfirmSession(sessionId, out error) && MetadataServer.Subscriptions.Remove((this, changeName));
            }
        }

        /// <summary>Returns whether a tag was inserted since this proxy subscribed or last asked.</summary>
        public bool IsTagInserted()
        {
            return this.Changed("TagsInserted");
        }

        /// <summary>Returns whether a tag was deleted since this proxy subscribed or last asked.</summary>
        public bool IsTagDeleted()
        {
            return this.Changed("TagsDeleted");
        }

        /// <summary>Returns the current transaction version.</summary>
        public bool GetActiveTransactionNumber(string sessionId, string account, string nameSpace, string password, ref ulong version, ref HistorianAccessError error)
        {
            lock (MetadataServer.Sync)
            {
                if (!this.ConfirmSession(sessionId, out error))
                {
                    return false;
                }

                version = MetadataServer.Version;
                return true;
            }
        }

        /// <summary>Returns a hash of the active tags and their fields.</summary>
        public bool GetRuntimeCacheHash(string sessionId, string account, string nameSpace, string password, ref ulong hash, ref HistorianAccessError error)
        {
            lock (MetadataServer.Sync)
            {
                if (!this.ConfirmSession(sessionId, out error))
                {
                    return false;
                }

                hash = MetadataServer.Hash();
                return true;
            }
        }

        /// <summary>Returns the names of the active tags inserted at fromVersion or later, and the current version.</summary>
        public bool GetActiveTagnamesInserted(string sessionId, string account, string nameSpace, string password, ulong fromVersion, ref ulong toVersion, ref StringCollection names, ref HistorianAccessError error)
        {
            return this.GetNames(sessionId, MetadataServer.Inserted, fromVersion, ref toVersion, ref names, ref error);
        }

        /// <summary>Returns the names deleted at fromVersion or later that are not active again, and the current version.</summary>
        public bool GetActiveTagnamesDeleted(string sessionId, string account, string nameSpace, string password, ulong fromVersion, ref ulong toVersion, ref StringCollection names, ref HistorianAccessError error)
        {
            return this.GetNames(sessionId, MetadataServer.Deleted, fromVersion, ref toVersion, ref names, ref error);
        }

        /// <summary>Returns the active tags of those names, in the order given; unknown names are skipped.</summary>
        public bool GetActiveTagMetadataByTagnames(string sessionId, MetadataNamespace metadataNamespace, StringCollection names, ref List<HistorianTag> tags, ref HistorianAccessError error)
        {
            lock (MetadataServer.Sync)
            {
                if (!this.ConfirmSession(sessionId, out error))
                {
                    return false;
                }

                tags = names.Cast<string>().Where(MetadataServer.Tags.ContainsKey).Select(n => MetadataServer.Tags[n]).ToList();
                return true;
            }
        }

        private static bool Fail(out HistorianAccessError error)
        {
            error = new HistorianAccessError(HistorianAccessError.ErrorTypeValue.Network, HistorianAccessError.ErrorValue.PublishedServerNotAvailable);
            return false;
        }

        /// <summary>
        /// Returns the names of a version table at fromVersion or later, in version order, and the
        /// current version.
        /// </summary>
        private bool GetNames(string sessionId, Dictionary<string, ulong> versions, ulong fromVersion, ref ulong toVersion, ref StringCollection names, ref HistorianAccessError error)
        {
            lock (MetadataServer.Sync)
            {
                if (!this.ConfirmSession(sessionId, out error))
                {
                    return false;
                }

                names = new StringCollection();
                names.AddRange(versions.Where(p => p.Value >= fromVersion).OrderBy(p => p.Value).Select(p => p.Key).ToArray());
                toVersion = MetadataServer.Version;
                return true;
            }
        }

        private bool Changed(string change)
        {
            lock (MetadataServer.Sync)
            {
                if (!MetadataServer.Subscriptions.TryGetValue((this, change), out bool changed))
                {
                    return false;
                }

                MetadataServer.Subscriptions[(this, change)] = false;
                return changed;
            }
        }
    }
}
