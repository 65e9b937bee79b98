/*
 * Runs the workflow JSON builder, the password lookup and the interim-table cleanup against the
 * database that StandInFixture starts. The "Database" collection shares that database with
 * MigrationTests, and xUnit does not run tests of one collection in parallel. The flowchart tests
 * flatten shapes into sorted "id:x,y" strings and links into "prev>next" strings, so the
 * assertions do not depend on the order in which rows come back.
 */
using System.Data.SqlClient;
using System.Linq;
using Newtonsoft.Json.Linq;
using PlmDbLayer;
using PlmWorkflow_Migration_LN;
using PlmWorkflowOperations;
using Xunit;

namespace PlmWorkflow.Tests
{
    [Collection("Database")]
    public class DatabaseTests
    {
        /// <summary>
        /// Asks getWorkFlowData for a route's flowchart, or for one of its EOs when eoId is given,
        /// using the "T" argument and the configured connection string. It parses the JSON text
        /// returned through the out parameter.
        /// </summary>
        private static JObject WorkFlow(string routeId, string eoId = null)
        {
            new PlmGetWorkFlowParams().getWorkFlowData(routeId, "T", out string json, new DataAccess().PLMConnString(), eoId);
            return JObject.Parse(json);
        }

        [Fact]
        public void RouteFlowchartComesFromTheChartView()
        {
            var json = WorkFlow("R1");

            // Ordinal ordering puts lowercase after every uppercase letter, so "wait:100,30" sorts
            // last in the expected list.
            var shapes = json["FlowShapesjsonstring"].Select(s => (string)s["step_id"] + ":" + s["x"] + "," + s["y"]).OrderBy(s => s, System.StringComparer.Ordinal);
            Assert.Equal(new[] { "BEGIN:10,50", "CHKIN:100,10", "CHKOUT:130,10", "DIST:70,70", "END:220,50", "EXTR:100,70", "FORK1:40,50",
                                 "JOIN2:190,50", "TOP1:100,50", "TOPB:130,50", "USER_A:70,50", "WAIT:130,70", "wait:100,30" }, shapes);
            var links = json["FlowLinksjsonstring"].Select(l => (string)l["PreviousStep"] + ">" + (string)l["NextStep"]).OrderBy(s => s, System.StringComparer.Ordinal);
            Assert.Equal(new[] { "BEGIN>FORK1", "CHKIN>CHKOUT", "CHKOUT>JOIN2", "DIST>EXTR", "EXTR>WAIT", "FORK1>CHKIN", "FORK1>DIST",
                                 "FORK1>USER_A", "FORK1>wait", "JOIN2>END", "TOP1>TOPB", "USER_A>TOP1" }, links);
            Assert.Equal("YES", (string)json["FlowShapesjsonstring"].Single(s => (string)s["step_id"] == "USER_A")["SkipStep"]);
        }

        [Fact]
        public void EoFlowchartMarksTheCurrentStepAndLeavesOutStepsWithoutLayout()
        {
            var json = WorkFlow("R2", "EO3");

            // A shape without a current_step key counts as FALSE here. USER_B has no shape, yet
            // the links below still run through it.
            Assert.Equal(new[] { "BEGIN:FALSE", "END:FALSE", "SYS1:FALSE" },
                json["FlowShapesjsonstring"].Select(s => (string)s["step_id"] + ":" + (s["current_step"] ?? "FALSE")).OrderBy(s => s, System.StringComparer.Ordinal));
            Assert.Equal(new[] { "BEGIN>SYS1", "SYS1>USER_B", "USER_B>END" },
                json["FlowLinksjsonstring"].Select(l => (string)l["PreviousStep"] + ">" + (string)l["NextStep"]));
            // The same USER_A step, drawn for EO1 of route R1, must carry the string TRUE.
            Assert.Equal("TRUE", (string)WorkFlow("R1", "EO1")["FlowShapesjsonstring"].Single(s => (string)s["step_id"] == "USER_A")["current_step"]);
        }

        [Fact]
        public void PasswordIsReadForAKnownUserAndEmptyForAnUnknownOne()
        {
            Assert.Equal("secret1", new DataAccess().GetPassword("jdoe"));
            // An unknown user gives an empty string, not null or an exception.
            Assert.Equal("", new DataAccess().GetPassword("nobody"));
        }

        [Fact]
        public void RemoveInterimTablesDataEmptiesTheChosenSets()
        {
            using (var connection = StandInFixture.Open())
            {
                // Seeds one row in each of three MIG tables so that the effect of each flag can be
                // seen on its own.
                new SqlCommand("INSERT INTO MIG_EO (EO_ID) VALUES ('X'); INSERT INTO MIG_EO_REJECT_STEP VALUES ('1', 'X'); INSERT INTO MIG_ROUTE_LINE (ROUTE_ID) VALUES ('X')", connection).ExecuteNonQuery();

                // Passing true,false empties MIG_EO and MIG_EO_REJECT_STEP but keeps
                // MIG_ROUTE_LINE. The later false,true call then empties the route table as well.
                Program.RemoveInterimTablesData(connection, true, false);
                Assert.Empty(StandInFixture.Rows("SELECT EO_ID FROM MIG_EO UNION ALL SELECT CUZZ FROM MIG_EO_REJECT_STEP"));
                Assert.Single(StandInFixture.Rows("SELECT ROUTE_ID FROM MIG_ROUTE_LINE"));

                Program.RemoveInterimTablesData(connection, false, true);
                Assert.Empty(StandInFixture.Rows("SELECT ROUTE_ID FROM MIG_ROUTE_LINE"));
            }
        }
    }
}
