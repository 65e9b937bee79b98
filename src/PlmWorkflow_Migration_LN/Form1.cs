using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;

namespace PlmWorkflow_Migration_LN
{
    /// <summary>
    /// The dialog that drives the migration on the connection opened by Main. The route button
    /// migrates every route; the EO button migrates the EOs chosen by status and update dates.
    /// </summary>
    partial class Form1 : Form
    {
        private readonly SqlConnection connection;
        private readonly string ConnectionString;
        public LogWriter Log;

        public Form1(Dictionary<int, string> statusIDs, SqlConnection connection, string ConnectionString)
        {
            InitializeComponent();
            this.connection = connection;
            this.ConnectionString = ConnectionString;
            cmbStatus.DisplayMember = "Value";
            cmbStatus.ValueMember = "Key";
            cmbStatus.DataSource = statusIDs.ToList();
        }

        private void btnMigrateRoutes_Click(object sender, EventArgs e)
        {
            Program.ExecuteWFData(Log, connection, ConnectionString);
            lblResult.Text = "Route migration finished.";
        }

        private void btnMigrateEOs_Click(object sender, EventArgs e)
        {
            int status = cmbStatus.SelectedValue == null ? 0 : (int)cmbStatus.SelectedValue;
            Program.ExecuteEOData(Log, connection, ConnectionString, status, dtpFrom.Value, dtpTo.Value, dtpFrom.Checked, dtpTo.Checked, chkStatus.Checked);
            lblResult.Text = "EO migration finished.";
        }
    }
}
