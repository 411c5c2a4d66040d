/*
 * Abstract, COM-visible base for items in the Exchange store tree, keeping a type, name, id, path,
 * distinguished name and parent link. The path is one string separated by slashes or backslashes.
 * Several properties split it and pick a segment by position, and that position depends on the
 * Exchange version reported by ServerManager.GetServer(), so their results assume the path is laid
 * out for that version. Setting Parent rebuilds the path from the parent's path. GetDescription
 * maps the type to its Description attribute text, and Dump hands the object to ObjectDumper.
 */
using System;
using System.Reflection;
using System.Web;

namespace ZalteTra
{
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("9C8F4C1B-7269-448D-8310-EEDB099D8CA0")]
    [System.Runtime.InteropServices.ProgId("ZalteTra.Item")]
    public abstract class ItemBase : IItem
    {
        protected ItemBase m_parent;
        protected string   m_strPath;
        protected string   m_strName;
        protected string   m_strId;
        protected string   m_strDn;
        protected EType    m_type;


        protected ItemBase(){}

        /// <summary>
        /// With no separate path, the name serves as path and distinguished name alike, the item
        /// has no parent and the id stays null.
        /// </summary>
        protected ItemBase(EType eType, string strName)
        {
            m_type       = eType;
            m_strName    = strName;
            m_strPath    = strName;
            m_strDn      = strName;
            m_parent     = null;
        }

        protected ItemBase(EType type, string strName, string strId)
        {
            m_type    = type;
            m_strName = strName;
            m_strPath = strName;
            m_strId   = strId;
            m_strDn   = strName;
            m_parent  = null;
        }

        /// <summary>
        /// The id is not set here and stays null, which IsSameAs then compares as-is.
        /// </summary>
        protected ItemBase(EType eType, string strName, string strPath, ItemBase parent)
        {
            m_type    = eType;
            m_strName = strName;
            m_strPath = strPath;

            m_parent = parent;
            m_strDn   = strName;
        }

        protected ItemBase(EType eType, string strId, string strName, string strPath, ItemBase parent)
        {
            m_type    = eType;
            m_strId   = strId;
            m_strName = strName;
            m_strPath = strPath;

            m_parent = parent;
            m_strDn   = strName;
        }

        public virtual string      Name       
        {   
            get {return m_strName;} 
            internal set { m_strName = value; }
        }

        public string  Path       {get {return m_strPath;}}
        /// <summary>
        /// FullPath always joins with a backslash, even when the Parent setter built Path with
        /// forward slashes. For example Path "a/b" and Name "c" give "a/b\c".
        /// </summary>
        public string  FullPath   {get {return m_strPath + "\\" + m_strName;}}
        public virtual ItemBase  Parent   
        { 
            get {return m_parent;} 
            // The new path is the parent's path, then "/", then this item's name. For folders the
            // name is URL-encoded first, so a folder "My Mail" under "root" gets "root/My+Mail".
            // Because value.m_strPath is read first, a null parent throws before m_parent changes.
            set 
            {
                if (m_type == EType.E_FOLDER)
                {
                    m_strPath = value.m_strPath + '/' + HttpUtility.UrlEncode(m_strName);                    
                }
                else
                {
                    m_strPath = value.m_strPath + '/' + m_strName;                    
                }
                m_parent = value;
            }       
        }
        public string    Id      {get {return m_strId;} internal set { m_strId = value; }}

        public EType   Type    {get {return m_type;} internal set {m_type = value;}}

        public string   StorageGroup
        {
            get
            {
                // Both separator kinds split the path. For example "\srv\sg1\db1" gives ["",
                // "srv", "sg1", "db1"], so index 2 yields "sg1". Fewer than three parts gives an
                // empty string.
                string[] pathParts = m_strPath.Split(new char[] { '\\', '/' });
                string sg = string.Empty;
                if (pathParts.Length > 2)
                {
                    sg = pathParts[2];
                }

                return sg;
            }
        }

        public string   Database
        {
            get
            {
                string[] pathParts = m_strPath.Split(new char[] { '\\', '/' });
                string db = string.Empty;
                // On Exchange 2010 and later the database is index 2, as in "/srv/db1" giving
                // "db1". From 2007 SP1 up to (not including) 2010 it is index 3, one level deeper,
                // as in "/srv/sg1/db1". Older versions always give an empty string.
                if (ServerManager.GetServer().GetVersion() >= ExchangeServer.Version.Exchange2010)
                {
                    if (pathParts.Length > 2)
                    {
                        db = pathParts[2];
                    }
                }
                else if (ServerManager.GetServer().GetVersion() >= ExchangeServer.Version.Exchange2007_SP1)
                {
                    if (pathParts.Length > 3)
                    {
                        db = pathParts[3];
                    }
                }

                return db;
            }
        }

        /// <summary>
        /// A root MAPI folder sits one segment below the database. That means exactly four parts on
        /// 2010 and later ("/srv/db1/root"), and exactly five on 2007 SP1 alone. Every other
        /// version returns false.
        /// </summary>
        public bool IsRootMapiFolder()
        {
            string[] parts    = new string[0];

            if (ServerManager.GetServer().GetVersion() >= ExchangeServer.Version.Exchange2010)
            {
                parts    = m_strPath.Split(new char[] { '\\', '/' });
                if (parts.Length == 4 )
                {
                    return true;
                }

                return false;
            }
            else if (ServerManager.GetServer().GetVersion() == ExchangeServer.Version.Exchange2007_SP1)
            {
                parts    = m_strPath.Split(new char[] { '\\', '/' });
                if ( parts.Length == 5 )
                {
                    return true;
                }

                return false;
            }

        return false;
        }

        public string    DistinguishedName    
        {
                get {return m_strDn;} 
                internal set { m_strDn = value; }
            }

        public string   MapiFolder
        {
            get
            {
                string[] pathParts = new string[0];
                if (ServerManager.GetServer().GetVersion() >= ExchangeServer.Version.Exchange2010)
                {
                    // The split count is capped so the last part keeps the rest of the path
                    // unsplit. On 2010 and later, "/srv/db1/a/b/c/d" gives ["", "srv", "db1", "a",
                    // "b", "c/d"], and the result is "\c/d" with inner separators left as they
                    // were.
                    pathParts = m_strPath.Split(new[] { '\\', '/' }, 6);
                    if (pathParts.Length < 6)
                    {
                        return string.Empty;
                    }
                }
                else if (ServerManager.GetServer().GetVersion() == ExchangeServer.Version.Exchange2007_SP1)
                {
                    // On 2007 SP1 the cap is one higher, matching the extra level that Database
                    // also skips. Paths with fewer parts give an empty string.
                    pathParts = m_strPath.Split(new[] { '\\', '/' }, 7);
                    if (pathParts.Length < 7)
                    {
                        return string.Empty;
                    }
                }
                else
                {
                    return string.Empty;
                }

                return "\\" + pathParts[pathParts.Length - 1];
            }
        }

        public virtual void Dump()
        {
            Dump(0);
        }

        /// <summary>
        /// Reflection finds the enum member named like the current value and returns its
        /// DescriptionAttribute text. A member without that attribute, or a numeric value with no
        /// named member (GetMember then finds nothing), falls back to ToString.
        /// </summary>
        public string GetDescription()
        {
            MemberInfo[] memInfo = (m_type.GetType()).GetMember(m_type.ToString());
            if (memInfo != null && memInfo.Length > 0)
            {
                object[] attrs = memInfo[0].GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
                if (attrs != null && attrs.Length > 0)
                {
                    return ((System.ComponentModel.DescriptionAttribute)attrs[0]).Description;
                }
            }

            return m_type.ToString();
        }

        /// <summary>
        /// Compares name, path, id and type only, so two items with different parents or
        /// distinguished names can still match.
        /// </summary>
        public virtual bool IsSameAs(ItemBase other)
        {
            return m_strName == other.m_strName &&
                m_strPath == other.m_strPath &&
                m_strId   == other.m_strId   &&
                m_type    == other.m_type;
        }

        /// <summary>
        /// iDepth goes straight to ObjectDumper.WriteToErr; the parameterless Dump starts at 0.
        /// </summary>
        public virtual void Dump(int iDepth)
        {
            ObjectDumper.WriteToErr(this, iDepth);
        }


    }
}
