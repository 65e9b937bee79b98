namespace PlmWorkflow_Migration_LN
{
    /// <summary>
    /// The kinds of route line held in ROUTE_LINE.LINE_TYPE and EO_ROUTE_LINE.LINE_TYPE.
    /// </summary>
    enum LineTypes
    {
        Flow,
        Choice
    }
}
