/*
 * Builds an organization record from a service response by reflection: each property that has a
 * Map attribute is filled from the first row of the first table, using the column whose header
 * matches the attribute text. The response is checked step by step, so a missing table, missing
 * columns or rows, or an empty row list fails with an argument exception before any mapping
 * begins.
 */
using Allabex.Orchard.Libs.EgrulServiceClient.Attributes;
using System;
using System.Linq;
using System.Reflection;

namespace Allabex.Orchard.Libs.EgrulServiceClient.Models
{
    public class OrgInfo
    {
        [Map("name:System.String")]
        public string Name { get; set; }

        [Map("sname:System.String")]
        public string ShortName { get; set; }

        [Map("ogrn:System.String")]
        public string Ogrn { get; set; }

        [Map("inn:System.String")]
        public string Inn { get; set; }

        [Map("cpp:System.String")]
        public string Cpp { get; set; }

        internal static OrgInfo GetFromResponse(OrgInfoResponse orgInfoResponse)
        {
            if (orgInfoResponse == null
                || orgInfoResponse.Data == null)
            {
                throw new ArgumentNullException();
            }

            var firstData
                = orgInfoResponse.Data.FirstOrDefault();

            if (firstData == null)
            {
                throw new ArgumentNullException("Не передан объект таблицы");
            }

            if (firstData.Columns == null)
            {
                throw new ArgumentNullException("Не передан объект колонок таблицы");
            }

            if (firstData.Rows == null)
            {
                throw new ArgumentNullException("Не передан объект строк таблицы");
            }

            if (firstData.Rows.Count == 0)
            {
                throw new ArgumentException("Нет строк в таблице");
            }

            var orgInfo = new OrgInfo();

            var properties = orgInfo.GetType().GetProperties();

            foreach (var property in properties)
            {
                if (property.GetCustomAttribute(typeof(MapAttribute), false) is MapAttribute attr)
                {
                    var mapName = attr.Name;
                    // The header must equal the whole attribute text, type suffix included: Name
                    // matches only a column named "name:System.String", not "name".
                    var indexOfColumn
                        = firstData.Columns.FindIndex(x => x == mapName);

                    // A property with no matching column keeps its default null, so a response
                    // without a "cpp:System.String" column still yields a record, with Cpp unset.
                    if (indexOfColumn < 0)
                    {
                        continue;
                    }

                    // The type is the text after the last colon. For "System.String" the cell is
                    // converted with ToString (a null cell stays null), and any other type assigns
                    // the raw cell object.
                    var type = mapName?.Split(':')?.LastOrDefault();
                    // Only Rows[0] is read, and any further rows or tables are ignored. That row
                    // needs at least indexOfColumn + 1 cells, or the indexer throws.
                    var column
                        = type == "System.String" ? firstData.Rows[0][indexOfColumn]?.ToString() : firstData.Rows[0][indexOfColumn];
                    property.SetValue(orgInfo, column);
                }
            }

            return orgInfo;
        }
    }
}
