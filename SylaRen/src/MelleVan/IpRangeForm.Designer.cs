namespace MelleVan
{
    partial class IpRangeForm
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

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IpRangeForm));
            this.IpListView = new System.Windows.Forms.ListView();
            this.startIp = new System.Windows.Forms.ColumnHeader();
            this.endIp = new System.Windows.Forms.ColumnHeader();
            this.label2 = new System.Windows.Forms.Label();
            this.addIpButton = new System.Windows.Forms.Button();
            this.SaveIpRangeButton = new System.Windows.Forms.Button();
            this.IpRangeOkButton = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.DeleteSelectedButton = new System.Windows.Forms.Button();
            this.DeleteAllButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.ipRangeEndControl = new IPAddressControlLib.IPAddressControl();
            this.ipRangeStartControl = new IPAddressControlLib.IPAddressControl();
            this.SuspendLayout();
            // 
            // IpListView
            // 
            this.IpListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.startIp,
            this.endIp});
            this.IpListView.HideSelection = false;
            this.IpListView.Location = new System.Drawing.Point(10, 88);
            this.IpListView.Name = "IpListView";
            this.IpListView.Size = new System.Drawing.Size(261, 338);
            this.IpListView.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.IpListView.TabIndex = 0;
            this.IpListView.UseCompatibleStateImageBehavior = false;
            this.IpListView.View = System.Windows.Forms.View.Details;
            // 
            // startIp
            // 
            this.startIp.Text = "Tartomány kezdete/IP";
            this.startIp.Width = 129;
            // 
            // endIp
            // 
            this.endIp.Text = "Tartomány vége";
            this.endIp.Width = 128;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(144, 46);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(13, 13);
            this.label2.TabIndex = 24;
            this.label2.Text = "_";
            // 
            // addIpButton
            // 
            this.addIpButton.Location = new System.Drawing.Point(312, 45);
            this.addIpButton.Name = "addIpButton";
            this.addIpButton.Size = new System.Drawing.Size(75, 23);
            this.addIpButton.TabIndex = 25;
            this.addIpButton.Text = "Hozzáadás";
            this.addIpButton.UseVisualStyleBackColor = true;
            this.addIpButton.Click += new System.EventHandler(this.addIpButton_Click);
            // 
            // SaveIpRangeButton
            // 
            this.SaveIpRangeButton.Location = new System.Drawing.Point(320, 445);
            this.SaveIpRangeButton.Name = "SaveIpRangeButton";
            this.SaveIpRangeButton.Size = new System.Drawing.Size(75, 23);
            this.SaveIpRangeButton.TabIndex = 26;
            this.SaveIpRangeButton.Text = "Alkalmaz";
            this.SaveIpRangeButton.UseVisualStyleBackColor = true;
            this.SaveIpRangeButton.Click += new System.EventHandler(this.SaveIpRangeButton_Click);
            // 
            // IpRangeOkButton
            // 
            this.IpRangeOkButton.Location = new System.Drawing.Point(159, 445);
            this.IpRangeOkButton.Name = "IpRangeOkButton";
            this.IpRangeOkButton.Size = new System.Drawing.Size(75, 23);
            this.IpRangeOkButton.TabIndex = 27;
            this.IpRangeOkButton.Text = "OK";
            this.IpRangeOkButton.UseVisualStyleBackColor = true;
            this.IpRangeOkButton.Click += new System.EventHandler(this.IpRangeOkButton_Click);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(239, 445);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 28;
            this.button1.Text = "Mégse";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // DeleteSelectedButton
            // 
            this.DeleteSelectedButton.Location = new System.Drawing.Point(293, 291);
            this.DeleteSelectedButton.Name = "DeleteSelectedButton";
            this.DeleteSelectedButton.Size = new System.Drawing.Size(94, 36);
            this.DeleteSelectedButton.TabIndex = 29;
            this.DeleteSelectedButton.Text = "Kijelölt(ek) törlése";
            this.DeleteSelectedButton.UseVisualStyleBackColor = true;
            this.DeleteSelectedButton.Click += new System.EventHandler(this.DeleteSelectedButton_Click);
            // 
            // DeleteAllButton
            // 
            this.DeleteAllButton.Location = new System.Drawing.Point(293, 249);
            this.DeleteAllButton.Name = "DeleteAllButton";
            this.DeleteAllButton.Size = new System.Drawing.Size(94, 36);
            this.DeleteAllButton.TabIndex = 30;
            this.DeleteAllButton.Text = "Összes törlése";
            this.DeleteAllButton.UseVisualStyleBackColor = true;
            this.DeleteAllButton.Click += new System.EventHandler(this.DeleteAllButton_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 19);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(306, 13);
            this.label1.TabIndex = 31;
            this.label1.Text = "A felderítéshez használt IP tartományok és IP címek megadása";
            // 
            // ipRangeEndControl
            // 
            this.ipRangeEndControl.AllowInternalTab = true;
            this.ipRangeEndControl.AutoHeight = true;
            this.ipRangeEndControl.BackColor = System.Drawing.SystemColors.Window;
            this.ipRangeEndControl.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.ipRangeEndControl.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.ipRangeEndControl.Location = new System.Drawing.Point(169, 47);
            this.ipRangeEndControl.MinimumSize = new System.Drawing.Size(87, 20);
            this.ipRangeEndControl.Name = "ipRangeEndControl";
            this.ipRangeEndControl.ReadOnly = false;
            this.ipRangeEndControl.Size = new System.Drawing.Size(124, 20);
            this.ipRangeEndControl.TabIndex = 23;
            this.ipRangeEndControl.Text = "...";
            // 
            // ipRangeStartControl
            // 
            this.ipRangeStartControl.AllowInternalTab = true;
            this.ipRangeStartControl.AutoHeight = true;
            this.ipRangeStartControl.BackColor = System.Drawing.SystemColors.Window;
            this.ipRangeStartControl.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.ipRangeStartControl.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.ipRangeStartControl.Location = new System.Drawing.Point(10, 47);
            this.ipRangeStartControl.MinimumSize = new System.Drawing.Size(87, 20);
            this.ipRangeStartControl.Name = "ipRangeStartControl";
            this.ipRangeStartControl.ReadOnly = false;
            this.ipRangeStartControl.Size = new System.Drawing.Size(124, 20);
            this.ipRangeStartControl.TabIndex = 22;
            this.ipRangeStartControl.Text = "...";
            // 
            // IpRangeForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(402, 475);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.DeleteAllButton);
            this.Controls.Add(this.DeleteSelectedButton);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.IpRangeOkButton);
            this.Controls.Add(this.SaveIpRangeButton);
            this.Controls.Add(this.addIpButton);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.ipRangeEndControl);
            this.Controls.Add(this.ipRangeStartControl);
            this.Controls.Add(this.IpListView);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "IpRangeForm";
            this.Text = "IP tartományok kezelése";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.ListView IpListView;
        private System.Windows.Forms.ColumnHeader startIp;
        private System.Windows.Forms.ColumnHeader endIp;
        private System.Windows.Forms.Label label2;
        private IPAddressControlLib.IPAddressControl ipRangeEndControl;
        private IPAddressControlLib.IPAddressControl ipRangeStartControl;
        private System.Windows.Forms.Button addIpButton;
        private System.Windows.Forms.Button SaveIpRangeButton;
        private System.Windows.Forms.Button IpRangeOkButton;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button DeleteSelectedButton;
        private System.Windows.Forms.Button DeleteAllButton;
        private System.Windows.Forms.Label label1;
    }
}
