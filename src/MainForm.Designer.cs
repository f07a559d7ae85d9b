namespace LormeRo
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if(disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.lvSteps = new System.Windows.Forms.ListView();
            this.colIcon = new System.Windows.Forms.ColumnHeader();
            this.colStep = new System.Windows.Forms.ColumnHeader();
            this.colStatus = new System.Windows.Forms.ColumnHeader();
            this.imgIcons = new System.Windows.Forms.ImageList(this.components);
            this.toolStripMain = new System.Windows.Forms.ToolStrip();
            this.toolBtnIntrusionPlay = new System.Windows.Forms.ToolStripButton();
            this.toolBtnFirePlay = new System.Windows.Forms.ToolStripButton();
            this.toolBtnMailReport = new System.Windows.Forms.ToolStripButton();
            this.toolBtnAbout = new System.Windows.Forms.ToolStripButton();
            this.panel1 = new System.Windows.Forms.Panel();
            this.toolStripMain.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // lvSteps
            // 
            this.lvSteps.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colIcon,
            this.colStep,
            this.colStatus});
            this.lvSteps.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvSteps.FullRowSelect = true;
            this.lvSteps.GridLines = true;
            this.lvSteps.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvSteps.HideSelection = false;
            this.lvSteps.Location = new System.Drawing.Point(0, 0);
            this.lvSteps.Margin = new System.Windows.Forms.Padding(4);
            this.lvSteps.MultiSelect = false;
            this.lvSteps.Name = "lvSteps";
            this.lvSteps.Size = new System.Drawing.Size(1776, 833);
            this.lvSteps.SmallImageList = this.imgIcons;
            this.lvSteps.TabIndex = 3;
            this.lvSteps.UseCompatibleStateImageBehavior = false;
            this.lvSteps.View = System.Windows.Forms.View.Details;
            // 
            // colIcon
            // 
            this.colIcon.Text = "";
            this.colIcon.Width = 30;
            // 
            // colStep
            // 
            this.colStep.Text = "Test description";
            this.colStep.Width = 460;
            // 
            // colStatus
            // 
            this.colStatus.Text = "Results";
            this.colStatus.Width = 700;
            // 
            // imgIcons
            // 
            this.imgIcons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imgIcons.ImageStream")));
            this.imgIcons.TransparentColor = System.Drawing.Color.Transparent;
            this.imgIcons.Images.SetKeyName(0, "action_stopped.png");
            this.imgIcons.Images.SetKeyName(1, "action_playing.png");
            this.imgIcons.Images.SetKeyName(2, "action_ok.png");
            this.imgIcons.Images.SetKeyName(3, "action_error.png");
            this.imgIcons.Images.SetKeyName(4, "action_warning.png");
            // 
            // toolStripMain
            // 
            this.toolStripMain.ImageScalingSize = new System.Drawing.Size(32, 32);
            this.toolStripMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolBtnIntrusionPlay,
            this.toolBtnFirePlay,
            this.toolBtnMailReport,
            this.toolBtnAbout});
            this.toolStripMain.Location = new System.Drawing.Point(0, 0);
            this.toolStripMain.Name = "toolStripMain";
            this.toolStripMain.Padding = new System.Windows.Forms.Padding(0);
            this.toolStripMain.Size = new System.Drawing.Size(1776, 42);
            this.toolStripMain.TabIndex = 4;
            this.toolStripMain.Text = "toolStrip1";
            this.toolStripMain.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.toolStripMain_ItemClicked);
            // 
            // toolBtnIntrusionPlay
            // 
            this.toolBtnIntrusionPlay.Image = global::LormeRo.Properties.Resources.play;
            this.toolBtnIntrusionPlay.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolBtnIntrusionPlay.Name = "toolBtnIntrusionPlay";
            this.toolBtnIntrusionPlay.Size = new System.Drawing.Size(419, 36);
            this.toolBtnIntrusionPlay.Text = "Start INTRUSION connectivity tests";
            // 
            // toolBtnFirePlay
            // 
            this.toolBtnFirePlay.Image = global::LormeRo.Properties.Resources.play;
            this.toolBtnFirePlay.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolBtnFirePlay.Name = "toolBtnFirePlay";
            this.toolBtnFirePlay.Size = new System.Drawing.Size(341, 36);
            this.toolBtnFirePlay.Text = "Start FIRE connectivity tests";
            // 
            // toolBtnMailReport
            // 
            this.toolBtnMailReport.Enabled = false;
            this.toolBtnMailReport.Image = global::LormeRo.Properties.Resources.mail;
            this.toolBtnMailReport.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolBtnMailReport.Name = "toolBtnMailReport";
            this.toolBtnMailReport.Size = new System.Drawing.Size(284, 36);
            this.toolBtnMailReport.Text = "Send report by e-mail";
            // 
            // toolBtnAbout
            // 
            this.toolBtnAbout.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.toolBtnAbout.Image = global::LormeRo.Properties.Resources.about;
            this.toolBtnAbout.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolBtnAbout.Name = "toolBtnAbout";
            this.toolBtnAbout.Size = new System.Drawing.Size(130, 36);
            this.toolBtnAbout.Text = "About...";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.lvSteps);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 42);
            this.panel1.Margin = new System.Windows.Forms.Padding(4);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(1776, 833);
            this.panel1.TabIndex = 5;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1776, 875);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.toolStripMain);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "MainForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "TALMENEX Connectivity Test";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.toolStripMain.ResumeLayout(false);
            this.toolStripMain.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.ListView lvSteps;
        private System.Windows.Forms.ColumnHeader colStep;
        private System.Windows.Forms.ColumnHeader colStatus;
        private System.Windows.Forms.ImageList imgIcons;
        private System.Windows.Forms.ColumnHeader colIcon;
        private System.Windows.Forms.ToolStrip toolStripMain;
        private System.Windows.Forms.ToolStripButton toolBtnFirePlay;
        private System.Windows.Forms.ToolStripButton toolBtnMailReport;
        private System.Windows.Forms.ToolStripButton toolBtnAbout;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.ToolStripButton toolBtnIntrusionPlay;
    }
}
