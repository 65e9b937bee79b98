using PlmDbLayer;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace PlmWorkflow_Migration_LN
{
    /// <summary>
    /// An instance carries state from one call to the next. The public rename collections below are
    /// only ever added to by the methods in this class, and lstIDONames and
    /// dictionaryIDONameRoutIDRecords are reused by both Prepare methods. Calls on one instance
    /// that run at the same time would therefore share and overwrite each other's data.
    /// </summary>
    class CorrectDuplicateIDs
    {
        /// <summary>
        /// Pairs of (original STEP_ID, generated STEP_ID), added when a MIG_ROUTE_STEP or
        /// MIG_EO_ROUTE_STEP table renames a step. Tool-step tables look up their STEP_ID here and
        /// see only the pairs added before them, whether earlier in the same call or in an earlier
        /// call. When several pairs share one original, the rewrite loop keeps the last match.
        /// </summary>
        public  List<Tuple<string,string>> ToCalculateToolStepIds = new List<Tuple<string, string>>();
        /// <summary>
        /// Maps an exact INSTR_ID spelling to its generated ID. The CurrentCulture comparer is
        /// case-sensitive, so "Abc" and "ABC" are separate keys. Only renamed spellings become
        /// keys, so the rewrite pass changes INSTR_ID, PREV_INSTR_ID and NEXT_INSTR_ID only where
        /// they hold such a spelling. Count + 1 is also the number that goes into the next
        /// generated instruction ID.
        /// </summary>
        public Dictionary<string, object> duplicateInstrIds = new Dictionary<string, object>(StringComparer.CurrentCulture);
        /// <summary>
        /// Maps an exact STEP_ID spelling to its generated STEP_ID. Only the first mapping added
        /// for a spelling is kept, so later renames of the same spelling reuse it in the rewrite
        /// pass.
        /// </summary>
        public Dictionary<string, object> duplicateStepIds = new Dictionary<string, object>(StringComparer.CurrentCulture);
        /// <summary>
        /// Holds two kinds of keys. An upper-cased INSTR_ID maps to the first spelling seen for it,
        /// and that spelling keeps its ID. A ZZ_ID maps to the candidate string built when a row
        /// with that ZZ_ID was renamed. Both kinds share one key space.
        /// </summary>
        public Dictionary<string, object> duplicateValues = new Dictionary<string, object>(StringComparer.CurrentCulture);
        /// <summary>
        /// Holds two kinds of keys. An upper-cased STEP_ID maps to the first spelling seen for it.
        /// A ZZ_ID maps to the STEP_ID generated for that row. Its values are searched when a new
        /// step candidate or a new instruction candidate is checked for being taken.
        /// </summary>
        public Dictionary<string, object> modifiedValuesStepID = new Dictionary<string, object>(StringComparer.CurrentCulture);
        /// <summary>
        /// The distinct source table names of the latest Prepare call. The list is rebuilt at the
        /// start of each call and decides the order in which tables are read.
        /// </summary>
        private List<string> lstIDONames;
        /// <summary>
        /// This is keyed by source table name. Each value is a List of row dictionaries (column
        /// name to value). It is shared between PrepareRouteData and PrepareEOData and cleared at
        /// the end of each call, also of one that fails.
        /// </summary>
        private Dictionary<string, object> dictionaryIDONameRoutIDRecords;
        // for converting the routes we should first fetch all the column names of ROUTE tables
        // Send all the column names that are fetched from the above framed query and form a sub query to fetch the list of
        // records with respect to the specific  table name that we want to fetch the records from.
        // LogWriter log object is parameterized inorder to written the Log messsages to text file.
        public void PrepareRouteData(LogWriter log, SqlConnection connection, string connetionString, string routeID, Dictionary<int, string[]> LinksArray,Dictionary<string, int[]> ShapesArray, Dictionary<string, string> rejectEOIDCollection, ref Dictionary<string, List<string>> columnNamesCollection, Dictionary<string, string> MIGTableNameList, Dictionary<string, string> RTSystemStepNewData, Dictionary<string, string> RTStepNewData, Dictionary<string, string> newPrmVals)
        {
            #region
            // Stays null when the caller's connection is already open. It is set only when this
            // call opens a connection of its own, and the finally block disposes only that one.
            SqlConnection openedConnection = null;
            // Every failure while reading, mapping or writing ends up in the single catch below.
            // One failing table therefore stops the whole route: no later table is read, and the
            // rows read so far are dropped.
            try
             {
                #region

                if (log != null)
                {
                    log.LogWrite("LOG START: Fetching column names of ROUTE tables");
                }
                // sys.columns gives one row per column, so each table name comes back many times
                // and is reduced to distinct names below. The query has no ORDER BY, so the server
                // decides the order of the tables. The tables may come from any schema.
                string cmdText = "select sys.tables.name,sys.columns.name from sys.tables JOIN sys.columns on sys.columns.object_id = sys.tables.object_id where sys.tables.name like 'ROUTE%' or sys.tables.name like 'RT%'";
                // A closed connection is replaced by a new one for this call only, and closed when
                // the call ends. The caller's own connection object is not reopened.
                if (connection.State == ConnectionState.Closed)
                {
                    if (log != null)
                    {
                        log.LogWrite("LOG START: Connection Opening");
                    }
                    // The replacement connection string comes from DataAccess.PLMConnString.
                    // Reassigning connetionString changes only this call's copy of the parameter,
                    // not the caller's string.
                    DataAccess dataAccess = new DataAccess();
                    if (dataAccess != null) {
                        connetionString = dataAccess.PLMConnString();
                        
                        connection = openedConnection = new SqlConnection(connetionString);
                        connection.Open();
                    }
                    if (log != null)
                    {
                        log.LogWrite("LOG START: Connection Opened");
                    }
                }
                SqlCommand cmd = new SqlCommand(cmdText, connection);
                // A CommandTimeout of 0 lets the command run with no time limit. The same setting
                // is used for every command in this class.
                cmd.CommandTimeout = 0;
                IDataReader reader;
                reader = cmd.ExecuteReader();
                DataTable workFlowTemplateTable = new DataTable("WorkFlowTemplateDataDummy");
                // headers of Route tables datasource
                workFlowTemplateTable.Columns.Add("RouteID");
                lstIDONames = new List<string>();
                // Column 0 is the table name. The Contains check keeps one entry per table, in the
                // order the rows arrive.
                while (reader.Read())
                {
                    string tableName = reader.GetValue(0).ToString();
                    if (!lstIDONames.Contains(tableName))
                    {
                        lstIDONames.Add(tableName);
                    }
                }
                if (!reader.IsClosed)
                {
                    reader.Close();
                }
                if (log != null)
                {
                    log.LogWrite("LOG END: Fetching column names of ROUTE tables");
                }
                // Both are set to null so that on the first pass of the table loop the dispose and
                // close checks find nothing to release.
                reader = null;
                cmd = null;
                #endregion

                #region
                foreach (string IDOName in lstIDONames)
                {
                    if (log != null)
                    {
                        log.LogWrite("LOG START: Fetching properties of table : " + IDOName + " ; ");
                    }
                    if (cmd != null)
                    {
                        cmd.Dispose();
                    }
                    if (reader != null && !reader.IsClosed)
                    {
                        reader.Close();
                    }
                    // ROUTE, ROUTE_KEYWORD and ROUTE_LABEL are read unsorted. Every other table is
                    // sorted by STEP_ID, so each must have a STEP_ID column, or its query fails
                    // and the route is abandoned.
                    if (IDOName.Equals("ROUTE") || IDOName.Equals("ROUTE_KEYWORD") || IDOName.Equals("ROUTE_LABEL"))
                    {
                        // The table name comes from sys.tables and is joined into the text. The
                        // route ID is sent as a parameter.
                        cmdText = "select * from " + IDOName + " where ROUTE_ID = @routeID";
                    }
                    else
                    {
                        cmdText = "select * from " + IDOName + " where ROUTE_ID = @routeID order by STEP_ID";
                    }
                    cmd = new SqlCommand(cmdText, connection);
                    cmd.CommandTimeout = 0;
                    // A null routeID is sent as an empty string, which selects only rows whose
                    // ROUTE_ID is empty.
                    cmd.Parameters.AddWithValue("@routeID", routeID ?? string.Empty);
                    reader = cmd.ExecuteReader();

                    // propertyPairs is reused for every row and cleared at the end of each row.
                    // Each row is stored as a separate copy, so clearing it does not touch rows
                    // already kept.
                    Dictionary<string, object> propertyPairs = new Dictionary<string, object>();
                    List<Dictionary<string, object>> lstObjPairs = new List<Dictionary<string, object>>();

                    while (reader.Read())
                    {
                        DataRow wfRow = workFlowTemplateTable.NewRow();

                        string propertyName = "";
                        object propertyValue = null;
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            propertyName = reader.GetName(i);
                            propertyValue = reader.GetValue(i);
                            propertyPairs.Add(propertyName, propertyValue);
                        }
                        lstObjPairs.Add(new Dictionary<string, object>(propertyPairs));

                        wfRow["RouteID"] = reader.GetValue(0).ToString();
                        // After each row, the entry for this table is removed and added again with
                        // a copy of all rows read so far, so the last row leaves the full list.
                        // For example, three rows replace the entry three times and leave a list
                        // of 3. A table that returns no rows gets no entry at all. The copy is
                        // needed because lstObjPairs is cleared after the loop.
                        if (dictionaryIDONameRoutIDRecords != null)
                        {
                            if (dictionaryIDONameRoutIDRecords.ContainsKey(IDOName))
                            {
                                dictionaryIDONameRoutIDRecords.Remove(IDOName);
                            }
                        }
                        else
                        {
                            dictionaryIDONameRoutIDRecords = new Dictionary<string, object>();
                        }
                        dictionaryIDONameRoutIDRecords.Add(IDOName, new List<Dictionary<string, object>>(lstObjPairs));
                        propertyPairs.Clear();
                    }
                    if (!reader.IsClosed)
                    {
                        reader.Close();
                    }
                    lstObjPairs.Clear();

                    // MIGTableNameList must hold every table the first query found. A missing name
                    // throws KeyNotFoundException, which the catch turns into an abandoned route.
                    // columnNamesCollection is passed by ref and kept by the caller, so each
                    // target table's column list is fetched only once across calls.
                    if (!columnNamesCollection.ContainsKey(MIGTableNameList[IDOName]))
                    {
                        if (log != null)
                        {
                            log.LogWrite("LOG START: Fetching properties of table : " + MIGTableNameList[IDOName] + " ; ");
                        }
                        FetchColumnNames(MIGTableNameList[IDOName], connection, ref columnNamesCollection);
                        if (log != null)
                        {
                            log.LogWrite("LOG START: Fetching properties of table : " + MIGTableNameList[IDOName] + " ; ");
                        }
                    }

                    if (log != null)
                    {
                        log.LogWrite("LOG END: Fetching properties of table : " + IDOName + " ; ");
                    }
                }
                if (log != null)
                {
                    log.LogWrite("LOG START: Correcting and inserting data into interim tables ");
                }
                // String.Empty as EOID sends CorrectDuplicateRouteData down its route-level paths,
                // such as the RT_TOOL_STP lookup, and keeps it out of the EO-only branches.
                CorrectDuplicateRouteData(log, routeID, dictionaryIDONameRoutIDRecords, MIGTableNameList, connection, LinksArray, ShapesArray, rejectEOIDCollection, columnNamesCollection, RTStepNewData, RTSystemStepNewData, newPrmVals, String.Empty);
                if (log != null)
                {
                    log.LogWrite("LOG END: Correcting and inserting data into interim tables ");
                }
                // The dictionary is cleared rather than set to null, so the next call reuses the
                // same object. A null field therefore means that no table has ever returned a row
                // on this instance.
                if (dictionaryIDONameRoutIDRecords != null)
                {
                    dictionaryIDONameRoutIDRecords.Clear();
                }
                if (cmd != null)
                {
                    cmd.Dispose();
                }

                #endregion
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.LogWrite("Exception caught : " + e.Message);
                }
                // The rows read for a route that failed are not handed on with the next route.
                dictionaryIDONameRoutIDRecords?.Clear();
            }
            finally
            {
                // Only a connection this call opened is disposed. A connection the caller passed
                // in stays open.
                openedConnection?.Dispose();
            }
            #endregion
        }

        public void PrepareEOData(LogWriter log, SqlConnection connection, string connetionString, string routeID, Dictionary<int, string[]> LinksArray, Dictionary<string, int[]> ShapesArray, Dictionary<string, string> rejectEOIDCollection, ref Dictionary<string, List<string>> columnNamesCollection, Dictionary<string, string> MIGTableNameList, Dictionary<string, string> EORTSystemStepNewData, Dictionary<string, string> EORTStepNewData, Dictionary<string, string> newPrmVals, string EOID)
        {
            #region

            DataTable workFlowTemplateTable = new DataTable("WorkFlowTemplateDataDummy");
            // headers of Route tables datasource
            workFlowTemplateTable.Columns.Add("EOID");
            SqlConnection openedConnection = null;
            try
            {
                #region
                if (log != null)
                {
                    log.LogWrite("LOG START: Fetching column names of ROUTE tables");
                }
                // LIKE 'EO%' matches the EO table itself as well as every table whose name starts
                // with EO_. The query has no ORDER BY, so the server decides the order of the
                // tables.
                string cmdText = "select sys.tables.name,sys.columns.name from sys.tables JOIN sys.columns on sys.columns.object_id = sys.tables.object_id where sys.tables.name like 'EO%' ";
                if (connection.State == ConnectionState.Closed)
                {
                    if (log != null)
                    {
                        log.LogWrite("LOG START: Connection Opening");
                    }
                    // As in PrepareRouteData, this connection is closed when the call ends.
                    DataAccess dataAccess = new DataAccess();
                    if (dataAccess != null)
                    {
                        connetionString = dataAccess.PLMConnString();
                        
                        // A failure opening this connection goes to the catch below. The finally
                        // block disposes it whether or not the call succeeds.
                        connection = openedConnection = new SqlConnection(connetionString);
                        connection.Open();
                    }
                    if (log != null)
                    {
                        log.LogWrite("LOG END: Connection Opened");
                    }
                }
                SqlCommand cmd = new SqlCommand(cmdText, connection);
                cmd.CommandTimeout = 0;
                IDataReader reader;
                reader = cmd.ExecuteReader();
                lstIDONames = new List<string>();
                while (reader.Read())
                {
                    string tableName = reader.GetValue(0).ToString();
                    if (!lstIDONames.Contains(tableName))
                    {
                        lstIDONames.Add(tableName);
                    }
                }
                if (!reader.IsClosed)
                {
                    reader.Close();
                }
                if (log != null)
                {
                    log.LogWrite("LOG END: Fetching column names of ROUTE tables");
                }
                reader = null;
                cmd = null;
                #endregion

                #region
                foreach (string IDOName in lstIDONames)
                {
                    if (log != null)
                    {
                        log.LogWrite("LOG START: Fetching properties of table : " + IDOName + " ; ");
                    }
                    if (cmd != null)
                    {
                        cmd.Dispose();
                    }
                    if (reader != null && !reader.IsClosed)
                    {
                        reader.Close();
                    }
                    // The exact names are tested first. EO_RT_CUR_STP_Q and EO_RT_ASSOCIAT also
                    // contain "EO_RT_", and without these earlier tests they would get the
                    // STEP_ID-sorted query. A table that no branch matches, such as EO, is read by
                    // EO_ID alone.
                    if (IDOName.Equals("EO_ROUTE") || IDOName.Equals("EO_ROUTE_KEYWORD") || IDOName.Equals("EO_ROUTE_LABEL"))
                    {
                        cmdText = "select * from " + IDOName + " where EO_ID = @EOID AND ROUTE_ID = @routeID";
                    }
                    else if (IDOName.Equals("EO_RT_CUR_STP_Q"))
                    {
                        // EO_RT_CUR_STP_Q has no EO or route filter of its own. Its rows are tied
                        // to this EO and route through the ZZ_ID of the matching EO_RT_CUR_STP
                        // rows.
                        cmdText = "select * from " + IDOName + " where ZZ_ID in (select ZZ_ID from EO_RT_CUR_STP where EO_ID = @EOID AND ROUTE_ID = @routeID )";
                    }
                    else if (IDOName.Equals("EO_RT_ASSOCIAT"))
                    {
                        // Association rows are read for the whole route, across all EOs.
                        // CorrectDuplicateRouteData later skips the ASSOCIATION_IDs already
                        // present in MIG_EO_RT_ASSOCIAT.
                        cmdText = "select * from " + IDOName + " where ROUTE_ID = @routeID ";
                    }
                    else if (IDOName.Contains("EO_ROUTE")  || IDOName.Contains("EO_RT_"))
                    {
                        cmdText = "select * from " + IDOName + " where EO_ID = @EOID AND ROUTE_ID = @routeID order by STEP_ID";
                    }
                    else if (IDOName.Contains("EO_LOG"))
                    {
                        // Only the listed columns are read. UPDATED_ON is converted to
                        // DATETIME2(0), which keeps whole seconds, so DISTINCT merges log rows
                        // that differ only below one second.
                        cmdText = "select distinct EO_ID, ROUTE_ID, STEP_ID, MESSAGE_ID, PARAM1, PARAM2, PARAM3, PARAM4, PARAM5,LOG_DATE, LOG_TIME, CONVERT(DATETIME2(0),UPDATED_ON,20) AS UPDATED_ON  from " + IDOName + " where EO_ID = @EOID AND ROUTE_ID = @routeID order by STEP_ID";
                    }
                    else
                    {
                        cmdText = "select * from " + IDOName + " where EO_ID = @EOID ";
                    }

                    cmd = new SqlCommand(cmdText, connection);
                    cmd.CommandTimeout = 0;
                    // Both parameters are bound for every query. A text that names only one of
                    // them leaves the other unused.
                    cmd.Parameters.AddWithValue("@EOID", EOID ?? string.Empty);
                    cmd.Parameters.AddWithValue("@routeID", routeID ?? string.Empty);
                    reader = cmd.ExecuteReader();

                    Dictionary<string, object> propertyPairs = new Dictionary<string, object>();
                    List<Dictionary<string, object>> lstObjPairs = new List<Dictionary<string, object>>();

                    while (reader.Read())
                    {
                        DataRow wfRow = workFlowTemplateTable.NewRow();

                        string propertyName = "";
                        object propertyValue = null;
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            propertyName = reader.GetName(i);
                            propertyValue = reader.GetValue(i);
                            // If two columns share a name, the second value is logged and dropped
                            // instead of ending the EO.
                            try
                            {
                                propertyPairs.Add(propertyName, propertyValue);
                            }
                            catch (Exception e)
                            {
                                Program.WriteToLog(e.Message+"304 "+ IDOName+" "+ propertyName+" "+ propertyValue?.ToString());
                            }
                        }
                        try
                        {
                            lstObjPairs.Add(new Dictionary<string, object>(propertyPairs));
                        }catch(Exception e)
                        {
                            Program.WriteToLog(e.Message + "314");
                        }

                        wfRow["EOID"] = reader.GetValue(0).ToString();
                        if (dictionaryIDONameRoutIDRecords != null)
                        {
                            if (dictionaryIDONameRoutIDRecords.ContainsKey(IDOName))
                            {
                                dictionaryIDONameRoutIDRecords.Remove(IDOName);
                            }
                        }
                        else
                        {
                            dictionaryIDONameRoutIDRecords = new Dictionary<string, object>();
                        }
                        try
                        {
                            // If the Add fails, the error is logged and this table's rows are not
                            // kept. The reader loop then goes on with the next row.
                            dictionaryIDONameRoutIDRecords.Add(IDOName, new List<Dictionary<string, object>>(lstObjPairs));
                        }catch(Exception e)
                        {
                            Program.WriteToLog(e.Message + "334 " + IDOName);
                        }
                            
                        propertyPairs.Clear();
                    }
                    if (!reader.IsClosed)
                    {
                        reader.Close();
                    }
                    // The field is null only until some table has returned a row on this instance.
                    // Reaching the EO table while it is still null stops reading the remaining
                    // tables, and the check after the loop then skips CorrectDuplicateRouteData.
                    if (IDOName.Equals("EO") && dictionaryIDONameRoutIDRecords == null)
                    {
                        break;
                    }
                    lstObjPairs.Clear();

                    // As in PrepareRouteData, a table missing from MIGTableNameList throws and
                    // abandons this EO. Column lists are fetched once per target table.
                    if (!columnNamesCollection.ContainsKey(MIGTableNameList[IDOName]))
                    {
                        if (log != null)
                        {
                            log.LogWrite("LOG START: Fetching properties of table : " + MIGTableNameList[IDOName] + " ; ");
                        }
                        FetchColumnNames(MIGTableNameList[IDOName], connection, ref columnNamesCollection);
                        if (log != null)
                        {
                            log.LogWrite("LOG END: Fetching properties of table : " + MIGTableNameList[IDOName] + " ; ");
                        }
                    }

                    if (log != null)
                    {
                        log.LogWrite("LOG END: Fetching properties of table : " + IDOName + " ; ");
                    }
                }
                // The correction runs only if a row has ever been read on this instance. Because
                // the field is cleared, not nulled, a call that reads nothing still passes this
                // check once an earlier call has read rows.
                if (dictionaryIDONameRoutIDRecords != null)
                {
                    if (log != null)
                    {
                        log.LogWrite("LOG START: Correcting and inserting data into interim tables ");
                    }
                    // The EO-level step and system-command dictionaries fill the MIGStepNewData
                    // and MIGSystemCMDNewData slots. EOID selects the EO-only branches.
                    CorrectDuplicateRouteData(log, routeID, dictionaryIDONameRoutIDRecords, MIGTableNameList, connection, LinksArray, ShapesArray, rejectEOIDCollection, columnNamesCollection, EORTStepNewData, EORTSystemStepNewData, newPrmVals, EOID);
                    if (log != null)
                    {
                        log.LogWrite("LOG END: Correcting and inserting data into interim tables ");
                    }
                }
                #endregion
                if (dictionaryIDONameRoutIDRecords != null)
                {
                    dictionaryIDONameRoutIDRecords.Clear();
                }
                if (cmd != null)
                {
                    cmd.Dispose();
                }
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.LogWrite(e.Message);
                }
                // Program.WriteToLog also gets the stack trace, while log.LogWrite gets the
                // message alone.
                Program.WriteToLog(e.Message + "\n" + e.StackTrace+" 396");
                // The rows read for an EO that failed are not handed on with the next EO.
                dictionaryIDONameRoutIDRecords?.Clear();
            }
            finally
            {
                openedConnection?.Dispose();
            }

            #endregion
        }
        // actual functionality of modifying the records for the case sentitive values and save them to MIGTableNameList tables
        public void CorrectDuplicateRouteData(LogWriter log, string routeID, Dictionary<string, object> dictionaryIDONameRoutIDRecords, Dictionary<string, string> MIGTableNameList, SqlConnection connection, Dictionary<int, string[]> LinksArray, Dictionary<string, int[]> ShapesArray, Dictionary<string, string> rejectEOIDCollection, Dictionary<string, List<string>> columnNamesCollection, Dictionary<string, string> MIGStepNewData, Dictionary<string, string> MIGSystemCMDNewData, Dictionary<string, string> newPrmVals, string EOID)
        {
            #region
            // All the branches below test the MIG_ target name, not the source name, so route and
            // EO tables share one code path.
            string tableName = string.Empty;
            // Set from the REJECT_TO column of a rejected MIG_EO row and read when
            // MIG_EO_RT_CUR_STP rows are written later in the same call. It stays empty unless the
            // EO table comes before the current-step table in dictionaryIDONameRoutIDRecords.
            string rejectTO = string.Empty;
            // Each entry holds one source table's rows as column-to-value dictionaries. The rows
            // are changed in place before they are inserted, so the stored list changes too.
            foreach(KeyValuePair<string, object> idonameroutIDRecords in dictionaryIDONameRoutIDRecords)
            {
                #region
                string key = idonameroutIDRecords.Key;
                if (MIGTableNameList.ContainsKey(key))
                {
                    tableName = MIGTableNameList[key];
                }
                
                if(log!=null)
                {
                    log.LogWrite("LOG START: TABLE NAME : " + tableName + " ;");
                }
                Dictionary<string, string> instrCololections = new Dictionary<string, string>(StringComparer.CurrentCulture);
                Dictionary<string, string> stepCololections = new Dictionary<string, string>(StringComparer.CurrentCulture);
                List<Dictionary<string, object>> objPairValues = (idonameroutIDRecords.Value as List<Dictionary<string, object>>);
                List<Dictionary<string, object>> objPairValuesMIG_RL = new List<Dictionary<string, object>>();

                // Line tables are first rebuilt from LinksArray, so case renaming and insertion
                // work on the rebuilt rows and never on the raw ROUTE_LINE rows.
                if (tableName.Equals("MIG_ROUTE_LINE") || tableName.Equals("MIG_EO_ROUTE_LINE"))
                {
                    if (log != null)
                    {
                        log.LogWrite("LOG START: Prepare Route Line Data ");
                    }
                    PrepareRouteLineData(log, connection, routeID, EOID, LinksArray, ShapesArray, objPairValues, out objPairValuesMIG_RL);
                    // Clear empties the list object that dictionaryIDONameRoutIDRecords still
                    // holds for this table. From here on the local variable points at the rebuilt
                    // list.
                    objPairValues.Clear();
                    objPairValues = objPairValuesMIG_RL ;
                    if (log != null)
                    {
                        log.LogWrite("LOG END: Prepare Route Line Data ");
                    }
                }
                #endregion
                List<string> objPairValsAssociationIDStrs;
                List<string> objPairValsInstrs;
                List<Tuple<string, string, string>> objPairValsNIPS;
                List<Tuple<string, string, string, string>> objPairValsMsgID;
                Dictionary<string, string> objPairValsInstIDsteps;
                string insInstID;
                string cmdText;
                SqlCommand cmd;
                IDataReader reader;

                // These six targets go through case correction. STEP_ID renaming runs on line and
                // step tables, and INSTR_ID renaming on line tables only. Tool-step tables only
                // take over step renames already recorded in ToCalculateToolStepIds.
                if (tableName.Equals("MIG_ROUTE_LINE") || tableName.Equals("MIG_EO_ROUTE_LINE") || tableName.Equals("MIG_ROUTE_STEP") || tableName.Equals("MIG_EO_ROUTE_STEP") || tableName.Equals("MIG_RT_TOOL_STP") || tableName.Equals("MIG_EO_RT_TOOL_STP"))
                {
                    
                    #region
                    if (log != null)
                    {
                        log.LogWrite("LOG START: Correcting Case Sensitive Data");
                    }
                    // Starting numbers for the generated IDs, reset for every table. The first
                    // instruction candidate is "ZZ0000" + "10" = ZZ000010, and the first step
                    // candidate is "ZZZ0000000" + "0" = ZZZ00000000.
                    int replicateNumberof7Digits = 10;
                    int substractiveNumberof7Digits = 0;
                    string zzid = string.Empty;
                    
                    // Counters keyed by upper-cased ID. They are local, so they start empty for
                    // every table.
                    Dictionary<string, int> duplicateStepIDCounter = new Dictionary<string, int>(StringComparer.CurrentCulture);
                    Dictionary<string, int> duplicateInstrIDCounter = new Dictionary<string, int>(StringComparer.CurrentCulture);
                    List<string> stepIdsList = new List<string>();
                    String getStepIdsQuery = String.Empty;
                    if (log != null)
                    {
                        log.LogWrite("LOG START: Fetch STEP_ID from Tool Step table where TOOL_KEY IN ('WkFl_Fork', 'WkFl_WaitUntil', 'WkFl_InitEvent') ");
                    }
                    // A non-empty EOID reads the EO tool-step table filtered by EO and route. The
                    // route path passes String.Empty and reads RT_TOOL_STP by route alone.
                    if (!String.IsNullOrEmpty(EOID))
                    {
                        // Only steps whose tool has one of these three keys can have their STEP_ID
                        // renamed. Steps of any other tool keep their STEP_ID even when it differs
                        // from another only by case.
                        getStepIdsQuery = "select STEP_ID FROM EO_RT_TOOL_STP where TOOL_KEY IN ('WkFl_Fork', 'WkFl_WaitUntil', 'WkFl_InitEvent') AND EO_ID = @EOID AND ROUTE_ID = @routeID";
                    }
                    else
                    {
                        getStepIdsQuery = "select STEP_ID FROM RT_TOOL_STP where TOOL_KEY IN ('WkFl_Fork', 'WkFl_WaitUntil', 'WkFl_InitEvent') AND ROUTE_ID = @routeID";
                    }
                    SqlCommand getStepIdsCmd = new SqlCommand(getStepIdsQuery, connection);
                    getStepIdsCmd.CommandTimeout = 0;
                    getStepIdsCmd.Parameters.AddWithValue("@EOID", EOID ?? string.Empty);
                    getStepIdsCmd.Parameters.AddWithValue("@routeID", routeID ?? string.Empty);
                    IDataReader stepIdReader = getStepIdsCmd.ExecuteReader();
                    while (stepIdReader.Read())
                    {
                        stepIdsList.Add(stepIdReader.GetValue(0).ToString());
                    }
                    if (!stepIdReader.IsClosed)
                    {
                        stepIdReader.Close();
                    }
                    if (log != null)
                    {
                        log.LogWrite("LOG END: Fetch STEP_ID from Tool Step table where TOOL_KEY IN ('WkFl_Fork', 'WkFl_WaitUntil', 'WkFl_InitEvent') ");
                    }
                    // Each row is scanned column by column. The STEP_ID and INSTR_ID checks use
                    // whatever zzid holds when their column is reached.
                    foreach (Dictionary<string, object > propPairs in objPairValues )
                    {
                        foreach (KeyValuePair<string, object> propPair in propPairs)
                        {
                            // zzid keeps its value from row to row and changes only when a row has
                            // a ZZ_ID column. Rows added by PrepareRouteLineData carry an empty
                            // ZZ_ID, and DBNull also turns into "", so the zzid-dependent steps
                            // below do nothing for those rows.
                            if (propPair.Key == "ZZ_ID")
                            {
                                zzid= propPair.Value.ToString();
                            }
                            if (propPair.Key == "STEP_ID")
                            {

                                if (tableName.Equals("MIG_ROUTE_LINE") || tableName.Equals("MIG_EO_ROUTE_LINE") || tableName.Equals("MIG_ROUTE_STEP") || tableName.Equals("MIG_EO_ROUTE_STEP"))
                                {
                                    #region
                                    object duplicatestepId = "";
                                    // duplicate value already occured
                                    // change the case and find new STEP_ID
                                    // store the the new STEP_ID in modifiedValues
                                    // modified the source and target STEP_ID values for all the routeline in this route, using the above stored info
                                    string stepId = propPair.Value.ToString();
                                    // List.Contains compares exactly, with case, so only spellings
                                    // returned by the tool-step query qualify.
                                    if (stepIdsList.Contains(stepId))
                                    { 
                                        // The key is the upper-cased ID and the value is the first
                                        // spelling met. For example, if "Step1" is met first under
                                        // STEP1, a later "STEP1" differs and is renamed, while
                                        // "Step1" met again is equal and keeps its ID.
                                        if (modifiedValuesStepID.TryGetValue(stepId.ToUpper(), out duplicatestepId))
                                        {
                                            if (!string.Equals(stepId, duplicatestepId.ToString()))
                                            {
                                                stepId = propPair.Value.ToString();
                                                string newStepID = "ZZZ0000000"; 
                                                string replicatednumber = substractiveNumberof7Digits.ToString();
                                                newStepID += replicatednumber;
                                                // A candidate that is already a value in
                                                // modifiedValuesStepID has its last three digits
                                                // bumped once. ZZZ00000000 ends in "000", which
                                                // gives 1, so it becomes ZZZ00000001, and
                                                // substractiveNumberof7Digits becomes 1. The next
                                                // rename then starts from "ZZZ0000000" + "1".
                                                if (modifiedValuesStepID.ContainsValue(newStepID))
                                                {
                                                    int newStepIDLength = newStepID.Length;
                                                    substractiveNumberof7Digits = Convert.ToInt32(newStepID.Substring(newStepIDLength - 3)) + 1;
                                                    string tempStr = substractiveNumberof7Digits.ToString();
                                                    // Results under 100 are zero-padded to three digits.
                                                    // A result of 1000 or more still replaces only the
                                                    // last three characters, so the ID grows by one
                                                    // character.
                                                    if (tempStr.Length == 1)
                                                    {
                                                        tempStr = "00" + tempStr;
                                                    }
                                                    else if (tempStr.Length == 2)
                                                    {
                                                        tempStr = "0" + tempStr;
                                                    }
                                                    newStepID = newStepID.Substring(0, newStepIDLength - 3) + tempStr;
                                                }
                                                // Storing the candidate under this row's ZZ_ID marks
                                                // it as taken for later candidates. Add throws if
                                                // the ZZ_ID is already a key, and that exception
                                                // ends CorrectDuplicateRouteData and goes to the
                                                // caller's catch.
                                                modifiedValuesStepID.Add(zzid, newStepID);
                                                // A whitespace-only STEP_ID still uses up a
                                                // candidate but gets no mapping, so its rows keep
                                                // it.
                                                if (!string.IsNullOrWhiteSpace(stepId)) {
                                                        // this dictionary (duplicateStepIDCounter) is a running counter count for number of duplicate 
                                                        // occured perticular(stepId.ToUpper())
                                                        int stepIdCounter;
                                                        if (duplicateStepIDCounter.TryGetValue(stepId.ToUpper(), out stepIdCounter))
                                                        {
                                                            duplicateStepIDCounter.Remove(stepId.ToUpper());
                                                            // The postfix increment stores the value read before
                                                            // the increment, and stepIdCounter leaves this
                                                            // statement one higher.
                                                            duplicateStepIDCounter.Add(stepId.ToUpper(), stepIdCounter++);
                                                            string duplicateStepID = String.Empty;

                                                            // The generated step ID is the candidate with the
                                                            // counter appended. For example, ZZZ00000000 with a
                                                            // counter of 1 gives ZZZ000000001.
                                                            duplicateStepID = newStepID + stepIdCounter.ToString();

                                                            // Only the first generated ID for a spelling is
                                                            // recorded. A later row with the same spelling gets
                                                            // the same new ID in the rewrite pass.
                                                            if (!duplicateStepIds.ContainsKey(stepId))
                                                            {
                                                                duplicateStepIds.Add(stepId, duplicateStepID);
                                                            }
                                                            if (!stepCololections.ContainsKey(propPair.Value?.ToString() + stepIdCounter.ToString()))
                                                            {
                                                                stepCololections.Add(propPair.Value?.ToString() + stepIdCounter.ToString(), stepId);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // First rename of this upper-cased ID in this table.
                                                            // The out parameter left stepIdCounter at 0, so 0 is
                                                            // stored and the local becomes 1. The new ID is
                                                            // therefore the candidate plus "1".
                                                            duplicateStepIDCounter.Add(stepId.ToUpper(), stepIdCounter++);

                                                            string duplicateStepID = String.Empty;

                                                            duplicateStepID = newStepID + stepIdCounter.ToString();

                                                            if (!duplicateStepIds.ContainsKey(stepId))
                                                            {
                                                                duplicateStepIds.Add(stepId, duplicateStepID);
                                                            }
                                                            if (!stepCololections.ContainsKey(propPair.Value?.ToString() + stepIdCounter.ToString()))
                                                            {
                                                                stepCololections.Add(propPair.Value?.ToString() + stepIdCounter.ToString(), stepId);
                                                            }
                                                        }

                                                        // this condition can only filled for the rout tool step and rt_tool_param because this is the only parameter where the
                                                        // STEPID multiple time repeting in this table
                                                        if (tableName.Equals("MIG_ROUTE_STEP") || tableName.Equals("MIG_EO_ROUTE_STEP"))
                                                    {
                                                        // Only step tables feed this list. Tool-step rows
                                                        // with the same original STEP_ID pick up the new ID
                                                        // when their table is processed afterwards.
                                                        ToCalculateToolStepIds.Add(new Tuple<string, string>(stepId, duplicateStepIds[stepId].ToString()));
                                                        }
                                                }
                                                if (log != null)
                                                {
                                                    log.LogWrite("LOG : corrected Case Sensitive Step_ID = " + stepId + " ; NewStepID = " + newStepID + " ;");
                                                }
                                            }
                                            if(log != null)
                                            {
                                                log.LogWrite("LOG END: correct Case Sensitive Step_ID = " + stepId + " ;");
                                            }
                                        }
                                        else if(!modifiedValuesStepID.ContainsKey(stepId.ToUpper()))
                                        {
                                            // First time this upper-cased STEP_ID is met: its
                                            // spelling becomes the one that keeps its ID from now
                                            // on, on this instance.
                                            modifiedValuesStepID.Add(propPair.Value.ToString().ToUpper(), propPair.Value);
                                        }
                                    }
                                    #endregion
                                }
                            }
                            if (propPair.Key == "INSTR_ID")
                            {
                                // INSTR_ID is renamed only in line rows. Other tables that carry
                                // INSTR_ID are not rewritten here.
                                if (tableName.Equals("MIG_ROUTE_LINE") || tableName.Equals("MIG_EO_ROUTE_LINE"))
                                {
                                    string instrId = propPair.Value.ToString();
                                    if (log != null)
                                    {
                                        log.LogWrite("LOG START: correct Case Sensitive INSTR_ID = " + instrId + " ;");
                                    }
                                    object duplicateInstrId;
                                    // duplicate value already occured
                                    // change the case and find new INSTR_ID
                                    // store the the new INSTR_ID in modifiedVlaues
                                    // modified the source and target INSTR_ID values for all the routeline in this route, using the above stored info
                                    if (duplicateValues.TryGetValue(instrId.ToUpper(), out duplicateInstrId))
                                    {
                                        // The first spelling seen keeps its ID, and so do the reserved begin
                                        // and end IDs.
                                        if (!string.Equals(instrId, duplicateInstrId.ToString()) && !instrId.Equals("_x_END") && !instrId.Equals("iBEGIN") && !instrId.Equals("iEND"))
                                        {
                                            instrId = propPair.Value.ToString();
                                            string newInstrID = "ZZ0000";
                                            string replicatednumber = replicateNumberof7Digits.ToString();
                                            newInstrID += replicatednumber;
                                            // The candidate is checked against
                                            // modifiedValuesStepID, which holds STEP_ID spellings
                                            // and step candidates, and not against
                                            // duplicateValues. A hit bumps the last three digits
                                            // once: ZZ000010 becomes ZZ000011, and
                                            // replicateNumberof7Digits becomes 11.
                                            if (modifiedValuesStepID.ContainsValue(newInstrID))
                                            {
                                                int newInstrIDLength = newInstrID.Length;
                                                replicateNumberof7Digits = Convert.ToInt32(newInstrID.Substring(newInstrIDLength - 3)) + 1;
                                                string tempStr = replicateNumberof7Digits.ToString();
                                                if (tempStr.Length == 1)
                                                {
                                                    tempStr = "00" + tempStr;
                                                }
                                                else if (tempStr.Length == 2)
                                                {
                                                    tempStr = "0" + tempStr;
                                                }
                                                newInstrID = newInstrID.Substring(0, newInstrIDLength - 3) + tempStr;
                                            }

                                            // Records the candidate followed by the pre-bump
                                            // number under the row's ZZ_ID, for example ZZ000010 +
                                            // "10" = ZZ00001010. Only the first entry per ZZ_ID is
                                            // kept.
                                            if (!string.IsNullOrEmpty(zzid))
                                            {
                                                if (!duplicateValues.ContainsKey(zzid))
                                                {
                                                    duplicateValues.Add(zzid, newInstrID+ replicatednumber);
                                                }
                                            }
                                            // this dictionary (duplicateInstrIDCounter) holds, per instrId.ToUpper(), the number of its
                                            // latest renamed spelling. The number counts every spelling renamed by this instance, so
                                            // each one gets an ID of its own.
                                            int instrIDCounter;
                                            // A found entry means this upper-cased ID was already
                                            // renamed in this table. The counter is recomputed
                                            // from duplicateInstrIds.Count, not from the stored
                                            // value.
                                            if (duplicateInstrIDCounter.TryGetValue(instrId.ToUpper(), out instrIDCounter))
                                            {
                                                if (!string.IsNullOrEmpty(zzid))
                                                {
                                                    duplicateInstrIDCounter.Remove(instrId.ToUpper());
                                                    // The assignment inside the argument sets the local
                                                    // and stores it in one step. For example, with 4
                                                    // spellings already mapped the counter is 5.
                                                    duplicateInstrIDCounter.Add(instrId.ToUpper(), instrIDCounter = duplicateInstrIds.Count + 1);
                                                    string duplicateInstrID = String.Empty;

                                                    duplicateInstrID = newInstrID + instrIDCounter;
                                                    // newInstrID has at least eight characters, so with
                                                    // the counter appended the result is longer than six
                                                    // and is cut. It becomes the first four characters,
                                                    // "ZZ00", plus the counter, padded to two digits
                                                    // below 10. Counter 5 gives ZZ0005, 12 gives ZZ0012,
                                                    // and 123 gives ZZ00123. The candidate itself shows
                                                    // up only in the ZZ_ID entry and the log.
                                                    if (duplicateInstrID.Length > 6 )
                                                    {
                                                        if (instrIDCounter > 9)
                                                        {
                                                            duplicateInstrID = newInstrID.Substring(0,4) + instrIDCounter;
                                                        }
                                                        else
                                                        {
                                                            duplicateInstrID = newInstrID.Substring(0, 4)+"0" + instrIDCounter;
                                                        }
                                                    }

                                                    // The first generated ID for a spelling is kept.
                                                    // Later rows with that spelling reuse it in the
                                                    // rewrite pass.
                                                    if (!duplicateInstrIds.ContainsKey(instrId))
                                                    {
                                                        duplicateInstrIds.Add(instrId, duplicateInstrID);
                                                    }

                                                    if (!instrCololections.ContainsKey(propPair.Value?.ToString() + instrIDCounter.ToString()))
                                                    {
                                                        instrCololections.Add(propPair.Value?.ToString() + instrIDCounter.ToString(), instrId);
                                                    }
                                                }
                                            }
                                            else if (!string.IsNullOrEmpty(zzid))
                                            {
                                                // First rename of this upper-cased ID in this table.
                                                // A row without a ZZ_ID value gets no entry here and
                                                // keeps its spelling.
                                                duplicateInstrIDCounter.Add(instrId.ToUpper(), instrIDCounter = duplicateInstrIds.Count + 1);

                                                string duplicateInstrID = String.Empty;
                                                duplicateInstrID = newInstrID + instrIDCounter;
                                                if (duplicateInstrID.Length > 6)
                                                {
                                                    if (instrIDCounter > 9)
                                                    {
                                                        duplicateInstrID = newInstrID.Substring(0, 4) + instrIDCounter;
                                                    }
                                                    else
                                                    {
                                                        duplicateInstrID = newInstrID.Substring(0, 4) + "0" + instrIDCounter;
                                                    }
                                                }

                                                if (!duplicateInstrIds.ContainsKey(instrId))
                                                {
                                                    duplicateInstrIds.Add(instrId, duplicateInstrID);
                                                }
                                                if (!instrCololections.ContainsKey(propPair.Value?.ToString() + instrIDCounter.ToString()))
                                                {
                                                    instrCololections.Add(propPair.Value?.ToString() + instrIDCounter.ToString(), instrId);
                                                }
                                            }

                                            if (log != null)
                                            {
                                                log.LogWrite("LOG : corrected Case Sensitive INSTR_ID = " + instrId + " ; NEW_INSTR_ID = " + newInstrID + " ;");
                                            }
                                        }
                                    }
                                    else if (!string.IsNullOrEmpty(zzid) && !duplicateValues.ContainsKey(propPair.Value.ToString().ToUpper()))
                                    {
                                        // Records the first spelling. A row whose zzid is empty
                                        // never becomes the reference spelling.
                                        duplicateValues.Add(propPair.Value.ToString().ToUpper(), propPair.Value);
                                    }
                                    if (log != null)
                                    {
                                        log.LogWrite("LOG END: correct Case Sensitive INSTR_ID = " + instrId + " ;");
                                    }
                                    #endregion
                                }
                            }
                        }
                    }
                    if (log != null)
                    {
                        log.LogWrite("LOG START: updating the corrected values in the records for inserting the valid data");
                    }
                    // update all the associated INSTR_ID and STEP_ID which are modified or corrected due to DUPLICATE case sensitive situation
                    // we use two independant dictionaries saved the modified STEP_ID using extStepid and INSTR_ID using zzid as a key, 
                    // we maintianed two seperate lists to save the modified STEP_ID and INSTR_ID seperately
                    // this because, when we adding a new record (commmanly known as MIG_RouteLine or MIG_EO_RouteLine) 
                    // we check whether the STEP_ID in the data is already corrected to some other value or not, until the next unmodified 
                    // and if the value is already corrected we update the record with newly saved corrected STEP_ID in the STEP_ID location,
                    // which prompts a valid data set for inserting the data, this repeated while correcting the INSTR_ID's using modified INSTR_ID list.
                    object insInstIDstr = "";
                    object newInstrIDstr = "";
                    object stepIdstr = "";
                    object newStepIdstr = "";
                    // The rewrite runs after every row has been scanned, so a PREV_INSTR_ID or
                    // NEXT_INSTR_ID in an earlier row also changes when the instruction it names
                    // is renamed by a later row.
                    for (int j = 0; j < objPairValues.Count; j++)
                    {
                        if (tableName.Equals("MIG_ROUTE_LINE") || tableName.Equals("MIG_EO_ROUTE_LINE"))
                        {
                            // Each of the three fields is looked up by its exact spelling. The
                            // reference spelling is not a key and stays as it is.
                            if (objPairValues[j].TryGetValue("INSTR_ID", out insInstIDstr))
                            {
                                if (duplicateInstrIds.TryGetValue(insInstIDstr.ToString(), out newInstrIDstr))
                                {
                                    objPairValues[j]["INSTR_ID"] = newInstrIDstr;
                                }
                            }

                            if (objPairValues[j].TryGetValue("PREV_INSTR_ID", out insInstIDstr))
                            {
                                if (duplicateInstrIds.TryGetValue(insInstIDstr.ToString(), out newInstrIDstr))
                                {
                                    objPairValues[j]["PREV_INSTR_ID"] = newInstrIDstr;
                                }

                            }

                            if (objPairValues[j].TryGetValue("NEXT_INSTR_ID", out insInstIDstr))
                            {
                                if (duplicateInstrIds.TryGetValue(insInstIDstr.ToString(), out newInstrIDstr))
                                {
                                    objPairValues[j]["NEXT_INSTR_ID"] = newInstrIDstr;
                                }
                            }
                        }

                        if (tableName.Equals("MIG_ROUTE_STEP")|| tableName.Equals("MIG_EO_ROUTE_STEP") || tableName.Equals("MIG_ROUTE_LINE") || tableName.Equals("MIG_EO_ROUTE_LINE") )
                        {
                            if (objPairValues[j].TryGetValue("STEP_ID", out stepIdstr))
                            {
                                // KeepShape runs before STEP_ID is overwritten. ShapesArray then
                                // also has the new ID, and the shape check later on still lets the
                                // renamed row through.
                                if (duplicateStepIds.TryGetValue(stepIdstr.ToString(), out newStepIdstr))
                                {
                                    KeepShape(ShapesArray, stepIdstr.ToString(), newStepIdstr.ToString());
                                    objPairValues[j]["STEP_ID"] = newStepIdstr;
                                }
                            } 
                        }
                        else if(tableName.Equals("MIG_RT_TOOL_STP") || tableName.Equals("MIG_EO_RT_TOOL_STP"))
                        {
                            // All pairs are scanned with no early exit, so when several pairs
                            // share this STEP_ID the last one wins. With an unchanged STEP_ID,
                            // KeepShape finds both keys present and does nothing.
                            if (objPairValues[j].TryGetValue("STEP_ID", out stepIdstr))
                            {
                                for (int i = 0; i < ToCalculateToolStepIds.Count; i++)
                                {
                                    if (ToCalculateToolStepIds[i].Item1.Equals(stepIdstr.ToString()))
                                    {
                                        objPairValues[j]["STEP_ID"] = ToCalculateToolStepIds[i].Item2;
                                    }
                                }
                                KeepShape(ShapesArray, stepIdstr.ToString(), objPairValues[j]["STEP_ID"].ToString());
                            }
                        }
                    }
                    if (log != null)
                    {
                        log.LogWrite("LOG END: updating the corrected values in the records for inserting the valid data");
                    }
                    if (log != null)
                    {
                        log.LogWrite("LOG END: Correcting Case Sensitive Data");
                    }
                }
                #endregion
                // These lists are recreated for each table and filled only by the branch below
                // that matches its target name.
                objPairValsAssociationIDStrs = new List<string>();
                objPairValsInstrs = new List<string>();
                objPairValsNIPS = new List<Tuple<string, string, string>>();
                objPairValsMsgID = new List<Tuple<string, string, string, string>>();
                objPairValsInstIDsteps = new Dictionary<string, string>();
                insInstID = string.Empty;
                cmdText = string.Empty;
                

                #region
                // Before current-step rows are written, this branch gathers the current
                // instructions that have no migrated line row, the migrated instruction-to-step
                // pairs, and the source successor of each instruction.
                if (tableName.Equals("MIG_EO_RT_CUR_STP"))
                {
                    if (log != null)
                    {
                        log.LogWrite("LOG START: Fetching INSTR_ID from Current STep table which is not present in the new data and find the next valid INSTR_ID");
                    }
                    
                    // The value stored for this EO is kept in insInstID. ContainsKey throws on a
                    // null EOID.
                    if(rejectEOIDCollection.ContainsKey(EOID))
                    {
                        insInstID = rejectEOIDCollection[EOID];
                    }
                    if (!String.IsNullOrEmpty(insInstID))
                    {
                        // When a value is stored, it is used as the EO_ID whose current steps are
                        // read. NOT IN compares against line rows already inserted into
                        // MIG_EO_ROUTE_LINE for this EO, so those rows must be written before this
                        // table. If any of them has a NULL INSTR_ID, NOT IN returns no rows.
                        cmdText = "select INSTR_ID from EO_RT_CUR_STP where EO_ID = @rejectEOID AND INSTR_ID NOT IN (select INSTR_ID from MIG_EO_ROUTE_LINE where EO_ID = @EOID)";
                    }
                    else
                    {
                        cmdText = "select INSTR_ID from EO_RT_CUR_STP where EO_ID = @EOID AND INSTR_ID NOT IN (select INSTR_ID from MIG_EO_ROUTE_LINE where EO_ID = @EOID)";
                    }
                    cmd = new SqlCommand(cmdText, connection);
                    cmd.CommandTimeout = 0;
                    // @rejectEOID is bound even when the chosen text does not use it. With no
                    // stored value it is an empty string.
                    cmd.Parameters.AddWithValue("@rejectEOID", insInstID ?? string.Empty);
                    cmd.Parameters.AddWithValue("@EOID", EOID ?? string.Empty);
                    reader = cmd.ExecuteReader();
                   
                    while (reader.Read())
                    {
                        objPairValsInstrs.Add(reader.GetValue(0).ToString());
                    }
                    if (!reader.IsClosed)
                    {
                        reader.Close();
                    }
                    cmd = null;
                    reader = null;
                    // Distinct pairs from the migrated line rows. Add throws if one INSTR_ID
                    // appears with two different STEP_IDs, and that ends the call.
                    cmdText = "select distinct INSTR_ID,STEP_ID from MIG_EO_ROUTE_LINE where EO_ID = @EOID";
                    cmd = new SqlCommand(cmdText, connection);
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@EOID", EOID ?? string.Empty);
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        objPairValsInstIDsteps.Add(reader.GetValue(0).ToString(), reader.GetValue(1).ToString());
                    }
                    if (!reader.IsClosed)
                    {
                        reader.Close();
                    }
                    // Successors are read from the source EO_ROUTE_LINE, not from the MIG copy, so
                    // they give the instruction order before migration.
                    cmdText = "select INSTR_ID, NEXT_INSTR_ID, STEP_ID from EO_ROUTE_LINE where EO_ID = @EOID";
                    cmd = new SqlCommand(cmdText, connection);
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@EOID", EOID ?? string.Empty);
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        objPairValsNIPS.Add(new Tuple<string, string, string>(reader.GetValue(0).ToString(), reader.GetValue(1).ToString(), reader.GetValue(2).ToString()));
                    }
                    if (!reader.IsClosed)
                    {
                        reader.Close();
                    }
                    if (log != null)
                    {
                        log.LogWrite("LOG END: Fetching INSTR_ID from Current STep table which is not present in the new data and find the next valid INSTR_ID");
                    }

                }
                else if (tableName.Equals("MIG_EO_LOG"))
                {
                    if (log != null)
                    {
                        log.LogWrite("LOG START: Fetching data from MIG_EO_LOG for correcting");
                    }
                    
                    // Log rows already present in MIG_EO_LOG for this EO and route. An incoming
                    // row that matches all four fields is not written again.
                    cmdText = "select distinct EO_ID,ROUTE_ID,STEP_ID,MESSAGE_ID from MIG_EO_LOG where EO_ID = @EOID AND ROUTE_ID = @routeID ";
                    cmd = new SqlCommand(cmdText, connection);
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@EOID", EOID ?? string.Empty);
                    cmd.Parameters.AddWithValue("@routeID", routeID ?? string.Empty);
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        string eoId = reader.GetValue(0).ToString();
                        string routeId = reader.GetValue(1).ToString();
                        string stepId = reader.GetValue(2).ToString();
                        string messageId = reader.GetValue(3).ToString();
                        objPairValsMsgID.Add(new Tuple<string, string, string, string>(eoId, routeId, stepId, messageId));
                    }
                    if (!reader.IsClosed)
                    {
                        reader.Close();
                    }
                    if (log != null)
                    {
                        log.LogWrite("LOG END: Fetching data from MIG_EO_LOG for correcting");
                    }
                }
                else if (tableName.Equals("MIG_EO_RT_ASSOCIAT"))
                {
                    if (log != null)
                    {
                        log.LogWrite("LOG START: Fetching data from MIG_EO_RT_ASSOCIAT for correcting");
                    }
                    
                    // Association IDs already written for this route, across all EOs. Incoming
                    // rows with one of these IDs are skipped.
                    cmdText = "select distinct ASSOCIATION_ID from MIG_EO_RT_ASSOCIAT where ROUTE_ID = @routeID ";
                    cmd = new SqlCommand(cmdText, connection);
                    cmd.CommandTimeout = 0;
                    cmd.Parameters.AddWithValue("@routeID", routeID ?? string.Empty);
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        objPairValsAssociationIDStrs.Add(reader.GetValue(0).ToString());
                    }
                    if (!reader.IsClosed)
                    {
                        reader.Close();
                    }
                    if (log != null)
                    {
                        log.LogWrite("LOG END: Fetching data from MIG_EO_RT_ASSOCIAT for correcting");
                    }
                }
                #endregion
                // Each row first has its step and command text replaced, then goes down the branch
                // for its target table. Most branches end in one INSERT.
                foreach (Dictionary<string,object> objPairVals in objPairValues)
                {
                    #region
                    if (log != null)
                    {
                        log.LogWrite("LOG START: Fetching record for correcting");
                    }
                    if (objPairVals.ContainsKey("STEP_ID"))
                    {

                        // MIGStepNewData is keyed "ROUTE_ID;STEP_ID", and MIGSystemCMDNewData
                        // "ROUTE_ID;STEP_ID;SYSTEM_CMD_TEXT" for commands. Every row with a
                        // STEP_ID must also have a ROUTE_ID column, or the indexer throws.
                        string keyvalue1 = objPairVals["ROUTE_ID"].ToString()+";"+ objPairVals["STEP_ID"].ToString();
                        // For example, an entry "R1;S5" → "S9" turns STEP_ID S5 into S9, and
                        // KeepShape lets S9 share S5's shape so that the shape check below still
                        // passes.
                        if (MIGStepNewData.ContainsKey(keyvalue1))
                        {
                            KeepShape(ShapesArray, objPairVals["STEP_ID"].ToString(), MIGStepNewData[keyvalue1]);
                            objPairVals["STEP_ID"] = MIGStepNewData[keyvalue1];
                        }
                    }
                    // A rejected EO is marked with EXCEPTION 1. STRING5 is taken from the entry
                    // for the EOID argument, not for the row's EO_ID, and the row must have a
                    // REJECT_TO column.
                    if (tableName.Equals("MIG_EO") && rejectEOIDCollection.ContainsKey(objPairVals["EO_ID"].ToString()))
                    {
                        objPairVals["EXCEPTION"] = 1;
                        objPairVals["STRING5"] = rejectEOIDCollection[EOID];
                        rejectTO = objPairVals["REJECT_TO"].ToString();
                    }
                    if (objPairVals.ContainsKey("SYSTEM_CMD_TEXT"))
                    {
                        // The key uses STEP_ID after the replacement above. For a replaced step,
                        // the MIGSystemCMDNewData key must therefore carry the new ID, for example
                        // "R1;S9;" followed by the command text.
                        string keyValue2 = objPairVals["ROUTE_ID"].ToString() + ";" + objPairVals["STEP_ID"].ToString() + ";" + objPairVals["SYSTEM_CMD_TEXT"]?.ToString();
                        if (MIGSystemCMDNewData.ContainsKey(keyValue2))
                        {
                            objPairVals["SYSTEM_CMD_TEXT"] = MIGSystemCMDNewData[keyValue2];
                        }
                    }

                    // Step, tool-step and tool-parameter rows are written only when ShapesArray
                    // has their STEP_ID. Any other row of these tables is dropped without a log
                    // entry.
                    if (tableName.Equals("MIG_ROUTE_STEP")|| tableName.Equals("MIG_RT_TOOL_STP")|| tableName.Equals("MIG_RT_TOOL_PRM") || tableName.Equals("MIG_EO_ROUTE_STEP") || tableName.Equals("MIG_EO_RT_TOOL_STP")|| tableName.Equals("MIG_EO_RT_TOOL_PRM"))
                    {
                        string keyvalue = string.Empty;
                        keyvalue = objPairVals["STEP_ID"].ToString();
                        // we are getting the new co-ordinates from the ShapesArray Dictionary created from viewProcessModel output 
                        // which was generated the coordinates and values that are existed in the JsonMess file exhstracted from process Model
                        if (ShapesArray.ContainsKey(keyvalue))
                        {
                            // Index 0 of the shape array goes to LAYOUT_X and index 1 to LAYOUT_Y.
                            if (tableName.Equals("MIG_ROUTE_STEP") || tableName.Equals("MIG_EO_ROUTE_STEP"))
                            {
                                objPairVals["LAYOUT_X"] = ShapesArray[keyvalue][0];
                                objPairVals["LAYOUT_Y"] = ShapesArray[keyvalue][1];
                            }
                            if (tableName.Equals("MIG_RT_TOOL_PRM") || tableName.Equals("MIG_EO_RT_TOOL_PRM"))
                            {
                                // PRM_VALUE is replaced only on an exact match of the whole value.
                                // A DBNull value is looked up as "". Each replacement is passed to
                                // Program.WriteToLog.
                                if (newPrmVals.ContainsKey(objPairVals["PRM_VALUE"].ToString()))
                                {
                                    objPairVals["PRM_VALUE"] = newPrmVals[objPairVals["PRM_VALUE"].ToString()];
                                    String toLog = String.Empty;
                                    if (!String.IsNullOrEmpty(EOID))
                                    {
                                        // Only the EO path includes EO_ID in the log line, because
                                        // route rows have no EO_ID column and the indexer would
                                        // throw.
                                        toLog = "EO_ID = "+ objPairVals["EO_ID"].ToString() + " ROUTE_ID = " + objPairVals["ROUTE_ID"].ToString() + " STEP_ID  = " + objPairVals["STEP_ID"]?.ToString() + " TOOL_KEY = " + objPairVals["TOOL_KEY"].ToString() + " PRM_IDX = " + objPairVals["PRM_IDX"].ToString() + " PRM_VALUE = " + objPairVals["PRM_VALUE"].ToString() + " ;";
                                    }
                                    else
                                    {
                                        toLog = " ROUTE_ID = " + objPairVals["ROUTE_ID"].ToString() + " STEP_ID  = " + objPairVals["STEP_ID"]?.ToString() + " TOOL_KEY = " + objPairVals["TOOL_KEY"].ToString() + " PRM_IDX = " + objPairVals["PRM_IDX"].ToString() + " PRM_VALUE = " + objPairVals["PRM_VALUE"].ToString() + " ;";

                                    }
                                    Program.WriteToLog(toLog);
                                }
                            }
                            
                            InsertRouteDataIntoMIGRouteTables(log, tableName, objPairVals, connection, LinksArray, ShapesArray, columnNamesCollection);
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else if (tableName.Equals("MIG_ROUTE_LINE") || tableName.Equals("MIG_EO_ROUTE_LINE"))
                    {
                        // Line rows were already rebuilt and renamed, so all of them are written
                        // with no shape check.
                        InsertRouteDataIntoMIGRouteTables(log, tableName, objPairVals, connection, LinksArray, ShapesArray, columnNamesCollection);
                    }
                    else if (tableName.Equals("MIG_EO_RT_ASSOCIAT"))
                    {
                        // Contains<object> compares with object equality. A value matches only
                        // when it is itself a string equal to one of the IDs read back.
                        if(objPairValsAssociationIDStrs.Contains<object>(objPairVals["ASSOCIATION_ID"]))
                        {
                            continue;
                        }
                        InsertRouteDataIntoMIGRouteTables(log, tableName, objPairVals, connection, LinksArray, ShapesArray, columnNamesCollection);
                    }
                    
                    else if (tableName.Equals("MIG_EO_LOG"))
                    {
                        bool valueExists = false;
                        // A row is treated as present only when EO_ID, ROUTE_ID, STEP_ID and
                        // MESSAGE_ID all match exactly, with case.
                        foreach (Tuple<string, string, string, string> tpl in objPairValsMsgID)
                        {
                            if (tpl.Item1.Equals(objPairVals["EO_ID"].ToString()) && tpl.Item2.Equals(objPairVals["ROUTE_ID"].ToString()) && tpl.Item3.Equals(objPairVals["STEP_ID"].ToString()) && tpl.Item4.Equals(objPairVals["MESSAGE_ID"].ToString()))
                            {
                                valueExists = true;
                                break;
                            }
                        }
                        if (valueExists)
                        {
                            continue;
                        }
                        else
                        {
                            // New log rows are also written only for steps that have a shape.
                            if (ShapesArray.ContainsKey(objPairVals["STEP_ID"].ToString()))
                            {
                                InsertRouteDataIntoMIGRouteTables(log, tableName, objPairVals, connection, LinksArray, ShapesArray, columnNamesCollection);
                            }
                        }
                    }
                    else if (tableName.Equals("MIG_EO_RT_CUR_STP"))
                    {
                        // A current step on an instruction that was not migrated moves to the
                        // next migrated instruction and its step.
                        if (objPairValsInstrs.Contains(objPairVals["INSTR_ID"].ToString()))
                        {
                            // The first EO_ROUTE_LINE entry of the instruction whose NEXT_INSTR_ID
                            // has a migrated line row wins, and only one step forward is tried.
                            // For example, a current step on I7, with I7→I9 in the source and I9
                            // migrated on step S4, becomes I9/S4. If no successor qualifies, the
                            // row keeps its values.
                            foreach (Tuple<string, string, string> nips in objPairValsNIPS)
                            {
                                if (nips.Item1.Equals(objPairVals["INSTR_ID"].ToString()))
                                {
                                    if (objPairValsInstIDsteps.ContainsKey(nips.Item2))
                                    {
                                        objPairVals["INSTR_ID"] = nips.Item2;
                                        objPairVals["STEP_ID"] = objPairValsInstIDsteps[nips.Item2];
                                        break;
                                    }
                                }
                            }
                        }


                        // The current-step row is written whether or not it was moved.
                        InsertRouteDataIntoMIGRouteTables(log, tableName, objPairVals, connection, LinksArray, ShapesArray, columnNamesCollection);

                        // For a rejected EO, each current-step row also gets a MIG_EO_REJECT_STEP
                        // row that links its ZZ_ID to rejectTO. A failure there is logged and the
                        // loop goes on.
                        if (!String.IsNullOrEmpty(insInstID))
                        {

                            cmdText = "insert into MIG_EO_REJECT_STEP (CUZZ, REJECT_TO) Values( @cuzz , @rejectTo )";
                            cmd = new SqlCommand(cmdText, connection);
                            try
                            {
                                cmd.CommandTimeout = 0;
                                cmd.Parameters.AddWithValue("@cuzz", objPairVals["ZZ_ID"] ?? DBNull.Value);
                                cmd.Parameters.AddWithValue("@rejectTo", rejectTO ?? string.Empty);
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception e)
                            {
                                if (log != null)
                                {
                                    log.LogWrite(e.Message);
                                }
                            }
                        }


                    }
                    else
                    {
                        // Rows of any other target table are written with only the STEP_ID and
                        // command text replacements applied above.
                        InsertRouteDataIntoMIGRouteTables(log, tableName, objPairVals, connection, LinksArray, ShapesArray, columnNamesCollection);
                    }

                    if (log != null)
                    {
                        log.LogWrite("LOG END: Fetching record for correcting");
                    }
                    #endregion
                }
                if (log != null)
                {
                    log.LogWrite("LOG END: TABLE NAME : " + tableName + " ;");
                }
            }
         
        }

        // A renamed or corrected step keeps the shape of the ID it replaces, so that its step rows
        // are still written under the new ID. A step the flowchart leaves out stays out, and a new
        // ID that already has a shape of its own keeps it.
        private static void KeepShape(Dictionary<string, int[]> ShapesArray, string stepId, string newStepId)
        {
            // Both keys are checked because Add throws on an existing key. The new key refers to
            // the same int[] as the old one, so a change to either one's coordinates shows under
            // both.
            if (ShapesArray.ContainsKey(stepId) && !ShapesArray.ContainsKey(newStepId))
            {
                ShapesArray.Add(newStepId, ShapesArray[stepId]);
            }
        }

        // this functions is used to inserting the filterred route and step tool and NINTRA_TOOL, RT_TOOL_PRM data into MIGStepNewData tables( MIG_ROUTE_CHECKIN_PRM ,MIG_ROUTE_CHECKOUT_PRM, MIG_ROUTE_MODIFICATION_PRM, 
        // MIG_ROUTE_DISTRIBUTION_PRM, MIG_ROUTE_SENDTOPROD_PRM, MIG_ROUTE_SENDTO_PROD_CMP_PROJ).
        public void InsertRouteToolDataIntoRouteToolParamTables(LogWriter log, SqlConnection connection, ref bool visited)
        {
            #region
            if (log != null)
            {
                log.LogWrite("LOG START: InsertRouteToolDataIntoRouteToolParamTables ");
            }
            Program.WriteToLog("LOG START: InsertRouteToolDataIntoRouteToolParamTables ");
            string cmdText = string.Empty;
            // Each statement has its own try, so one failing INSERT is logged and the rest still
            // run. None of the statements filters by route, so each copies every matching row in
            // MIG_RT_TOOL_PRM at the time of the call.
            try
            {
                #region
                // The WHERE test on NINTRA_TOOL.TOOL_KEY drops the rows that the LEFT JOIN left
                // unmatched. A row therefore needs a NINTRA_TOOL entry with the same TOOL_KEY and
                // PRM_IDX, and its PRM_VALUE for index 1 is copied as is.
                cmdText = "insert into MIG_ROUTE_CHECKIN_PRM " +
                    " select TP.ROUTE_ID, TP.STEP_ID, TP.PRM_VALUE " +
                    " from MIG_RT_TOOL_PRM TP" +
                    " LEFT JOIN NINTRA_TOOL NT ON TP.TOOL_KEY = NT.TOOL_KEY" +
                    " AND TP.PRM_IDX = NT.PRM_IDX " +
                    " WHERE NT.TOOL_KEY = 'WkFl_CheckIn' AND TP.PRM_IDX = '1' ";
                SqlCommand cmd = new SqlCommand(cmdText, connection);
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
                Program.WriteToLog("LOG Exception: MIG_ROUTE_CHECKIN_PRM completed");
                #endregion
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.LogWrite("LOG Exception: MIG_ROUTE_CHECKIN_PRM Failed with exception " + e.Message);
                }
                Program.WriteToLog("LOG Exception: MIG_ROUTE_CHECKIN_PRM Failed with exception " + e.Message);
            }
            try
            {
                #region
                // RT_CHECKOUT_PRM
                cmdText = " INSERT INTO [MIG_ROUTE_CHECKOUT_PRM] " +
                    " select " +
                    " TP.ROUTE_ID, " +
                    " TP.STEP_ID, " +
                    " CASE WHEN TP.PRM_VALUE = 'Major' THEN 1 ELSE 0 END AS CHOT" +
                    " from	MIG_RT_TOOL_PRM TP" +
                    " LEFT JOIN NINTRA_TOOL NT" +
                    " ON TP.TOOL_KEY = NT.TOOL_KEY " +
                    " AND TP.PRM_IDX = NT.PRM_IDX" +
                    " WHERE " +
                    " NT.TOOL_KEY= 'WkFl_CheckOut' " +
                    " AND TP.PRM_IDX = '1' ";
                // Check-out parameters: a PRM_VALUE of exactly 'Major' becomes CHOT 1, and any
                // other value becomes 0. As with check-in, a matching NINTRA_TOOL row is needed.
                SqlCommand cmd = new SqlCommand(cmdText, connection);
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
                Program.WriteToLog("LOG Exception: MIG_ROUTE_CHECKOUT_PRM completed");
                #endregion
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.LogWrite("LOG Exception: MIG_ROUTE_CHECKOUT_PRM Failed with exception " + e.Message);
                }
                Program.WriteToLog("LOG Exception: MIG_ROUTE_CHECKOUT_PRM Failed with exception " + e.Message);
            }
            try
            {
                #region
                // RT_MODIFICATION_PRM
                cmdText = " INSERT INTO [MIG_ROUTE_MODIFICATION_PRM] " +
                    " select " +
                    " TP.ROUTE_ID, " +
                    " TP.STEP_ID, " +
                    " TP.PRM_VALUE as MOID" +
                    " from	MIG_RT_TOOL_PRM TP" +
                    " LEFT JOIN NINTRA_TOOL NT" +
                    " ON TP.TOOL_KEY = NT.TOOL_KEY " +
                    " AND TP.PRM_IDX = NT.PRM_IDX" +
                    " WHERE " +
                    " (NT.TOOL_KEY= 'WkFl_TOP' " +
                    " AND TP.PRM_IDX = '1' " +
                    "	) or " +
                    " ( TP.TOOL_KEY= 'WkFl_TOP_ToBAAN' " +
                    " AND TP.PRM_IDX = '6' )";
                // MOID takes PRM_VALUE. The first condition tests the NINTRA_TOOL key, but the
                // second tests TP.TOOL_KEY, so rows that meet the second need no NINTRA_TOOL
                // match.
                SqlCommand cmd = new SqlCommand(cmdText, connection);
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
                Program.WriteToLog("LOG Exception: MIG_ROUTE_MODIFICATION_PRM completed");
                #endregion
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.LogWrite("LOG Exception: MIG_ROUTE_MODIFICATION_PRM Failed with exception " + e.Message);
                }
                Program.WriteToLog("LOG Exception: MIG_ROUTE_MODIFICATION_PRM Failed with exception " + e.Message);
            }
            try
            {
                #region
                // RT_DISTRIBUTION_PRM
                cmdText = " INSERT into [MIG_ROUTE_DISTRIBUTION_PRM] " +
                   " SELECT RT.ROUTE_ID, RT.STEP_ID, " +
                   " MAX(case when RT.PRM_IDX = 1 then RT.PRM_VALUE " +
                   " ELSE '' END) " +
                   " as TUSR, " +
                   " MAX(case when RT.PRM_IDX = 2  then RT.PRM_VALUE  " +
                   " ELSE '' END) " +
                   " as TGRP, " +
                   " MAX(case when RT.PRM_IDX = 3 then RT.PRM_VALUE " +
                   " ELSE '' END) " +
                   " as MAIL, " +
                   " MAX(case when RT.PRM_IDX = 4 then RT.PRM_VALUE " +
                   " ELSE '' END) " +
                   " as SUBJ, " +
                   " MAX(case when RT_MSG.PRM_IDX = 5 then RT_MSG.CONCAT_PRM_VALUE " +
                   " ELSE '' END) " +
                   " as MESS, " +
                   "MAX(RT.ZZ_ID) " +
                   " FROM MIG_RT_TOOL_PRM RT " +
                   " INNER JOIN " +
                   " ( " +
                   "	SELECT	ROUTE_ID, TOOL_KEY, STEP_ID, '5' as PRM_IDX, " +
                   " REPLACE(CONCAT_PRM_VALUE, '|', '') as CONCAT_PRM_VALUE " +
                   "	FROM " +
                   "		( " +
                   " SELECT	OTBL.ROUTE_ID, OTBL.TOOL_KEY, OTBL.STEP_ID,  " +
                   " CONCAT_PRM_VALUE = STUFF(  " +
                   " (SELECT  " +
                   " (CASE WHEN ISNULL(ITBL.PRM_VALUE,'') <> '' THEN ';'	ELSE '|' END) " +
                   " + ITBL.PRM_VALUE  " +
                   "   FROM MIG_RT_TOOL_PRM ITBL " +
                   "   WHERE	ITBL.ROUTE_ID = OTBL.ROUTE_ID   " +
                   " AND  ITBL.STEP_ID = OTBL.STEP_ID " +
                   " AND  ITBL.TOOL_KEY = OTBL.TOOL_KEY   " +
                   " AND  TOOL_KEY = 'WkFl_Distribute'	" +
                   " AND PRM_IDX IN (5,6,7,8,9)" +
                   "   FOR XML PATH ('')), 1, 1, '')  " +
                   " FROM MIG_RT_TOOL_PRM OTBL  " +
                   " WHERE OTBL.TOOL_KEY = 'WkFl_Distribute' ) AS TBL) AS RT_MSG " +
                   "	ON	RT.ROUTE_ID = RT_MSG.ROUTE_ID " +
                   " AND RT.STEP_ID = RT_MSG.STEP_ID AND RT.TOOL_KEY = RT_MSG.TOOL_KEY " +
                   "	LEFT JOIN NINTRA_TOOL NT " +
                   "	ON	RT.TOOL_KEY = NT.TOOL_KEY " +
                   "	AND	RT.PRM_IDX = NT.PRM_IDX " +
                   " WHERE RT.TOOL_KEY = 'WkFl_Distribute' " +
                   " GROUP BY RT.ROUTE_ID, RT.STEP_ID, RT.TOOL_KEY";
                // Each distribute step becomes one row. Indexes 1 to 4 give TUSR, TGRP, MAIL and
                // SUBJ. MESS joins indexes 5 to 9: each value gets ';' in front, or '|' when
                // empty, STUFF drops the first character and REPLACE removes the '|'. For example,
                // 'a', '' and 'b' give ";a|;b", then "a|;b", then "a;b". FOR XML PATH writes
                // characters such as & and < as XML entities.
                SqlCommand cmd = new SqlCommand(cmdText, connection);
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
                Program.WriteToLog("LOG Exception: MIG_ROUTE_DISTRIBUTION_PRM completed");
                #endregion
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.LogWrite("LOG Exception: MIG_ROUTE_DISTRIBUTION_PRM Failed with exception " + e.Message);
                }
                Program.WriteToLog("LOG Exception: MIG_ROUTE_DISTRIBUTION_PRM Failed with exception " + e.Message);
            }
            try
            {
                #region
                // RT_SENDTOPROD_PRM
                cmdText = " INSERT INTO MIG_ROUTE_SENDTOPROD_PRM " +
                    " select " +
                    " TP.ROUTE_ID, " +
                    " TP.STEP_ID, " +
                    " MAX(CASE WHEN TP.PRM_IDX = 1 THEN TP.PRM_VALUE ELSE ' ' END) as [COMP], " +
                    " MAX(CASE WHEN TP.PRM_IDX = 2 THEN TP.PRM_VALUE ELSE ' ' END) as [LEVL], " +
                    " MAX(CASE WHEN TP.PRM_IDX = 3 THEN TP.PRM_VALUE ELSE ' ' END) as [EDTE], " +
                    " MAX(CASE WHEN TP.PRM_IDX = 4 THEN CASE WHEN TP.PRM_VALUE = 'Yes' THEN 1 " +
                    " ELSE 0 END ELSE 0 END) as [TALT], " +
                    " MAX(CASE WHEN TP.PRM_IDX = 5 THEN CASE WHEN TP.PRM_VALUE = 'Yes' THEN 1 " +
                    " ELSE 0 END ELSE 0 END) as [IBRP], " +
                    " MAX(CASE WHEN TP.PRM_IDX = 6 THEN TP.PRM_VALUE ELSE ' ' END) as [CWAR], " +
                    " NEWID()" +
                    " AS [GUID] " +
                    " from MIG_RT_TOOL_PRM TP" +
                    " LEFT JOIN NINTRA_TOOL NT" +
                    " ON TP.TOOL_KEY = NT.TOOL_KEY " +
                    " AND TP.PRM_IDX = " +
                    " NT.PRM_IDX" +
                    " AND TP.PRM_IDX = NT.PRM_IDX" +
                    " WHERE(TP.TOOL_KEY = 'WkFl_ExtrToBAAN' " +
                    " or (TP.TOOL_KEY = 'WkFl_TOP_ToBAAN' AND TP.PRM_IDX IN(1, 2, 3, 4, 5, 8))) " +
                    " GROUP BY TP.ROUTE_ID, TP.STEP_ID";
                // One row per route and step. MAX over the value and the ' ' filler of the other
                // rows keeps the value. 'Yes' gives 1 for TALT and IBRP. NEWID() gives each group
                // a GUID, which the next statement uses as its link. The WHERE clause tests only
                // TP columns, so the NINTRA_TOOL join does not filter. For the second key only
                // indexes 1–5 and 8 pass, so CWAR stays ' '.
                SqlCommand cmd = new SqlCommand(cmdText, connection);
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
                Program.WriteToLog("LOG Exception: MIG_ROUTE_SENDTOPROD_PRM completed");
                #endregion
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.LogWrite("LOG Exception: MIG_ROUTE_SENDTOPROD_PRM Failed with exception " + e.Message);
                }
                Program.WriteToLog("LOG Exception: MIG_ROUTE_SENDTOPROD_PRM Failed with exception " + e.Message);
            }
            try
            {
                #region
                // RT_SENDTO_PROD_CMP_PROJ
                cmdText = " INSERT INTO MIG_ROUTE_SENDTO_PROD_CMP_PROJ " +
                    " SELECT	CMP.[GUID],  " +
                    " (CASE WHEN CMP.PROJ_OR_STANDARD <> 'STANDARD' THEN CMP.PROJ_OR_STANDARD ELSE '' END) AS [PROJ],   " +
                    " COALESCE(ST.NEW_COMPANY, CMP.COMPANY) as COMP,   " +
                    " COALESCE(ST.[SITE],'') AS [SITE],   " +
                    " (CASE WHEN CMP.PROJ_OR_STANDARD <> 'STANDARD' THEN 1 ELSE 0 END) AS " +
                    " [SEND],   " +
                    " ' ' [DSCA]  " +
                    " FROM ( " +
                    "  SELECT ROUTE_ID, STEP_ID, [GUID],  " +
                    " CASE WHEN  CHARINDEX('~',BAAN_COMP_PROJ, 0) > 0 THEN SUBSTRING(BAAN_COMP_PROJ, 1, (CHARINDEX('~',BAAN_COMP_PROJ, 0) -1) ) ELSE BAAN_COMP_PROJ END AS COMPANY,  " +
                    " CASE WHEN  CHARINDEX('~',BAAN_COMP_PROJ, 0) > 0 THEN SUBSTRING(BAAN_COMP_PROJ, CHARINDEX('~',BAAN_COMP_PROJ, 0)+1, " +
                    " (LEN(BAAN_COMP_PROJ) - CHARINDEX('~',BAAN_COMP_PROJ, 0) ) ) ELSE BAAN_COMP_PROJ END AS [PROJ_OR_STANDARD]  " +
                    " FROM ( " +
                    " SELECT RT.ROUTE_ID, RT.STEP_ID, CP.value as BAAN_COMP_PROJ, RT.[GUID] FROM dbo.MIG_ROUTE_SENDTOPROD_PRM RT  " +
                    " CROSS APPLY " +
                    " [dbo].[MIG_PLM_STRING_SPLIT_Fn](RT.COMP, ',') CP) CTE_SPLIT_SEND_TO_PROD " +
                    "   WHERE BAAN_COMP_PROJ <>''  " +
                    "  ) CMP  " +
                    "  LEFT JOIN ( " +
                    "  SELECT	CMP.ROUTE_ID,  " +
                    "   CMP.STEP_ID,   " +
                    "   CMP.COMPANY,   " +
                    "   CMP.PROJ_OR_STANDARD,  " +
                    "  CASE WHEN CHARINDEX('_S_',CMP.COMPANY, 0) > 0 THEN ( SUBSTRING(CMP.COMPANY, 3, (CHARINDEX('_S_',CMP.COMPANY, 0) -3)) ) ELSE CMP.COMPANY END AS [NEW_COMPANY],  " +
                    "  CASE WHEN CHARINDEX('_S_',CMP.COMPANY, 0) > 0 THEN ( SUBSTRING(CMP.COMPANY, (CHARINDEX('_S_',CMP.COMPANY, 0) + 3 ),  " +
                    "  (LEN(CMP.COMPANY) - CHARINDEX('_S_',CMP.COMPANY, 0)) ) ) ELSE NULL END AS [SITE]  " +
                    "  FROM   " +
                    "  ( SELECT ROUTE_ID, STEP_ID, [GUID],  " +
                    " CASE WHEN  CHARINDEX('~',BAAN_COMP_PROJ, 0) > 0 THEN SUBSTRING(BAAN_COMP_PROJ, 1, (CHARINDEX('~',BAAN_COMP_PROJ, 0) -1) ) ELSE BAAN_COMP_PROJ END AS COMPANY,  " +
                    " CASE WHEN  CHARINDEX('~',BAAN_COMP_PROJ, 0) > 0 THEN SUBSTRING(BAAN_COMP_PROJ, CHARINDEX('~',BAAN_COMP_PROJ, 0)+1,  " +
                    " (LEN(BAAN_COMP_PROJ) - CHARINDEX('~',BAAN_COMP_PROJ, 0) ) ) ELSE BAAN_COMP_PROJ END AS [PROJ_OR_STANDARD]  " +
                    " FROM   " +
                    " ( SELECT RT.ROUTE_ID, RT.STEP_ID, CP.value as BAAN_COMP_PROJ, RT.[GUID] FROM dbo.MIG_ROUTE_SENDTOPROD_PRM RT  " +
                    " CROSS APPLY " +
                    " [dbo].[MIG_PLM_STRING_SPLIT_Fn](RT.COMP, ',') CP) CTE_SPLIT_SEND_TO_PROD " +
                    "   WHERE BAAN_COMP_PROJ <>''  " +
                    "  ) CMP  WHERE CMP.COMPANY LIKE 'S_%' AND CMP.COMPANY LIKE '%_S_%' " +
                    "  ) ST " +
                    "  ON	CMP.ROUTE_ID = ST.ROUTE_ID AND " +
                    "  CMP.STEP_ID = ST.STEP_ID AND " +
                    "  CMP.COMPANY = ST.COMPANY AND " +
                    "  CMP.PROJ_OR_STANDARD = ST.PROJ_OR_STANDARD";
                // Reads MIG_ROUTE_SENDTOPROD_PRM, so it sees the rows of the statement above only
                // if that one succeeded. Each value from MIG_PLM_STRING_SPLIT_Fn for COMP is split
                // at its first '~': "120~P42" gives PROJ P42 and SEND 1, and "120~STANDARD" gives
                // PROJ '' and SEND 0. A value with no '~' fills both parts, so "120" gives PROJ
                // 120.
                SqlCommand cmd = new SqlCommand(cmdText, connection);
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
                #endregion
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.LogWrite("LOG Exception: MIG_ROUTE_SENDTO_PROD_CMP_PROJ Failed with exception " + e.Message);
                }
                Program.WriteToLog("LOG Exception: MIG_ROUTE_SENDTO_PROD_CMP_PROJ Failed with exception " + e.Message);
            }
            // Set after all six statements, whether or not any of them failed.
            visited = true;
            #endregion
            if (log != null)
            {
                log.LogWrite("LOG END: InsertRouteToolDataIntoRouteToolParamTables ");
            }
            Program.WriteToLog("LOG END: InsertRouteToolDataIntoRouteToolParamTables ");
        }

        // this functions is used to inserting the filterred route and step EO tool and NINTRA_TOOL, RT_TOOL_PRM data into MIGStepNewData tables( MIG_EO_CHECKIN_PRM ,MIG_EO_CHECKOUT_PRM, MIG_EO_MODIFICATION_PRM, 
        // MIG_EO_DISTRIBUTION_PRM, MIG_EO_SENDTOPROD_PRM, MIG_EO_SENDTO_PROD_CMP_PROJ).
        public void executeInsertEORouteToolDataIntoEOParamTables(LogWriter log, SqlConnection connection)
        {
            #region
            string updateQuery = string.Empty;
            if (log != null)
            {
                log.LogWrite("LOG START: executeInsertEORouteToolDataIntoEOParamTables ");
            }
            Program.WriteToLog("LOG START: executeInsertEORouteToolDataIntoEOParamTables ");
            // Like the route version, each statement runs in its own try and copies every matching
            // row of MIG_EO_RT_TOOL_PRM, for every EO and route, at the time of the call.
            try
            {
                #region

                updateQuery = "insert into MIG_EO_CHECKIN_PRM";
                updateQuery += " select TP.EO_ID, TP.ROUTE_ID, TP.STEP_ID, TP.PRM_VALUE ";
                updateQuery += " from MIG_EO_RT_TOOL_PRM TP";
                updateQuery += " LEFT JOIN NINTRA_TOOL NT ON TP.TOOL_KEY = NT.TOOL_KEY";
                updateQuery += " AND TP.PRM_IDX = NT.PRM_IDX ";
                updateQuery += " WHERE NT.TOOL_KEY = 'WkFl_CheckIn' AND TP.PRM_IDX = '1'";

                // Check-in values for index 1 from rows with a matching NINTRA_TOOL entry, with
                // EO_ID carried as the first column.
                SqlCommand sqlCmd = new SqlCommand(updateQuery, connection);
                sqlCmd.CommandTimeout = 0;
                sqlCmd.ExecuteNonQuery();
                Program.WriteToLog("LOG: MIG_EO_CHECKIN_PRM completed");
                #endregion
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.LogWrite("LOG Exception: MIG_EO_CHECKIN_PRM Failed with exception " + e.Message);
                }
                Program.WriteToLog("LOG Exception: MIG_EO_CHECKIN_PRM Failed with exception " + e.Message);
            }

            updateQuery = string.Empty;
            try
            {
                #region
                // EO_CHECKOUT_PRM
                updateQuery = " INSERT INTO [MIG_EO_CHECKOUT_PRM]";
                updateQuery += " select " +
                    " TP.EO_ID, " +
                    " TP.ROUTE_ID, " +
                    " TP.STEP_ID, " +
                    " CASE WHEN TP.PRM_VALUE = 'Major' THEN 1 ELSE 0 END AS CHOT" +
                    " from	MIG_EO_RT_TOOL_PRM TP" +
                    " LEFT JOIN NINTRA_TOOL NT" +
                    " ON TP.TOOL_KEY = NT.TOOL_KEY " +
                    " AND TP.PRM_IDX = NT.PRM_IDX" +
                    " WHERE " +
                    " NT.TOOL_KEY= 'WkFl_CheckOut' " +
                    " AND TP.PRM_IDX = '1' ";
                // A PRM_VALUE of exactly 'Major' becomes CHOT 1, and any other value becomes 0.
                SqlCommand sqlCmd = new SqlCommand(updateQuery, connection);
                sqlCmd.CommandTimeout = 0;
                sqlCmd.ExecuteNonQuery();

                Program.WriteToLog("LOG: MIG_EO_CHECKOUT_PRM completed");
                #endregion
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.LogWrite("LOG Exception: MIG_EO_CHECKOUT_PRM Failed with exception " + e.Message);
                }
                Program.WriteToLog("LOG Exception: MIG_EO_CHECKOUT_PRM Failed with exception " + e.Message);
            }

            updateQuery = string.Empty;
            try
            {
                #region
                // EO_MODIFICATION_PRM
                updateQuery = " INSERT INTO [MIG_EO_MODIFICATION_PRM]";
                updateQuery += " select " +
                    " TP.EO_ID, " +
                    " TP.ROUTE_ID, " +
                    " TP.STEP_ID, " +
                    " TP.PRM_VALUE as MOID" +
                    " from MIG_EO_RT_TOOL_PRM TP" +
                    " LEFT JOIN NINTRA_TOOL NT" +
                    " ON TP.TOOL_KEY = NT.TOOL_KEY " +
                    " AND " +
                    " TP.PRM_IDX = NT.PRM_IDX" +
                    " WHERE (NT.TOOL_KEY = 'WkFl_TOP' " +
                    " AND TP.PRM_IDX = '1') or " +
                    " (NT.TOOL_KEY = 'WkFl_TOP_ToBAAN'" +
                    " AND TP.PRM_IDX = '6') ";
                // Both conditions test the NINTRA_TOOL key, so every row written here needs a
                // matching NINTRA_TOOL entry.
                SqlCommand sqlCmd = new SqlCommand(updateQuery, connection);
                sqlCmd.CommandTimeout = 0;
                sqlCmd.ExecuteNonQuery();

                Program.WriteToLog("LOG: MIG_EO_MODIFICATION_PRM completed");
                #endregion
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.LogWrite("LOG Exception: MIG_EO_MODIFICATION_PRM Failed with exception " + e.Message);
                }
                Program.WriteToLog("LOG Exception: MIG_EO_MODIFICATION_PRM Failed with exception " + e.Message);
            }

            updateQuery = string.Empty;
            try
            {
                #region
                // EO_DISTRIBUTION_PRM
                updateQuery = " INSERT into [MIG_EO_DISTRIBUTION_PRM] ";
                updateQuery += " SELECT RT.EO_ID, RT.ROUTE_ID, RT.STEP_ID, " +
                   " MAX(case when RT.PRM_IDX = 1 then RT.PRM_VALUE " +
                   " ELSE '' END) " +
                   " as TUSR, " +
                   " MAX(case when RT.PRM_IDX = 2  then RT.PRM_VALUE  " +
                   " ELSE '' END) " +
                   " as TGRP, " +
                   " MAX(case when RT.PRM_IDX = 3 then RT.PRM_VALUE " +
                   " ELSE '' END) " +
                   " as MAIL, " +
                   " MAX(case when RT.PRM_IDX = 4 then RT.PRM_VALUE " +
                   " ELSE '' END) " +
                   " as SUBJ, " +
                   " MAX(case when RT_MSG.PRM_IDX = 5 then RT_MSG.CONCAT_PRM_VALUE " +
                   " ELSE '' END) " +
                   " as MESS, " +
                   "MAX(RT.ZZ_ID) " +
                   " FROM MIG_EO_RT_TOOL_PRM RT " +
                   " INNER JOIN " +
                   " ( " +
                   "	SELECT	EO_ID, ROUTE_ID, TOOL_KEY, STEP_ID, '5' as PRM_IDX, " +
                   " REPLACE(CONCAT_PRM_VALUE, '|', '') as CONCAT_PRM_VALUE " +
                   "	FROM " +
                   "		( " +
                   " SELECT	OTBL.EO_ID, OTBL.ROUTE_ID, OTBL.TOOL_KEY, OTBL.STEP_ID,  " +
                   " CONCAT_PRM_VALUE = STUFF(  " +
                   " (SELECT  " +
                   " (CASE WHEN ISNULL(ITBL.PRM_VALUE,'') <> '' THEN ';'	ELSE '|' END) " +
                   " + ITBL.PRM_VALUE  " +
                   "   FROM MIG_EO_RT_TOOL_PRM ITBL " +
                   "   WHERE	ITBL.EO_ID = OTBL.EO_ID AND ITBL.ROUTE_ID = OTBL.ROUTE_ID   " +
                   " AND  ITBL.STEP_ID = OTBL.STEP_ID " +
                   " AND  ITBL.TOOL_KEY = OTBL.TOOL_KEY   " +
                   " AND  TOOL_KEY = 'WkFl_Distribute'	" +
                   " AND PRM_IDX IN (5,6,7,8,9)" +
                   "   FOR XML PATH ('')), 1, 1, '')  " +
                   " FROM MIG_EO_RT_TOOL_PRM OTBL  " +
                   " WHERE OTBL.TOOL_KEY = 'WkFl_Distribute' ) AS TBL) AS RT_MSG " +
                   "	ON	RT.EO_ID = RT_MSG.EO_ID AND RT.ROUTE_ID = RT_MSG.ROUTE_ID AND " +
                   " RT.STEP_ID = RT_MSG.STEP_ID AND RT.TOOL_KEY = RT_MSG.TOOL_KEY " +
                   "	LEFT JOIN NINTRA_TOOL NT " +
                   "	ON	RT.TOOL_KEY = NT.TOOL_KEY " +
                   "	AND	RT.PRM_IDX = NT.PRM_IDX " +
                   " WHERE RT.TOOL_KEY = 'WkFl_Distribute' " +
                   " GROUP BY RT.EO_ID, RT.ROUTE_ID, RT.STEP_ID, RT.TOOL_KEY";

                // Same pivot and MESS joining as the route version. EO_ID is added to the inner
                // match, the join and the grouping, so steps of different EOs stay apart.
                SqlCommand sqlCmd = new SqlCommand(updateQuery, connection);
                sqlCmd.CommandTimeout = 0;
                sqlCmd.ExecuteNonQuery();
                Program.WriteToLog("LOG: MIG_EO_DISTRIBUTION_PRM completed");
                #endregion
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.LogWrite("LOG Exception: MIG_EO_DISTRIBUTION_PRM Failed with exception " + e.Message);
                }
                Program.WriteToLog("LOG Exception: MIG_EO_DISTRIBUTION_PRM Failed with exception " + e.Message);
            }

            updateQuery = string.Empty;
            try
            {
                #region
                // EO_SENDTOPROD_PRM
                updateQuery = "INSERT INTO MIG_EO_SENDTOPROD_PRM" +
                    " select " +
                    " TP.EO_ID, " +
                    " TP.ROUTE_ID, " +
                    " TP.STEP_ID," +
                    " MAX(CASE WHEN TP.PRM_IDX = 1 THEN TP.PRM_VALUE ELSE ' ' END) as [COMP], " +
                    " MAX(CASE WHEN TP.PRM_IDX = 2 THEN TP.PRM_VALUE ELSE ' ' END) as [LEVL], " +
                    " MAX(CASE WHEN TP.PRM_IDX = 3 THEN TP.PRM_VALUE ELSE ' ' END) as [EDTE], " +
                    " MAX(CASE WHEN TP.PRM_IDX = 4 THEN CASE WHEN TP.PRM_VALUE = 'Yes' THEN 1 " +
                    " ELSE 0 END ELSE 0 END) as [TALT], " +
                    " MAX(CASE WHEN TP.PRM_IDX = 5 THEN CASE WHEN TP.PRM_VALUE = 'Yes' THEN 1 " +
                    " ELSE 0 END ELSE 0 END) as [IBRP], " +
                    " MAX(CASE WHEN TP.PRM_IDX = 6 THEN TP.PRM_VALUE ELSE ' ' END) as [CWAR], " +
                    " NEWID()" +
                    " AS [GUID] " +
                    " from MIG_EO_RT_TOOL_PRM TP" +
                    " LEFT JOIN NINTRA_TOOL NT" +
                    " ON TP.TOOL_KEY = NT.TOOL_KEY " +
                    " AND TP.PRM_IDX = " +
                    " NT.PRM_IDX" +
                    " WHERE(TP.TOOL_KEY = 'WkFl_ExtrToBAAN' " +
                    " or (TP.TOOL_KEY = 'WkFl_TOP_ToBAAN' AND TP.PRM_IDX IN(1, 2, 3, 4, 5, 8))) " +
                    " GROUP BY TP.EO_ID, TP.ROUTE_ID, TP.STEP_ID";

                // One row per EO, route and step, each with its own NEWID() GUID. The same index
                // filter applies, so CWAR stays ' ' for the second tool key.
                SqlCommand sqlCmd = new SqlCommand(updateQuery, connection);
                sqlCmd.CommandTimeout = 0;
                sqlCmd.ExecuteNonQuery();
                Program.WriteToLog("LOG: MIG_EO_SENDTOPROD_PRM completed");
                #endregion
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.LogWrite("LOG Exception: MIG_EO_SENDTOPROD_PRM Failed with exception " + e.Message);
                }
                Program.WriteToLog("LOG Exception: MIG_EO_SENDTOPROD_PRM Failed with exception " + e.Message);
            }

            updateQuery = string.Empty;
            try
            {
                #region
                // EO_SENDTO_PROD_CMP_PROJ
                updateQuery = " INSERT INTO MIG_EO_SENDTO_PROD_CMP_PROJ ";
                updateQuery += " SELECT	CMP.[GUID],  " +
                    " (CASE WHEN CMP.PROJ_OR_STANDARD <> 'STANDARD' THEN CMP.PROJ_OR_STANDARD ELSE '' END) AS [PROJ],   " +
                    " COALESCE(ST.NEW_COMPANY, CMP.COMPANY) as COMP,   " +
                    " COALESCE(ST.[SITE],'') AS [SITE],   " +
                    " (CASE WHEN CMP.PROJ_OR_STANDARD <> 'STANDARD' THEN 1 ELSE 0 END) AS " +
                    " [SEND],   " +
                    " ' ' [DSCA]  " +
                    " FROM ( " +
                    "  SELECT EO_ID,ROUTE_ID, STEP_ID, [GUID], " +
                    " CASE WHEN  CHARINDEX('~',BAAN_COMP_PROJ, 0) > 0 THEN SUBSTRING(BAAN_COMP_PROJ, 1, (CHARINDEX('~',BAAN_COMP_PROJ, 0) -1) ) ELSE BAAN_COMP_PROJ END AS COMPANY,  " +
                    " CASE WHEN CHARINDEX('~',BAAN_COMP_PROJ, 0) > 0 THEN SUBSTRING(BAAN_COMP_PROJ, CHARINDEX('~',BAAN_COMP_PROJ, 0)+1, " +
                    " (LEN(BAAN_COMP_PROJ) - CHARINDEX('~',BAAN_COMP_PROJ, 0) ) ) ELSE BAAN_COMP_PROJ END AS [PROJ_OR_STANDARD]  " +
                    " FROM ( " +
                    " SELECT RT.EO_ID, RT.ROUTE_ID, RT.STEP_ID, CP.value as BAAN_COMP_PROJ, RT.[GUID]" +
                    " FROM dbo.MIG_EO_SENDTOPROD_PRM RT  " +
                    " CROSS APPLY " +
                    " [dbo].[MIG_PLM_STRING_SPLIT_Fn](RT.COMP, ',') CP) CTE_SPLIT_SEND_TO_PROD " +
                    " WHERE BAAN_COMP_PROJ <>'' " +
                    " ) CMP " +
                    "  LEFT JOIN ( " +
                    "  SELECT	CMP.EO_ID, CMP.ROUTE_ID,  " +
                    "   CMP.STEP_ID,   " +
                    "   CMP.COMPANY,   " +
                    "   CMP.PROJ_OR_STANDARD,  " +
                    "  CASE WHEN CHARINDEX('_S_',CMP.COMPANY, 0) > 0 THEN ( SUBSTRING(CMP.COMPANY, 3, (CHARINDEX('_S_',CMP.COMPANY, 0) -3)) ) ELSE CMP.COMPANY END AS [NEW_COMPANY],  " +
                    "  CASE WHEN CHARINDEX('_S_',CMP.COMPANY, 0) > 0 THEN ( SUBSTRING(CMP.COMPANY," +
                    " ( CHARINDEX('_S_',CMP.COMPANY, 0) + 3 ), (LEN(CMP.COMPANY) - CHARINDEX('_S_',CMP.COMPANY, 0)) ) ) ELSE NULL END AS [SITE]  " +
                    "  FROM   " +
                    "  ( SELECT EO_ID, ROUTE_ID, STEP_ID, [GUID],  " +
                    " CASE WHEN  CHARINDEX('~',BAAN_COMP_PROJ, 0) > 0 THEN SUBSTRING(BAAN_COMP_PROJ, 1, (CHARINDEX('~',BAAN_COMP_PROJ, 0) -1) ) ELSE BAAN_COMP_PROJ END AS COMPANY,  " +
                    " CASE WHEN CHARINDEX('~',BAAN_COMP_PROJ, 0) > 0 THEN SUBSTRING(BAAN_COMP_PROJ, CHARINDEX('~',BAAN_COMP_PROJ, 0)+1,  " +
                    " (LEN(BAAN_COMP_PROJ) - CHARINDEX('~',BAAN_COMP_PROJ, 0) ) ) ELSE BAAN_COMP_PROJ END AS [PROJ_OR_STANDARD]  " +
                    " FROM   " +
                    " ( SELECT RT.EO_ID, RT.ROUTE_ID, RT.STEP_ID, CP.value as BAAN_COMP_PROJ, RT.[GUID]" +
                    " FROM dbo.MIG_EO_SENDTOPROD_PRM RT  " +
                    " CROSS APPLY " +
                    " [dbo].[MIG_PLM_STRING_SPLIT_Fn](RT.COMP, ',') CP) CTE_SPLIT_SEND_TO_PROD " +
                    " WHERE BAAN_COMP_PROJ <>'' " +
                    " ) CMP  WHERE CMP.COMPANY LIKE 'S_%' AND CMP.COMPANY LIKE '%_S_%' " +
                    "  ) ST " +
                    "  ON	CMP.EO_ID = ST.EO_ID AND CMP.ROUTE_ID = ST.ROUTE_ID AND " +
                    "  CMP.STEP_ID = ST.STEP_ID AND " +
                    "  CMP.COMPANY = ST.COMPANY AND " +
                    "  CMP.PROJ_OR_STANDARD = ST.PROJ_OR_STANDARD";

                // Same splitting as the route version, with EO_ID in the site join. It reads
                // MIG_EO_SENDTOPROD_PRM, so it depends on the statement above.
                SqlCommand sqlCmd = new SqlCommand(updateQuery, connection);
                sqlCmd.CommandTimeout = 0;
                sqlCmd.ExecuteNonQuery();
                Program.WriteToLog("LOG: MIG_EO_SENDTO_PROD_CMP_PROJ completed");
                #endregion
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.LogWrite("LOG Exception: MIG_EO_SENDTO_PROD_CMP_PROJ Failed with exception " + e.Message);
                }
                Program.WriteToLog("LOG Exception: MIG_EO_SENDTO_PROD_CMP_PROJ Failed with exception " + e.Message);
            }
            #endregion
            if (log != null)
            {
                log.LogWrite("LOG END: executeInsertEORouteToolDataIntoEOParamTables ");
            }
            Program.WriteToLog("LOG END: executeInsertEORouteToolDataIntoEOParamTables ");
        }

        // we are fetching the column names based on the TABLE_NAME.
        //IDOName is the table name to fetch the column names from 
        public void FetchColumnNames(string IDOName, SqlConnection connection, ref Dictionary<string, List<string>> columnNamesCollection)
        {
            #region
            List<string> dtcolumns = new List<string>();
            // INFORMATION_SCHEMA matches the name in every schema, so two tables of the same name
            // add up their columns. A name that matches nothing stores an empty list.
            string cmdText = "select TABLE_NAME, COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = @tableName";
            SqlCommand cmd = new SqlCommand(cmdText, connection);
            cmd.CommandTimeout = 0;
            cmd.Parameters.AddWithValue("@tableName", IDOName ?? string.Empty);
            IDataReader dtreader = cmd.ExecuteReader();
            while (dtreader.Read())
            {
                string columnName = (String)dtreader.GetValue(1);
                dtcolumns.Add(columnName);
            }
            if (!dtreader.IsClosed)
            {
                dtreader.Close();
            }
            // Add throws if the name is already cached, which is why both callers check
            // ContainsKey first.
            columnNamesCollection.Add(IDOName, new List<string>(dtcolumns));
            #endregion
        }

        // we are inserting the pair values with the key and value into the MIG table named by IDOName
        public void InsertRouteDataIntoMIGRouteTables(LogWriter log, string IDOName, Dictionary<string, object> objPairProps, SqlConnection connection, Dictionary<int, string[]> LinksArray, Dictionary<string, int[]> ShapesArray, Dictionary<string, List<string>> columnNamesCollection)
        {
            #region
            if (log != null)
            {
                log.LogWrite("LOG START: InsertRouteDataIntoMIGRouteTables");
            }
            string cloumnListStr = string.Empty;
            string cloumnValueListStr = string.Empty;
            // Throws KeyNotFoundException unless FetchColumnNames has cached this table. The list
            // is copied because filled columns are removed from it below.
            List<string> dtcolumnsList = new List<string>(columnNamesCollection[IDOName]);
            // Only row fields that are real columns are used. The name and its literal are
            // appended in the same pass, so their positions in the two lists match.
            foreach (KeyValuePair<string, object> propPair in objPairProps)
            {
                // checks the column is actually existing for the incomming value with the corrected data in the database.
                if (dtcolumnsList.Contains(propPair.Key))
                {
                    #region
                    // appends the listed column name and values seperated by "," and keeping then same order for sure.
                    if (string.IsNullOrEmpty(cloumnListStr))
                    {
                        cloumnListStr = propPair.Key;
                    }
                    else
                    {
                        cloumnListStr += " , ";
                        cloumnListStr += propPair.Key;
                    }
                    if (string.IsNullOrEmpty(cloumnValueListStr))
                    {
                        // Strings and GUIDs are quoted, and an apostrophe is replaced by a space:
                        // "O'Neil" is written as 'O Neil'. A value of any type not handled below
                        // adds its column name but no value, and the INSERT then fails and is only
                        // logged.
                        if (propPair.Value.GetType() == typeof(string) || propPair.Value.GetType() == typeof(Guid))
                        {
                            cloumnValueListStr += "'" + propPair.Value.ToString().Replace("'", " ") + "'";
                        }
                        else if (
                                                                                                                                                                                                                                                                                                                  propPair.Value.GetType() == typeof(float) ||
                                                                                                                                                                                                                                                                                                                  propPair.Value.GetType() == typeof(short) ||
                                                                                                                                                                                                                                                                                                                  propPair.Value.GetType() == typeof(int) ||
                                                                                                                                                                                                                                                                                                                  propPair.Value.GetType() == typeof(long) ||
                                                                                                                                                                                                                                                                                                                  propPair.Value.GetType() == typeof(decimal) ||
                                                                                                                                                                                                                                                                                                                  propPair.Value.GetType() == typeof(byte) ||
                                                                                                                                                                                                                                                                                                                  propPair.Value.GetType() == typeof(double)
                           )
                        {
                            // Numbers are written with the invariant culture, so 2.5 stays "2.5"
                            // whatever the current culture.
                            if (String.IsNullOrEmpty(propPair.Value.ToString()))
                            {
                                cloumnValueListStr += "0";
                            }
                            else
                            {
                                cloumnValueListStr += Convert.ToString(propPair.Value, CultureInfo.InvariantCulture);
                            }
                        }
                        else if (propPair.Value.GetType() == typeof(DateTime))
                        {
                            // Dates are written as quoted text with millisecond precision and no
                            // time zone.
                            cloumnValueListStr += "'" + ((DateTime)propPair.Value).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
                        }
                        else if (propPair.Value.GetType() == typeof(bool))
                        {
                            cloumnValueListStr += (bool)propPair.Value ? "1" : "0";
                        }
                        else if (propPair.Value.GetType() == typeof(DBNull))
                        {
                            cloumnValueListStr += " null ";
                        }
                    }
                    else
                    {
                        // Every value after the first is written with the same rules as above,
                        // after a separating comma.
                        cloumnValueListStr += " , ";

                        if (propPair.Value.GetType() == typeof(string) || propPair.Value.GetType() == typeof(Guid))
                        {
                            cloumnValueListStr += "'" + propPair.Value.ToString().Replace("'", " ") + "'";
                        }
                        else if (
                                                                                                                                                                                                                                                                                                                        propPair.Value.GetType() == typeof(float) ||
                                                                                                                                                                                                                                                                                                                        propPair.Value.GetType() == typeof(short) ||
                                                                                                                                                                                                                                                                                                                        propPair.Value.GetType() == typeof(int) ||
                                                                                                                                                                                                                                                                                                                        propPair.Value.GetType() == typeof(long) ||
                                                                                                                                                                                                                                                                                                                        propPair.Value.GetType() == typeof(decimal) ||
                                                                                                                                                                                                                                                                                                                        propPair.Value.GetType() == typeof(byte) ||
                                                                                                                                                                                                                                                                                                                        propPair.Value.GetType() == typeof(double)
                                 )
                        {
                            if (String.IsNullOrEmpty(propPair.Value.ToString()))
                            {
                                cloumnValueListStr += "0";
                            }
                            else
                            {
                                cloumnValueListStr += Convert.ToString(propPair.Value, CultureInfo.InvariantCulture);
                            }
                        }
                        else if (propPair.Value.GetType() == typeof(DateTime))
                        {
                            cloumnValueListStr += "'" + ((DateTime)propPair.Value).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
                        }
                        else if (propPair.Value.GetType() == typeof(bool))
                        {
                            cloumnValueListStr += (bool)propPair.Value ? "1" : "0";
                        }
                        else if (propPair.Value.GetType() == typeof(DBNull))
                        {
                            cloumnValueListStr += " null ";
                        }
                    }
                    // Removing the column marks it as filled, so dtcolumnsList ends up holding
                    // only the columns the row did not supply.
                    dtcolumnsList.Remove(propPair.Key);
                    #endregion
                }
            }
            // Columns the row did not supply get the defaults below. TEXT and any column not named
            // below are left out of the INSERT, so the table's own default or NULL applies.
            foreach (string item in dtcolumnsList)
            {

                // the columns ESDT , EFDT ,LSDT , LFDT  , ESIG , EXEC_CMPLTD, PRNS , SKIP ,GUID , DTMP  , CCUR  , WGUT 
                // ,CACT , SESSION_CODE have no source values, so they are filled with default values
                if (item.Equals("TEXT")) { }
                else if (item.Equals("ESDT") || item.Equals("EFDT") || item.Equals("LSDT") || item.Equals("LFDT"))
                {
                    cloumnListStr += " ,";
                    cloumnListStr += item;
                    cloumnValueListStr += " , 0 ";
                }
                else if (item.Equals("ESIG") || item.Equals("EXEC_CMPLTD") || item.Equals("PRNS") || item.Equals("SKIP"))
                {
                    cloumnListStr += " ,";
                    cloumnListStr += item;
                    cloumnValueListStr += " , ";
                    // PRNS defaults to 1, and ESIG, EXEC_CMPLTD and SKIP default to 0.
                    if (item.Equals("PRNS"))
                    {
                        cloumnValueListStr += " 1 ";
                    }
                    else
                    {
                        cloumnValueListStr += " 0 ";
                    }
                }
                else if (item.Equals("GUID"))
                {
                    // NEWID() is written as SQL, so the server makes a new GUID for each inserted
                    // row.
                    string guid = "NEWID()";
                    cloumnListStr += " ,";
                    cloumnListStr += item;
                    cloumnValueListStr += " , ";
                    cloumnValueListStr += guid;
                }
                else if (item.Equals("DTMP") || item.Equals("CCUR") || item.Equals("WGUT") || item.Equals("CACT") || item.Equals("SESSION_CODE"))
                {
                    cloumnListStr += " ,";
                    cloumnListStr += item;
                    cloumnValueListStr += " , ' ' ";
                }
            }

            #region
            // concatinates all the returned values and the columns to generalized insert basic query to insert the results of the static query into MIG TABLES.
            SqlCommand insertCmd = new SqlCommand(String.Format("insert into " + IDOName + " ({0}) Values ({1})", cloumnListStr, cloumnValueListStr), connection);
            // A failed INSERT is passed to both logs and the method returns before its end log
            // line. The caller goes on with the next row.
            try
            {
                insertCmd.CommandTimeout = 0;

                insertCmd.ExecuteNonQuery();
            }
            catch (Exception err)
            {
                if (log != null)
                {
                    log.LogWrite(err.Message);
                }
                Program.WriteToLog(err.Message + err.StackTrace);
                return;
            }
            #endregion

            if (log != null)
            {
                log.LogWrite("LOG END: InsertRouteDataIntoMIGRouteTables");
            }
            #endregion
        }
        /// <summary>
        /// Rebuilds a route's or an EO's line rows so they follow LinksArray. Each link's two step
        /// IDs are turned into a pair of instructions, which then set NEXT_INSTR_ID and
        /// PREV_INSTR_ID on one row per instruction. Extra rows are added where an instruction has
        /// several successors or predecessors. The out list is a new list built from copies, so the
        /// rows in objPairValsRL are not changed.
        /// </summary>
        public void PrepareRouteLineData(LogWriter log, SqlConnection connection, string routeID, string EOID, Dictionary<int, string[]> LinksArray, Dictionary<string, int[]> ShapesArray, List<Dictionary<string, object>> objPairValsRL, out List<Dictionary<string, object>> objPairValuesMIG_RL)
        {
            if(log != null)
            {
                log.LogWrite("LOG START: PrepareRouteLineData");
            }
            objPairValuesMIG_RL = new List<Dictionary<string, object>>();
            string query;
            // With an EOID the source lines come from EO_ROUTE_LINE for that EO. Otherwise they
            // come from ROUTE_LINE for the route.
            if (!String.IsNullOrEmpty(EOID))
            {
                query = "select INSTR_ID, PREV_INSTR_ID, NEXT_INSTR_ID, STEP_ID, LINE_TYPE from EO_ROUTE_LINE where ROUTE_ID = @routeID AND EO_ID = @EOID";
            }
            else
            {
                query = "select INSTR_ID, PREV_INSTR_ID, NEXT_INSTR_ID, STEP_ID, LINE_TYPE from ROUTE_LINE where ROUTE_ID = @routeID";
            }
            // Get variable data from coresponding workflow Route tables.
            SqlCommand ProcessModelAndVariableDataCmd = new SqlCommand(query, connection);
            ProcessModelAndVariableDataCmd.CommandTimeout = 0;
            ProcessModelAndVariableDataCmd.Parameters.AddWithValue("@routeID", routeID ?? string.Empty);
            ProcessModelAndVariableDataCmd.Parameters.AddWithValue("@EOID", EOID ?? string.Empty);
            IDataReader ProcessModelAndVariableDataReader = ProcessModelAndVariableDataCmd.ExecuteReader();
            // Keyed by INSTR_ID. When an instruction has several source rows, the first one is
            // kept and the others are logged and skipped.
            Dictionary<string, Tuple<string, string, string, string, int>> dictRLProps = new Dictionary<string, Tuple<string, string, string, string, int>>();
            while (ProcessModelAndVariableDataReader.Read())
            {
                Tuple<string, string, string, string, int> rlProp = new Tuple<string, string, string, string, int>(
                    ProcessModelAndVariableDataReader.GetValue(0).ToString(),
                    ProcessModelAndVariableDataReader.GetValue(1).ToString(),
                    ProcessModelAndVariableDataReader.GetValue(2).ToString(),
                    ProcessModelAndVariableDataReader.GetValue(3).ToString(),
                    Convert.ToInt16(ProcessModelAndVariableDataReader.GetValue(4))
                    );
                try
                {
                    dictRLProps.Add(ProcessModelAndVariableDataReader.GetValue(0).ToString(), rlProp);
                }catch(Exception e)
                {
                    Program.WriteToLog(e.Message+" 1692");
                }
            }
            if (!ProcessModelAndVariableDataReader.IsClosed)
            {
                ProcessModelAndVariableDataReader.Close();
            }

            int i = 0;
            Dictionary<int, string[]> routeArrows = new Dictionary<int, string[]>();
            // Each link's [0] and [1] are compared with STEP_ID, so they must hold step IDs. For
            // each link the scan stops once an instruction has been found on both steps, and adds
            // an arrow numbered from 1. A link whose step has no instruction gives no arrow.
            foreach (KeyValuePair<int, string[]> strLink in LinksArray)
            {
                string[] links = strLink.Value;
                string fromShp = links[0];
                string toShp = links[1];
                string frminstrID = string.Empty;
                string toinstrID = string.Empty;
                Dictionary<string, string[]> tempDictRLProps = new Dictionary<string, string[]>();
                foreach (KeyValuePair<string, Tuple<string, string, string, string, int>> fromShape in dictRLProps)
                {
                    Tuple<string, string, string, string, int> rlProps = fromShape.Value;
                    // If several instructions share the from step, frminstrID is overwritten until
                    // the to step is also found, so the choice depends on the order of
                    // dictRLProps.
                    if (rlProps.Item4 == fromShp)
                    {
                        frminstrID = rlProps.Item1;
                        try
                        {
                            tempDictRLProps.Add(frminstrID, new string[] { rlProps.Item2, rlProps.Item3 });
                        }catch(Exception e)
                        {
                            Program.WriteToLog(e.Message+e.StackTrace+" 1723");
                        }
                        
                    }
                    if (rlProps.Item4 == toShp)
                    {
                        toinstrID = rlProps.Item1;
                        tempDictRLProps.Add(toinstrID, new string[] { rlProps.Item2, rlProps.Item3 });
                    }
                    if (frminstrID.Length > 0 && toinstrID.Length > 0)
                    {
                        i++;
                        routeArrows.Add(i, new string[] { frminstrID, toinstrID });
                        break;
                    }
                }
            }
            // Keeps the first source row of each INSTR_ID that reaches the output. The extra rows
            // below are cloned from these rows rather than from the changed output rows.
            Dictionary<string, Dictionary<string, object>> uniqueRLProps = new Dictionary<string, Dictionary<string, object>>();
            // dictToINSTRs maps an instruction to the instructions whose PREV_INSTR_ID names it,
            // which are its successors. dictToNINSTRs maps an instruction to the instructions
            // whose NEXT_INSTR_ID names it, which are its predecessors.
            Dictionary<string, List<string>> dictToINSTRs = new Dictionary<string, List<string>>();
            Dictionary<string, List<string>> dictToNINSTRs = new Dictionary<string, List<string>>();
            // Emptied and reused to hold only the instructions that arrows touch, each with its
            // rewritten previous and next IDs.
            dictRLProps.Clear();
            foreach (KeyValuePair<int, string[]> arrow in routeArrows)
            {
                string[] arrowValue = arrow.Value;
                string fromInstr = arrowValue[0];
                string toInstr = arrowValue[1];
                foreach (Dictionary<string, object> objPairVal in objPairValsRL)
                {
                    string insID = objPairVal["INSTR_ID"].ToString();
                    int lineType = Convert.ToInt16(objPairVal["LINE_TYPE"]);
                    // The rows kept are the arrow ends plus every Choice row. Each INSTR_ID enters
                    // the output once, as a copy of its first source row.
                    if (insID == fromInstr || insID == toInstr || lineType == (int)LineTypes.Choice)
                    {
                        if (!objPairValuesMIG_RL.Contains(objPairVal))
                        {
                            if (uniqueRLProps == null || uniqueRLProps.Count == 0)
                            {
                                uniqueRLProps.Add(insID, objPairVal);
                                objPairValuesMIG_RL.Add(new Dictionary<string, object>(objPairVal));
                            }
                            if (!uniqueRLProps.ContainsKey(insID))
                            {
                                uniqueRLProps.Add(insID, new Dictionary<string, object>(objPairVal));
                                objPairValuesMIG_RL.Add(new Dictionary<string, object>(objPairVal));
                            }
                        }
                    }
                }
                // The from row gets NEXT_INSTR_ID and the to row gets PREV_INSTR_ID, and the scan
                // stops after two updates. An instruction with several outgoing arrows keeps only
                // the last one in its row. After I1→I2 and then I1→I3, row I1 holds I3, and I2
                // comes back as an extra row below.
                if (objPairValuesMIG_RL != null && objPairValuesMIG_RL.Count > 0)
                {
                    int j = 0;
                    foreach (Dictionary<string, object> uniqueRLPropPairs in objPairValuesMIG_RL)
                    {
                        if (uniqueRLPropPairs["INSTR_ID"].ToString() == fromInstr)
                        {
                            uniqueRLPropPairs["NEXT_INSTR_ID"] = toInstr;
                            Tuple<string, string, string, string, int> rlProp = new Tuple<string, string, string, string, int>(uniqueRLPropPairs["INSTR_ID"].ToString(), uniqueRLPropPairs["PREV_INSTR_ID"].ToString()
                                , uniqueRLPropPairs["NEXT_INSTR_ID"].ToString(), uniqueRLPropPairs["STEP_ID"].ToString(), Convert.ToInt16(uniqueRLPropPairs["LINE_TYPE"]));
                            if (!dictRLProps.ContainsKey(uniqueRLPropPairs["INSTR_ID"].ToString()))
                            {
                                dictRLProps.Add(uniqueRLPropPairs["INSTR_ID"].ToString(), rlProp);
                            }
                            else
                            {
                                dictRLProps[uniqueRLPropPairs["INSTR_ID"].ToString()] = rlProp;
                            }
                            j++;
                            if (j == 2)
                            {
                                break;
                            }
                        }
                        if (uniqueRLPropPairs["INSTR_ID"].ToString() == toInstr)
                        {
                            uniqueRLPropPairs["PREV_INSTR_ID"] = fromInstr;
                            Tuple<string, string, string, string, int> rlProp = new Tuple<string, string, string, string, int>(uniqueRLPropPairs["INSTR_ID"].ToString(), uniqueRLPropPairs["PREV_INSTR_ID"].ToString()
                                , uniqueRLPropPairs["NEXT_INSTR_ID"].ToString(), uniqueRLPropPairs["STEP_ID"].ToString(), Convert.ToInt16(uniqueRLPropPairs["LINE_TYPE"]));

                            if (!dictRLProps.ContainsKey(uniqueRLPropPairs["INSTR_ID"].ToString()))
                            {
                                dictRLProps.Add(uniqueRLPropPairs["INSTR_ID"].ToString(), rlProp);
                            }
                            else
                            {
                                dictRLProps[uniqueRLPropPairs["INSTR_ID"].ToString()] = rlProp;
                            }
                            j++;
                            if (j == 2)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            // The loop runs over a copy because Choice handling removes rows from
            // objPairValuesMIG_RL.
            foreach (Dictionary<string, object> uniqueRLPropPairs in new List<Dictionary<string, object>>(objPairValuesMIG_RL))
            {

                // Flow rows fill the successor and predecessor maps. A row that names itself as
                // previous or next is left out of the map.
                if (Convert.ToInt16(uniqueRLPropPairs["LINE_TYPE"]) == (int)LineTypes.Flow)
                {

                    if (!uniqueRLPropPairs["PREV_INSTR_ID"].ToString().Equals(uniqueRLPropPairs["INSTR_ID"].ToString()))
                    {
                        List<string> tempList = new List<string>();
                        tempList.Add(uniqueRLPropPairs["INSTR_ID"].ToString());
                        // On the first entry the list is added with INSTR_ID already in it, and
                        // the Contains check below then stops it from being added twice. The
                        // result is the same as in the other path.
                        if (dictToINSTRs != null && dictToINSTRs.Count == 0)
                        {
                            dictToINSTRs.Add(uniqueRLPropPairs["PREV_INSTR_ID"].ToString(), tempList);
                        }
                        if (dictToINSTRs.ContainsKey(uniqueRLPropPairs["PREV_INSTR_ID"].ToString()))
                        {
                            if (!dictToINSTRs[uniqueRLPropPairs["PREV_INSTR_ID"].ToString()].Contains(uniqueRLPropPairs["INSTR_ID"].ToString()))
                            {

                                dictToINSTRs[uniqueRLPropPairs["PREV_INSTR_ID"].ToString()].Add(uniqueRLPropPairs["INSTR_ID"].ToString());
                            }
                        }
                        else
                        {
                            dictToINSTRs.Add(uniqueRLPropPairs["PREV_INSTR_ID"].ToString(), tempList);
                        }
                    }

                    if (!uniqueRLPropPairs["NEXT_INSTR_ID"].ToString().Equals(uniqueRLPropPairs["INSTR_ID"].ToString()))
                    {
                        List<string> tempList = new List<string>();
                        tempList.Add(uniqueRLPropPairs["INSTR_ID"].ToString());
                        if (dictToNINSTRs != null && dictToNINSTRs.Count == 0)
                        {
                            dictToNINSTRs.Add(uniqueRLPropPairs["NEXT_INSTR_ID"].ToString(), tempList);
                        }
                        if (dictToNINSTRs.ContainsKey(uniqueRLPropPairs["NEXT_INSTR_ID"].ToString()))
                        {
                            if (!dictToNINSTRs[uniqueRLPropPairs["NEXT_INSTR_ID"].ToString()].Contains(uniqueRLPropPairs["INSTR_ID"].ToString()))
                            {
                                dictToNINSTRs[uniqueRLPropPairs["NEXT_INSTR_ID"].ToString()].Add(uniqueRLPropPairs["INSTR_ID"].ToString());
                            }
                        }
                        else
                        {
                            dictToNINSTRs.Add(uniqueRLPropPairs["NEXT_INSTR_ID"].ToString(), tempList);
                        }
                    }
                }
                // A Choice row whose PREV_INSTR_ID is not among the instructions that arrows touch
                // is removed. The while loop runs once, because the row is found and the break
                // follows the removal.
                if (Convert.ToInt16(uniqueRLPropPairs["LINE_TYPE"]) == (int)LineTypes.Choice)
                {
                    string prevInstrId = uniqueRLPropPairs["PREV_INSTR_ID"].ToString();
                    string instrId = uniqueRLPropPairs["INSTR_ID"].ToString();
                    bool stepIDExists = false;
                    while (!dictRLProps.ContainsKey(prevInstrId))
                    {

                        foreach (Dictionary<string, object> uniqueRLPropPair in objPairValuesMIG_RL)
                        {
                            if (uniqueRLPropPair["INSTR_ID"].Equals(instrId))
                            {
                                objPairValuesMIG_RL.Remove(uniqueRLPropPair);
                                stepIDExists = true;
                                break;
                            }
                        }
                        if (stepIDExists)
                        {
                            break;
                        }
                    }
                }
            }

            // These copies are the ones that get entries removed, so the originals can be
            // enumerated at the same time without error.
            Dictionary<string, List<string>> multiNextINSTRs = new Dictionary<string, List<string>>(dictToINSTRs);
            Dictionary<string, List<string>> multiPrevINSTRs = new Dictionary<string, List<string>>(dictToNINSTRs);
            foreach (KeyValuePair<string, List<string>> item in dictToINSTRs)
            {
                // Only instructions with at least two successors (or, below, predecessors) are kept.
                // Those need an extra line row for each extra link.
                if (item.Value.Count < 2)
                {
                    multiNextINSTRs.Remove(item.Key);
                }
            }
            dictToINSTRs.Clear();
            dictToINSTRs = new Dictionary<string, List<string>>(multiNextINSTRs);
            foreach (KeyValuePair<string, List<string>> item in dictToNINSTRs)
            {
                if (item.Value.Count < 2)
                {
                    multiPrevINSTRs.Remove(item.Key);
                }
            }
            dictToNINSTRs.Clear();
            dictToNINSTRs = new Dictionary<string, List<string>>(multiPrevINSTRs);
            // for endstep issue
            if (multiNextINSTRs.Count > 0)
            {
                // A successor that the row already holds in NEXT_INSTR_ID needs no extra row. For
                // example, I1 with successors I2 and I3 and NEXT I3 gets an extra row for I2 only.
                // An instruction that no arrow touched keeps all its successors.
                foreach (KeyValuePair<string, List<string>> item in multiNextINSTRs)
                {
                    if (dictRLProps.ContainsKey(item.Key))
                    {
                        Tuple<string, string, string, string, int> rlProp = dictRLProps[item.Key];
                        if (item.Value.Contains(rlProp.Item3))
                        {
                            List<string> outeritems = new List<string>(item.Value);
                            outeritems.Remove(rlProp.Item3);
                            dictToINSTRs[item.Key] = new List<string>(outeritems);
                        }
                    }
                }
                multiNextINSTRs.Clear();
                multiNextINSTRs = new Dictionary<string, List<string>>(dictToINSTRs);
                // Each extra row is a clone of the instruction's first source row with
                // NEXT_INSTR_ID set to one successor. THREAD_ID, ZZ_ID and DB_ZZ_ID are emptied,
                // so the row is inserted as new and CorrectDuplicateRouteData's zzid steps skip
                // it.
                foreach (KeyValuePair<string, List<string>> uniquepair in multiNextINSTRs)
                {
                    foreach (KeyValuePair<string, Dictionary<string, object>> rlPair in uniqueRLProps)
                    {
                        if (rlPair.Value["INSTR_ID"].ToString() == uniquepair.Key)
                        {
                            foreach (string strLst in uniquepair.Value)
                            {
                                Dictionary<string, object> tempUniqueRLPropPair = new Dictionary<string, object>(rlPair.Value);
                                tempUniqueRLPropPair["NEXT_INSTR_ID"] = strLst;
                                tempUniqueRLPropPair["THREAD_ID"] = string.Empty;
                                tempUniqueRLPropPair["ZZ_ID"] = string.Empty;
                                tempUniqueRLPropPair["DB_ZZ_ID"] = string.Empty;
                                try
                                {
                                    objPairValuesMIG_RL.Add(new Dictionary<string, object>(tempUniqueRLPropPair));
                                }
                                catch(Exception e)
                                {
                                    Program.WriteToLog(e.Message+" 1951"+strLst);
                                }
                            }
                        }
                    }
                }
            }
            if (multiPrevINSTRs.Count > 0)
            {
                // Mirrors the successor case: a predecessor the row already holds in PREV_INSTR_ID
                // is dropped. For example, I5 with predecessors I2 and I3 and PREV I3 gets one
                // extra row with PREV I2.
                foreach (KeyValuePair<string, List<string>> item in multiPrevINSTRs)
                {
                    if (dictRLProps.ContainsKey(item.Key))
                    {
                        Tuple<string, string, string, string, int> rlProp = dictRLProps[item.Key];
                        if (item.Value.Contains(rlProp.Item2))
                        {
                            List<string> outeritems = new List<string>(item.Value);
                            outeritems.Remove(rlProp.Item2);
                            dictToNINSTRs[item.Key] = new List<string>(outeritems);
                        }
                    }
                }
                multiPrevINSTRs.Clear();
                multiPrevINSTRs = new Dictionary<string, List<string>>(dictToNINSTRs);
                // Extra rows for predecessors are cloned the same way, with PREV_INSTR_ID set to
                // one predecessor and the three ID columns emptied.
                foreach (KeyValuePair<string, List<string>> uniquepair in multiPrevINSTRs)
                {
                    foreach (KeyValuePair<string, Dictionary<string, object>> rlPair in uniqueRLProps)
                    {
                        if (rlPair.Value["INSTR_ID"].ToString() == uniquepair.Key)
                        {
                            foreach (string strLst in uniquepair.Value)
                            {
                                Dictionary<string, object> tempUniqueRLPropPair = new Dictionary<string, object>(rlPair.Value);
                                tempUniqueRLPropPair["PREV_INSTR_ID"] = strLst;
                                tempUniqueRLPropPair["THREAD_ID"] = string.Empty;
                                tempUniqueRLPropPair["ZZ_ID"] = string.Empty;
                                tempUniqueRLPropPair["DB_ZZ_ID"] = string.Empty;
                                try
                                {
                                    objPairValuesMIG_RL.Add(new Dictionary<string, object>(tempUniqueRLPropPair));
                                }catch(Exception e)
                                {
                                    Program.WriteToLog(e.Message + " 1998" + strLst);
                                }
                            }
                        }
                    }
                }
            }

            if (log != null)
            {
                log.LogWrite("LOG END: PrepareRouteLineData");
            }
        }
    }
}
