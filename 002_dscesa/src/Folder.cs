/*
 * Folder is an ItemBase node that can own a collection of subfolders and a collection of items,
 * plus creation and change times. Only the single-name constructor creates the item collection.
 * Every other constructor that takes arguments leaves it null, and the parameterless one leaves
 * both collections null. So whether Emails and SubFolders return null depends on how the folder
 * was built.
 */
using System;

namespace ZalteTra
{
    public class Folder : ItemBase
    {
        protected ItemCollection m_subFolders = null;
        protected ItemCollection m_items = null;
        protected DateTime       m_dtCreated;
        protected DateTime       m_dtChanged;

        /// <summary>
        /// Parameterless form, used by Mailbox(). Neither collection is created here.
        /// </summary>
        public Folder(): base(EType.E_FOLDER, String.Empty) 
        {
        }

        public Folder(string strName) : base(EType.E_FOLDER, strName) 
        {
            m_subFolders = new ItemCollection();
            m_items = new ItemCollection();
        }

        /// <summary>
        /// The type argument lets subclasses reuse folder storage under their own EType;
        /// Mailbox(string) reaches this constructor with M_MAILBOX.
        /// </summary>
        public Folder(EType type, string strName) : base(type, strName)
        {
            m_subFolders = new ItemCollection();
            m_items = null;
        }

        public Folder(EType type, string strName, string id) : base(type, strName, id)
        {
            m_subFolders = new ItemCollection();
            m_items = null;
        }

        public Folder(string strName, string strPath, ItemBase parent) : base(EType.E_FOLDER, strName, strPath, parent) 
        {
            m_subFolders = new ItemCollection();
            m_items = null;
        }

        public Folder(EType type, string strId, string strName, string strPath, ItemBase parent) : 
            base(type, strId, strName, strPath, parent)
        {
            m_subFolders = new ItemCollection();
            m_items = null;
        }

        public ItemCollection   SubFolders     
            {
                get {return m_subFolders;} 
                set {m_subFolders = value;}
            }
        /// <summary>
        /// There is no setter, so only the constructors decide whether an item collection exists.
        /// </summary>
        public ItemCollection   Emails     
            {
                get {return m_items;}
            }
        /// <summary>
        /// Created and Changed are compared with a FILETIME threshold in Mailbox.IsChanged, where
        /// DateTime.MinValue counts as unset.
        /// </summary>
        public DateTime       Created     
            {
                get {return m_dtCreated;} 
                set {m_dtCreated = value;}
            }
        public DateTime       Changed     
            {
                get {return m_dtChanged;} 
                set {m_dtChanged = value;}
            }

          

    }
}
