/*
 * Shows a modal progress window in which both the cancel button and close attempts signal a
 * CancellationToken that the running operation can observe. Only a call to Close actually closes
 * it: Form_Closing cancels every other close and, when cancelling is allowed, turns it into a
 * cancel request.
 */
using System;
using Eto.Forms;

namespace RalteTix
{
    class ProgressDialog : Dialog, IDisposable
    {
        Label label1;
        Button btnCancel;

        System.Threading.CancellationTokenSource CancellationSource = new System.Threading.CancellationTokenSource();

        public ProgressDialog()
        {
            Eto.Serialization.Xaml.XamlReader.Load(this);

            AbortButton = btnCancel;
            Icon = MainForm.ApplicationIcon;
            // Starts non-cancelable, which also applies the shorter client size without the
            // button.
            Cancelable = false;
        }

        public override void Close()
        {
            isClosing = true;
            base.Close();
        }

        public System.Threading.CancellationToken CancellationToken { get { return CancellationSource.Token; } }

        public string Description
        {
            get { return label1.Text; }
            set { label1.Text = value; }
        }

        public bool Cancelable
        {
            get { return btnCancel.Visible; }
            set {
                btnCancel.Visible = value;

                // Resize to fit button
                if (value)
                    ClientSize = new Eto.Drawing.Size(385, 107);
                else
                    ClientSize = new Eto.Drawing.Size(385, 81);
            }
        }

        bool isClosing;

        void btnCancel_Click(object sender, EventArgs e)
        {
            if (!btnCancel.Visible)
                return;

            CancellationSource.Cancel();
            // Disabling the button means the user can send only one cancel request.
            btnCancel.Enabled = false;
        }

        void Form_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (isClosing)
                return;

            // Attempting to close the progress form calls btnCancel_Click instead
            if (Cancelable)
                btnCancel_Click(sender, e);

            // User-initiated closes are always refused; the owner must call Close once the work
            // ends.
            e.Cancel = true;
        }
    }
}
