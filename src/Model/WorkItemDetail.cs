/*
 * Holds a work item's id, type name and revision number; the id is fixed once constructed, while
 * type and revision stay settable.
 */
using System;

namespace DiscoveryUtilityUI.Model
{
    class WorkItemDetail
    {
        private int _id;
        string type;
        private int revision;

        public WorkItemDetail(int id, string type, int rev)
        {
            this._id = id;
            this.type = type;
            this.revision = rev;
        }

        public int Id { get => _id; }
        public string Type { get => type; set => type = value; }
        public int Rev { get => revision; set => revision = value; }

    }
}
