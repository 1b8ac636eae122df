// Stand-in for Microsoft.TeamFoundationServer.ExtendedClient (Microsoft.TeamFoundation.VersionControl.Client):
// the TFVC server with its history, labels and items.
using Microsoft.TeamFoundation.SourceControl.WebApi;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public class VersionControlServer
    {
        private readonly StandIn.Collection collection;
        private Dictionary<string, TfvcItem> itemsByPath;

        internal VersionControlServer(StandIn.Collection collection)
        {
            this.collection = collection;
        }

        /// <summary>
        /// The changesets that touched path (as far as recursion reaches), between versionFrom and
        /// versionTo when they name changesets, at most maxCount of them, in the order asked for.
        /// </summary>
        public IEnumerable QueryHistory(string path, VersionSpec version, int deletionId, RecursionType recursion, string user,
            VersionSpec versionFrom, VersionSpec versionTo, int maxCount, bool includeChanges, bool slotMode,
            bool includeDownloadInfo, bool sortAscending)
        {
            // The version, deletionId, user, slotMode and includeDownloadInfo arguments are
            // ignored here; the real server returns only that user's changesets when user is not
            // null.
            var changesets = collection.ChangesetsUnder(path)
                .Where(c => c.Paths.Any(p => Reaches(p, path, recursion)))
                .Where(c => !(versionFrom is ChangesetVersionSpec first) || c.Id >= first.ChangesetId)
                .Where(c => !(versionTo is ChangesetVersionSpec last) || c.Id <= last.ChangesetId);
            if (!sortAscending)
            {
                changesets = changesets.Reverse();
            }
            // Each change's item is looked up by path in the current item list, not at the
            // changeset's version, so a removed path comes back with ItemType.Any and length 0.
            return changesets.Take(maxCount)
                .Select(c => new Changeset(c.Id, includeChanges ? c.Paths.Select(p => new Change(ItemAt(p))).ToArray() : new Change[0]))
                .ToList();
        }

        public VersionControlLabel[] QueryLabels(string labelName, string labelScope, string owner, bool includeItems)
        {
            // The owner and includeItems arguments are ignored, so every label in the scope comes
            // back with no items; the real server filters by owner when one is given.
            return collection.LabelsIn(labelScope)
                .Where(l => labelName == null || string.Equals(l.Name, labelName, StringComparison.OrdinalIgnoreCase))
                .Select(l => new VersionControlLabel(l.Name, l.Scope))
                .ToArray();
        }

        /// <summary>The item at path and, as far as recursion reaches, the items below it.</summary>
        public ItemSet GetItems(string path, VersionSpec version, RecursionType recursion, DeletedState deletedState, ItemType itemType)
        {
            // The version and deletedState arguments are ignored; items come from one current list
            // rather than from the given version.
            Item[] items = collection.TfvcItemsUnder(path)
                .Where(i => Reaches(i.Path, path, recursion))
                .Select(i => new Item(i.Path, i.IsFolder ? ItemType.Folder : ItemType.File, i.Size))
                .Where(i => itemType == ItemType.Any || i.ItemType == itemType)
                .OrderBy(i => i.ServerItem, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            return new ItemSet(items);
        }

        private Item ItemAt(string path)
        {
            if (itemsByPath == null)
            {
                itemsByPath = collection.TfvcItems.GroupBy(i => i.Path, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            }
            if (!itemsByPath.TryGetValue(path, out TfvcItem item))
            {
                // A path that no longer holds an item: its kind and size are unknown.
                return new Item(path, ItemType.Any, 0);
            }
            return new Item(item.Path, item.IsFolder ? ItemType.Folder : ItemType.File, item.Size);
        }

        /// <summary>True when itemPath lies at or below path (which it is known to do) within the recursion.</summary>
        private static bool Reaches(string itemPath, string path, RecursionType recursion)
        {
            string item = itemPath.TrimEnd('/'), scope = path.TrimEnd('/');
            if (!StandIn.Collection.IsUnder(item, scope))
            {
                return false;
            }
            switch (recursion)
            {
                case RecursionType.None:
                    return string.Equals(item, scope, StringComparison.OrdinalIgnoreCase);
                case RecursionType.OneLevel:
                    return string.Equals(item, scope, StringComparison.OrdinalIgnoreCase) || item.IndexOf('/', scope.Length + 1) < 0;
                default:
                    return true;
            }
        }
    }

    public abstract class VersionSpec
    {
        public static VersionSpec Latest { get; } = new LatestVersionSpec();

        private class LatestVersionSpec : VersionSpec
        {
        }
    }

    public class ChangesetVersionSpec : VersionSpec
    {
        public ChangesetVersionSpec(int changesetId)
        {
            ChangesetId = changesetId;
        }

        public int ChangesetId { get; }
    }

    public enum RecursionType
    {
        None,
        OneLevel,
        Full
    }

    public enum DeletedState
    {
        Any,
        Deleted,
        NonDeleted
    }

    public enum ItemType
    {
        Any,
        Folder,
        File
    }

    public class Changeset
    {
        internal Changeset(int changesetId, Change[] changes)
        {
            ChangesetId = changesetId;
            Changes = changes;
        }

        public int ChangesetId { get; }

        public Change[] Changes { get; }
    }

    public class Change
    {
        internal Change(Item item)
        {
            Item = item;
        }

        public Item Item { get; }
    }

    public class VersionControlLabel
    {
        internal VersionControlLabel(string name, string scope)
        {
            Name = name;
            Scope = scope;
        }

        public string Name { get; }

        public string Scope { get; }
    }

    public class ItemSet
    {
        internal ItemSet(Item[] items)
        {
            Items = items;
        }

        public Item[] Items { get; }
    }

    public class Item
    {
        internal Item(string serverItem, ItemType itemType, long contentLength)
        {
            ServerItem = serverItem;
            ItemType = itemType;
            ContentLength = contentLength;
        }

        public string ServerItem { get; }

        public ItemType ItemType { get; }

        public long ContentLength { get; }
    }
}
