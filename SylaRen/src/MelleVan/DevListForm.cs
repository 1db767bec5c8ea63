/*
 * Shows the printers from the local database in a read-only grid and turns the buttons into
 * requests to the service pipe. Each request awaits the service's answer and shows its Data in a
 * message box. Two events can reach the form from pipe threads: Program's LocalDbChangedEvent,
 * which reloads the grid, and the DiscoveryReturned broadcast, which shows a box. Both are
 * marshalled to the UI thread with BeginInvoke. A user close only hides the form so it can be
 * reused, and Dispose removes the static event handlers.
 */
using System;
using System.ComponentModel;
using System.Data.Entity;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Easy.Logger;
using Easy.Logger.Interfaces;
using MelleVan.Properties;

namespace MelleVan
{
    /// <summary>
    /// The device list: the printers of the local database, with discovery, add by IP, toggle and
    /// delete sent to the service. Closing it only hides it; the tray program lives on.
    /// </summary>
    public class DevListForm : Form
    {
        IEasyLogger logger = Log4NetService.Instance.GetLogger("DevListForm");
        /// <summary>
        /// The tray program whose service pipe client AskService sends through.
        /// </summary>
        Program program;

        private IContainer components;
        private DataGridView devGrid;
        private RadioButton broadcastRadio;
        private TextBox broadcastAddressTextBox;
        private RadioButton ipRangeRadio;
        private Button discoverButton;
        private Label label1;
        private TextBox addIpTextBox;
        private Button addDeviceButton;
        private Button toggleButton;
        private Button deleteButton;

        public DevListForm(Program prog)
        {
            InitializeComponent();
            program = prog;

            // discoveryType 1 means broadcast and 2 means IP ranges, as discoverButton_Click saves
            // them; any other value leaves both radios unchecked.
            broadcastRadio.Checked = Squirrel.Default.discoveryType == 1;
            ipRangeRadio.Checked = Squirrel.Default.discoveryType == 2;
            broadcastAddressTextBox.Text = Squirrel.Default.broadcastAddress;

            // These are static events, so they keep a reference to this form until Dispose removes
            // the handlers.
            Program.LocalDbChangedEvent += Program_LocalDbChangedEvent;
            PipeClient.DiscoveryReturned += PipeClient_DiscoveryReturned;
            FormClosing += (s, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    // Cancelling a user close keeps the form and its handle for later Show and
                    // BeginInvoke calls. Other close reasons, such as Application.Exit, close it
                    // normally.
                    e.Cancel = true;
                    Hide();
                }
            };
            LoadDevices();
        }

        private void LoadDevices()
        {
            try
            {
                using (snmpLocalEntities snmpe = new snmpLocalEntities())
                {
                    // Include loads each device type in the same query. ToList runs the SQL before
                    // the Select, so the projection, including the enum cast, runs in memory.
                    // Example: status 5 gives status true (bit 1 set) and statusInt 5.
                    devGrid.DataSource = snmpe.devices.Include(d => d.deviceType).Where(d => d.isPrinter == 1).ToList()
                        .Select(d => new devListFormEntry
                        {
                            devId = d.id,
                            devName = d.deviceType?.name,
                            ipAddress = d.ipAddress,
                            macAddress = d.macAddress,
                            serial = d.serial,
                            status = ((DeviceStatus)d.status).HasFlag(DeviceStatus.Monitored),
                            statusInt = (int)d.status,
                            licenseText = d.licenseText
                        }).ToList();
                }
            }
            catch (Exception ex)
            {
                // A failed load leaves the previous rows in the grid.
                logger.Warn("Could not load devices from the local db: " + ex.Message);
            }
        }

        private void Program_LocalDbChangedEvent(object sender, string data)
        {
            // BeginInvoke queues the reload on the UI thread and does not block the pipe thread
            // that raised the event.
            BeginInvoke(new Action(LoadDevices));
        }

        private void PipeClient_DiscoveryReturned(object sender, DiscoveryReturnedEventArgs e)
        {
            BeginInvoke(new Action(() => MessageBox.Show(this, "Felderítés vége: " + e.ResultPipeMessage.Data)));
        }

