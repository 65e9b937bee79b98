namespace PlmWorkflow_Migration_LN
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.chkStatus = new System.Windows.Forms.CheckBox();
            this.cmbStatus = new System.Windows.Forms.ComboBox();
            this.lblFrom = new System.Windows.Forms.Label();
            this.dtpFrom = new System.Windows.Forms.DateTimePicker();
            this.lblTo = new System.Windows.Forms.Label();
            this.dtpTo = new System.Windows.Forms.DateTimePicker();
            this.btnMigrateRoutes = new System.Windows.Forms.Button();
            this.btnMigrateEOs = new System.Windows.Forms.Button();
            this.lblResult = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // chkStatus
            // 
            this.chkStatus.Location = new System.Drawing.Point(12, 14);
            this.chkStatus.Name = "chkStatus";
            this.chkStatus.Size = new System.Drawing.Size(130, 24);
            this.chkStatus.Text = "EO status";
            // 
            // cmbStatus
            // 
            this.cmbStatus.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbStatus.Location = new System.Drawing.Point(150, 14);
            this.cmbStatus.Name = "cmbStatus";
            this.cmbStatus.Size = new System.Drawing.Size(220, 24);
            // 
            // lblFrom
            // 
            this.lblFrom.Location = new System.Drawing.Point(12, 50);
            this.lblFrom.Name = "lblFrom";
            this.lblFrom.Size = new System.Drawing.Size(130, 24);
            this.lblFrom.Text = "Updated from";
            // 
            // dtpFrom
            // 
            this.dtpFrom.Checked = false;
            this.dtpFrom.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dtpFrom.Location = new System.Drawing.Point(150, 50);
            this.dtpFrom.Name = "dtpFrom";
            this.dtpFrom.ShowCheckBox = true;
            this.dtpFrom.Size = new System.Drawing.Size(220, 24);
            // 
            // lblTo
            // 
            this.lblTo.Location = new System.Drawing.Point(12, 86);
            this.lblTo.Name = "lblTo";
            this.lblTo.Size = new System.Drawing.Size(130, 24);
            this.lblTo.Text = "Updated to";
            // 
            // dtpTo
            // 
            this.dtpTo.Checked = false;
            this.dtpTo.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dtpTo.Location = new System.Drawing.Point(150, 86);
            this.dtpTo.Name = "dtpTo";
            this.dtpTo.ShowCheckBox = true;
            this.dtpTo.Size = new System.Drawing.Size(220, 24);
            // 
            // btnMigrateRoutes
            // 
            this.btnMigrateRoutes.Location = new System.Drawing.Point(12, 126);
            this.btnMigrateRoutes.Name = "btnMigrateRoutes";
            this.btnMigrateRoutes.Size = new System.Drawing.Size(175, 30);
            this.btnMigrateRoutes.Text = "Migrate routes";
            this.btnMigrateRoutes.Click += new System.EventHandler(this.btnMigrateRoutes_Click);
            // 
            // btnMigrateEOs
            // 
            this.btnMigrateEOs.Location = new System.Drawing.Point(195, 126);
            this.btnMigrateEOs.Name = "btnMigrateEOs";
            this.btnMigrateEOs.Size = new System.Drawing.Size(175, 30);
            this.btnMigrateEOs.Text = "Migrate EOs";
            this.btnMigrateEOs.Click += new System.EventHandler(this.btnMigrateEOs_Click);
            // 
            // lblResult
            // 
            this.lblResult.Location = new System.Drawing.Point(12, 166);
            this.lblResult.Name = "lblResult";
            this.lblResult.Size = new System.Drawing.Size(358, 24);
            // 
            // Form1
            // 
            this.ClientSize = new System.Drawing.Size(384, 200);
            this.Controls.Add(this.chkStatus);
            this.Controls.Add(this.cmbStatus);
            this.Controls.Add(this.lblFrom);
            this.Controls.Add(this.dtpFrom);
            this.Controls.Add(this.lblTo);
            this.Controls.Add(this.dtpTo);
            this.Controls.Add(this.btnMigrateRoutes);
            this.Controls.Add(this.btnMigrateEOs);
            this.Controls.Add(this.lblResult);
            this.Name = "Form1";
            this.Text = "Workflow data migration";
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.CheckBox chkStatus;
        private System.Windows.Forms.ComboBox cmbStatus;
        private System.Windows.Forms.Label lblFrom;
        private System.Windows.Forms.DateTimePicker dtpFrom;
        private System.Windows.Forms.Label lblTo;
        private System.Windows.Forms.DateTimePicker dtpTo;
        private System.Windows.Forms.Button btnMigrateRoutes;
        private System.Windows.Forms.Button btnMigrateEOs;
        private System.Windows.Forms.Label lblResult;
    }
}
