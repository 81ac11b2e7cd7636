/*
 * Builds a two-row SQLite Valves table in a temporary folder and hands it to an
 * ExternalDataSelector, together with an in-memory plant object and a filter that match rows by
 * Tag. The test checks four outcomes: the selector finds the one matching row, returns no mapped
 * row when a mapped value disagrees, refuses a write through one mapping while accepting one
 * through another, and saves the accepted change to the file. Execute runs each SQL batch on its
 * own connection.
 */
using System.Collections.Specialized;
using System.Data;
using System.Data.SQLite;
using FenroNor.AcPlant.ExternalData;
using FenroNor.AcPlantCommon;
using FenroNor.AcPlantCommon.ExternalData;

namespace FenroNor.AcPlant.Tests
{
    // J29: external data from a SQLite source, matched to a plant object's properties and written back.
    public class ExternalDataTests
    {
        /// <summary>
        /// A plant object's properties, as the caller's accessor gives them.
        /// </summary>
        private sealed class PlantObject : Dictionary<string, object>, IPropertyAccessor
        {
            /// <summary>
            /// Unlike the dictionary indexer, this explicit indexer gives null for an absent
            /// property instead of throwing KeyNotFoundException, so the selector can ask for any
            /// name.
            /// </summary>
            object IPropertyAccessor.this[string propertyName] => TryGetValue(propertyName, out var value) ? value : null;
        }

        /// <summary>
        /// The caller's filter: the rows whose linked external column equals the object's linked property.
        /// </summary>
        private sealed class LinkFilter : IDataFilter
        {
            public bool RequiresAllLinkedValues => true;

            /// <summary>
            /// The flag is ignored, and Tag is compared with object Equals, so the row's string
            /// 'V-1' matches the object's 'V-1'. An object with no Tag reads as null and matches no
            /// row with a value.
            /// </summary>
            public DataRow[] SelectRows(DataTable table, IPropertyAccessor obj, bool allLinkedValuesMustBePresent) =>
                table.Rows.Cast<DataRow>().Where(row => Equals(row["Tag"], obj["Tag"])).ToArray();
        }

        private static void Execute(string file, string sql)
        {
            // Each call opens its own connection and disposes it, so the file exists after the
            // first call and no connection is left open when the selector reads it.
            using (var connection = new SQLiteConnection("Data Source=" + file))
            using (var command = new SQLiteCommand(sql, connection.OpenAndReturn()))
                command.ExecuteNonQuery();
        }

        [Fact]
        public void ExternalRowIsMatchedToThePlantObjectAndAWrittenBackValueIsSaved()
        {
            using (var folder = new TempFolder())
            {
                var file = Path.Combine(folder.Path, "Valves.sqlite");
                Execute(file, "CREATE TABLE Valves (Tag TEXT, Maker TEXT, Rating INTEGER);"
                              + "INSERT INTO Valves VALUES ('V-1', 'Acme', 300), ('V-2', 'Acme', 150);");
                var selector = new ExternalDataSelector(new SQLiteExternalDataSourceImp(file), new LinkFilter(), "Valves");
                selector.AddLinkedClassProperty("Tag");
                selector.AddLinkedExternalColumn("Tag");
                selector.AddMappedColumns("Maker", "Manufacturer", true, null, null);
                selector.AddMappedColumns("Rating", "PressureClass", false, null, null);
                var valve = new PlantObject { ["Tag"] = "V-1", ["Manufacturer"] = "Acme", ["PressureClass"] = 300 };

                Assert.Single(selector.GetExternalDataView(valve, true));
                // The value is 300L rather than 300 because SQLite INTEGER values come back as
                // Int64.
                Assert.Equal(300L, selector.GetMappedDataRow(valve)["Rating"]);
                // This object has the same Tag but PressureClass 150 against the row's Rating 300,
                // and the result is null. Mapped values therefore take part in the match, not only
                // the linked Tag.
                Assert.Null(selector.GetMappedDataRow(new PlantObject { ["Tag"] = "V-1", ["Manufacturer"] = "Acme", ["PressureClass"] = 150 }));
                // The write of 600 through the Rating mapping, added with false, is refused. The
                // write of 'Globex' through the Maker mapping, added with true, is accepted, and
                // the read-back shows Rating still 300.
                Assert.False(selector.SetExternalColumnValue(valve, "PressureClass", 600, 300));
                Assert.True(selector.SetExternalColumnValue(valve, "Manufacturer", "Globex", "Acme"));
                selector.SaveExternalDataChanges();

                // A fresh source reads the file, so the check sees what was saved rather than the
                // selector's own table. Rows are sorted as strings because their read order is not
                // asserted.
                var saved = new SQLiteExternalDataSourceImp(file).GetDataTable("Valves", null).Rows.Cast<DataRow>()
                    .Select(r => r["Tag"] + "|" + r["Maker"] + "|" + r["Rating"]).OrderBy(r => r);
                Assert.Equal(new[] { "V-1|Globex|300", "V-2|Acme|150" }, saved);
                Assert.False(selector.HasChanges());
            }
        }
    }
}
