/*
 * Panel control with e-mail and password boxes, a read-only log box and Connect/Disconnect
 * buttons, identified to Rhino by the GUID that PanelId returns. The constructor captures the
 * constructing thread's SynchronizationContext and registers the control as the plug-in's
 * PanelUserControl, so callbacks can marshal text and button changes through Ctx.Send. Connect
 * logs in only when not already logged in, then connects to the hub with callbacks for messages,
 * company changes and disconnection. Disconnect and Dispose both end the connection.
 */
using Platform.Hubs.Models;
using Rhino.UI;
using Symedor.RhinoPlugin;
using Symedor.Shared;
using Symedor.SharedRhino;
using Symedor.SharedSignal;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Symedor.RhinoPlugin.UserControls
{
    /// <summary>
    /// User control that is hosted in the Rhino Panel.
    /// </summary>
    [Guid("A3C34C27-51CD-40B5-B0D1-59CA46D36414")]
    public class SymedorRhinoUserControl : UserControl
    {
        public SynchronizationContext Ctx { get; private set; }

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public SymedorRhinoUserControl()
        {
            Ctx = System.Threading.SynchronizationContext.Current;

            InitializeComponent();

            // button1 starts enabled and button2 disabled, so only Connect can be clicked until a
            // connection succeeds.
            button1.Click += async (s, e) => await button1_Click(s, e);
            button2.Click += (s, e) => button2_Click(s, e);
            SymedorPlugin.Instance.PanelUserControl = this;
        }
        /// <summary>
        /// Static so callbacks can pass whichever panel is current; does nothing when the panel or
        /// its context is null. Send blocks the caller until the append has run on the captured
        /// context.
        /// </summary>
        public static void UpdateTextBox(SymedorRhinoUserControl sruc, string text)
        {
            if (sruc != null)
            {
                if (sruc.Ctx != null)
                {
                    sruc.Ctx.Send(state =>
                    {
                        sruc.textBox2.AppendText($"{Environment.NewLine}{DateTime.Now}: {text}");
                    }, null);
                }
            }
        }
        private void DisconnectFromApi()
        {
            Ctx.Send(state =>
            {
                //change connect button to diconnect button
                this.button2.Enabled = false;
                this.button1.Enabled = true;
            }, null);
        }
        private async Task button1_Click(object sender, EventArgs e)
        {
            // An existing login skips straight to the hub. A failed login leaves the message in
            // the log box and returns before any hub connection is attempted.
            if (!APISignalHelper.Instance.IsLogin())
            {
                (bool loginSuccess, string message) = await APISignalHelper.Instance.Login(textBox1.Text, textBox3.Text);

                // Replaces rather than appends the log contents, with the e-mail followed by the
                // login message.
                this.textBox2.Text = textBox1.Text + Environment.NewLine + message;

                if (!loginSuccess) return;
            }

            // The callbacks look up the panel through SymedorPlugin.Instance when they run rather
            // than capturing this; the disconnect callback calls Disconnect, which marshals
            // through Ctx.
            ConnectionData connection = await APISignalHelper.Instance.ConnectToHub(
                (message) => UpdateTextBox(SymedorPlugin.Instance.PanelUserControl, message),
                (conData) => UpdateTextBox(SymedorPlugin.Instance.PanelUserControl, "Changing Company to:" + conData.CompanyName),
                () => Disconnect(),
                SymedorCommand.Instance.SharedRhinoInterop, SymedorSettings.Version
                );

            // A null connection leaves the password and buttons as they were, so the user can
            // retry.
            if (connection != null)
            {

                //clear password 
                this.textBox3.Text = String.Empty;

                //change connect button to diconnect button
                this.button1.Enabled = false;
                this.button2.Enabled = true;
            }
        }

        private Task button2_Click(object sender, EventArgs e)
        {
            Disconnect();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs the disconnect and the button swap inside Ctx.Send, blocking until both finish on
        /// the captured context; this requires a non-null Ctx.
        /// </summary>
        public void Disconnect()
        {
            Ctx.Send(state =>
            {
                APISignalHelper.Disconnect((message) => textBox2.Text = textBox1.Text + Environment.NewLine + message);

                //change connect button to diconnect button
                this.button2.Enabled = false;
                this.button1.Enabled = true;
            }, null);

        }

        /// <summary>
        /// Reads the class's Guid attribute; the command uses this id to check, open and close the
        /// panel.
        /// </summary>
        public static Guid PanelId => typeof(SymedorRhinoUserControl).GUID;
        /// <summary>
        /// Disconnects through APIHelper with a callback that ignores its message, then disposes
        /// designer components only when disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            APIHelper.Disconnect((message) => { });

            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.userName = new Label();
            this.textBox1 = new TextBox();
            this.textBox2 = new TextBox();
            this.textBox3 = new TextBox();
            this.userPassword = new Label();
            this.button1 = new Button();
            this.button2 = new Button();

            SuspendLayout();

            this.userName.AutoSize = true;
            this.userName.Location = new Point(25, 13);
            this.userName.Name = "userName";
            this.userName.Size = new Size(79, 16);
            this.userName.TabIndex = 0;
            this.userName.Text = "User e-mail:";

            this.textBox1.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right)));
            this.textBox1.Location = new Point(150, 10);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new Size(204, 22);
            this.textBox1.TabIndex = 1;

            this.textBox2.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)
            | AnchorStyles.Right)));
            this.textBox2.Location = new Point(25, 70);
            this.textBox2.Margin = new Padding(5, 3, 5, 3);
            this.textBox2.Multiline = true;
            this.textBox2.Name = "textBox2";
            this.textBox2.ReadOnly = true;
            this.textBox2.ScrollBars = ScrollBars.Both;
            this.textBox2.Size = new Size(350, 180);
            this.textBox2.TabIndex = 2;

            this.textBox3.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right)));
            this.textBox3.Location = new Point(150, 38);
            this.textBox3.Name = "textBox3";
            this.textBox3.Size = new Size(204, 22);
            this.textBox3.TabIndex = 4;
            this.textBox3.UseSystemPasswordChar = true;
            this.textBox3.WordWrap = false;

            this.userPassword.AutoSize = true;
            this.userPassword.Location = new Point(25, 41);
            this.userPassword.Name = "userPassword";
            this.userPassword.Size = new Size(101, 16);
            this.userPassword.TabIndex = 3;
            this.userPassword.Text = "User password:";

            this.button1.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.button1.Location = new Point(50, 256);
            this.button1.Name = "button1";
            this.button1.Size = new Size(120, 30);
            this.button1.TabIndex = 5;
            this.button1.Text = "Connect";
            this.button1.UseVisualStyleBackColor = true;

            this.button2.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.button2.Enabled = false;
            this.button2.Location = new Point(230, 256);
            this.button2.Name = "button2";
            this.button2.Size = new Size(120, 30);
            this.button2.TabIndex = 6;
            this.button2.Text = "Disconnect";
            this.button2.UseVisualStyleBackColor = true;

            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(this.button2);
            Controls.Add(this.button1);
            Controls.Add(this.textBox3);
            Controls.Add(this.userPassword);
            Controls.Add(this.textBox2);
            Controls.Add(this.textBox1);
            Controls.Add(this.userName);
            MinimumSize = new Size(400, 300);
            Name = "SymedorRhinoUserControl";
            Size = new Size(400, 300);
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion

        /// <summary>
        /// textBox1 holds the e-mail, textBox3 the password and textBox2 the log; button1 connects
        /// and button2 disconnects.
        /// </summary>
        private Label userName;
        private TextBox textBox1;
        private TextBox textBox2;
        private TextBox textBox3;
        private Label userPassword;
        private Button button1;
        private Button button2;
    }
}
