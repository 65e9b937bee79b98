/*
 * Tests the graph and drawing code of PlmGetWorkFlowParams without a database. buildGraph is given
 * hand-made WorkflowNode rows, writeResponse is given JSON step and link arrays, and each test
 * parses the JSON text that comes back. The expected values show buildGraph dividing layout
 * positions by ten, and writeResponse turning each link into horizontal and vertical segments
 * between step boxes. Only the last test reads settings, to check the connection string.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using PlmDbLayer;
using PlmWorkflowOperations;
using Xunit;

namespace PlmWorkflow.Tests
{
    public class FlowchartTests
    {
        /// <summary>
        /// Derives each flag from the node's fields. A node whose instruction is its own
        /// predecessor is the begin, WkFl_InitEvent steps are invisible, and the Fork, Join and End
        /// types set the matching flags. nexts and prevs start as empty lists.
        /// </summary>
        private static WorkflowNode Node(string instr, string prev, string next, string step, string type, double x, double y)
        {
            return new WorkflowNode
            {
                nexts = new List<WorkflowNode>(), prevs = new List<WorkflowNode>(),
                InstrID = instr, PrevInstrID = prev, NextInstrID = next, StepID = step, StepType = type,
                LayoutX = x, LayoutY = y, UserName = "", GroupName = "",
                isVisible = type != "WkFl_InitEvent", isBegin = instr == prev,
                isFork = type == "Fork", isJoin = type == "Join", isEnd = type == "End"
            };
        }

        private static IEnumerable<string> Pairs(JToken links)
        {
            return links.Select(l => (string)l["PreviousStep"] + ">" + (string)l["NextStep"]);
        }

        [Fact]
        public void BuildGraphMergesNestedForksAndJoinsAndSkipsHiddenSteps()
        {
            // The chain runs BEGIN, invisible INIT, fork F1, nested fork F2 to U1 and U2, joins J1
            // and J2, then END. U2 has DOUBLE_NULL as its X layout.
            var rows = new List<WorkflowNode>
            {
                Node("iBEGIN", "iBEGIN", "i1", "BEGIN", "Begin", 1000, 5000),
                Node("i1", "iBEGIN", "i2", "INIT", "WkFl_InitEvent", 2000, 5000),
                Node("i2", "i1", "i3", "F1", "Fork", 3000, 5000),
                Node("i3", "i2", "i4", "F2", "Fork", 4000, 3000),
                Node("i4", "i3", "i6", "U1", "User", 5000, 2000),
                Node("i5", "i3", "i6", "U2", "User", PlmGetWorkFlowParams.DOUBLE_NULL, 0),
                Node("i6", "i4", "i7", "J1", "Join", 6000, 3000),
                Node("i7", "i6", "i8", "J2", "Join", 7000, 5000),
                Node("i8", "i7", "i8", "END", "End", 8000, 5000),
            };

            var json = JObject.Parse(new PlmGetWorkFlowParams().buildGraph(rows));

            var shapes = json["FlowShapesjsonstring"];
            // INIT, the inner fork F2, the inner join J1 and U2 get no shape, and every coordinate
            // is divided by ten (1000,5000 becomes 100,500).
            Assert.Equal(new[] { "BEGIN:100,500", "F1:300,500", "U1:500,200", "J2:700,500", "END:800,500" },
                shapes.Select(s => (string)s["step_id"] + ":" + (int)s["x"] + "," + (int)s["y"]));
            // Links skip the removed nodes, so F1 leads straight to U1 and U1 to J2. F1>U2 is
            // still listed last even though U2 has no shape.
            Assert.Equal(new[] { "BEGIN>F1", "F1>U1", "U1>J2", "J2>END", "F1>U2" }, Pairs(json["FlowLinksjsonstring"]));
        }

        private static JObject Step(string id, string type, int x, int y)
        {
            // Every step starts with CurrentStep FALSE and SkipStep NO, so only position and type
            // differ between steps.
            return new JObject { ["StepID"] = id, ["StepType"] = type, ["CurrentStep"] = "FALSE", ["LayoutX"] = x, ["LayoutY"] = y, ["SkipStep"] = "NO" };
        }

        [Fact]
        public void WriteResponseRoutesLinkSegmentsBetweenGivenSteps()
        {
            // B sits level with A, C lower on the page, D higher, and join J further right. A
            // links to each of them.
            var steps = new JArray { Step("A", "User", 1000, 500), Step("B", "User", 2000, 500), Step("C", "User", 2000, 800), Step("D", "User", 2000, 200), Step("J", "Join", 3000, 300) };
            var links = new JArray(new[] { "B", "C", "D", "J" }.Select(to => new JObject { ["Step1"] = "A", ["Step2"] = to }));

            new PlmGetWorkFlowParams().writeResponse("unused", steps, links, "ROUTE", out string jsonString);

            var json = JObject.Parse(jsonString);
            Assert.Equal("ROUTE", (string)json["Type"]);
            Assert.Equal(5, json["FlowShapesjsonstring"].Count());
            var segments = json["FlowLinksjsonstring"].Select(s => (string)s["NextStep"] + ":" + s["startingX"] + "," + s["startingY"] + "-" + s["endingX"] + "," + s["endingY"]);
            // The link to B is one horizontal segment from A's exit at 190,75 to B's edge at x
            // 200. The links to C and D first run vertically at x 190 and then across; D's starts
            // at y 69 instead of 75. The link to J first runs across to x 303 and then turns
            // vertically to y 33.
            Assert.Equal(new[]
            {
                "B:190,75-200,75",
                "C:190,75-190,105", "C:190,105-200,105",
                "D:190,69-190,45", "D:190,45-200,45",
                "J:190,75-303,75", "J:303,75-303,33",
            }, segments);
        }

        [Fact]
        public void ALinkToAStepWhoseLayoutCannotBeReadLeavesTheOtherLinksDrawn()
        {
            var steps = new JArray { Step("A", "User", 1000, 500), Step("B", "User", 0, 0), Step("C", "User", 2000, 500) };
            // B's layout fields become empty strings, which cannot be read as numbers.
            steps[1]["LayoutX"] = steps[1]["LayoutY"] = "";
            var links = new JArray(new[] { "B", "C" }.Select(to => new JObject { ["Step1"] = "A", ["Step2"] = to }));

            new PlmGetWorkFlowParams().writeResponse("unused", steps, links, "ROUTE", out string jsonString);

            var json = JObject.Parse(jsonString);
            // B still counts among the three shapes. Only the link to B is missing, and the link
            // to C is drawn as usual.
            Assert.Equal(3, json["FlowShapesjsonstring"].Count());
            Assert.Equal(new[] { "C:190,75-200,75" }, json["FlowLinksjsonstring"].Select(s => (string)s["NextStep"] + ":" + s["startingX"] + "," + s["startingY"] + "-" + s["endingX"] + "," + s["endingY"]));
        }

        [Fact]
        public void EmptyStepAndLinkArraysGiveEmptyJsonArrays()
        {
            // With no steps and no links, both output keys are still present and hold empty
            // arrays.
            new PlmGetWorkFlowParams().writeResponse("unused", new JArray(), new JArray(), "EO", out string jsonString);

            var json = JObject.Parse(jsonString);
            Assert.Empty(json["FlowShapesjsonstring"]);
            Assert.Empty(json["FlowLinksjsonstring"]);
        }

        [Fact]
        public void ConnectionStringPlaceholdersAreFilledFromSettings()
        {
            // The placeholders must be filled with the local address and port 14331 on which
            // StandInFixture listens.
            Assert.Equal("Data Source=127.0.0.1,14331;Initial Catalog=PLM;User ID=plm;Password=plm", new DataAccess().PLMConnString());
        }
    }
}
