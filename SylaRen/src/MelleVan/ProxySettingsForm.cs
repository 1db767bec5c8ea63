/*
 * Lets the user choose between the system proxy and a custom proxy address with user name and
 * password, all kept in Squirrel.Default with the credentials AES-encrypted. The constructor
 * decrypts the stored values into the controls and wires the handlers. Saving writes the chosen
 * mode and address, caches the system proxy address and its Credential Manager entry, and persists
 * everything in one Save call. After saving, both the Save button and the link ask the main
 * service over program.mainservicePiperClient to run "TestProxy". Only the link waits for the
 * answer and turns its badresult code into a message for the user.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using AdysTech.CredentialManager;
using System.Windows.Forms;
using System.Net;
using MelleVan.Properties;
using System.Threading.Tasks;
using Easy.Logger.Interfaces;
using Easy.Logger;

namespace MelleVan
{
    public class ProxySettingsForm : Form
    {
        IEasyLogger logger;
        ILogService logService = Log4NetService.Instance;
        /// <summary>
        /// Supplies mainservicePiperClient, which carries the TestProxy request from both the Save
        /// button and the link, so it must be set before either is used.
        /// </summary>
        Program program;

        private IContainer components;
        private RadioButton useWindowsProxyRadio;
        private RadioButton customProxyRadio;
        private Label label1;
        private TextBox proxyAddressTextBox;
        private Label label2;
        private Label label3;
        private Label label4;
        private TextBox proxyUserTextBox;
        private TextBox proxyPasswordTextbox;
        private Button ProxyCancelButton;
        private Button ProxySaveButton;
        private LinkLabel linkLabel1;


        public ProxySettingsForm(IEasyLogger logge, Program prog)
        {
            // The controls are created here, so this call must come before any line below that
            // reads or sets them.
            InitializeComponent();
            logger = logge;
            program = prog;

            String proxyuser = "";
            String proxypass = "";
            try
            {
                // If decryption throws, the fields are left blank so the dialog still opens. If
                // only the password fails, the user name stays filled.
                proxyuser = Crypto.DecryptStringAES(Squirrel.Default.Proxy2Username, "SETTINGS_KEY_PLACEHOLDER");
                proxypass = Crypto.DecryptStringAES(Squirrel.Default.Proxy2Password, "SETTINGS_KEY_PLACEHOLDER");
            }
            catch (Exception) { }

            // ProxyMode 1 is the system proxy and 2 is custom. Any other stored value leaves both
            // radios unchecked, and the fields stay enabled.
            useWindowsProxyRadio.Checked = Squirrel.Default.ProxyMode == 1 ? true : false;
            customProxyRadio.Checked = Squirrel.Default.ProxyMode == 2 ? true : false;

            proxyAddressTextBox.Text = Squirrel.Default.Proxy2Address;
            proxyUserTextBox.Text = proxyuser;
            proxyPasswordTextbox.Text = proxypass;

            // The handler is attached only after the radios are loaded from settings, so loading
            // them does not fire it.
            useWindowsProxyRadio.CheckedChanged += UseWindowsProxyRadio_CheckedChanged;

            // Save closes the form first (close defaults to true), then the service test runs on
            // the thread pool so the closing UI never waits. Its answer is not shown, and only
            // exceptions are logged.
            ProxySaveButton.Click += (s, e) =>
            {
                ProxySaveButton_Click(s, e);

                //Proxy teszt mentés után
                Task.Run(async () =>
                {
                    try
                    {
                        // The reply is discarded, so a reply whose Result is "exception" but which
                        // does not throw produces no log line here.
                        await Task.Run(async () => await program.mainservicePiperClient.SendMessageGetAnswerAsync(new PiperMessage { Task = "TestProxy" }, 120));
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("Exception while testing proxy after saving: Exception: " + ex.Message);
                    }
                });
            };
            // Runs once with a null sender so the enabled state of the text boxes matches the
            // loaded ProxyMode. Only one radio is hooked, since checking either radio fires
            // CheckedChanged on this one.
            UseWindowsProxyRadio_CheckedChanged(null, EventArgs.Empty);
        }


        /// <summary>
        /// Enables the three custom fields exactly when the system-proxy radio is unchecked. It
        /// never reads sender or e, which lets the constructor call it with null.
        /// </summary>
        private void UseWindowsProxyRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (useWindowsProxyRadio.Checked)
            {
                proxyAddressTextBox.Enabled = false;
                proxyUserTextBox.Enabled = false;
                proxyPasswordTextbox.Enabled = false;
            }
            else
            {
                proxyAddressTextBox.Enabled = true;
                proxyUserTextBox.Enabled = true;
                proxyPasswordTextbox.Enabled = true;
            }
        }

        /// <summary>
        /// Closes without saving. Values already saved by the test link stay saved.
        /// </summary>
        private void ProxyCancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }


        /// <summary>
        /// Saves proxy settings and caches the system proxy address and its stored credentials. The
        /// close argument is false when saving only before a test.
        /// </summary>
        private void ProxySaveButton_Click(object sender, EventArgs e, bool close = true)
        {
            // In system mode the stored Proxy2 user name and password are left as they were, so
            // switching back to custom restores them on the next open.
            if (customProxyRadio.Checked)
            {
                try
                {
                    // A blank field is stored as an empty string and is not encrypted.
                    Squirrel.Default.Proxy2Username = String.IsNullOrEmpty(proxyUserTextBox.Text) ? String.Empty : Crypto.EncryptStringAES(proxyUserTextBox.Text, "SETTINGS_KEY_PLACEHOLDER");
                    Squirrel.Default.Proxy2Password = String.IsNullOrEmpty(proxyPasswordTextbox.Text) ? String.Empty : Crypto.EncryptStringAES(proxyPasswordTextbox.Text, "SETTINGS_KEY_PLACEHOLDER");
                }
                catch (Exception ex)
                {
                    logger.Warn("Could not save Proxy Credentials to config! Exception: " + ex.Message);
                    MessageBox.Show(this, "Nem sikerült elmenteni a felhasználói adatokat. Próbálja meg a 'Windows Proxy beállítások használata' opciót!");
                    // Nothing is saved and the form stays open. The background test started by the
                    // Save button still runs against the previously saved settings.
                    return;
                }
                // This flag is reset only after both credentials are stored.
                Squirrel.Default.Proxy2Credentials = false;
            }

            // The address is stored in both modes, so a custom address survives switching to the
            // system proxy.
            Squirrel.Default.Proxy2Address = proxyAddressTextBox.Text;
            // Any state other than the system radio being checked stores mode 2. For example, a
            // stored mode of 0 opens with neither radio checked, and Save then writes mode 2
            // without touching the stored credentials.
            Squirrel.Default.ProxyMode = useWindowsProxyRadio.Checked ? (byte)1 : (byte)2;

            //Cache items
            String defproxy = WebRequest.DefaultWebProxy.GetProxy(new Uri(Squirrel.Default.wsdl_url)).ToString();
            if (defproxy != Squirrel.Default.wsdl_url)
            {
                Squirrel.Default.Proxy1Address = defproxy;
            }
            try
            {
                // The stored generic credential is looked up by proxy host name. A lookup failure
                // is only logged and the save still completes.
                NetworkCredential creds = CredentialManager.GetCredentials(WebRequest.DefaultWebProxy.GetProxy(new Uri(Squirrel.Default.wsdl_url)).Host, CredentialManager.CredentialType.Generic);
                if (creds != null)
                {
                    Squirrel.Default.Proxy1Username = Crypto.EncryptStringAES(creds.UserName, "SETTINGS_KEY_PLACEHOLDER");
                    Squirrel.Default.Proxy1Password = Crypto.EncryptStringAES(creds.Password, "SETTINGS_KEY_PLACEHOLDER");
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Loading credentials from Windows Creds manager Exception: " + ex.Message);
            }

            // Persists the custom values and the cached system proxy values together.
            Squirrel.Default.Save();
            logger.Info("Proxy settings saved!");

            // Only the address, the mode and the flag are logged, not the user name or password.
            logger.Info("Proxy2Address: " + Squirrel.Default.Proxy2Address);
            logger.Info("ProxyMode: " + Squirrel.Default.ProxyMode.ToString());
            logger.Info("ProxyCreds: " + Squirrel.Default.Proxy2Credentials.ToString());

            // False only when called from the test link, so the form stays open to show the
            // result.
            if (close)
                Close();
        }

        /// <summary>
        /// Saves the entered values, awaits the service's TestProxy reply, and then reports the
        /// outcome in two steps. The first try handles transport failures and non-OK replies, and
        /// each of those paths returns early. The second try interprets the deserialized response.
        /// </summary>
        async private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Saves without closing, so the service tests the values just entered and the form can
            // still show the result.
            ProxySaveButton_Click(null, EventArgs.Empty, false);
            // Replaced only on the OK branch. Every other branch returns before srr is read.
            BravilorAPIShared.SayRogerResponse srr = new BravilorAPIShared.SayRogerResponse();
            try
            {
                PiperMessage pipemes = await Task.Run(async () => await program.mainservicePiperClient.SendMessageGetAnswerAsync(new PiperMessage { Task = "TestProxy" }, 120));
                // A Result of "exception" means the service reported its own failure, and Data
                // holds the text shown to the user.
                if (pipemes.Result == "exception")
                {
                    // The user may close the form while the test runs for up to the 120 passed to
                    // the service, so check that it still exists before showing a message.
                    if (!this.IsDisposed)
                        MessageBox.Show(this, pipemes.Data);
                    logger.Warn("TestProxy SendMessageGetAnswerAsync exception. Data was: " + pipemes.Data);
                    return;
                }
                else if (pipemes.Task.Contains("TestProxy") && pipemes.Result == "OK")
                {
                    logger.Info("TestProxy answer was: " + pipemes.Data);
                    // Data is the JSON of a SayRogerResponse. Ignoring null values leaves those
                    // fields at their defaults, so a missing badresult stays null.
                    srr = Newtonsoft.Json.JsonConvert.DeserializeObject<BravilorAPIShared.SayRogerResponse>(pipemes.Data, new Newtonsoft.Json.JsonSerializerSettings
                    {
                        NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                    });
                }
                else
                {
                    if (!this.IsDisposed)
                        MessageBox.Show(this, pipemes.Data);
                    logger.Warn("Error while TestProxy UI. Response was: " + pipemes.Result + " Data was: " + pipemes.Data);
                    return;
                }
            }
            catch (Exception ex)
            {
                logger.Warn("ProxyTest request from UI failed. Reason: " + ex.Message);
                if (!this.IsDisposed)
                    MessageBox.Show(this, "Hiba történt a proxy teszt során. Próbálja újra!");
                return;
            }
            // Kept apart from the request try, so a reply that fails to deserialize into a usable
            // response is logged here rather than shown as a failed request.
            try
            {
                logger.Info("ProxyTest result: " + srr.result + " badresult: " + srr.badresult + " error: " + srr.error);
                // A missing badresult counts as success.
                if (srr.badresult == null)
                {
                    MessageBox.Show(this, "A hálózati kapcsolat rendben, a szerver elérhető!");
                }
                else
                {
                    // The codes ending in 2 ask the user to re-enter the credentials on this form.
                    // The others point to credentials stored through Windows and the browser,
                    // which is where the cached Proxy1 values come from.
                    if (srr.badresult == "NOCRED2")
                    {
                        MessageBox.Show(this, "Hiba a felhasználói adatok betöltése során. Próbáljra újra beírni és menteni azokat. Ha a hiba továbbra is fennáll, lépjen kapcsolatba a supporttal!");
                    }
                    else if (srr.badresult == "BADCRED2")
                    {
                        MessageBox.Show(this, "Hibás felhasználói adatok. Írja be és mentse azokat újra!");
                    }
                    else if (srr.badresult == "NOCRED")
                    {
                        MessageBox.Show(this, "Hiba a felhasználói adatok betöltése során. Mentse őket újra az Internet Explorer / Edge böngészőn keresztül.");
                    }
                    else if (srr.badresult == "BADCRED")
                    {
                        MessageBox.Show(this, "Hibás a felhasználói adatok a proxyhoz a Windowsban. Mentse őket újra, vagy lépjen kapcsolatba a rendszergazdával!");
                    }
                    else if (srr.badresult == "CONNEXP")
                    {
                        MessageBox.Show(this, "A szerver nem érhető el. Ellenőrizze a proxy szerver címének beállítását, és a SylaRen szerver címének megfelelő beállítását!");
                    }
                    else if (srr.error != null && srr.error == "function name missing")
                    {
                        MessageBox.Show(this, "A hálózati kapcsolat rendben, a szerver elérhető! Azonban szerver hiba lépett fel, kérjük jelezze a supportnak!");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Proxy testing exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Releases the designer component container, if one exists, before the base Form disposes
        /// its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and places the controls and wires Cancel and the link. The Save button gets no
        /// handler here because the constructor attaches one that also starts the proxy test.
        /// TopMost keeps the dialog above other windows, and the password box masks its input with
        /// the system password character.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ProxySettingsForm));
            this.useWindowsProxyRadio = new RadioButton();
            this.customProxyRadio = new RadioButton();
            this.label1 = new Label();
            this.proxyAddressTextBox = new TextBox();
            this.label2 = new Label();
            this.label3 = new Label();
            this.label4 = new Label();
            this.proxyUserTextBox = new TextBox();
            this.proxyPasswordTextbox = new TextBox();
            this.ProxyCancelButton = new Button();
            this.ProxySaveButton = new Button();
            this.linkLabel1 = new LinkLabel();
            this.SuspendLayout();
            // 
            // useWindowsProxyRadio
            // 
            this.useWindowsProxyRadio.AutoSize = true;
            this.useWindowsProxyRadio.Location = new Point(21, 21);
            this.useWindowsProxyRadio.Name = "useWindowsProxyRadio";
            this.useWindowsProxyRadio.Size = new Size(207, 17);
            this.useWindowsProxyRadio.TabIndex = 0;
            this.useWindowsProxyRadio.TabStop = true;
            this.useWindowsProxyRadio.Text = "Windows Proxy beállítások használata";
            this.useWindowsProxyRadio.UseVisualStyleBackColor = true;
            // 
            // customProxyRadio
            // 
            this.customProxyRadio.AutoSize = true;
            this.customProxyRadio.Location = new Point(21, 84);
            this.customProxyRadio.Name = "customProxyRadio";
            this.customProxyRadio.Size = new Size(192, 17);
            this.customProxyRadio.TabIndex = 1;
            this.customProxyRadio.TabStop = true;
            this.customProxyRadio.Text = "Egyedi proxy beállítások megadása";
            this.customProxyRadio.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(41, 45);
            this.label1.Name = "label1";
            this.label1.Size = new Size(312, 26);
            this.label1.TabIndex = 2;
            this.label1.Text = "(Proxy beállítása az Internet beállításokban,\r\nbelépési adatok mentése az Internet Explorer/Edge-en keresztül)";
            // 
            // proxyAddressTextBox
            // 
            this.proxyAddressTextBox.Location = new Point(167, 107);
            this.proxyAddressTextBox.Name = "proxyAddressTextBox";
            this.proxyAddressTextBox.Size = new Size(186, 20);
            this.proxyAddressTextBox.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(51, 110);
            this.label2.Name = "label2";
            this.label2.Size = new Size(63, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "Proxy címe:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(51, 139);
            this.label3.Name = "label3";
            this.label3.Size = new Size(84, 13);
            this.label3.TabIndex = 5;
            this.label3.Text = "Felhasználónév:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(51, 169);
            this.label4.Name = "label4";
            this.label4.Size = new Size(39, 13);
            this.label4.TabIndex = 6;
            this.label4.Text = "Jelszó:";
            // 
            // proxyUserTextBox
            // 
            this.proxyUserTextBox.Location = new Point(167, 136);
            this.proxyUserTextBox.Name = "proxyUserTextBox";
            this.proxyUserTextBox.Size = new Size(186, 20);
            this.proxyUserTextBox.TabIndex = 7;
            // 
            // proxyPasswordTextbox
            // 
            this.proxyPasswordTextbox.Location = new Point(167, 163);
            this.proxyPasswordTextbox.Name = "proxyPasswordTextbox";
            this.proxyPasswordTextbox.Size = new Size(186, 20);
            this.proxyPasswordTextbox.TabIndex = 8;
            this.proxyPasswordTextbox.UseSystemPasswordChar = true;
            // 
            // ProxyCancelButton
            // 
            this.ProxyCancelButton.Location = new Point(280, 199);
            this.ProxyCancelButton.Name = "ProxyCancelButton";
            this.ProxyCancelButton.Size = new Size(75, 23);
            this.ProxyCancelButton.TabIndex = 30;
            this.ProxyCancelButton.Text = "Mégse";
            this.ProxyCancelButton.UseVisualStyleBackColor = true;
            this.ProxyCancelButton.Click += new EventHandler(this.ProxyCancelButton_Click);
            // 
            // ProxySaveButton
            // 
            this.ProxySaveButton.Location = new Point(200, 199);
            this.ProxySaveButton.Name = "ProxySaveButton";
            this.ProxySaveButton.Size = new Size(75, 23);
            this.ProxySaveButton.TabIndex = 29;
            this.ProxySaveButton.Text = "OK";
            this.ProxySaveButton.UseVisualStyleBackColor = true;
            // 
            // linkLabel1
            // 
            this.linkLabel1.AutoSize = true;
            this.linkLabel1.Location = new Point(20, 196);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new Size(94, 26);
            this.linkLabel1.TabIndex = 31;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "Proxy beállítások\r\nmentése és tesztje";
            this.linkLabel1.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // ProxySettingsForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(383, 248);
            this.Controls.Add(this.linkLabel1);
            this.Controls.Add(this.ProxyCancelButton);
            this.Controls.Add(this.ProxySaveButton);
            this.Controls.Add(this.proxyPasswordTextbox);
            this.Controls.Add(this.proxyUserTextBox);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.proxyAddressTextBox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.customProxyRadio);
            this.Controls.Add(this.useWindowsProxyRadio);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Name = "ProxySettingsForm";
            this.Text = "SylaRen - Proxy beállítások";
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
