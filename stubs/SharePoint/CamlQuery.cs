// Stand-in for the SharePoint client object model (Microsoft.SharePoint.Client): a CAML query, evaluated over a list's items in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    public class CamlQuery
    {
        public string ViewXml { get; set; }

        public static CamlQuery CreateAllItemsQuery()
        {
            return new CamlQuery { ViewXml = "<View Scope=\"RecursiveAll\"><Query></Query></View>" };
        }

        /// <summary>The items that the view's Where holds for: those of the root folder, or of every folder with Scope="RecursiveAll".</summary>
        internal IEnumerable<ListItem> Select(List list)
        {
            var view = XElement.Parse(ViewXml);
            // Only RecursiveAll searches every folder here; Scope="Recursive", which in SharePoint
            // also reaches items in subfolders, counts as the root folder alone.
            var recursive = (string)view.Attribute("Scope") == "RecursiveAll";
            var where = view.Element("Query")?.Element("Where")?.Elements().FirstOrDefault();
            // OrderBy, RowLimit and ViewFields in the view are ignored here, so every matching
            // item comes back in list order, whereas SharePoint sorts and limits the result.
            return list.Items.Where(item =>
                (recursive || ((string)item["FileDirRef"] ?? list.RootFolder.ServerRelativeUrl) == list.RootFolder.ServerRelativeUrl)
                && (where == null || Holds(where, item))).ToList();
        }

        private static bool Holds(XElement condition, ListItem item)
        {
            var operation = condition.Name.LocalName;
            if (operation == "And")
            {
                return condition.Elements().All(c => Holds(c, item));
            }
            if (operation == "Or")
            {
                return condition.Elements().Any(c => Holds(c, item));
            }

            var fields = condition.Elements("FieldRef").Select(f => item[(string)f.Attribute("Name")]).ToList();
            var value = condition.Element("Value");
            if (operation == "IsNull" || operation == "IsNotNull")
            {
                return (fields[0] == null || fields[0] as string == "") == (operation == "IsNull");
            }
            if (operation == "DateRangesOverlap")
            {
                // Plainest reading: the range from the first to the last field's date holds the value's day.
                var dates = fields.Where(f => f != null).Select(f => ToDate(f, false)).ToList();
                var day = ToDate(value.Value, false);
                return dates.Count > 0 && dates.Min() <= day && day <= dates.Max();
            }

            // A multi-valued field holds when any of its values does.
            var values = fields[0] as Array;
            return values != null ? values.Cast<object>().Any(v => Compare(operation, v, value)) : Compare(operation, fields[0], value);
        }

        private static bool Compare(string operation, object field, XElement value)
        {
            if (field == null)
            {
                return false;
            }
            var text = Convert.ToString(field, CultureInfo.InvariantCulture);
            switch (operation)
            {
                case "Contains":
                    return text.IndexOf(value.Value, StringComparison.OrdinalIgnoreCase) >= 0;
                case "BeginsWith":
                    return text.StartsWith(value.Value, StringComparison.OrdinalIgnoreCase);
            }

            int order;
            switch ((string)value.Attribute("Type"))
            {
                case "Number":
                    order = Convert.ToDecimal(field, CultureInfo.InvariantCulture).CompareTo(decimal.Parse(value.Value, CultureInfo.InvariantCulture));
                    break;
                case "Date":
                    var withTime = (string)value.Attribute("IncludeTimeValue") == "TRUE";
                    order = ToDate(field, withTime).CompareTo(ToDate(value.Value, withTime));
                    break;
                default:
                    order = string.Compare(text, value.Value, StringComparison.OrdinalIgnoreCase);
                    break;
            }
            switch (operation)
            {
                case "Eq": return order == 0;
                case "Neq": return order != 0;
                case "Gt": return order > 0;
                case "Geq": return order >= 0;
                case "Lt": return order < 0;
                case "Leq": return order <= 0;
            }
            // Includes or NotIncludes on a field with a value ends in this exception here, whereas
            // SharePoint evaluates them.
            throw new ServerException("Unknown CAML operator '" + operation + "'.", "Microsoft.SharePoint.SPException");
        }

        /// <summary>A date as written, its UTC marker aside; the day alone unless the time is asked for.</summary>
        private static DateTime ToDate(object value, bool withTime)
        {
            var date = value is DateTime ? (DateTime)value : DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            return withTime ? date : date.Date;
        }
    }
}
