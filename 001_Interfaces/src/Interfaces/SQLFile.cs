/*
 * COM-visible file contract that adds a logical name and a file-system path to the name and Guid
 * identity.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalteTra
{
    [Guid("6C75A43B-9788-4E3F-B4B2-EAC06762FDD7"), ComVisible(true)]
    public interface ISQLFile : INamedGuidObject
    {
        string LogicalName
        {
            get;
        }

        string FilePath
        {
            get;
        }
    }
}
