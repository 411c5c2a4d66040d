/*
 * Document record built on SPSQLItem, created with its Guid and exposing LeafName as its
 * INamedGuidObject Name; SPDocumentCollection is a COM-visible list of them.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace ZalteTra
{
    public class SPDocument : SPSQLItem, ISPDocument, INamedGuidObject
    {
        public SPDocument(Guid id)
        {
            Id = id;
        }
        #region INamedGuidObject Members

        public string Name
        {
	        get {
                return LeafName;
            }
        }

        #endregion
    }

    [Guid("E9BA5E19-8FED-4FE1-AD37-AB980F95E7C6"), ComVisible(true)]
    [ProgId("ZalteTra.SPDocumentCollection")]
    public class SPDocumentCollection : List<SPDocument> { }
}
