/*
 * Plain data holder for one step of a workflow graph. The nexts and prevs lists link a node to its
 * successor and predecessor nodes. The properties carry identifiers, step position, layout
 * coordinates, the assigned user or group, and visibility, begin, fork, join and end flags.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;
using PlmWorkflowOperations;
using PlmDbLayer;

namespace PlmWorkflowOperations
{
    public class WorkflowNode
    {
        /// <summary>
        /// Neither list is created here, so both stay null until a caller assigns them.
        /// </summary>
        public List<WorkflowNode> nexts;
        public List<WorkflowNode> prevs;

        public string InstrID { get; set; }
        public string PrevInstrID { get; set; }
        public string NextInstrID { get; set; }
        public string StepID { get; set; }
        public string StepType { get; set; }
        public string Escalation { get; set; }
        public int CurrentStep { get; set; }
        public int SkipStep { get; set; }
        public double LayoutX { get; set; }
        public double LayoutY { get; set; }
        public string UserName { get; set; }
        public string GroupName { get; set; }
        public bool isVisible { get; set; }
        public bool isBegin { get; set; }
        public bool isFork { get; set; }
        public bool isJoin { get; set; }
        public bool isEnd { get; set; }
    }

}
