using System;
using System.Linq;
using System.Reflection;

namespace WelroFen
{
    /// <summary>
    /// The members of a type that ObjectLogging writes out.
    /// </summary>
    internal static class ReflectionHelper
    {
        public static FieldInfo[] GetFields(Type type)
        {
            return type.GetFields(BindingFlags.Public | BindingFlags.Instance);
        }

        /// <summary>
        /// Readable properties only, and no indexers, so each can be read without arguments.
        /// </summary>
        public static PropertyInfo[] GetProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.CanRead && property.GetIndexParameters().Length == 0)
                .ToArray();
        }
    }
}
