/*
 * Dumps an object's state to standard error as indented text, with four spaces per nesting level.
 * The public entry starts at level 0, and the private overload recurses. An ItemBase first gets a
 * bracketed description line. Then each non-indexed public instance property prints as "Name:
 * value". Strings and value types print directly, and collections print only their type name. Any
 * other object prints its type name in braces and is descended into while the level is below the
 * depth.
 */
using System;
using System.Collections;
using System.Reflection;

namespace ZalteTra
{
    // Writes an item's public properties, and nested ones down to the depth, on standard error
    public static class ObjectDumper
    {
        public static void WriteToErr(string strText, int iLevel)
        {
            // Level 2 gives eight leading spaces.
            Console.Error.WriteLine(new string(' ', iLevel * 4) + strText);
        }

        public static void WriteToErr(object obj, int iDepth)
        {
            WriteToErr(obj, iDepth, 0);
        }

        private static void WriteToErr(object obj, int iDepth, int iLevel)
        {
            if (obj == null)
            {
                return;
            }

            if (obj is ItemBase)
            {
                WriteToErr(string.Format("[{0}]", ((ItemBase)obj).GetDescription()), iLevel);
            }

            foreach (PropertyInfo pi in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers need arguments, so GetValue with null would throw; they are skipped.
                if (pi.GetIndexParameters().Length > 0)
                {
                    continue;
                }

                object value;
                try
                {
                    value = pi.GetValue(obj, null);
                }
                catch (Exception e)
                {
                    // Reflection wraps a getter's exception in a TargetInvocationException, so the
                    // inner message is preferred. A throwing getter then prints as a placeholder
                    // instead of ending the dump.
                    value = "<" + (e.InnerException ?? e).Message + ">";
                }

                if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsValueType)
                {
                    WriteToErr(string.Format("{0}: {1}", pi.Name, value), iLevel);
                }
                else if (value is IEnumerable)
                {
                    WriteToErr(string.Format("{0}: {1}", pi.Name, value.GetType().Name), iLevel);
                }
                else
                {
                    WriteToErr(string.Format("{0}: {{{1}}}", pi.Name, value.GetType().Name), iLevel);
                    // With depth 1, a nested object at level 0 is expanded to level 1. The objects
                    // nested inside it are named but not expanded, because 1 < 1 is false. A depth
                    // of 0 expands nothing, and the depth also bounds cycles.
                    if (iLevel < iDepth)
                    {
                        WriteToErr(value, iDepth, iLevel + 1);
                    }
                }
            }
        }
    }
}
