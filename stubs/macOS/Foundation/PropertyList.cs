// Stand-in for the macOS framework Foundation (reading XML property lists such as Info.plist).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Foundation
{
    /// <summary>Reads Apple's XML property list format (dict, array, string, integer, real, true, false, date, data).</summary>
    internal static class PropertyList
    {
        public static NSDictionary ReadDictionary(string path)
        {
            // Only XML plists load here. A binary plist throws an XmlException, while Foundation
            // reads both forms.
            var doc = XDocument.Load(path);
            var root = doc.Root?.Elements().FirstOrDefault();
            return root == null ? new NSDictionary() : Read(root) as NSDictionary ?? new NSDictionary();
        }

        static NSObject Read(XElement e)
        {
            switch (e.Name.LocalName)
            {
                case "dict":
                {
                    var d = new NSMutableDictionary();
                    var children = e.Elements().ToList();
                    for (var i = 0; i + 1 < children.Count; i += 2)
                        if (children[i].Name.LocalName == "key")
                            d.Add(new NSString(children[i].Value), Read(children[i + 1]));
                    return d;
                }
                case "array": return NSArray.FromNSObjects(e.Elements().Select(Read).ToArray());
                case "string": return new NSString(e.Value);
                case "integer": return NSNumber.FromInt64(long.Parse(e.Value.Trim(), CultureInfo.InvariantCulture));
                case "real": return NSNumber.FromDouble(double.Parse(e.Value.Trim(), CultureInfo.InvariantCulture));
                case "true": return NSNumber.FromBoolean(true);
                case "false": return NSNumber.FromBoolean(false);
                case "date": return (NSDate)DateTime.Parse(e.Value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                case "data": return NSData.FromArray(Convert.FromBase64String(string.Concat(e.Value.Where(c => !char.IsWhiteSpace(c)))));
                default: return new NSString(e.Value);
            }
        }
    }
}
