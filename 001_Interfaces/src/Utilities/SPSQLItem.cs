/*
 * Plain records: SPSQLItem carries an Id, a directory name, a leaf name and an integer Type, and
 * orders by DirName; SPDatabaseInfo is a name and value pair.
 */
using System;

namespace ZalteTra
{
    public class SPSQLItem : IComparable<SPSQLItem>
    {
        public Guid Id
        {
            get; set;
        }

        public string DirName
        {
            get; set;
        }

        public string LeafName
        {
            get; set;
        }

        public int Type
        {
            get;
            set;
        }

        #region IComparable<SPSQLItem> Members

        /// <summary>
        /// Culture-sensitive comparison of DirName. It throws if this item's DirName or spItem is
        /// null; a null DirName on spItem sorts before this item.
        /// </summary>
        public int CompareTo(SPSQLItem spItem)
        {
            return DirName.CompareTo(spItem.DirName);
        }

        #endregion
    }

    public class SPDatabaseInfo
    {
        public string Name
        {
            get; set;
        }

        public string Value
        {
            get; set;
        }
    }
}
