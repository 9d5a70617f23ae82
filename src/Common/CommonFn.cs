/*
 * Maps a type name string, such as the Type value of a report parameter, to a CLR Type plus the
 * normalized name, using an extension method on string.
 */
using System;
using System.Text.RegularExpressions;

namespace braneTra.DirectPrinting.Common
{
    public static class CommonFn
    {
        public static Tuple<Type, string> CastMe(this string name) {
            // Lowercasing and stripping digits and hyphens lets variants match one case, e.g.
            // "Int32" becomes "int" and "Byte-Array" becomes "bytearray"; a null name throws here.
            name = Regex.Replace(name.ToLower(), @"[\d-]",string.Empty);
            switch (name)
            {
                case "int":
                    return Tuple.Create(typeof(int), name);
                case "string":
                    return Tuple.Create(typeof(string), name);
                case "datetime":
                    return Tuple.Create(typeof(DateTime), name);
                case "bool":
                    return Tuple.Create(typeof(bool), name);
                case "float":
                    return Tuple.Create(typeof(Single), name);
                case "decimal":
                    return Tuple.Create(typeof(decimal), name);
                case "double":
                    return Tuple.Create(typeof(double), name);
                case "short":
                    return Tuple.Create(typeof(short), name);
                case "byte":
                    return Tuple.Create(typeof(byte), name);
                case "bytearray":
                    return Tuple.Create(typeof(byte[]), name);
                case "boolean":
                    return Tuple.Create(typeof(bool), name);
                // Unrecognized names yield a pair of nulls rather than an exception.
                default:
                    return Tuple.Create<Type, string>(null, null);
            }
        }
    }
}
