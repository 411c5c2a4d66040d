/*
 * Console diagnostics for inspecting a reflected type such as an SMO class. They print
 * constructors with each parameter's name and type, followed by a blank line, then public property
 * names and public method names. GetMethods also lists inherited methods and property accessors
 * such as get_Name.
 */
using System;
using System.Reflection;

namespace ZalteTra
{
    public class SMOObjectInfo
    {
        public static void TraceConstructors(Type type)
        {
            foreach (ConstructorInfo ci in type.GetConstructors())
            {
                Console.WriteLine("Constructor name: {0}", ci.Name);
                foreach (ParameterInfo pi in ci.GetParameters())
                {
                    Console.WriteLine("Parameter info. Name: {0}; Type: {1}",
                        pi.Name, pi.ParameterType);
                }
                Console.WriteLine();
            }
        }

        public static void TraceProperties(Type type)
        {
            foreach (PropertyInfo pi in type.GetProperties())
            {
                Console.WriteLine(pi.Name);
            }
        }

        public static void TraceMethods(Type type)
        {
            foreach (MethodInfo mi in type.GetMethods())
            {
                Console.WriteLine(mi.Name);
            }
        }
    }
}
