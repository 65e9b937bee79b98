/*
 * Reads a workflow's steps from a SQL Server view, links them into a graph, folds chains of forks
 * and of joins, and returns JSON text for drawing the chart. getWorkFlowData turns each row into a
 * WorkflowNode and calls buildGraph. buildGraph wires nexts and prevs by InstrID, runs cleanForks
 * from the "iBEGIN" node and cleanJoins from each End node, then calls writeResponse.
 * writeResponse walks the graph into step and link arrays and converts them to shape and link
 * text. The second writeResponse overload takes arrays from its caller and uses
 * DrawWorkFlowLinks_JOIN to compute line segments. Instance fields such as DbStepsLinks,
 * jsonString, node, PreviousStep and NextStep keep their values between these calls.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace PlmWorkflowOperations
{
    /// <summary>
    /// An instance keeps DbStepsLinks and jsonString from call to call. If one instance is reused,
    /// buildGraph also sees the rows read by earlier calls, and writeResponse adds its text to the
    /// text it produced before.
    /// </summary>
    public class PlmGetWorkFlowParams
    {

        /// <summary>
        /// buildGraph uses this as the parent node while it wires edges, so after that pass it
        /// holds the last parent it wired.
        /// </summary>
        WorkflowNode node;
        /// <summary>
        /// Shape array text from the most recent writeResponse call, as produced by
        /// DrawWorkFlowShapes.
        /// </summary>
        public string FlowShapesjsonstring { get; set; }
        /// <summary>
        /// Link array text from the most recent writeResponse call: step pairs from
        /// DrawWorkFlowLinks in the first overload, coordinate segments from DrawWorkFlowLinks_JOIN
        /// in the second.
        /// </summary>
        public string FlowLinksjsonstring { get; set; }

        /// <summary>
        /// getWorkFlowData appends every row it reads to this list and nothing removes them, so it
        /// holds the rows of all calls made on this instance.
        /// </summary>
        private List<WorkflowNode> DbStepsLinks = new List<WorkflowNode>();
        /// <summary>
        /// The first writeResponse overload stores the FlowShapes and FlowLinks arrays here.
        /// </summary>
        private JObject jsonData = new JObject();
        /// <summary>
        /// Marks a layout value that was missing. writeSteps compares it with ==, which works
        /// because the same constant is stored and then compared without any arithmetic on it.
        /// </summary>
        public static double DOUBLE_NULL = -1.234e+32;
        /// <summary>
        /// writeResponse adds new text to the end of this value rather than replacing it, and
        /// buildGraph then stores the combined result back here.
        /// </summary>
        public string jsonString = string.Empty;
        /// <summary>
        /// DrawWorkFlowLinks_JOIN sets this to the StepID of the last link source it matched.
        /// NextStep holds the last matched target in the same way.
        /// </summary>
        public string PreviousStep = string.Empty;
        public string NextStep = string.Empty;
        public string ConnectionString = string.Empty;
        /// <summary>
        /// Set by getWorkFlowData and written as the "Type" value by the first writeResponse
        /// overload.
        /// </summary>
        public string type = string.Empty;
        /// <summary>
        /// The IDs decide the source. RouteID alone queries the route view by ROUTE_ID; RouteID
        /// together with EOID queries the EO view by EO_ID only. If RouteID is empty, no rows are
        /// read, but buildGraph still runs when EOID is set, using whatever DbStepsLinks already
        /// holds. Both queries open their connection with DataAccess.PLMConnString().
        /// </summary>
        public void getWorkFlowData(string RouteID, string type, out string jsondata, string ConnectionString, string EOID = null)
        {
            // jsondata stays empty when both IDs are null or empty, because no branch below runs.
            jsondata = string.Empty;
            this.type = type;
            // Missing layout values are stored as DOUBLE_NULL, so writeSteps leaves those steps
            // out of the shapes.
            double doubleNull = DOUBLE_NULL;
            if (!string.IsNullOrEmpty(RouteID) && string.IsNullOrEmpty(EOID))
            {
                using (SqlConnection cnDbFinder = new SqlConnection())
                {
                    PlmDbLayer.DataAccess _objDataAccess = new PlmDbLayer.DataAccess();
                    cnDbFinder.ConnectionString = _objDataAccess.PLMConnString();
                    cnDbFinder.Open();

                    using (SqlCommand cmdDbFinder = cnDbFinder.CreateCommand())
                    {
                        // The query is parameterized. The column order here fixes the GetValue
                        // indexes 0 to 10 read below.
                        cmdDbFinder.CommandText = "SELECT INSTR_ID,PREV_INSTR_ID,NEXT_INSTR_ID,STEP_ID,STEP_TYPE,LAYOUT_X,LAYOUT_Y,SKIP_STEP,USER_NAME,GROUP_NAME,CurrentStep FROM MIG_ROUTE_CHART_VIEW WHERE ROUTE_ID = @ROUTE_ID ";

                        SqlParameter paramValue = cmdDbFinder.CreateParameter();
                        paramValue.ParameterName = "@ROUTE_ID";
                        // A StringFixedLength DbType becomes an nchar parameter in SqlClient.
                        paramValue.DbType = DbType.StringFixedLength;
                        paramValue.Value = RouteID;
                        cmdDbFinder.Parameters.Add(paramValue);


                        SqlDataReader reader1 = cmdDbFinder.ExecuteReader();

                        while (reader1.Read())
                        {
                            WorkflowNode wfnode = new WorkflowNode();
                            // The adjacency lists start empty; buildGraph fills them once every
                            // node is known.
                            wfnode.nexts = new List<WorkflowNode>(1);
                            wfnode.prevs = new List<WorkflowNode>(1);
                            wfnode.InstrID = reader1.GetValue(0).ToString();
                            wfnode.PrevInstrID = reader1.GetValue(1).ToString();
                            wfnode.NextInstrID = reader1.GetValue(2).ToString();
                            wfnode.StepID = reader1.GetValue(3).ToString();
                            // DBNull.ToString() returns an empty string, so a null STEP_TYPE
                            // becomes empty and sets none of the type flags below.
                            wfnode.StepType = (string.IsNullOrEmpty(reader1.GetValue(4).ToString())) ? string.Empty : reader1.GetValue(4).ToString();
                            wfnode.LayoutX = (string.IsNullOrEmpty(reader1.GetValue(5).ToString())) ? (doubleNull) : Convert.ToDouble(reader1.GetValue(5));
                            wfnode.LayoutY = (string.IsNullOrEmpty(reader1.GetValue(6).ToString())) ? (doubleNull) : Convert.ToDouble(reader1.GetValue(6));
                            // SKIP_STEP is parsed from its text, so a null value gives empty text
                            // and Convert.ToInt32 throws FormatException.
                            wfnode.SkipStep = Convert.ToInt32(reader1.GetValue(7).ToString());
                            // A null user or group name still ends up as an empty string, because
                            // the text of DBNull is empty.
                            wfnode.UserName = (Convert.IsDBNull(reader1.GetValue(8).ToString())) ? string.Empty : reader1.GetValue(8).ToString();
                            wfnode.GroupName = (Convert.IsDBNull(reader1.GetValue(9).ToString())) ? string.Empty : reader1.GetValue(9).ToString();
                            // Any nonzero CurrentStep is later written as TRUE by writeSteps.
                            wfnode.CurrentStep = Convert.ToInt32(reader1.GetValue(10));
                            // Steps of type WkFl_InitEvent are hidden: buildGraph links their
                            // predecessor straight to their NEXT_INSTR_ID instead of to them.
                            wfnode.isVisible = !"WkFl_InitEvent".Equals(wfnode.StepType);
                            // The start row is the one whose PREV_INSTR_ID equals its own
                            // INSTR_ID; buildGraph never makes such a row a child.
                            wfnode.isBegin = wfnode.InstrID.Equals(wfnode.PrevInstrID);
                            // The Fork, Join and End flags need exact, case-sensitive type names.
                            // cleanForks, cleanJoins and the end list in buildGraph depend on
                            // these flags.
                            wfnode.isFork = "Fork".Equals(wfnode.StepType);
                            wfnode.isJoin = "Join".Equals(wfnode.StepType);
                            wfnode.isEnd = "End".Equals(wfnode.StepType);

                            DbStepsLinks.Add(wfnode);
                        }
                        if (!reader1.IsClosed)
                        {
                            reader1.Close();
                        }
                    }
                    cnDbFinder.Close();
                }
            }
            else if (!string.IsNullOrEmpty(RouteID) && !string.IsNullOrEmpty(EOID))
            {
                using (SqlConnection cnDbFinder = new SqlConnection())
                {
                    PlmDbLayer.DataAccess _objDataAccess = new PlmDbLayer.DataAccess();
                    cnDbFinder.ConnectionString = _objDataAccess.PLMConnString();
                    cnDbFinder.Open();

                    using (SqlCommand cmdDbFinder = cnDbFinder.CreateCommand())
                    {
                        // Same columns as the route query, so the mapping below is the same except
                        // for how CurrentStep is read.
                        cmdDbFinder.CommandText = "SELECT INSTR_ID,PREV_INSTR_ID,NEXT_INSTR_ID,STEP_ID,STEP_TYPE,LAYOUT_X,LAYOUT_Y,SKIP_STEP,USER_NAME,GROUP_NAME,CurrentStep FROM MIG_EO_ROUTE_CHART_VIEW WHERE EO_ID = @EO_ID ";

                        SqlParameter paramValue = cmdDbFinder.CreateParameter();
                        paramValue.ParameterName = "@EO_ID";
                        paramValue.DbType = DbType.StringFixedLength;
                        paramValue.Value = EOID;
                        cmdDbFinder.Parameters.Add(paramValue);


                        SqlDataReader reader1 = cmdDbFinder.ExecuteReader();

                        while (reader1.Read())
                        {
                            WorkflowNode wfnode = new WorkflowNode();
                            wfnode.nexts = new List<WorkflowNode>(1);
                            wfnode.prevs = new List<WorkflowNode>(1);
                            wfnode.InstrID = reader1.GetValue(0).ToString();
                            wfnode.PrevInstrID = reader1.GetValue(1).ToString();
                            wfnode.NextInstrID = reader1.GetValue(2).ToString();
                            wfnode.StepID = reader1.GetValue(3).ToString();
                            wfnode.StepType = (string.IsNullOrEmpty(reader1.GetValue(4).ToString())) ? string.Empty : reader1.GetValue(4).ToString();
                            wfnode.LayoutX = (string.IsNullOrEmpty(reader1.GetValue(5).ToString())) ? (doubleNull) : Convert.ToDouble(reader1.GetValue(5));
                            wfnode.LayoutY = (string.IsNullOrEmpty(reader1.GetValue(6).ToString())) ? (doubleNull) : Convert.ToDouble(reader1.GetValue(6));
                            wfnode.SkipStep = Convert.ToInt32(reader1.GetValue(7).ToString());
                            wfnode.UserName = (Convert.IsDBNull(reader1.GetValue(8).ToString())) ? string.Empty : reader1.GetValue(8).ToString();
                            wfnode.GroupName = (Convert.IsDBNull(reader1.GetValue(9).ToString())) ? string.Empty : reader1.GetValue(9).ToString();
                            // CurrentStep is unboxed here with a direct cast, which throws
                            // InvalidCastException unless the column arrives as an int; a null
                            // value fails the same way.
                            wfnode.CurrentStep = (int)reader1.GetValue(10);
                            wfnode.isVisible = !"WkFl_InitEvent".Equals(wfnode.StepType);
                            wfnode.isBegin = wfnode.InstrID.Equals(wfnode.PrevInstrID);
                            wfnode.isFork = "Fork".Equals(wfnode.StepType);
                            wfnode.isJoin = "Join".Equals(wfnode.StepType);
                            wfnode.isEnd = "End".Equals(wfnode.StepType);

                            DbStepsLinks.Add(wfnode);
                        }
                        if (!reader1.IsClosed)
                        {
                            reader1.Close();
                        }
                    }
                }
            }
            // Runs when either ID is set, including EOID alone, in which case this call read no
            // rows.
            if (!String.IsNullOrEmpty(EOID) || !String.IsNullOrEmpty(RouteID))
            {
                jsondata = buildGraph(DbStepsLinks);
            }
        }

        /// <summary>
        /// Links the flat rows into a graph, folds fork and join chains, and returns the JSON text
        /// from writeResponse, which is also left in jsonString.
        /// </summary>
        public string buildGraph(List<WorkflowNode> rsFlowchartMap)
        {
            // End steps gathered here are the starting points for cleanJoins.
            List<WorkflowNode> ends = new List<WorkflowNode>();
            Dictionary<string, WorkflowNode> nodes = new Dictionary<string, WorkflowNode>();
            // Maps each predecessor InstrID to the InstrIDs it should point to. All rows are
            // collected first so that edges can be wired once every node is in the dictionary.
            Dictionary<string, List<string>> keyValue = new Dictionary<string, List<string>>();

            JArray jsonSteps = new JArray();
            JArray jsonLinks = new JArray();
            for (int i = 0; i < rsFlowchartMap.Count; i++)
            {
                WorkflowNode wfn = rsFlowchartMap[i];
                // Dictionary.Add throws ArgumentException on a repeated InstrID, for example when
                // rows from an earlier call on this instance are still in the list.
                nodes.Add(wfn.InstrID, wfn);
                // Begin rows are skipped because their PrevInstrID is their own id, which would
                // make them their own child.
                if (!wfn.isBegin)
                {
                    if (wfn.isEnd)
                    {
                        ends.Add(wfn);
                    }
                    List<string> lst;
                    if (!keyValue.ContainsKey(wfn.PrevInstrID))
                    {
                        lst = new List<string>();
                        keyValue.Add(wfn.PrevInstrID, lst);
                    }
                    else
                    {
                        keyValue.TryGetValue(wfn.PrevInstrID, out lst);
                    }
                    if (wfn.isVisible)
                    {
                        keyValue[wfn.PrevInstrID].Add(wfn.InstrID);
                    }
                    else
                    {
                        keyValue[wfn.PrevInstrID].Add(wfn.NextInstrID);
                    }

                }
            }
            // Wires both directions of every edge. Each key and each listed id must be the InstrID
            // of some row; otherwise TryGetValue leaves null and the Add call that follows throws
            // NullReferenceException.
            foreach (KeyValuePair<string, List<string>> kvp in keyValue)
            {//getting Values and keys
                string key = kvp.Key;
                List<string> toNodes = kvp.Value;
                nodes.TryGetValue(key, out node);
                foreach (string toNode in toNodes)
                {
                    WorkflowNode childNode;
                    nodes.TryGetValue(toNode, out childNode);

                    node.nexts.Add(childNode);
                    childNode.prevs.Add(node);
                }
            }
            WorkflowNode begin;
            // The walk starts from the row whose InstrID is "iBEGIN". If no row has that id, begin
            // is null, every later walk returns at once, and the step and link arrays stay empty.
            nodes.TryGetValue("iBEGIN", out begin);
            List<string> visited = new List<string>();
            // Forks are folded first along forward edges, then joins along backward edges from
            // each end.
            cleanForks(begin, visited);
            // The visited list is cleared only once, before all the ends, so a node reached from
            // one end is not walked again from another.
            visited.Clear();
            foreach (WorkflowNode end in ends)
            {
                cleanJoins(end, visited);
            }
            jsonString = writeResponse(begin, jsonSteps, jsonLinks);
            return jsonString;
        }

        /// <summary>
        /// Post-order walk that merges a fork which directly follows another fork into the outer
        /// one. Example: F1 -&gt; F2 -&gt; {A, B} becomes F1 -&gt; {A, B}; F2 leaves F1.nexts, so
        /// the writers no longer reach it through F1. Each child is processed before the check, so
        /// a chain F1 -&gt; F2 -&gt; F3 folds from the bottom up.
        /// </summary>
        private void cleanForks(WorkflowNode node, List<string> visited)
        {
            if (node == null)
            {
                return;
            }
            // The visited check stops cycles, and shared branches after a join, from being walked
            // twice.
            if (visited.Contains(node.InstrID))
            {
                return;
            }
            visited.Add(node.InstrID);
            List<WorkflowNode> nexts = node.nexts;
            List<WorkflowNode> nextsWithForks = new List<WorkflowNode>();
            // Loops over a copy because nexts changes inside the loop.
            foreach (WorkflowNode child in nexts.ToList())
            {
                cleanForks(child, visited);
                if (node.isFork && child.isFork)
                {
                    nextsWithForks.AddRange(child.nexts);
                    nexts.Remove(child);
                }
            }
            // The merged grandchildren are added after the loop so they are not walked again from
            // here; the recursion into the child fork already reached them.
            node.nexts.AddRange(nextsWithForks);
        }

        /// <summary>
        /// Mirror of cleanForks on backward edges: a join whose predecessor is also a join takes
        /// over that join's predecessors. Example: A -&gt; J1, B -&gt; J1, J1 -&gt; J2, C -&gt; J2
        /// becomes A -&gt; J2, B -&gt; J2, C -&gt; J2, and J2.prevs holds C, A and B.
        /// </summary>
        private void cleanJoins(WorkflowNode node, List<string> visited)
        {
            if (node == null)
            {
                return;
            }
            if (visited.Contains(node.InstrID))
            {
                return;
            }
            visited.Add(node.InstrID);
            List<WorkflowNode> prevsWithJoins = new List<WorkflowNode>();
            List<WorkflowNode> prevs = node.prevs;
            foreach (WorkflowNode parent in prevs.ToList())
            {
                cleanJoins(parent, visited);
                if (node.isJoin && parent.isJoin)
                {
                    // Removing from prevs is safe inside the loop because the loop runs over a
                    // copy.
                    prevs.Remove(parent);
                    // Each grandparent is pointed away from the removed join and at this node, so
                    // nexts stays consistent with prevs for the forward walks in writeSteps and
                    // writeLinks.
                    foreach (WorkflowNode grandParent in parent.prevs)
                    {
                        grandParent.nexts.Remove(parent);
                        grandParent.nexts.Add(node);
                    }
                    prevsWithJoins.AddRange(parent.prevs);
                }
            }
            // The absorbed predecessors are added after the loop so they are not walked again from
            // this node.
            node.prevs.AddRange(prevsWithJoins);
        }

        /// <summary>
        /// Walks the cleaned graph from root twice, once for steps and once for links, each walk
        /// with its own cleared visited list. It then wraps the shape text, link text and type in
        /// one object. The result is added to the end of the current jsonString, so a second call
        /// on the same instance returns both results joined together.
        /// </summary>
        public string writeResponse(WorkflowNode root, JArray jsonSteps, JArray jsonLinks)
        {

            List<string> visited = new List<string>();
            writeSteps(jsonSteps, root, visited);
            visited.Clear();
            writeLinks(jsonLinks, root, visited);
            jsonData["FlowShapes"] = jsonSteps;
            jsonData["FlowLinks"] = jsonLinks;      
            FlowShapesjsonstring = DrawWorkFlowShapes(jsonSteps, jsonLinks); 
            FlowLinksjsonstring = DrawWorkFlowLinks(jsonSteps, jsonLinks);    
            // Both arrays are inserted as raw JSON rather than quoted strings, and type is placed
            // between quotes exactly as given.
            jsonString = jsonString + "{\"FlowShapesjsonstring\":" + FlowShapesjsonstring + ",\"FlowLinksjsonstring\":" + FlowLinksjsonstring + ",\"Type\":\"" + type + "\"}";
            return jsonString;
        }

        /// <summary>
        /// Builds the same wrapper from arrays the caller supplies, using DrawWorkFlowLinks_JOIN to
        /// produce coordinate segments instead of step pairs. The text goes only to the out
        /// parameter, which starts empty, so nothing builds up across calls, although
        /// FlowShapesjsonstring and FlowLinksjsonstring are still overwritten. The steps must keep
        /// the property order that writeSteps uses.
        /// </summary>
        public void writeResponse(string connectionString, JArray jsonSteps, JArray jsonLinks, string WFtype, out string jsonString)
        {
            jsonString = string.Empty;
            FlowShapesjsonstring = DrawWorkFlowShapes(jsonSteps, jsonLinks);
            FlowLinksjsonstring = DrawWorkFlowLinks_JOIN(jsonSteps, jsonLinks);
            jsonString = jsonString + "{\"FlowShapesjsonstring\":" + FlowShapesjsonstring + ",\"FlowLinksjsonstring\":" + FlowLinksjsonstring + ",\"Type\":\"" + WFtype + "\"}";
        }

        //Format the graph by visiting the child nodes
        private void writeSteps(JArray jsonSteps, WorkflowNode node, List<string> visited)
        {
            // Pre-order walk that writes one step object for each node reached from root. The
            // property order StepID, StepType, CurrentStep, LayoutX, LayoutY matters, because
            // DrawWorkFlowLinks_JOIN reads LayoutY as the fifth property.
            JObject jsonStep = new JObject();
            if (node == null)
            {
                return;
            }
            if (visited.Contains(node.InstrID))
            {
                return;
            }
            visited.Add(node.InstrID);
            jsonStep["StepID"] = node.StepID;
            jsonStep["StepType"] = node.StepType;
            jsonStep["CurrentStep"] = (Convert.ToBoolean(node.CurrentStep) == true) ? "TRUE" : "FALSE";
            // Layout is written as a whole number: the DOUBLE_NULL marker becomes 0, and any other
            // value is rounded by Convert.ToInt32, which rounds a .5 tie to even, so 12.5 gives
            // 12.
            jsonStep["LayoutX"] = (node.LayoutX == DOUBLE_NULL) ? 0 : Convert.ToInt32(node.LayoutX);
            jsonStep["LayoutY"] = (node.LayoutY == DOUBLE_NULL) ? 0 : Convert.ToInt32(node.LayoutY);
            // Any nonzero SkipStep gives YES.
            jsonStep["SkipStep"] = (Convert.ToBoolean(node.SkipStep) == true) ? "YES" : "NO";
            jsonStep["UserName"] = node.UserName;
            jsonStep["GroupName"] = node.GroupName;
            // Only LayoutX is tested. A step without one is left out of the shapes but still
            // walked, so its children are written, and writeLinks, which has no such filter, can
            // still name it in a link.
            if (node.LayoutX != DOUBLE_NULL)
            {
                jsonSteps.Add(jsonStep);
            }
            foreach (WorkflowNode child in node.nexts)
            {
                writeSteps(jsonSteps, child, visited);
            }
        }

        /// <summary>
        /// Pre-order walk that writes one {Step1, Step2} pair for each forward edge. An edge into a
        /// node already visited is written before the recursive call returns at the visited check,
        /// so every edge reachable from root appears exactly once, not only the tree edges.
        /// </summary>
        private void writeLinks(JArray jsonLinks, WorkflowNode node, List<string> visited)
        {
            if (node == null)
            {
                return;
            }
            if (visited.Contains(node.InstrID))
            {
                return;
            }
            visited.Add(node.InstrID);
            foreach (WorkflowNode child in node.nexts)
            {
                JObject jsonLink = new JObject();
                jsonLink["Step1"] = node.StepID;
                jsonLink["Step2"] = child.StepID;
                jsonLinks.Add(jsonLink);
                writeLinks(jsonLinks, child, visited);
            }
        }

        //Formating Steps with shape parameters
        private string DrawWorkFlowShapes(JArray resultSteps, JArray resultLinks)
        {
            // Builds the JSON array of shape objects by hand: x, y, step_type, step_id, and a size
            // chosen by StepType. A FormatException while parsing any layout throws away the whole
            // array and returns an empty string.
            string FlowShapesjsonstring = "[";
            int FlowShapesjsonstringrecordLength;
            try
            {
                string LayoutX = string.Empty;
                string LayoutY = string.Empty;
                // width and height are declared outside the loop, so a step whose layout matches
                // none of the cases below keeps the previous step's position.
                int width = 0;
                int height = 0;
                foreach (JObject child in resultSteps)
                {                               
                    string strtooltip = string.Empty;

                    FlowShapesjsonstring = FlowShapesjsonstring + "{";
                    LayoutX = child["LayoutX"].ToString();
                    LayoutY = child["LayoutY"].ToString();
                    // Empty layout text puts Begin at 30,70 and End at 60,70. Steps produced by
                    // writeSteps always carry a number here, so these cases apply only to arrays
                    // built elsewhere.
                    if (LayoutX == "" && LayoutY == "" && child["StepType"].ToString() == "Begin")
                    {
                        width = 30;
                        height = 70;
                    }
                    else if (LayoutX == "" && LayoutY == "" && child["StepType"].ToString() == "End")
                    {
                        width = 60;
                        height = 70;
                    }
                    else
                    {
                        if (LayoutX == "" && LayoutY == "")
                        {
                            if (child["StepType"].ToString() == "User" ||
                               child["StepType"].ToString() == "System" ||
                               child["StepType"].ToString() == "Group" ||
                               child["StepType"].ToString() == "WkFl_CheckIn" ||
                               child["StepType"].ToString() == "WkFl_CheckOut" ||
                               child["StepType"].ToString() == "WkFl_Distribute" ||
                               child["StepType"].ToString() == "WkFl_ExtrToBAAN" ||
                               child["StepType"].ToString() == "WkFl_TOP" ||
                               child["StepType"].ToString() == "WkFl_TOP_ToBAAN")
                            {
                                // A task step without layout is placed relative to the previous
                                // step: x grows by 30 and y shrinks by 25, which is half of 50.
                                // Example: after Begin at 30,70 it lands at 60,45.
                                int heightUsr = 50;
                                width = width + 30;
                                height = height - heightUsr / 2;
                            }
                        }
                        if (LayoutX != "" && LayoutY != "")
                        {
                            // Stored layout is scaled down by 10 with integer division, so
                            // 1234,805 gives 123,80.
                            width = Convert.ToInt32(child["LayoutX"].ToString()) / 10;
                            height = Convert.ToInt32(child["LayoutY"].ToString()) / 10;
                        }
                    }

                    FlowShapesjsonstring += "\"x\":" + width + ",\"y\":" + height + ",";

                    FlowShapesjsonstring = FlowShapesjsonstring + "\"step_type\":\"" + child["StepType"].ToString() + "\",";
                    FlowShapesjsonstring = FlowShapesjsonstring + "\"step_id\":\"" + child["StepID"].ToString() + "\",";

                    // Begin and End get a 6 by 6 box, Fork and Join get 4 by 4, and the task types
                    // get 90 by 50 plus SkipStep and current_step. strtooltip is always empty.
                    if (child["StepType"].ToString() == "Begin" || child["StepType"].ToString() == "End")
                    {
                        int widthStartEnd = 6;
                        int heightStartEnd = 6;
                        FlowShapesjsonstring = FlowShapesjsonstring + "\"width\":" + widthStartEnd + ",\"height\":" + heightStartEnd + ",\"strtooltip\":\"" + strtooltip + "\"";
                    }
                    else if (child["StepType"].ToString() == "Fork" || child["StepType"].ToString() == "Join")
                    {
                        int widthForkJoin = 4;
                        int heightForkJoin = 4;
                        FlowShapesjsonstring = FlowShapesjsonstring + "\"width\":" + widthForkJoin + ",\"height\":" + heightForkJoin + ",\"strtooltip\":\"" + strtooltip + "\"";
                    }
                    else if (child["StepType"].ToString() == "User" ||
                            child["StepType"].ToString() == "System" ||
                            child["StepType"].ToString() == "Group" ||
                            child["StepType"].ToString() == "WkFl_CheckIn" ||
                            child["StepType"].ToString() == "WkFl_CheckOut" ||
                            child["StepType"].ToString() == "WkFl_Distribute" ||
                            child["StepType"].ToString() == "WkFl_ExtrToBAAN" ||
                            child["StepType"].ToString() == "WkFl_TOP" ||
                            child["StepType"].ToString() == "WkFl_TOP_ToBAAN")
                    {
                        int heightUser = 50;
                        int widthUser = 90;
                        string SkipStep = child["SkipStep"].ToString();

                        FlowShapesjsonstring = FlowShapesjsonstring + "\"width\":" + widthUser + ",\"height\":" + heightUser + ",\"strtooltip\":\"" + strtooltip + "\",\"SkipStep\":\"" + SkipStep + "\",";

                        string CurrentStep = child["CurrentStep"].ToString();
                        FlowShapesjsonstring = FlowShapesjsonstring + "\"current_step\":\"" + CurrentStep + "\"";
                    }
                    FlowShapesjsonstring = FlowShapesjsonstring + "},";
                }
            }
            catch (FormatException)
            {
                return "";
            }

            // Drops the comma after the last object when at least one was written. With no objects
            // the text is just "[" and becomes "[]".
            FlowShapesjsonstringrecordLength = FlowShapesjsonstring.Length;
            if (FlowShapesjsonstringrecordLength > 1)
            {
                int indOfLastComma = FlowShapesjsonstring.LastIndexOf(',');

                if (indOfLastComma == FlowShapesjsonstringrecordLength - 1)
                {
                    FlowShapesjsonstring = FlowShapesjsonstring.Substring(0, FlowShapesjsonstringrecordLength - 1);
                }
            }

            FlowShapesjsonstring = FlowShapesjsonstring + "]";
            return FlowShapesjsonstring;
        }

        //Formating Links with step parameters
        public string DrawWorkFlowLinks(JArray resultSteps, JArray resultLinks)
        {
            // Returns a Json.NET array of {PreviousStep, NextStep} objects, taken from the first
            // and second property of each link as writeLinks wrote them. The result is the array's
            // ToString text, which Json.NET indents.
            string FlowLinksjsonstring = string.Empty;
            FlowLinksjsonstring = FlowLinksjsonstring + "[";
            JArray LinksjsonstringArrayobj = new JArray();
            int FlowLinksjsonstringrecordLength;
            try
            {
                foreach (JObject child in resultLinks)
                {
                    JObject FlowLinksjsonstringobj = new JObject();
                    // Each link is read by position, not by name, so the pair must be in Step1,
                    // Step2 order.
                    FlowLinksjsonstringobj["PreviousStep"] = ((Newtonsoft.Json.Linq.JProperty)child.First).Value.ToString();
                    FlowLinksjsonstringobj["NextStep"] = ((Newtonsoft.Json.Linq.JProperty)child.First.Next).Value.ToString();
                    LinksjsonstringArrayobj.Add(FlowLinksjsonstringobj);
                    FlowLinksjsonstring = FlowLinksjsonstring + "{PreviousStep:" + ((Newtonsoft.Json.Linq.JProperty)child.First).Value.ToString() + ",NextStep:" + ((Newtonsoft.Json.Linq.JProperty)child.First.Next).Value.ToString() + "},";
                }
            }
            catch (FormatException)
            {

            }

            FlowLinksjsonstringrecordLength = FlowLinksjsonstring.Length;
            if (FlowLinksjsonstringrecordLength > 1)
            {
                int indOfLastComma = FlowLinksjsonstring.LastIndexOf(',');

                // The condition reduces to indOfLastComma == indOfLastComma, so the text is cut at
                // its last comma; because every entry ends in "},", that comma is the final
                // character.
                if (indOfLastComma == FlowLinksjsonstringrecordLength - (FlowLinksjsonstringrecordLength - indOfLastComma))
                {
                    FlowLinksjsonstring = FlowLinksjsonstring.Substring(0, FlowLinksjsonstringrecordLength - (FlowLinksjsonstringrecordLength - indOfLastComma));
                }
            }

            FlowLinksjsonstring = FlowLinksjsonstring + "]";

            return LinksjsonstringArrayobj.ToString();
        }

        /// <summary>
        /// Turns each link into zero, one or two line segments in shape coordinates, each tagged
        /// with the link's PreviousStep and NextStep. The source step sets startingX and startingY,
        /// the target step sets endingX and endingY, and the target's type chooses the route.
        /// Layout values are divided by 10 to match DrawWorkFlowShapes.
        /// </summary>
        public string DrawWorkFlowLinks_JOIN(JArray resultSteps, JArray resultLinks)
        {
            string FlowLinksjsonstring = string.Empty;
            FlowLinksjsonstring = FlowLinksjsonstring + "[";
            int FlowLinksjsonstringrecordLength;
            try
            {
                // These values carry over from link to link. When a link's source or target step
                // is not found, or its layout matches no case, the numbers from the previous link
                // are used.
                int startingX = 0;
                int startingY = 0;
                int endingX = 0;
                int endingY = 0;
                string StepX = "";
                string StepY = "";
                string StepUnderJoinX = "";
                string StepUnderJoinY = "";
                string StepType = string.Empty;
                foreach (JObject child in resultLinks)
                {
                    // A link whose step layout cannot be read is left out, and the links after it
                    // are still drawn.
                    try
                    {
                    // There is no break in this loop, so if several steps share the StepID, the
                    // last one decides the start.
                    foreach (JObject childsteps in resultSteps)
                    {
                        if (((Newtonsoft.Json.Linq.JProperty)child.First).Value.ToString() == childsteps["StepID"].ToString())
                        {
                            StepX = childsteps["LayoutX"].ToString();
                            // LayoutY is taken by position as the fifth property of the step
                            // (StepID, StepType, CurrentStep, LayoutX, LayoutY), not by name.
                            StepY = ((Newtonsoft.Json.Linq.JProperty)childsteps.First.Next.Next.Next.Next).Value.ToString();
                            if (StepX == "" && StepY == "" && childsteps["StepType"].ToString() == "Begin")
                            {
                                // A Begin with empty layout gets raw 300,700, which the Begin case
                                // below turns into 33,73.
                                startingX = 300;
                                startingY = 700;
                            }
                            else if (StepX != "" && StepY != "")
                            {
                                startingX = Convert.ToInt32(childsteps["LayoutX"].ToString());
                                startingY = Convert.ToInt32(((Newtonsoft.Json.Linq.JProperty)childsteps.First.Next.Next.Next.Next).Value.ToString());
                            }
                            // Stores the matched source on the PreviousStep field.
                            PreviousStep = childsteps["StepID"].ToString();

                            if (childsteps["StepType"].ToString() == "Begin")
                            {
                                StepType = "Begin";
                                // Begin, Fork and Join start at their scaled position plus 3 on
                                // each axis.
                                startingX = startingX / 10 + 3;
                                startingY = startingY / 10 + 3;
                            }
                            else if (childsteps["StepType"].ToString() == "User" ||
                                    childsteps["StepType"].ToString() == "System" ||
                                    childsteps["StepType"].ToString() == "Group" ||
                                    childsteps["StepType"].ToString() == "WkFl_CheckIn" ||
                                    childsteps["StepType"].ToString() == "WkFl_CheckOut" ||
                                    childsteps["StepType"].ToString() == "WkFl_Distribute" ||
                                    childsteps["StepType"].ToString() == "WkFl_ExtrToBAAN" ||
                                    childsteps["StepType"].ToString() == "WkFl_TOP" ||
                                    childsteps["StepType"].ToString() == "WkFl_TOP_ToBAAN")
                            {
                                StepType = "User";
                                // Task steps start at the right edge and half height of the 90 by
                                // 50 box that DrawWorkFlowShapes gives them; raw 1200,800 gives
                                // 210,105.
                                startingX = startingX / 10 + 90;
                                startingY = startingY / 10 + 25;
                            }
                            else if (childsteps["StepType"].ToString() == "Fork")
                            {
                                StepType = "Fork";
                                startingX = startingX / 10 + 3;
                                startingY = startingY / 10 + 3;
                            }
                            else if (childsteps["StepType"].ToString() == "Join")
                            {
                                StepType = "Join";
                                startingX = startingX / 10 + 3;
                                startingY = startingY / 10 + 3;
                            }
                            else
                            {
                                StepType = "";
                                // Other source types are only scaled, and endingX and endingY left
                                // from the previous link are divided by 10 as well.
                                startingX = startingX / 10;
                                startingY = startingY / 10;
                                endingX = endingX / 10;
                                endingY = endingY / 10;
                            }
                        }
                    }
                    foreach (JObject childsteps in resultSteps)
                    {
                        if (((Newtonsoft.Json.Linq.JProperty)child.First.Next).Value.ToString() == childsteps["StepID"].ToString())
                        {
                            StepUnderJoinX = childsteps["LayoutX"].ToString();
                            StepUnderJoinY = ((Newtonsoft.Json.Linq.JProperty)childsteps.First.Next.Next.Next.Next).Value.ToString();
                            // An End with empty layout gets raw 600,700.
                            if (StepUnderJoinX == "" && StepUnderJoinY == "" && childsteps["StepType"].ToString() == "End")
                            {
                                endingX = 600;
                                endingY = 700;
                            }
                            else if (StepUnderJoinX != "" && StepUnderJoinY != "")
                            {
                                endingX = Convert.ToInt32(childsteps["LayoutX"].ToString());
                                endingY = Convert.ToInt32(((Newtonsoft.Json.Linq.JProperty)childsteps.First.Next.Next.Next.Next).Value.ToString());
                            }
                            // Stores the matched target on the NextStep field.
                            NextStep = childsteps["StepID"].ToString();

                            if (childsteps["StepType"].ToString() == "User" ||
                                    childsteps["StepType"].ToString() == "System" ||
                                    childsteps["StepType"].ToString() == "Group" ||
                                    childsteps["StepType"].ToString() == "WkFl_CheckIn" ||
                                    childsteps["StepType"].ToString() == "WkFl_CheckOut" ||
                                    childsteps["StepType"].ToString() == "WkFl_Distribute" ||
                                    childsteps["StepType"].ToString() == "WkFl_ExtrToBAAN" ||
                                    childsteps["StepType"].ToString() == "WkFl_TOP" ||
                                    childsteps["StepType"].ToString() == "WkFl_TOP_ToBAAN")
                            {
                                // For a task target, the link is one straight segment when the
                                // start's y equals the target's middle, endingY / 10 + 25.
                                // Example: start 210,105 and target raw 2500,800 give one segment
                                // from 210,105 to 250,105.
                                if (startingY == (endingY / 10 + 25))
                                {
                                    endingX = Convert.ToInt32(childsteps["LayoutX"].ToString()) / 10;
                                    endingY = Convert.ToInt32(((Newtonsoft.Json.Linq.JProperty)childsteps.First.Next.Next.Next.Next).Value.ToString()) / 10 + 25;
                                    FlowLinksjsonstring = FlowLinksjsonstring + "{\"startingX\":" + startingX + ",\"startingY\":" + startingY + ",\"endingX\":" + endingX + ",\"endingY\":" + endingY + ",\"PreviousStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.First).Value.ToString() + "\",\"NextStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.Last).Value.ToString() + "\"},";
                                    break;
                                }
                                else if (startingY - 3 == (endingY / 10 + 25))
                                {
                                    // A start whose y is 3 more than the target's middle, as with
                                    // the +3 offset of a Begin, Fork or Join source, moves 3 along
                                    // x and has 3 taken off y, so the segment ends level.
                                    startingX = startingX + 3;
                                    startingY = startingY - 3;
                                    endingX = Convert.ToInt32(childsteps["LayoutX"].ToString()) / 10;
                                    endingY = Convert.ToInt32(((Newtonsoft.Json.Linq.JProperty)childsteps.First.Next.Next.Next.Next).Value.ToString()) / 10 + 25;
                                    FlowLinksjsonstring = FlowLinksjsonstring + "{\"startingX\":" + startingX + ",\"startingY\":" + startingY + ",\"endingX\":" + endingX + ",\"endingY\":" + endingY + ",\"PreviousStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.First).Value.ToString() + "\",\"NextStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.Last).Value.ToString() + "\"},";
                                    break;
                                }
                                else if (startingY < (endingY / 10))
                                {
                                    // When the target's y is greater, the link is a segment along
                                    // the start's x to the target's middle height, then a segment
                                    // to the target's left edge. The test compares with endingY /
                                    // 10, without the +25.
                                    int tX = Convert.ToInt32(childsteps["LayoutX"].ToString()) / 10;
                                    int tY = Convert.ToInt32(((Newtonsoft.Json.Linq.JProperty)childsteps.First.Next.Next.Next.Next).Value.ToString()) / 10 + 25;
                                    FlowLinksjsonstring = FlowLinksjsonstring + "{\"startingX\":" + startingX + ",\"startingY\":" + startingY + ",\"endingX\":" + startingX + ",\"endingY\":" + tY + ",\"PreviousStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.First).Value.ToString() + "\",\"NextStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.Last).Value.ToString() + "\"},";
                                    FlowLinksjsonstring = FlowLinksjsonstring + "{\"startingX\":" + startingX + ",\"startingY\":" + tY + ",\"endingX\":" + tX + ",\"endingY\":" + tY + ",\"PreviousStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.First).Value.ToString() + "\",\"NextStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.Last).Value.ToString() + "\"},";
                                    break;
                                }
                                else if (startingY > (endingY / 10))
                                {
                                    // When the start's y is greater, the first segment begins at
                                    // startingY - 6 and runs to the target's middle height, then
                                    // turns to the target's left edge.
                                    int x = Convert.ToInt32(childsteps["LayoutX"].ToString()) / 10;
                                    int y = Convert.ToInt32(((Newtonsoft.Json.Linq.JProperty)childsteps.First.Next.Next.Next.Next).Value.ToString()) / 10 + 25;
                                    FlowLinksjsonstring = FlowLinksjsonstring + "{\"startingX\":" + startingX + ",\"startingY\":" + (startingY - 6) + ",\"endingX\":" + startingX + ",\"endingY\":" + y + ",\"PreviousStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.First).Value.ToString() + "\",\"NextStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.Last).Value.ToString() + "\"},";
                                    FlowLinksjsonstring = FlowLinksjsonstring + "{\"startingX\":" + startingX + ",\"startingY\":" + y + ",\"endingX\":" + x + ",\"endingY\":" + y + ",\"PreviousStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.First).Value.ToString() + "\",\"NextStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.Last).Value.ToString() + "\"},";
                                    break;
                                }                                
                            }
                            else if (childsteps["StepType"].ToString() == "Fork")
                            {
                                // Fork and End targets get one straight segment to their scaled
                                // position. For a Begin, Fork or Join source, the +3 offset
                                // becomes +6 on x and is removed on y.
                                endingX = endingX / 10;
                                endingY = endingY / 10;
                                if (StepType == "Join" || StepType == "Fork" || StepType == "Begin")
                                {
                                    startingX = startingX + 3;
                                    startingY = startingY - 3;
                                }
                                FlowLinksjsonstring = FlowLinksjsonstring + "{\"startingX\":" + startingX + ",\"startingY\":" + startingY + ",\"endingX\":" + endingX + ",\"endingY\":" + endingY + ",\"PreviousStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.First).Value.ToString() + "\",\"NextStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.Last).Value.ToString() + "\"},";
                                break;
                            }
                            else if (childsteps["StepType"].ToString() == "End")
                            {
                                // Same rule as for a Fork target.
                                endingX = endingX / 10;
                                endingY = endingY / 10;
                                if (StepType == "Join" || StepType == "Fork" || StepType == "Begin")
                                {
                                    startingX = startingX + 3;
                                    startingY = startingY - 3;
                                }
                                FlowLinksjsonstring = FlowLinksjsonstring + "{\"startingX\":" + startingX + ",\"startingY\":" + startingY + ",\"endingX\":" + endingX + ",\"endingY\":" + endingY + ",\"PreviousStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.First).Value.ToString() + "\",\"NextStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.Last).Value.ToString() + "\"},";
                                break;
                            }
                            else if (childsteps["StepType"].ToString() == "Join")
                            {
                                endingX = endingX / 10;
                                // For a Join target, the first segment keeps the start's y, and
                                // the second runs to the join at tX + 3 with 3 added to or taken
                                // from tY depending on the side. Example: start 210,105 and join
                                // raw 2000,600 give 210,105 to 203,105, then 203,105 to 203,63.
                                endingY = startingY;
                                int tX = Convert.ToInt32(childsteps["LayoutX"].ToString()) / 10;
                                int tY = Convert.ToInt32(((Newtonsoft.Json.Linq.JProperty)childsteps.First.Next.Next.Next.Next).Value.ToString()) / 10;
                                if (endingY > tY)
                                {
                                    if (endingY != tY)
                                    {
                                        endingX = endingX + 3;
                                    }                                    
                                    FlowLinksjsonstring = FlowLinksjsonstring + "{\"startingX\":" + startingX + ",\"startingY\":" + startingY + ",\"endingX\":" + endingX + ",\"endingY\":" + endingY + ",\"PreviousStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.First).Value.ToString() + "\",\"NextStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.Last).Value.ToString() + "\"},";
                                    FlowLinksjsonstring = FlowLinksjsonstring + "{\"startingX\":" + endingX + ",\"startingY\":" + endingY + ",\"endingX\":" + (tX + 3) + ",\"endingY\":" + (tY + 3) + ",\"PreviousStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.First).Value.ToString() + "\",\"NextStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.Last).Value.ToString() + "\"},";
                                    break;
                                }
                                else
                                {
                                    // Here endingY equals tY only when the start's y matches the
                                    // join's scaled y, and then endingX is not moved by 3.
                                    if (endingY != tY)
                                    {
                                        endingX = endingX + 3;
                                    }                                    
                                    FlowLinksjsonstring = FlowLinksjsonstring + "{\"startingX\":" + startingX + ",\"startingY\":" + startingY + ",\"endingX\":" + endingX + ",\"endingY\":" + endingY + ",\"PreviousStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.First).Value.ToString() + "\",\"NextStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.Last).Value.ToString() + "\"},";
                                    FlowLinksjsonstring = FlowLinksjsonstring + "{\"startingX\":" + endingX + ",\"startingY\":" + endingY + ",\"endingX\":" + (tX + 3) + ",\"endingY\":" + (tY - 3) + ",\"PreviousStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.First).Value.ToString() + "\",\"NextStep\":\"" + ((Newtonsoft.Json.Linq.JProperty)child.Last).Value.ToString() + "\"},";
                                    break;
                                }
                            }
                            // Only the first step matching the target is used. A task target whose
                            // start y equals endingY / 10, or a target of any other type, writes
                            // nothing for this link.
                            break;
                        }
                    }
                    }
                    catch (FormatException)
                    {
                    }
                }
            }
            catch (FormatException)
            {

            }

            // Same trailing-comma trim as DrawWorkFlowLinks. When no segment was written, the text
            // is "[" and yields "[]".
            FlowLinksjsonstringrecordLength = FlowLinksjsonstring.Length;
            if (FlowLinksjsonstringrecordLength > 1)
            {
                int indOfLastComma = FlowLinksjsonstring.LastIndexOf(',');

                if (indOfLastComma == FlowLinksjsonstringrecordLength - (FlowLinksjsonstringrecordLength - indOfLastComma))
                {
                    FlowLinksjsonstring = FlowLinksjsonstring.Substring(0, FlowLinksjsonstringrecordLength - (FlowLinksjsonstringrecordLength - indOfLastComma));
                }
            }

            FlowLinksjsonstring = FlowLinksjsonstring + "]";

            // Unlike DrawWorkFlowLinks, this returns the hand-built text, with step IDs placed
            // between quotes exactly as they are.
            return FlowLinksjsonstring;
        }
    }
}
