/*
 * Runs the LN migration program end to end against the sample database. Each test clears the
 * program's static collections and the MIG tables, runs the route or EO migration over one open
 * connection, and compares the resulting MIG rows with expected strings. Rows are '|'-joined
 * values sorted ordinally, so the expected arrays follow ordinal order rather than insertion
 * order. Two tests change the source tables or the thread culture and undo the change in finally
 * blocks, because the whole Database collection shares one database.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading;
using PlmWorkflow_Migration_LN;
using Xunit;

namespace PlmWorkflow.Tests
{
    [Collection("Database")]
    public class MigrationTests
    {
        /// <summary>
        /// Ordinal order puts digits before letters and uppercase before lowercase; for example
        /// "ZZ0001" sorts before "a1" in the R3 check.
        /// </summary>
        private static List<string> Rows(string sql) => StandInFixture.Rows(sql).OrderBy(r => r, StringComparer.Ordinal).ToList();

        /// <summary>The program runs each migration once per process: its static maps and the MIG tables start empty.</summary>
        private static void Reset()
        {
            // Clearing every static collection keeps the IDs, column lists and parameter values
            // gathered by an earlier test from affecting the next migration.
            Program.RouteIDCollection.Clear();
            Program.EOIDCollection.Clear();
            Program.columnNamesCollection.Clear();
            Program.RTSystemStepNewData.Clear();
            Program.RTStepNewData.Clear();
            Program.MIGTableNameList.Clear();
            Program.EORTStepNewData.Clear();
            Program.EORTSystemStepNewData.Clear();
            Program.RejectEOIDCollection.Clear();
            Program.newPrmVals.Clear();
            // With both flags true, the EO tables and the route tables are emptied.
            using (var connection = StandInFixture.Open())
                Program.RemoveInterimTablesData(connection, true, true);
        }

        private static void MigrateRoutes()
        {
            Reset();
            // Passes the open connection together with its own connection string, so every part of
            // the migration uses the same database.
            using (var connection = StandInFixture.Open())
                Program.ExecuteWFData(null, connection, connection.ConnectionString);
        }

        /// <summary>
        /// status, from and to filter the EOs only when the matching Checked flag is true, as the
        /// theory below shows.
        /// </summary>
        private static void MigrateEOs(int status, DateTime from, DateTime to, bool fromChecked, bool toChecked, bool statusChecked)
        {
            Reset();
            using (var connection = StandInFixture.Open())
                Program.ExecuteEOData(null, connection, connection.ConnectionString, status, from, to, fromChecked, toChecked, statusChecked);
        }

        [Fact]
        public void RoutesAreMigratedCorrectedAndTheirToolParametersFilled()
        {
            MigrateRoutes();

            Assert.Equal(new[] { "R1", "R2", "R3" }, Rows("SELECT ROUTE_ID FROM MIG_ROUTE"));
            // The migration renames CHKOUT to CHKOUT1 and the lowercase wait to ZZZ000000001 and
            // keeps their layouts, while the uppercase WAIT keeps its ID.
            Assert.Equal(new[] { "R1|BEGIN|10|50", "R1|CHKIN|100|10", "R1|CHKOUT1|130|10", "R1|USER_A|70|50", "R1|WAIT|130|70", "R1|ZZZ000000001|100|30", "R2|BEGIN|10|30", "R2|SYS1|40|30" },
                Rows("SELECT ROUTE_ID, STEP_ID, LAYOUT_X, LAYOUT_Y FROM MIG_ROUTE_STEP WHERE STEP_ID IN ('BEGIN', 'USER_A', 'CHKIN', 'SYS1', 'CHKOUT', 'CHKOUT1', 'WAIT', 'wait', 'ZZZ000000001')"));
            // The renamed steps keep their tool keys under their new IDs.
            Assert.Equal(new[] { "R1|CHKOUT1|WkFl_CheckOut", "R1|WAIT|WkFl_WaitUntil", "R1|ZZZ000000001|WkFl_WaitUntil" },
                Rows("SELECT ROUTE_ID, STEP_ID, TOOL_KEY FROM MIG_RT_TOOL_STP WHERE TOOL_KEY IN ('WkFl_CheckOut', 'WkFl_WaitUntil')"));
            Assert.Equal(new[] { "R1|WAIT", "R1|ZZZ000000001" }, Rows("SELECT ROUTE_ID, STEP_ID FROM MIG_ROUTE_LINE WHERE STEP_ID LIKE 'ZZZ%' OR STEP_ID IN ('WAIT', 'wait')"));
            // In R2, USER_B at instruction i3 becomes USER_B1.
            Assert.Equal(new[] { "i3|USER_B1" }, Rows("SELECT INSTR_ID, STEP_ID FROM MIG_ROUTE_LINE WHERE ROUTE_ID = 'R2' AND STEP_ID LIKE 'USER_B%'"));
            Assert.Equal(new[] { "R2|SYS1|new_command" }, Rows("SELECT ROUTE_ID, STEP_ID, SYSTEM_CMD_TEXT FROM MIG_RT_SYS_STP"));
            // INIT, FORK2 and JOIN1 get no lines of their own. Their neighbours are linked
            // directly, so i2 gets four next instructions and i13 gets three previous ones.
            Assert.Empty(Rows("SELECT INSTR_ID FROM MIG_ROUTE_LINE WHERE STEP_ID IN ('INIT', 'FORK2', 'JOIN1')"));
            Assert.Equal(new[] { "i2|i10", "i2|i4", "i2|i5", "i2|i6" }, Rows("SELECT INSTR_ID, NEXT_INSTR_ID FROM MIG_ROUTE_LINE WHERE ROUTE_ID = 'R1' AND INSTR_ID = 'i2'"));
            Assert.Equal(new[] { "i13|i15", "i13|i7", "i13|i9" }, Rows("SELECT INSTR_ID, PREV_INSTR_ID FROM MIG_ROUTE_LINE WHERE ROUTE_ID = 'R1' AND INSTR_ID = 'i13'"));
            // The second spelling of each instruction gets its own new ID, in every reference to it; the reserved iEND keeps its ID.
            Assert.Equal(new[] { "ZZ0001|a1|b1|S2", "ZZ0002|b1|iend|S4", "a1|iBEGIN|ZZ0001|S1", "b1|ZZ0001|ZZ0002|S3", "iBEGIN|iBEGIN|a1|B3", "iEND|iend|iEND|E3", "iend|ZZ0002|iEND|S5" },
                Rows("SELECT INSTR_ID, PREV_INSTR_ID, NEXT_INSTR_ID, STEP_ID FROM MIG_ROUTE_LINE WHERE ROUTE_ID = 'R3'"));

            Assert.Equal(new[] { "R1|CHKIN|VAULT1" }, Rows("SELECT * FROM MIG_ROUTE_CHECKIN_PRM"));
            Assert.Equal(new[] { "R1|CHKOUT1|1" }, Rows("SELECT * FROM MIG_ROUTE_CHECKOUT_PRM"));
            Assert.Equal(new[] { "R1|TOP1|MO-11", "R1|TOPB|MO-77" }, Rows("SELECT * FROM MIG_ROUTE_MODIFICATION_PRM"));
            Assert.Equal(new[] { "R1|DIST|jdoe|eng|eng@example.com|Released|Hello;World;Bye|519" }, Rows("SELECT * FROM MIG_ROUTE_DISTRIBUTION_PRM"));
            // COMP keeps the '~'-joined component and project text; TOPB's entry lists two pairs,
            // one of them with a site.
            Assert.Equal(new[] { "R1|EXTR|100~P100|L2|1|WH2", "R1|TOPB|S_200_S_A~P200,300~P300|L1|0| " },
                Rows("SELECT ROUTE_ID, STEP_ID, COMP, LEVL, IBRP, CWAR FROM MIG_ROUTE_SENDTOPROD_PRM"));
            // Each pair also becomes its own row; for example, S_200_S_A~P200 gives project P200,
            // component 200 and site A.
            Assert.Equal(new[] { "P100|100||1", "P200|200|A|1", "P300|300||1" }, Rows("SELECT PROJ, COMP, SITE, SEND FROM MIG_ROUTE_SENDTO_PROD_CMP_PROJ"));
            // Every project row shares its GUID with a parameter row, which ties the two tables
            // together.
            Assert.Equal(3, Rows("SELECT C.GUID FROM MIG_ROUTE_SENDTO_PROD_CMP_PROJ C JOIN MIG_ROUTE_SENDTOPROD_PRM P ON P.GUID = C.GUID").Count);
        }

        [Fact]
        public void ARouteThatFailsLeavesNoRowsForTheNextRoute()
        {
            // R1 fails when its renamed step 'wait' has the same ZZ_ID in ROUTE_STEP as in ROUTE_LINE;
            // R2, migrated next, has no user steps of its own.
            Execute("UPDATE ROUTE_STEP SET ZZ_ID = 107 WHERE ZZ_ID = 207; DELETE FROM RT_USR_STP WHERE ZZ_ID = 621");
            // The finally block restores both the ZZ_ID and the deleted user-step row, because
            // later tests read the same source tables.
            try
            {
                MigrateRoutes();

                // All three routes still reach MIG_ROUTE, yet no user-step rows are left: R1's
                // rows are gone after its failure, and R2 has none.
                Assert.Equal(new[] { "R1", "R2", "R3" }, Rows("SELECT ROUTE_ID FROM MIG_ROUTE"));
                Assert.Empty(Rows("SELECT ROUTE_ID FROM MIG_RT_USR_STP"));
            }
            finally
            {
                // Gives wait its own ZZ_ID again and reinserts exactly the row that was deleted
                // above.
                Execute("UPDATE ROUTE_STEP SET ZZ_ID = 207 WHERE ROUTE_ID = 'R1' AND STEP_ID = 'wait'; INSERT INTO RT_USR_STP VALUES (621, 'R2', 'USER_B', 'asmith', 'qa')");
            }
        }

        [Fact]
        public void ValuesOfEveryTypeAreInsertedUnderADayFirstCulture()
        {
            Reset();
            var columns = new Dictionary<string, List<string>>();
            var row = new Dictionary<string, object> { ["EO_ID"] = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"), ["PARAM1"] = 1.5m, ["PARAM2"] = true, ["PARAM3"] = (byte)7,
                                                       ["PARAM4"] = 2.5, ["UPDATED_ON"] = new DateTime(2026, 1, 15, 10, 0, 0, 250) };
            // de-DE writes decimals with a comma and dates day first. The original culture is put
            // back in finally even if the insert throws.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var correctDuplicateIDs = new CorrectDuplicateIDs();
                using (var connection = StandInFixture.Open())
                {
                    // FetchColumnNames runs first and fills, by ref, the column map that the
                    // insert call is then given.
                    correctDuplicateIDs.FetchColumnNames("MIG_EO_LOG", connection, ref columns);
                    correctDuplicateIDs.InsertRouteDataIntoMIGRouteTables(null, "MIG_EO_LOG", row, connection, null, null, columns);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // Under de-DE the decimal and the double are still stored with their exact values,
            // true is stored as 1, and the time keeps its milliseconds.
            Assert.Equal(new[] { "0f8fad5b-d9cb-469f-a165-70867728950e|1.5|1|7|2.5|2026-01-15T10:00:00.250" },
                Rows("SELECT EO_ID, PARAM1, PARAM2, PARAM3, PARAM4, UPDATED_ON FROM MIG_EO_LOG"));
        }

        /// <summary>
        /// Runs one statement on its own connection; it is used to change and restore source rows
        /// around a test.
        /// </summary>
        private static void Execute(string sql)
        {
            using (var connection = StandInFixture.Open())
                new SqlCommand(sql, connection).ExecuteNonQuery();
        }

        /// <summary>
        /// Status 1 and the date window apply only where their flag is set: from alone keeps EO2
        /// and EO3, to alone keeps EO1 and EO2, both together keep EO2, and status alone keeps EO1
        /// and EO3.
        /// </summary>
        [Theory]
        [InlineData(true, false, false, "EO2|EO3")]
        [InlineData(false, true, false, "EO1|EO2")]
        [InlineData(true, true, false, "EO2")]
        [InlineData(false, false, true, "EO1|EO3")]
        public void OnlyEOsOfTheChosenDatesAndStatusAreMigrated(bool fromChecked, bool toChecked, bool statusChecked, string expected)
        {
            MigrateEOs(1, new DateTime(2026, 2, 1), new DateTime(2026, 4, 1), fromChecked, toChecked, statusChecked);

            Assert.Equal(expected.Split('|'), Rows("SELECT EO_ID FROM MIG_EO"));
        }

        [Fact]
        public void EOsAreMigratedWithRejectTemplatesCurrentStepsAndToolParameters()
        {
            // With all three flags false, the status and the dates are ignored and every EO is
            // migrated.
            MigrateEOs(0, DateTime.Now, DateTime.Now, false, false, false);

            // Only EO1 is marked as an exception and carries a reject template ID in STRING5. The
            // others read back with an empty string there.
            Assert.Equal(new[] { "EO1|1|EOREJ1", "EO2|0|", "EO3|0|" }, Rows("SELECT EO_ID, EXCEPTION, STRING5 FROM MIG_EO"));
            Assert.Equal(new[] { "901|USER_A" }, Rows("SELECT * FROM MIG_EO_REJECT_STEP"));
            // In EO copies CHKOUT becomes CHKOUT2, whereas the route migration gives CHKOUT1. The
            // lowercase wait again becomes ZZZ000000001.
            Assert.Equal(new[] { "EO1|CHKOUT2|130|10", "EO1|WAIT|130|70", "EO1|ZZZ000000001|100|30" },
                Rows("SELECT EO_ID, STEP_ID, LAYOUT_X, LAYOUT_Y FROM MIG_EO_ROUTE_STEP WHERE STEP_ID IN ('CHKOUT', 'CHKOUT2', 'WAIT', 'wait', 'ZZZ000000001')"));
            Assert.Equal(new[] { "EO1|CHKOUT2|WkFl_CheckOut", "EO1|WAIT|WkFl_WaitUntil", "EO1|ZZZ000000001|WkFl_WaitUntil" },
                Rows("SELECT EO_ID, STEP_ID, TOOL_KEY FROM MIG_EO_RT_TOOL_STP WHERE TOOL_KEY IN ('WkFl_CheckOut', 'WkFl_WaitUntil')"));
            // Each EO records its current instruction and step; EO3's current USER_B step appears
            // as USER_B2.
            Assert.Equal(new[] { "EO1|i4|USER_A", "EO2|i2|SYS1", "EO3|i3|USER_B2" }, Rows("SELECT EO_ID, INSTR_ID, STEP_ID FROM MIG_EO_RT_CUR_STP"));
            Assert.Equal(new[] { "EO2|SYS1|eo_command", "EO3|SYS1|eo_command" }, Rows("SELECT EO_ID, STEP_ID, SYSTEM_CMD_TEXT FROM MIG_EO_RT_SYST_STP"));
            Assert.Equal(new[] { "EO1|USER_A|MSG_APPROVE|2026-01-15 10:00:00" }, Rows("SELECT EO_ID, STEP_ID, MESSAGE_ID, UPDATED_ON FROM MIG_EO_LOG"));
            Assert.Equal(new[] { "EO1|R1|CHKIN|VAULT1" }, Rows("SELECT * FROM MIG_EO_CHECKIN_PRM"));
            Assert.Equal(new[] { "EO1|R1|CHKOUT2|1" }, Rows("SELECT * FROM MIG_EO_CHECKOUT_PRM"));
            Assert.Equal(new[] { "EO1|R1|TOP1|MO-11", "EO1|R1|TOPB|MO-77" }, Rows("SELECT * FROM MIG_EO_MODIFICATION_PRM"));
            Assert.Equal(new[] { "EO1|R1|DIST|Hello;World;Bye" }, Rows("SELECT EO_ID, ROUTE_ID, STEP_ID, MESS FROM MIG_EO_DISTRIBUTION_PRM"));
            Assert.Equal(new[] { "EO1|EXTR|P100", "EO1|TOPB|S_200_S_A~P200,300~P300" }, Rows("SELECT EO_ID, STEP_ID, COMP FROM MIG_EO_SENDTOPROD_PRM"));
            // EO1's EXTR entry is P100 alone and yields component P100, whereas the route rows
            // split 100~P100 into component 100.
            Assert.Equal(new[] { "P100|P100|", "P200|200|A", "P300|300|" }, Rows("SELECT PROJ, COMP, SITE FROM MIG_EO_SENDTO_PROD_CMP_PROJ"));
        }
    }
}
