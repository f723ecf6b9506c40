using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DataLakeConsoleAppDotNet.Tests
{
    public class CatalogTests
    {
        /// <summary>
        /// The action name goes right after -metadataAction, and an option string follows it.
        /// </summary>
        private const string Metadata = "-action metadata " + Service.Adla1 + " -metadataAction ";
        private const string Master = " -databaseName master";
        private const string Dbo = Master + " -schemaName dbo";
        /// <summary>
        /// Each constant starts with a space, so Metadata + "listTables" + Dbo reads "...
        /// -metadataAction listTables -databaseName master -schemaName dbo".
        /// </summary>
        private const string T1 = Dbo + " -tableName T1";

        [Fact]
        public void ListActionsWalkDownTheCatalog()
        {
            using (var service = new Service())
            {
                // Each row holds the action, its options and the expected names joined by commas;
                // the last row expects an empty list because schema sales holds no tables.
                var expected = new[]
                {
                    new[] { "listDatabases", "", "master,db2" },
                    new[] { "listSchemas", Master, "dbo,sales" },
                    new[] { "listAssemblies", Master, "A1,A2" },
                    new[] { "listCredentials", Master, "cred1,cred2" },
                    new[] { "listExternalDataSources", Master, "eds1,eds2" },
                    new[] { "listTables", Dbo, "T1,T2" },
                    new[] { "listViews", Dbo, "V1,V2" },
                    new[] { "listProcedures", Dbo, "P1,P2" },
                    new[] { "listTableValuedFunctions", Dbo, "F1,F2" },
                    new[] { "listTableTypes", Dbo, "TT1,TT2" },
                    new[] { "listTypes", Dbo, "int,string" },
                    new[] { "listTablePartitions", T1, "p1,p2" },
                    new[] { "listTableStatistics", T1, "st1,st2" },
                    new[] { "listTables", Master + " -schemaName sales", "" }
                };
                foreach (var e in expected)
                {
                    var items = JArray.Parse(service.Ok(Metadata + e[0] + e[1]));
                    Assert.Equal(e[2], string.Join(",", items.Select(i => (string)i["name"])));
                    // Every listed item must carry exactly one property, the name, and nothing
                    // more.
                    Assert.All(items, i => Assert.Single(((JObject)i).Properties()));
                }
            }
        }

        [Fact]
        public void GetActionsAnswerOneItem()
        {
            using (var service = new Service())
            {
                var expected = new[]
                {
                    new[] { "getDatabase", Master, "master" },
                    new[] { "getSchema", Dbo, "dbo" },
                    new[] { "getAssembly", Master + " -assemblyName A2", "A2" },
                    new[] { "getCredential", Master + " -credentialName cred2", "cred2" },
                    new[] { "getExternalDataSource", Master + " -externalDataSourceName eds1", "eds1" },
                    new[] { "getTable", T1, "T1" },
                    new[] { "getView", Dbo + " -viewName V2", "V2" },
                    new[] { "getProcedure", Dbo + " -procedureName P1", "P1" },
                    new[] { "getTableValuedFunction", Dbo + " -tableValuedFunctionName F2", "F2" },
                    new[] { "getTableType", Dbo + " -tableTypeName TT1", "TT1" },
                    new[] { "getTablePartition", T1 + " -partitionName p2", "p2" },
                    new[] { "getTableStatistic", T1 + " -statisticsName st1", "st1" }
                };
                foreach (var e in expected)
                {
                    // The whole answer must be an object that holds the name and nothing else.
                    Assert.Equal(new JObject { ["name"] = e[2] }, JObject.Parse(service.Ok(Metadata + e[0] + e[1])));
                }
            }
        }

        [Fact]
        public void MissingItemAndUnknownActionAreRefused()
        {
            using (var service = new Service())
            {
                // A failure must mention the missing name, here the view V9 and, below, the
                // database "nowhere".
                service.Fails(Metadata + "getView" + Dbo + " -viewName V9", "V9");
                service.Fails(Metadata + "listTables -databaseName nowhere -schemaName dbo", "nowhere");
                service.Fails(Metadata + "dropEverything", "invalid metadata action dropEverything");
            }
        }
    }
}
