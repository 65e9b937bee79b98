/*
 * Prepares workflow data from the ROUTE and EO tables for the interim MIG_ tables. It reads
 * correction rows and tool parameter values into static dictionaries, fetches each route's or EO's
 * workflow JSON, splits that JSON into links and shapes, and hands everything to
 * CorrectDuplicateIDs. Main reads app settings, may truncate the interim tables, loads the EO
 * status list and shows Form1 modally on one open SqlConnection, closing it when the form returns.
 * ExecuteEOData and ExecuteWFData each call their Fetch method before looping, because the loop
 * and the Prepare calls read the dictionaries that Fetch fills. The static dictionaries live for
 * the whole process and are added to across calls.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using System.Collections;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Configuration;
using System.IO;
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using System.Data;
using Newtonsoft.Json.Linq;
using PlmDbLayer;
using PlmWorkflowOperations;


namespace PlmWorkflow_Migration_LN
{
    class Program
    {
        /// <summary>
        /// Route ids for the route pass. FetchRouteDataAndCorrectionData replaces this list with a
        /// new one on each ExecuteWFData call, holding every ROUTE_ID except "REJECT".
        /// </summary>
        public static List<string> RouteIDCollection = new List<string>();
        /// <summary>
        /// Maps EO_ID to ROUTE_ID for the EO pass. FetchEODataAndCorrectionData replaces it through
        /// its out parameter on each ExecuteEOData call.
        /// </summary>
        public static Dictionary<string, string> EOIDCollection = new Dictionary<string, string>();
        /// <summary>
        /// Passed by ref into PrepareEOData and PrepareRouteData, so those calls may replace this
        /// field. Nothing else here reads or writes it.
        /// </summary>
        public static Dictionary<string, List<string>> columnNamesCollection = new Dictionary<string, List<string>>();
        /// <summary>
        /// Route system-command corrections from MIG_CORRECT_RT_SYS_CMD, keyed
        /// "ROUTE_ID;STEP_ID;SYSTEM_CMD_TEXT" and holding NEW_SYSTEM_CMD_TEXT. Only non-blank new
        /// values are stored.
        /// </summary>
        public static Dictionary<string, string> RTSystemStepNewData = new Dictionary<string, string>();
        /// <summary>
        /// Route step corrections from MIG_CORRECT_ROUTE_STEP, keyed "ROUTE_ID;STEP_ID" and holding
        /// NEW_STEP_ID. For example, route 10 and step S2 give the key "10;S2".
        /// </summary>
        public static Dictionary<string, string> RTStepNewData = new Dictionary<string, string>();
        /// <summary>
        /// Maps a source table name to its interim table name, such as "ROUTE" to "MIG_ROUTE". The
        /// EO and route groups use distinct keys, so both groups can be present at once.
        /// </summary>
        public static Dictionary<string, string> MIGTableNameList = new Dictionary<string, string>();
        /// <summary>
        /// EO step corrections from MIG_CORRECT_EO_ROUTE_STEP, keyed "ROUTE_ID;STEP_ID" like the
        /// route map.
        /// </summary>
        public static Dictionary<string, string> EORTStepNewData = new Dictionary<string, string>();
        /// <summary>
        /// EO system-command corrections from MIG_CORRECT_EO_RT_SYS_CMD, keyed
        /// "ROUTE_ID;STEP_ID;SYSTEM_CMD_TEXT".
        /// </summary>
        public static Dictionary<string, string> EORTSystemStepNewData = new Dictionary<string, string>();
        /// <summary>
        /// Maps an EXCEPTION_EO id to the EO_ID of the REJECT-route EO that refers to it. Later
        /// rows for the same exception EO replace earlier ones.
        /// </summary>
        public static Dictionary<string, string> RejectEOIDCollection = new Dictionary<string, string>();
        /// <summary>
        /// Maps an original tool PRM_VALUE to its corrected value. The corrected value is an empty
        /// string when no project match is found.
        /// </summary>
        public static Dictionary<string, string> newPrmVals = new Dictionary<string, string>();

        /// <summary>
        /// Entry point. The connection opened here stays open while Form1 is shown and is closed
        /// only after ShowDialog returns.
        /// </summary>
        static void Main()
        {
            // log stays null unless GenerateLog is "YES" in any letter case, so every LogWrite
            // call below is guarded by a null check.
            LogWriter log = null;
            String logStatus = ReadSetting("GenerateLog");
            if (!String.IsNullOrEmpty(logStatus) && logStatus.ToUpper().Equals("YES"))
                log = new LogWriter("Migration of Workflow data to Interim MIG tables...");

            // Without a LogWriter, only a start entry and an end entry are appended to errlog.txt
            // through WriteToLog.
            if (log == null)
                WriteToLog("Execition Started..");

            // This configured string is only handed to Form1. The SqlConnection itself is opened
            // with the string returned by DataAccess.PLMConnString().
            string ConnectionString = ReadSetting("PLMConnectionString");
            SqlConnection connection = new SqlConnection();
            if (connection != null)
            {
                PlmDbLayer.DataAccess dataAccess = new PlmDbLayer.DataAccess();
                if (dataAccess != null)
                {
                    connection.ConnectionString = dataAccess.PLMConnString();                    

                    // A failure to open throws out of Main, because nothing here catches it.
                    connection.Open();

                    #region  Get the EO Status details 
                    if (connection.State == System.Data.ConnectionState.Open)
                    {
                        // ReadSetting returns a single space for a missing key, so this check
                        // passes in that case and the else branch then tests the two narrower
                        // settings. An empty value, which comes only from a configuration error,
                        // skips truncation entirely.
                        String truncateOfMIGTables = ReadSetting("CleanInterimTablesMetaData");
                        if (!String.IsNullOrEmpty(truncateOfMIGTables))
                        {
                            if (truncateOfMIGTables.ToUpper().Equals("YES"))
                                RemoveInterimTablesData(connection, true, true);
                            else
                            {
                                // For example, CleanInterimEOTablesMetaData "yes" with
                                // CleanInterimWFTablesMetaData missing truncates only the EO
                                // tables. Both set to "YES" truncates both groups.
                                String truncateEORouteTables = ReadSetting("CleanInterimEOTablesMetaData");
                                String truncateWFRTTables = ReadSetting("CleanInterimWFTablesMetaData");
                                if (truncateEORouteTables.ToUpper().Equals("YES") && truncateWFRTTables.ToUpper().Equals("YES"))
                                    RemoveInterimTablesData(connection, true, true);
                                else if (truncateEORouteTables.ToUpper().Equals("YES"))
                                    RemoveInterimTablesData(connection, true, false);
                                else if (truncateWFRTTables.ToUpper().Equals("YES"))
                                    RemoveInterimTablesData(connection, false, true);
                            }
                        }


                        // Loads the EO status lookup values as VALUE_ID to SHORT_DESCR. This map
                        // is what Form1 receives as its list of statuses.
                        String s = "select VALUE_ID, SHORT_DESCR from ZZ_UDCDTYPE where TYPE_NAME = 'UNCH_EO_STATUS'";
                        SqlCommand cmd = new SqlCommand(s, connection);
                        IDataReader idrr = cmd.ExecuteReader();
                        Dictionary<int, string> statusIDs = new Dictionary<int, string>();
                        while (idrr.Read())
                        {
                            int value_id = Convert.ToInt32(idrr.GetValue(0));
                            string short_descr = idrr.GetValue(1).ToString();
                            // A repeated VALUE_ID makes Add throw, so each VALUE_ID for this type
                            // must be unique.
                            statusIDs.Add(value_id, short_descr);
                        }

                        // The reader has to be closed before another command runs on the same
                        // connection, unless the connection string enables multiple active result
                        // sets.
                        if (!idrr.IsClosed)
                            idrr.Close();
                        #endregion

                        // Form1 receives the open connection and the configured connection string.
                        // ShowDialog blocks until the form closes.
                        Form1 f = new Form1(statusIDs, connection, ConnectionString);
                        f.Log = log;
                        f.ShowDialog();
                    }

                    // Closing happens after the modal form returns, so the connection remains
                    // usable for the whole time the form is open.
                    if (log != null)
                        log.LogWrite("LOG START: Connection closing");
                    connection.Close();
                    if (log != null)
                        log.LogWrite("LOG END: Connection closed");

                    if (log == null)
                        WriteToLog("Execution Completed..");
                }
            }
        }

        #region Clean the data that is added to Interim tables
        /// <summary>
        /// Empties whole interim tables with TRUNCATE. Each flag sends one multi-statement batch,
        /// and with both defaults left false nothing runs.
        /// </summary>
        public static void RemoveInterimTablesData(SqlConnection connection, Boolean truncateEOData = false, Boolean truncateRoute = false)
        {
            if (truncateEOData)
            {
                // Line breaks separate the statements, and SQL Server runs the whole text as a
                // single batch.
                string commanStr = @"TRUNCATE TABLE MIG_EO 
TRUNCATE TABLE MIG_EO_CHECKIN_PRM 
TRUNCATE TABLE MIG_EO_CHECKOUT_PRM 
TRUNCATE TABLE MIG_EO_CONTEXT 
TRUNCATE TABLE MIG_EO_DISTRIBUTION_PRM 
TRUNCATE TABLE MIG_EO_DOC 
TRUNCATE TABLE MIG_EO_DOC_RESPONSE 
TRUNCATE TABLE MIG_EO_DUE_EVENTS 
TRUNCATE TABLE MIG_EO_EO 
TRUNCATE TABLE MIG_EO_EXT_CMNT 
TRUNCATE TABLE MIG_EO_HISTORY 
TRUNCATE TABLE MIG_EO_ITEM 
TRUNCATE TABLE MIG_EO_ITEM_RSPNS 
TRUNCATE TABLE MIG_EO_LOG 
TRUNCATE TABLE MIG_EO_MODIFICATION_PRM 
TRUNCATE TABLE MIG_EO_PS_CHILDREN 
TRUNCATE TABLE MIG_EO_REJECT_STEP 
TRUNCATE TABLE MIG_EO_ROUTE 
TRUNCATE TABLE MIG_EO_ROUTE_LABEL 
TRUNCATE TABLE MIG_EO_ROUTE_LINE 
TRUNCATE TABLE MIG_EO_ROUTE_STEP 
TRUNCATE TABLE MIG_EO_RT_ASSOCIAT 
TRUNCATE TABLE MIG_EO_RT_CUR_STP 
TRUNCATE TABLE MIG_EO_RT_CUR_STP_Q 
TRUNCATE TABLE MIG_EO_RT_STP_DOC 
TRUNCATE TABLE MIG_EO_RT_STP_ITEM 
TRUNCATE TABLE MIG_EO_RT_SYST_STP 
TRUNCATE TABLE MIG_EO_RT_TOOL_PRM 
TRUNCATE TABLE MIG_EO_RT_TOOL_STP 
TRUNCATE TABLE MIG_EO_RT_TRNS_STP 
TRUNCATE TABLE MIG_EO_RT_USR_STP 
TRUNCATE TABLE MIG_EO_SENDTOPROD_PRM 
TRUNCATE TABLE MIG_EO_SENDTO_PROD_CMP_PROJ ";
                SqlCommand cmd = new SqlCommand(commanStr, connection);
                cmd.ExecuteNonQuery();
            }

            if (truncateRoute)
            {
                // Route-side interim tables, cleared independently of the EO tables above.
                string commandStr2 = @"TRUNCATE TABLE MIG_ROUTE 
TRUNCATE TABLE MIG_ROUTE_LABEL 
TRUNCATE TABLE MIG_ROUTE_LINE 
TRUNCATE TABLE MIG_ROUTE_STEP 
TRUNCATE TABLE MIG_ROUTE_STEP_DOC 
TRUNCATE TABLE MIG_ROUTE_STP_ITEM 
TRUNCATE TABLE MIG_RT_DUE_EVENTS 
TRUNCATE TABLE MIG_RT_SYS_STP 
TRUNCATE TABLE MIG_RT_TOOL_STP 
TRUNCATE TABLE MIG_RT_TOOL_PRM 
TRUNCATE TABLE MIG_RT_TRNS_STP 
TRUNCATE TABLE MIG_RT_USR_STP 
TRUNCATE TABLE MIG_ROUTE_MODIFICATION_PRM 
TRUNCATE TABLE MIG_ROUTE_SENDTOPROD_PRM 
TRUNCATE TABLE MIG_ROUTE_SENDTO_PROD_CMP_PROJ 
TRUNCATE TABLE MIG_ROUTE_CHECKIN_PRM 
TRUNCATE TABLE MIG_ROUTE_CHECKOUT_PRM 
TRUNCATE TABLE MIG_ROUTE_DISTRIBUTION_PRM";
                SqlCommand cmd = new SqlCommand(commandStr2, connection);
                cmd.ExecuteNonQuery();
            }
        }
        #endregion

        #region Migrate Data of EO
        /// <summary>
        /// The EO pass. iStatus is used only when b_inputStatus is set, and datetime1 and datetime2
        /// are used only when their matching flags are set. The connection is reopened only when
        /// its state is exactly Closed.
        /// </summary>
        public static void ExecuteEOData(LogWriter log, SqlConnection connection, string ConnectionString, int iStatus, DateTime datetime1, DateTime datetime2, bool b_datetime1 = false, bool b_datetime2 = false, bool b_inputStatus = false)
        {
            string type = string.Empty;
            string JSON = string.Empty;
            CorrectDuplicateIDs correctDuplicateIDs = new CorrectDuplicateIDs();

            if (connection.State == System.Data.ConnectionState.Closed)
            {
                if (log != null)
                    log.LogWrite(@"LOG START: Connection Opening");
                connection.Open();
                if (log != null)
                    log.LogWrite(@"LOG END: Connection Opened");
            }

            // Must run before the loop. It appends to the EO correction maps and the reject map,
            // and it replaces EOIDCollection with a newly built dictionary.
            FetchEODataAndCorrectionData(log, connection, EORTStepNewData, EORTSystemStepNewData, MIGTableNameList, RejectEOIDCollection, iStatus, datetime1, datetime2, out EOIDCollection, b_datetime1, b_datetime2, b_inputStatus);

            if (log != null)
                log.LogWrite(@"LOG START: Looping through EO_ID collection without REJECT templates");
            // FetchEODataAndCorrectionData adds entries as (EO_ID, ROUTE_ID).
            foreach (var item in EOIDCollection)
            {
                string eoid = item.Key;
                string routeid = item.Value;

                if (log != null)
                {
                    log.LogWrite(@"LOG START: EO_ID = " + eoid + " ; ROUTE_ID = " + routeid + " ");
                    log.LogWrite(@"LOG START: getWorkFlowData for EOID = " + eoid + " ; ROUTE_ID = " + routeid + " ");
                }
                // A fresh instance per EO, because each instance keeps its rows and appends its JSON.
                PlmWorkflowOperations.PlmGetWorkFlowParams plmParams = new PlmWorkflowOperations.PlmGetWorkFlowParams();
                // type is passed as an empty string, and the eoid argument selects the EO's copy
                // of the route. JSON receives the workflow text.
                plmParams.getWorkFlowData(routeid, type, out JSON, ConnectionString, eoid);
                if (log != null)
                {
                    log.LogWrite(@"LOG END: getWorkFlowData for EOID = " + eoid + " ; ROUTE_ID = " + routeid + " ");
                    log.LogWrite(@"LOG START: Steps , Links Extraction from EO JSON string");
                }
                // The cast requires the returned text to be a JSON object. Any other top-level
                // JSON value would make the cast fail.
                JObject json = (JObject)JsonConvert.DeserializeObject(JSON);
                Dictionary<int, string[]> links = new Dictionary<int, string[]>();
                Dictionary<string, int[]> shapes = new Dictionary<string, int[]>();

                // links is keyed by link position (0, 1, 2, ...) and holds {PreviousStep,
                // NextStep}. shapes is keyed by step_id and holds {x, y}. A repeated step_id makes
                // Add throw. An empty JSON object leaves both maps empty, and preparation still
                // runs with them.
                if (json.HasValues)
                {
                    // When the object has any property, both tokens must exist, because Children()
                    // is called on the SelectToken result without a null check.
                    var FlowLinksObj = json.SelectToken("FlowLinksjsonstring");
                    var FlowShapesObj = json.SelectToken("FlowShapesjsonstring");

                    IEnumerable<JToken> jfLinksChild = FlowLinksObj.Children();
                    IEnumerable<JToken> jfShapesChild = FlowShapesObj.Children();

                    int x = 0;
                    foreach (var jv in jfLinksChild)
                    {
                        string previousStep = jv.SelectToken("PreviousStep").Value<string>();
                        string nextStep = jv.SelectToken("NextStep").Value<string>();

                        links.Add(x, new string[2] { previousStep, nextStep });
                        x++;
                    }

                    foreach (var jv in jfShapesChild)
                    {
                        string stepId = jv.SelectToken("step_id").Value<string>();
                        int xPos = jv.SelectToken("x").Value<int>();
                        int yPos = jv.SelectToken("y").Value<int>();
                        shapes.Add(stepId, new int[2] { xPos, yPos });
                    }
                }
                // Clears the parsed tree once extraction is done. links and shapes already hold
                // their own strings and ints, so they are not affected.
                json.RemoveAll();

                if (log != null)
                {
                    log.LogWrite(@"LOG END: Steps , Links Extraction from EO JSON string");
                    log.LogWrite(@"LOG START: PrepareEOData ");
                }


                // PrepareEOData receives this EO's links and shapes together with the shared
                // correction maps and parameter values. One CorrectDuplicateIDs instance serves
                // every EO in the loop.
                correctDuplicateIDs.PrepareEOData(log, connection, ConnectionString, routeid, links, shapes, RejectEOIDCollection, ref columnNamesCollection, MIGTableNameList, EORTSystemStepNewData, EORTStepNewData, newPrmVals, eoid);
                if (log != null)
                {
                    log.LogWrite(@"LOG END: PrepareEOData ");
                    log.LogWrite(@"LOG END: EO_ID = " + eoid + " ; ROUTE_ID = " + routeid + " ");
                }
            }

            if (log != null)
            {
                log.LogWrite(@"LOG END: Looping through EO_ID collection without REJECT templates");
                log.LogWrite(@"LOG START: Migrating EO ROUTE TOOL PARAM data to interim MIG EO Param tables");
            }
            // Runs once, after every EO has been prepared, on the same CorrectDuplicateIDs
            // instance that the loop used.
            correctDuplicateIDs.executeInsertEORouteToolDataIntoEOParamTables(log, connection);

            if (log != null)
                log.LogWrite(@"LOG END: Migrating EO ROUTE TOOL PARAM data to interim MIG EO Param tables");

        }
        #endregion

        #region Migrate Data of ROUTE
        /// <summary>
        /// The route pass. It has no date or status filter and does not reopen the connection, so
        /// the caller must pass a connection that is already open.
        /// </summary>
        public static void ExecuteWFData(LogWriter log, SqlConnection connection, string ConnectionString)
        {
            string type = string.Empty;
            string JSON = string.Empty;
            CorrectDuplicateIDs correctDuplicateIDs = new CorrectDuplicateIDs();
            // Fills the route correction maps, registers the route MIG tables, builds newPrmVals,
            // and replaces RouteIDCollection.
            FetchRouteDataAndCorrectionData(log, connection, MIGTableNameList, RTSystemStepNewData, RTStepNewData, newPrmVals, out RouteIDCollection);
            if (log != null)
                log.LogWrite(@"LOG START: Looping through ROUTE_ID collection ");

            Boolean needToAddTo_ROUTE_TOOL_PARAM = false;
            foreach (var _route in RouteIDCollection)
            {
                if (log != null)
                {
                    log.LogWrite(@"LOG START: ROUTE_ID = " + _route + " ");
                    log.LogWrite(@"LOG START: getWorkFlowData for ROUTE_ID = " + _route + "; ");
                }
                // A fresh instance per route, because each instance keeps its rows and appends its JSON.
                PlmWorkflowOperations.PlmGetWorkFlowParams plmParams = new PlmWorkflowOperations.PlmGetWorkFlowParams();
                // No EO id is passed here, so the data is for the route definition itself.
                plmParams.getWorkFlowData(_route, type, out JSON, ConnectionString);

                if (log != null)
                {
                    log.LogWrite(@"LOG END: getWorkFlowData for ROUTE_ID = " + _route + "; ");
                    log.LogWrite(@"LOG START: Steps , Links Extraction from JSON string");
                }
                JObject json = (JObject)JsonConvert.DeserializeObject(JSON);
                Dictionary<int, string[]> links = new Dictionary<int, string[]>();
                Dictionary<string, int[]> shapes = new Dictionary<string, int[]>();

                // This is the same extraction as for EOs. links is keyed by link order, and shapes
                // by step_id, which must be unique.
                if (json.HasValues)
                {
                    var FlowLinksObj = json.SelectToken("FlowLinksjsonstring");
                    var FlowShapesObj = json.SelectToken("FlowShapesjsonstring");

                    IEnumerable<JToken> jfLinksChild = FlowLinksObj.Children();
                    IEnumerable<JToken> jfShapesChild = FlowShapesObj.Children();

                    int x = 0;
                    foreach (var jv in jfLinksChild)
                    {

                        string previousStep = jv.SelectToken("PreviousStep").Value<string>();
                        string nextStep = jv.SelectToken("NextStep").Value<string>();

                        // For example, links
                        // [{PreviousStep:"A",NextStep:"B"},{PreviousStep:"B",NextStep:"C"}]
                        // produce 0→{A,B} and 1→{B,C}.
                        links.Add(x, new string[2] { previousStep, nextStep });
                        x++;
                    }

                    foreach (var jv in jfShapesChild)
                    {
                        string stepId = jv.SelectToken("step_id").Value<string>();
                        int xPos = jv.SelectToken("x").Value<int>();
                        int yPos = jv.SelectToken("y").Value<int>();
                        shapes.Add(stepId, new int[2] { xPos, yPos });
                    }
                }
                json.RemoveAll();

                if (log != null)
                {
                    log.LogWrite(@"LOG END: Steps , Links Extraction from JSON string");
                    log.LogWrite(@"LOG START: PrepareRouteData ");
                }

                // RejectEOIDCollection holds whatever an earlier EO fetch in this process stored
                // in it, or nothing if no EO fetch has run.
                correctDuplicateIDs.PrepareRouteData(log, connection, ConnectionString, _route, links, shapes, RejectEOIDCollection, ref columnNamesCollection, MIGTableNameList, RTSystemStepNewData, RTStepNewData, newPrmVals);

                if (log != null)
                {
                    log.LogWrite(@"LOG END: PrepareRouteData ");
                    log.LogWrite(@"LOG END: ROUTE_ID = " + _route + " ");
                }
            }

            if (log != null)
                log.LogWrite(@"LOG END: Looping through ROUTE_ID collection ");

            if (log != null)
                log.LogWrite(@"LOG START: Migrating ROUTE TOOL PARAM data to interim MIG Param tables");

            // Runs once, after every route has been prepared. The flag is passed by ref and starts
            // out false.
            correctDuplicateIDs.InsertRouteToolDataIntoRouteToolParamTables(log, connection, ref needToAddTo_ROUTE_TOOL_PARAM);

            if (log != null)
                log.LogWrite(@"LOG END: Migrating ROUTE TOOL PARAM data to interim MIG Param tables");

        }
        #endregion

        #region Fetch EO data and correction related data from interim MIG correction tables.
        /// <summary>
        /// Performs four reads in sequence: EO step corrections, EO system-command corrections, the
        /// EO list, and the reject EOs. Each reader is closed before the next command runs on the
        /// shared connection.
        /// </summary>
        private static void FetchEODataAndCorrectionData(LogWriter log, SqlConnection connection,
            Dictionary<string, string> EORTStepNewData, Dictionary<string, string> EORTSystemStepNewData, Dictionary<string, string> MIGTableNameList,
            Dictionary<string, string> RejectEOIDCollection, int iStatus, DateTime datetime1, DateTime datetime2,
            out Dictionary<string, string> eOIDCollection, bool b_datetime1 = false, bool b_datetime2 = false, bool b_inputStatus = false)
        {
            eOIDCollection = new Dictionary<string, string>();
            string queryString = string.Empty;
            if (log != null)
                log.LogWrite(@"LOG START: MIG_CORRECT_EO_ROUTE_STEP to collection ");
            queryString = "select distinct ROUTE_ID, STEP_ID, NEW_STEP_ID from MIG_CORRECT_EO_ROUTE_STEP ";

            SqlCommand command = new SqlCommand(queryString, connection);

            IDataReader idrr = command.ExecuteReader();

            while (idrr.Read())
            {
                // ROUTE_ID can be of any type and is turned into text. STEP_ID is read with
                // GetString, so it must be non-null text.
                string key = idrr.GetValue(0).ToString() + ";" + idrr.GetString(1);
                string val = idrr.GetValue(2).ToString();

                // A NULL NEW_STEP_ID arrives as DBNull, whose ToString is empty, so rows with a
                // blank or NULL new value are skipped. Only real replacements are stored.
                if (!string.IsNullOrEmpty(val) && !string.IsNullOrWhiteSpace(val))
                    EORTStepNewData.Add(key, val);
            }

            if (!idrr.IsClosed)
                idrr.Close();

            if (log != null)
            {
                log.LogWrite(@"LOG END: MIG_CORRECT_EO_ROUTE_STEP to collection ");
                log.LogWrite(@"LOG START: MIG_CORRECT_EO_RT_SYS_CMD to collection ");
            }
            queryString = "select distinct ROUTE_ID, STEP_ID, SYSTEM_CMD_TEXT, NEW_SYSTEM_CMD_TEXT from MIG_CORRECT_EO_RT_SYS_CMD";

            command = new SqlCommand(queryString, connection);

            idrr = command.ExecuteReader();

            while (idrr.Read())
            {
                // For example, route 10, step S2 and command text "cmd" give the key "10;S2;cmd".
                string key = idrr.GetValue(0).ToString() + ";" + idrr.GetString(1) + ";" + idrr.GetString(2);
                string val = idrr.GetValue(3).ToString();

                if (!string.IsNullOrEmpty(val) && !string.IsNullOrWhiteSpace(val))
                    EORTSystemStepNewData.Add(key, val);
            }

            if (!idrr.IsClosed)
                idrr.Close();

            if (log != null)
            {
                log.LogWrite(@"LOG END: MIG_CORRECT_EO_RT_SYS_CMD to collection ");
                log.LogWrite(@"LOG START: Fetching EO data from EO table other than REJECT templates");
            }

            // The SQL drops EO_ID 'REJECT', and the loop below also drops rows whose ROUTE_ID is
            // "REJECT". EOs on the REJECT route are gathered by the later query instead.
            queryString = @"SELECT ROUTE_ID, EO_TYPE, EO_ID, EXCEPTION_EO, STRING5 FROM EO WHERE EO_ID <> 'REJECT'";

            // With both dates set, rows are kept when UPDATED_ON is between them, bounds
            // inclusive. With only datetime1 (from) set, rows are kept when UPDATED_ON is strictly
            // after it; with only datetime2 (to) set, strictly before it. With neither set, no date
            // filter applies. With b_inputStatus set, only EOs of STATUS iStatus are kept.
            if (b_datetime1 && b_datetime2 != false)
                queryString = queryString + " AND UPDATED_ON BETWEEN @datetime1 AND @datetime2 ";
            else if (b_datetime1)
                queryString = queryString + " AND UPDATED_ON > @datetime1 ";
            else if (b_datetime2)
                queryString = queryString + " AND UPDATED_ON < @datetime2 ";
            if (b_inputStatus)
                queryString = queryString + " AND STATUS = @status ";

            // A parameter is added only when its flag is set, so the parameters match exactly the
            // placeholders appended above.
            command = new SqlCommand(queryString, connection);
            if (b_datetime1)
                command.Parameters.AddWithValue("@datetime1", datetime1);
            if (b_datetime2)
                command.Parameters.AddWithValue("@datetime2", datetime2);
            if (b_inputStatus)
                command.Parameters.AddWithValue("@status", iStatus);
            idrr = command.ExecuteReader();

            while (idrr.Read())
            {
                string routeId = idrr.GetValue(0).ToString();
                string eoId = idrr.GetValue(2).ToString();
                if (!routeId.Equals("REJECT"))
                    eOIDCollection.Add(eoId, routeId);
            }

            if (!idrr.IsClosed)
                idrr.Close();

            if (log != null)
            {
                log.LogWrite(@"LOG END: Fetching EO data from EO table other than REJECT templates");
                log.LogWrite(@"LOG START: Adding EO related tables, MIG EO tables into a collection");
            }
            // Registers the EO table group only when at least one EO was found and the group is
            // not registered yet. "EO_ROUTE" stands in as the check for the whole group.
            if (eOIDCollection.Count > 0)
                if (!MIGTableNameList.ContainsKey("EO_ROUTE"))
                {
                    MIGTableNameList.Add("EO_ROUTE", "MIG_EO_ROUTE");
                    MIGTableNameList.Add("EO_ROUTE_LABEL", "MIG_EO_ROUTE_LABEL");
                    MIGTableNameList.Add("EO_ROUTE_LINE", "MIG_EO_ROUTE_LINE");
                    MIGTableNameList.Add("EO_ROUTE_STEP", "MIG_EO_ROUTE_STEP");
                    MIGTableNameList.Add("EO_RT_STP_DOC", "MIG_EO_RT_STP_DOC");
                    MIGTableNameList.Add("EO_RT_STP_ITEM", "MIG_EO_RT_STP_ITEM");
                    MIGTableNameList.Add("EO_RT_DUE_EVENTS", "MIG_EO_RT_DUE_EVENTS");
                    MIGTableNameList.Add("EO_RT_TOOL_PRM", "MIG_EO_RT_TOOL_PRM");
                    MIGTableNameList.Add("EO_RT_TOOL_STP", "MIG_EO_RT_TOOL_STP");
                    MIGTableNameList.Add("EO_RT_TRNS_STP", "MIG_EO_RT_TRNS_STP");
                    MIGTableNameList.Add("EO_RT_SYST_STP", "MIG_EO_RT_SYST_STP");
                    MIGTableNameList.Add("EO_RT_USR_STP", "MIG_EO_RT_USR_STP");
                    MIGTableNameList.Add("EO", "MIG_EO");
                    MIGTableNameList.Add("EO_CONTEXT", "MIG_EO_CONTEXT");
                    MIGTableNameList.Add("EO_DOC", "MIG_EO_DOC");
                    MIGTableNameList.Add("EO_DOC_RESPONSE", "MIG_EO_DOC_RESPONSE");
                    MIGTableNameList.Add("EO_DUE_EVENTS", "MIG_EO_DUE_EVENTS");
                    MIGTableNameList.Add("EO_EO", "MIG_EO_EO");
                    MIGTableNameList.Add("EO_EXT_CMNT", "MIG_EO_EXT_CMNT");
                    MIGTableNameList.Add("EO_HISTORY", "MIG_EO_HISTORY");
                    MIGTableNameList.Add("EO_RT_CUR_STP_Q", "MIG_EO_RT_CUR_STP_Q");
                    MIGTableNameList.Add("EO_ITEM", "MIG_EO_ITEM");
                    MIGTableNameList.Add("EO_ITEM_RSPNS", "MIG_EO_ITEM_RSPNS");
                    MIGTableNameList.Add("EO_LOG", "MIG_EO_LOG");
                    MIGTableNameList.Add("EO_KEYWORD", "MIG_EO_KEYWORD");
                    MIGTableNameList.Add("EO_PS", "MIG_EO_PS_CHILDREN");
                    MIGTableNameList.Add("EO_RT_ASSOCIAT", "MIG_EO_RT_ASSOCIAT");
                    MIGTableNameList.Add("EO_RT_CUR_STP", "MIG_EO_RT_CUR_STP");
                }
            if (log != null)
            {
                log.LogWrite(@"LOG END: Adding EO related tables, MIG EO tables into a collection");
                log.LogWrite(@"LOG START: Fetching EO data from EO table with REJECT templates and Exception EO <> 2 (NOT with Status as COMPLETED)");
            }

            // Selects EOs on the REJECT route whose EXCEPTION_EO points to an EO with STATUS other
            // than 2.
            queryString = @"SELECT EO_ID, EXCEPTION_EO, STRING5 FROM EO where ROUTE_ID = 'REJECT' and EXCEPTION_EO IN (SELECT EO_ID from EO where STATUS <> 2)";
            command = new SqlCommand(queryString, connection);
            idrr = command.ExecuteReader();

            while (idrr.Read())
            {
                string exceptionEO = idrr.GetValue(1).ToString();
                string eoId = idrr.GetValue(0).ToString();
                // Removing first and then adding means the last row read for an exception EO wins.
                // The query has no ORDER BY, so that order is whatever the server returns.
                if (RejectEOIDCollection.ContainsKey(exceptionEO))
                    RejectEOIDCollection.Remove(exceptionEO);
                RejectEOIDCollection.Add(exceptionEO, eoId);
            }

            if (!idrr.IsClosed)
                idrr.Close();

            if (log != null)
                log.LogWrite(@"LOG END: Fetching EO data from EO table with REJECT templates and Exception EO <> 2 (NOT with Status as COMPLETED)");
        }

        /// <summary>
        /// Reads the route system-command corrections and step corrections, lists the routes,
        /// registers the route MIG tables, and builds newPrmVals from the tool parameter values of
        /// both routes and EOs.
        /// </summary>
        private static void FetchRouteDataAndCorrectionData(LogWriter log, SqlConnection connection, Dictionary<string,
            string> MIGTableNameList, Dictionary<string, string> RTSystemStepNewData, Dictionary<string, string>
            RTStepNewData, Dictionary<string, string> newPrmVals, out List<string> RouteIDCollection)
        {
            RouteIDCollection = new List<string>();
            string queryString = string.Empty;
            if (log != null)
                log.LogWrite(@"LOG START: MIG_CORRECT_RT_SYS_CMD to collection ");

            queryString = "select distinct ROUTE_ID, STEP_ID, SYSTEM_CMD_TEXT, NEW_SYSTEM_CMD_TEXT from MIG_CORRECT_RT_SYS_CMD";
            SqlCommand command = new SqlCommand(queryString, connection);

            IDataReader idrr = command.ExecuteReader();

            while (idrr.Read())
            {
                // Builds the same three-part key as the EO system-command map. STEP_ID and
                // SYSTEM_CMD_TEXT must be non-null text.
                string key = idrr.GetValue(0).ToString() + ";" + idrr.GetString(1) + ";" + idrr.GetString(2);
                string val = idrr.GetValue(3).ToString();

                if (!string.IsNullOrEmpty(val) && !string.IsNullOrWhiteSpace(val))
                    RTSystemStepNewData.Add(key, val);
            }

            if (!idrr.IsClosed)
                idrr.Close();

            if (log != null)
            {
                log.LogWrite(@"LOG END: MIG_CORRECT_RT_SYS_CMD to collection ");
                log.LogWrite(@"LOG START: MIG_CORRECT_ROUTE_STEP to collection ");
            }

            queryString = "select distinct ROUTE_ID, STEP_ID, NEW_STEP_ID from MIG_CORRECT_ROUTE_STEP";
            command = new SqlCommand(queryString, connection);

            idrr = command.ExecuteReader();

            while (idrr.Read())
            {
                string key = idrr.GetValue(0).ToString() + ";" + idrr.GetString(1);
                string val = idrr.GetValue(2).ToString();

                if (!string.IsNullOrEmpty(val) && !string.IsNullOrWhiteSpace(val))
                    RTStepNewData.Add(key, val);
            }

            if (!idrr.IsClosed)
                idrr.Close();

            if (log != null)
                log.LogWrite(@"LOG END: MIG_CORRECT_ROUTE_STEP to collection ");

            if (log != null)
                log.LogWrite(@"LOG START: Fetching ROUTE_ID from ROUTE table ");

            // Every ROUTE row except "REJECT" is collected, in the order the server returns.
            // EO_TYPE is read but not used.
            SqlCommand cmd = connection.CreateCommand();
            cmd.CommandText = "SELECT  ROUTE_ID,EO_TYPE FROM ROUTE";
            idrr = cmd.ExecuteReader();

            while (idrr.Read())
            {
                string _route = idrr.GetValue(0).ToString();

                if (!_route.Equals("REJECT"))
                    RouteIDCollection.Add(_route);
            }

            if (!idrr.IsClosed)
                idrr.Close();

            if (log != null)
            {
                log.LogWrite(@"LOG END: Fetching ROUTE_ID from ROUTE table ");
                log.LogWrite(@"LOG START: Adding ROUTE tables, MIG ROUTE tables to collection ");
            }

            // The route group is registered only when routes exist and "ROUTE" is absent, so
            // repeated calls do not add the same keys twice.
            if (RouteIDCollection.Count > 0)
                if (!MIGTableNameList.ContainsKey("ROUTE"))
                {
                    MIGTableNameList.Add("ROUTE", "MIG_ROUTE");
                    MIGTableNameList.Add("ROUTE_KEYWORD", "MIG_ROUTE_KEYWORD");
                    MIGTableNameList.Add("ROUTE_LABEL", "MIG_ROUTE_LABEL");
                    MIGTableNameList.Add("ROUTE_LINE", "MIG_ROUTE_LINE");
                    MIGTableNameList.Add("ROUTE_STEP", "MIG_ROUTE_STEP");
                    MIGTableNameList.Add("ROUTE_STEP_DOC", "MIG_ROUTE_STEP_DOC");
                    MIGTableNameList.Add("ROUTE_STP_ITEM", "MIG_ROUTE_STP_ITEM");
                    MIGTableNameList.Add("RT_DUE_EVENTS", "MIG_RT_DUE_EVENTS");
                    MIGTableNameList.Add("RT_TOOL_PRM", "MIG_RT_TOOL_PRM");
                    MIGTableNameList.Add("RT_TOOL_STP", "MIG_RT_TOOL_STP");
                    MIGTableNameList.Add("RT_TRNS_STP", "MIG_RT_TRNS_STP");
                    MIGTableNameList.Add("RT_SYS_STP", "MIG_RT_SYS_STP");
                    MIGTableNameList.Add("RT_USR_STP", "MIG_RT_USR_STP");
                }
            if (log != null)
                log.LogWrite(@"LOG END: Adding ROUTE tables, MIG ROUTE tables to collection ");
            if (log != null)
                log.LogWrite(@"LOG START: Fetch and correct data of Tool PARAM");

            // erpCompany is the last PROP_VALUE read, or an empty string when no row matches. It
            // is used later as the prefix for matched projects.
            string erpCompany = string.Empty;
            cmd = connection.CreateCommand();
            cmd.CommandText = @" select PROP_VALUE 
                                 from SYS_PROPS 
                                 where PROP_NAME = 'ERP_COMPANY' and 
                                 APP_NAME = 'WEBPLM' and 
                                 CATEGORY = 'ERP_OBJECTS'";
            idrr = cmd.ExecuteReader();

            while (idrr.Read())
            {
                erpCompany = idrr.GetValue(0).ToString();
            }

            if (!idrr.IsClosed)
                idrr.Close();


            List<string> prmValues = new List<string>();

            cmd = connection.CreateCommand();
            // Takes the first parameter of the two tool keys. A value passes if it has no '~' from
            // position 3 onward, or if it ends right after that '~'. So "P100" and "C1~" pass,
            // while "C1~P100" is excluded.
            cmd.CommandText = @" select	distinct PRM_VALUE 
                                 from RT_TOOL_PRM 
                                 where TOOL_KEY IN ('WkFl_ExtrToBAAN', 'WkFl_TOP_ToBAAN') AND 
                                 PRM_VALUE <> '' and PRM_IDX = 1 and 
                                 (CHARINDEX('~', PRM_VALUE, 3) <= 0 or 
                                 (PRM_VALUE like '%~%' and 
                                 SUBSTRING(PRM_VALUE, CHARINDEX('~', PRM_VALUE, 3) + 1, LEN(PRM_VALUE)) = ''))";

            idrr = cmd.ExecuteReader();

            while (idrr.Read())
            {
                string prmValue1 = idrr.GetValue(0).ToString();
                // The same filter is applied to EO_RT_TOOL_PRM, and Contains keeps prmValues free
                // of duplicates across both tables.
                if (!prmValues.Contains(prmValue1))
                    prmValues.Add(prmValue1);
            }

            if (!idrr.IsClosed)
                idrr.Close();

            cmd = connection.CreateCommand();
            cmd.CommandText = @" select	distinct PRM_VALUE 
                                 from EO_RT_TOOL_PRM 
                                 where TOOL_KEY IN ('WkFl_ExtrToBAAN', 'WkFl_TOP_ToBAAN') AND 
                                 PRM_VALUE <> '' and PRM_IDX = 1 and 
                                 (CHARINDEX('~', PRM_VALUE, 3) <= 0 or 
                                 (PRM_VALUE like '%~%' and 
                                 SUBSTRING(PRM_VALUE, CHARINDEX('~', PRM_VALUE, 3) + 1, LEN(PRM_VALUE)) = ''))";

            idrr = cmd.ExecuteReader();

            while (idrr.Read())
            {
                string prmValue1 = idrr.GetValue(0).ToString();
                if (!prmValues.Contains(prmValue1))
                    prmValues.Add(prmValue1);
            }

            if (!idrr.IsClosed)
                idrr.Close();
            // Each kept value gets exactly one corrected form. Values containing '~' are rewritten
            // locally, and all other values are looked up as projects.
            foreach (string prmValue1 in prmValues)
            {
                string valPRM = string.Empty;
                if (prmValue1.Trim().Contains("~"))
                {
                    // Convert this value
                    valPRM = prmValue1.Replace(" ", "STANDARD");
                }
                else
                {
                    bool foundProject = false;
                    cmd = connection.CreateCommand();
                    // The check is repeated for every value and finds whether the trimmed value is
                    // a PROJECT of the ERP company.
                    cmd.CommandText = @"select distinct PROJECT 
                                 from BAAN_COMP_PROJ 
                                 where COMPANY = (select PROP_VALUE 
                                                  from SYS_PROPS 
                                                  where PROP_NAME = 'ERP_COMPANY' and 
                                                  APP_NAME = 'WEBPLM' and 
                                                  CATEGORY = 'ERP_OBJECTS') and 
                                 PROJECT = @project";
                    cmd.Parameters.AddWithValue("@project", prmValue1.Trim());
                    idrr = cmd.ExecuteReader();

                    while (idrr.Read())
                    {
                        foundProject = true;
                    }

                    if (!idrr.IsClosed)
                        idrr.Close();

                    // For example, company "200" and the value " P1 " give "200~P1". A value with
                    // no matching project maps to an empty string.
                    if (foundProject)
                        valPRM = erpCompany + "~" + prmValue1.Trim();
                    else
                        valPRM = "";
                }

                // Keys are the untrimmed original values. An existing key keeps its first mapping,
                // because newPrmVals is never cleared here.
                if (!newPrmVals.ContainsKey(prmValue1))
                    newPrmVals.Add(prmValue1, valPRM);
            }
            if (log != null)
                log.LogWrite(@"LOG END: Fetch and correct data of Tool PARAM");
        }
        #endregion

        #region Log Exception
        /// <summary>
        /// Appends a timestamped entry to errlog.txt in the directory of the executing assembly.
        /// Any exception is caught and ignored, so a failed write never stops the run.
        /// </summary>
        public static void WriteToLog(string logMessage)
        {
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\errlog.txt";
            try
            {
                using (StreamWriter w = File.AppendText(dir))
                {
                    w.Write("\r\nLog Entry : ");
                    w.WriteLine("{0} {1}", DateTime.Now.ToLongTimeString(),
                        DateTime.Now.ToLongDateString());
                    w.WriteLine("  :");
                    w.WriteLine("  :{0}", logMessage);
                    w.WriteLine("-------------------------------");
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region Read setting values
        public static string ReadSetting(string key)
        {
            try
            {
                // A missing key returns a single space instead of null, so callers can call
                // ToUpper without a null check and compare the result with "YES".
                string result = System.Configuration.ConfigurationSettings.AppSettings[key] ?? " ";
                return result;
            }
            catch (System.Configuration.ConfigurationException)
            {
                Console.WriteLine("Error reading app settings");
            }
            // Returned only when reading the configuration throws a ConfigurationException.
            return string.Empty;
        }
        #endregion
    }
}
