/*
 * Holds one discovered entity's name, count, revision count, category, optional start date and
 * optional error text. The base constructor derives the category from the name. The four test
 * entity names map to TEST_ENTITIES, while LABELS and CHANGE_SET map to themselves. Any other name
 * is treated as a work item type and gets WORK_ITEM. The two longer constructors chain to it and
 * then set the error or the date.
 */
using System;
using DiscoveryUtilityUI.ViewModel;

namespace DiscoveryUtilityUI.Model
{
    class EntityDetail
    {
        public string entityName { get; set; }

        public string entityCategory { get; set; }

        public int entityCount { get; set; }

        public int entityRevisionCount { get; set; }

        /// <summary>
        /// Defaults to the Unix epoch, 1 January 1970, unless the date-taking constructor
        /// overwrites it.
        /// </summary>
        public DateTime startDate { get; set; } = new DateTime(1970, 1, 1);

        public string error { get; set; }

        /// <summary>
        /// entityName must not be null, since Equals is called on it; matching is ordinal and
        /// case-sensitive, so a differently cased name falls through to WORK_ITEM.
        /// </summary>
        public EntityDetail(string entityName, int entityCount, int entityRevisionCount)
        {
            this.entityName = entityName;
            if (entityName.Equals(DiscoveryUtility.TEST_SUITE) ||
                entityName.Equals(DiscoveryUtility.TEST_RUN) ||
                entityName.Equals(DiscoveryUtility.TEST_RESULT) ||
                entityName.Equals(DiscoveryUtility.TEST_PLAN))
            {
                this.entityCategory = TFSConstants.TEST_ENTITIES;
            }
            else if (entityName.Equals(TFSConstants.LABELS))
            {
                this.entityCategory = TFSConstants.LABELS;
            }
            else if (entityName.Equals(TFSConstants.CHANGE_SET))
            {
                this.entityCategory = TFSConstants.CHANGE_SET;
            }
            else
            {
                this.entityCategory = TFSConstants.WORK_ITEM;
            }
            this.entityCount = entityCount;
            this.entityRevisionCount = entityRevisionCount;
        }

        /// <summary>
        /// The chained base constructor runs first, so the category and counts are already set when
        /// error is assigned.
        /// </summary>
        public EntityDetail(string entityName, int entityCount, int entityRevisionCount, string error) : this(entityName, entityCount, entityRevisionCount)
        {
            this.error = error;
        }
        public EntityDetail(string entityName, int entityCount, int entityRevisionCount, DateTime startDate) : this(entityName, entityCount, entityRevisionCount)
        {
            this.startDate = startDate;
        }

    }
}