        private async Task<PiperMessage> AskService(string task, string data, int timeOutSeconds)
        {
            // The send runs on a pool thread so the UI thread stays responsive. timeOutSeconds is
            // passed on to the client's wait for the answer.
            PiperMessage pipemes = await Task.Run(async () => await program.mainservicePiperClient.SendMessageGetAnswerAsync(new PiperMessage { Task = task, Data = data }, timeOutSeconds));
            logger.Info(task + " answer was: " + pipemes.Result + " Data: " + pipemes.Data);
            return pipemes;
        }

        async private void discoverButton_Click(object sender, EventArgs e)
        {
            // The settings are saved before asking because the service reloads them when it
            // handles Discover.
            Squirrel.Default.discoveryType = broadcastRadio.Checked ? (byte)1 : (byte)2;
            Squirrel.Default.broadcastAddress = broadcastAddressTextBox.Text;
            Squirrel.Default.Save();

            // The result of the run comes later as DiscoveryReturned.
            PiperMessage pipemes = await AskService("Discover", null, 30);
            MessageBox.Show(this, pipemes.Data);
        }

        async private void addDeviceButton_Click(object sender, EventArgs e)
        {
            // An empty or blank address is rejected here. Anything else is sent trimmed, with no
            // format check in this form.
            if (String.IsNullOrWhiteSpace(addIpTextBox.Text))
            {
                MessageBox.Show(this, "Adja meg az eszköz IP címét!");
                return;
            }
            // The answer is awaited for up to 180 seconds, longer than the other requests.
            PiperMessage pipemes = await AskService("AddSingleDevice", addIpTextBox.Text.Trim(), 180);
            MessageBox.Show(this, pipemes.Data);
        }

        async private void toggleButton_Click(object sender, EventArgs e)
        {
            // Does nothing when no row is selected. The service is given the row's MAC address,
            // not its database id.
            if (devGrid.CurrentRow?.DataBoundItem is devListFormEntry entry)
            {
                PiperMessage pipemes = await AskService("ToggleDevice", entry.macAddress, 60);
                MessageBox.Show(this, pipemes.Data);
            }
        }

