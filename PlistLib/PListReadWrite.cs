/*
 * Converts property lists between bytes and plain .NET values using plist-cil. readPlist parses
 * the data, and ToManaged walks the node tree into dictionaries, lists and scalars. writeXml and
 * writeBinary go the other way: ToPlist first turns a .NET value into nodes, which are then
 * serialized. Both walks recurse through nested dictionaries and arrays, so a value that was read
 * can be written back in the same shape.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Claunia.PropertyList;

namespace PlistLib
{
    /// <summary>
    /// Reads and writes property lists (XML and binary) over plist-cil. Read values come back as
    /// Dictionary&lt;string, object&gt;, List&lt;object&gt;, string, long, double, bool, byte[]
    /// and DateTime.
    /// </summary>
    public static class PListReadWrite
    {
        /// <summary>The property list in data; null for no data.</summary>
        public static object readPlist(byte[] data)
        {
            // Null or empty data returns null before the parser is ever called.
            if (data == null || data.Length == 0)
            {
                return null;
            }
            return ToManaged(PropertyListParser.Parse(data));
        }

        public static string writeXml(object value)
        {
            return ToPlist(value).ToXmlPropertyList();
        }

        public static byte[] writeBinary(object value)
        {
            return BinaryPropertyListWriter.WriteToArray(ToPlist(value));
        }

        private static object ToManaged(NSObject node)
        {
            if (node is NSDictionary dict)
            {
                // Each value is converted recursively, so a nested dictionary comes back as a
                // nested Dictionary<string, object>.
                return dict.ToDictionary(pair => pair.Key, pair => ToManaged(pair.Value));
            }
            if (node is NSArray array)
            {
                return array.Select(ToManaged).ToList();
            }
            if (node is NSNumber number)
            {
                // The order of these checks matters. A boolean is tested before an integer, so
                // true comes back as bool and 3 as long, and anything else, such as 2.5, comes
                // back as double.
                if (number.isBoolean()) return number.ToBool();
                if (number.isInteger()) return number.ToLong();
                return number.ToDouble();
            }
            if (node is NSString text) return text.Content;
            if (node is NSData bytes) return bytes.Bytes;
            if (node is NSDate date) return date.Date;
            // A UID comes back as its raw bytes, so callers cannot tell it apart from a data
            // value.
            if (node is UID uid) return uid.Bytes;
            return null;
        }

        private static NSObject ToPlist(object value)
        {
            if (value is IDictionary dict)
            {
                NSDictionary result = new NSDictionary();
                foreach (DictionaryEntry entry in dict)
                {
                    // Every key is written as its ToString(); an int key 5, for example, becomes
                    // "5".
                    result.Add(entry.Key.ToString(), ToPlist(entry.Value));
                }
                return result;
            }
            // byte[] also implements IList, so it is excluded here. It falls through to Wrap as
            // one data value instead of an array of numbers.
            if (value is IList list && !(value is byte[]))
            {
                return new NSArray(list.Cast<object>().Select(ToPlist).ToArray());
            }
            // Strings, numbers, bools, dates and byte arrays are left to plist-cil's Wrap.
            return NSObject.Wrap(value);
        }
    }
}
