/*
 * Defines a hidden form that gives the agent a window handle and a message loop. Once the handle
 * is created, the form re-parents itself under User.HWND_MESSAGE and never shows in the taskbar.
 */
using System.ComponentModel;
using Oblera.Windows.Native;

namespace Oblera.Windows.Agent {
    public class MessageForm : Form {
        private IContainer components = null;

        private Button button1;

        public MessageForm() {
            InitializeComponent();
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // Must follow the base call, because Handle only exists after the handle is created.
            User.SetParent(Handle, User.HWND_MESSAGE);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            SuspendLayout();
            AutoScaleDimensions = new System.Drawing.SizeF(17F, 41F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(496, 308);
            Controls.Add(button1);
            Margin = new Padding(5, 5, 5, 5);
            Name = "MessageForm";
            ShowInTaskbar = false;
            Text = "Oblera Windows Agent";
            ResumeLayout(false);
        }
    }
}