        async private void deleteButton_Click(object sender, EventArgs e)
        {
            if (devGrid.CurrentRow?.DataBoundItem is devListFormEntry entry)
            {
                PiperMessage pipemes = await AskService("DeleteDevice", entry.macAddress, 60);
                MessageBox.Show(this, pipemes.Data);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The handlers are removed here, not on close, because closing only hides the
                // form.
                Program.LocalDbChangedEvent -= Program_LocalDbChangedEvent;
                PipeClient.DiscoveryReturned -= PipeClient_DiscoveryReturned;
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// AutoGenerateColumns is off, so only the six columns added below are shown. Their
        /// DataPropertyName values must match devListFormEntry property names.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(DevListForm));
            this.devGrid = new DataGridView();
            this.broadcastRadio = new RadioButton();
            this.broadcastAddressTextBox = new TextBox();
            this.ipRangeRadio = new RadioButton();
            this.discoverButton = new Button();
            this.label1 = new Label();
            this.addIpTextBox = new TextBox();
            this.addDeviceButton = new Button();
            this.toggleButton = new Button();
            this.deleteButton = new Button();
            ((ISupportInitialize)(this.devGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // devGrid
            // 
            this.devGrid.AllowUserToAddRows = false;
            this.devGrid.AllowUserToDeleteRows = false;
            this.devGrid.AutoGenerateColumns = false;
            this.devGrid.Columns.AddRange(new DataGridViewColumn[] {
                new DataGridViewTextBoxColumn { DataPropertyName = "devName", HeaderText = "Eszköz", Width = 170 },
                new DataGridViewTextBoxColumn { DataPropertyName = "ipAddress", HeaderText = "IP cím", Width = 100 },
                new DataGridViewTextBoxColumn { DataPropertyName = "macAddressDisplay", HeaderText = "MAC cím", Width = 120 },
                new DataGridViewTextBoxColumn { DataPropertyName = "serial", HeaderText = "Gyári szám", Width = 110 },
                new DataGridViewCheckBoxColumn { DataPropertyName = "status", HeaderText = "Monitorozva", Width = 75 },
                new DataGridViewTextBoxColumn { DataPropertyName = "licenseText", HeaderText = "Licensz", Width = 140 }});
            this.devGrid.Location = new Point(12, 12);
            this.devGrid.MultiSelect = false;
            this.devGrid.Name = "devGrid";
            this.devGrid.ReadOnly = true;
            this.devGrid.RowHeadersVisible = false;
            this.devGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.devGrid.Size = new Size(760, 300);
            this.devGrid.TabIndex = 0;
            // 
            // broadcastRadio
            // 
            this.broadcastRadio.AutoSize = true;
            this.broadcastRadio.Location = new Point(12, 327);
            this.broadcastRadio.Name = "broadcastRadio";
            this.broadcastRadio.Size = new Size(160, 17);
            this.broadcastRadio.TabIndex = 1;
            this.broadcastRadio.Text = "Felderítés broadcast címmel:";
            // 
            // broadcastAddressTextBox
            // 
            this.broadcastAddressTextBox.Location = new Point(200, 325);
            this.broadcastAddressTextBox.Name = "broadcastAddressTextBox";
            this.broadcastAddressTextBox.Size = new Size(120, 20);
            this.broadcastAddressTextBox.TabIndex = 2;
            // 
            // ipRangeRadio
            // 
            this.ipRangeRadio.AutoSize = true;
            this.ipRangeRadio.Location = new Point(12, 352);
            this.ipRangeRadio.Name = "ipRangeRadio";
            this.ipRangeRadio.Size = new Size(190, 17);
            this.ipRangeRadio.TabIndex = 3;
            this.ipRangeRadio.Text = "Felderítés az IP tartományokban";
            // 
            // discoverButton
            // 
            this.discoverButton.Location = new Point(340, 335);
            this.discoverButton.Name = "discoverButton";
            this.discoverButton.Size = new Size(100, 23);
            this.discoverButton.TabIndex = 4;
            this.discoverButton.Text = "Felderítés";
            this.discoverButton.Click += new EventHandler(this.discoverButton_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 388);
            this.label1.Name = "label1";
            this.label1.Size = new Size(40, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "IP cím:";
            // 
            // addIpTextBox
            // 
            this.addIpTextBox.Location = new Point(60, 385);
            this.addIpTextBox.Name = "addIpTextBox";
            this.addIpTextBox.Size = new Size(120, 20);
            this.addIpTextBox.TabIndex = 6;
            // 
            // addDeviceButton
            // 
            this.addDeviceButton.Location = new Point(200, 383);
            this.addDeviceButton.Name = "addDeviceButton";
            this.addDeviceButton.Size = new Size(120, 23);
            this.addDeviceButton.TabIndex = 7;
            this.addDeviceButton.Text = "Eszköz hozzáadása";
            this.addDeviceButton.Click += new EventHandler(this.addDeviceButton_Click);
            // 
            // toggleButton
            // 
            this.toggleButton.Location = new Point(532, 335);
            this.toggleButton.Name = "toggleButton";
            this.toggleButton.Size = new Size(120, 23);
            this.toggleButton.TabIndex = 8;
            this.toggleButton.Text = "Monitorozás be/ki";
            this.toggleButton.Click += new EventHandler(this.toggleButton_Click);
            // 
            // deleteButton
            // 
            this.deleteButton.Location = new Point(658, 335);
            this.deleteButton.Name = "deleteButton";
            this.deleteButton.Size = new Size(114, 23);
            this.deleteButton.TabIndex = 9;
            this.deleteButton.Text = "Eszköz törlése";
            this.deleteButton.Click += new EventHandler(this.deleteButton_Click);
            // 
            // DevListForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(784, 421);
            this.Controls.Add(this.devGrid);
            this.Controls.Add(this.broadcastRadio);
            this.Controls.Add(this.broadcastAddressTextBox);
            this.Controls.Add(this.ipRangeRadio);
            this.Controls.Add(this.discoverButton);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.addIpTextBox);
            this.Controls.Add(this.addDeviceButton);
            this.Controls.Add(this.toggleButton);
            this.Controls.Add(this.deleteButton);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Name = "DevListForm";
            this.Text = "SylaRen - Eszközök";
            ((ISupportInitialize)(this.devGrid)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
