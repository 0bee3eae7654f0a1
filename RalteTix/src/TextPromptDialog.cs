using System;
using System.Threading.Tasks;
using Eto.Forms;
using Eto.Drawing;

using Eto.Serialization.Xaml;

namespace RalteTix
{
    /// <summary>
    /// Reusable text prompt whose result is the entered text, or null on cancel.
    /// </summary>
    class TextPromptDialog : Dialog<string>
    {
        private Button btnConfirm;
        private Button btnCancel;
        private TextBox txtInput;
        private Label label1;
        private Label label3;

        /// <summary>
        /// Gets or sets a delegate function that validates the user input and returns
        /// whether it is accepted. A false result keeps the dialog open.
        /// </summary>
        public Func<TextPromptDialog, string, Task<bool>> ConfirmValue { get; set; }

        public TextPromptDialog()
        {
            XamlReader.Load(this);

            this.Icon = MainForm.ApplicationIcon;

            this.AbortButton = btnCancel;
            this.DefaultButton = btnConfirm;
        }

        /// <summary>
        /// Gets or sets the value inside the user input textbox.
        /// </summary>
        public string Value
        {
            get
            {
                return txtInput.Text;
            }
            set
            {
                txtInput.Text = value;
            }
        }

        /// <summary>
        /// Gets or sets text displayed above the input textbox.
        /// </summary>
        public string InputLabelText
        {
            get
            {
                return label3.Text;
            }
            set
            {
                label3.Text = value;
            }
        }

        /// <summary>
        /// Gets or sets the instructional text.
        /// </summary>
        public string InstructionLabelText
        {
            get
            {
                return label1.Text;
            }
            set
            {
                label1.Text = value;
            }
        }

        /// <summary>
        /// Gets or sets the text displayed on the confirm button.
        /// </summary>
        public string AcceptButtonText
        {
            get
            {
                return btnConfirm.Text;
            }
            set
            {
                btnConfirm.Text = value;
            }
        }

        /// <summary>
        /// Gets or sets wether the txtInput textbox is read-only or user-editable.
        /// </summary>
        public bool ReadOnly
        {
            get
            {
                return txtInput.ReadOnly;
            }
            set
            {
                txtInput.ReadOnly = value;
            }
        }

        /// <summary>
        /// Gets or sets wether the cancel button is visible to the user or hidden.
        /// </summary>
        public bool ShowCancelButton
        {
            get
            {
                return btnCancel.Visible;
            }
            set
            {
                btnCancel.Visible = value;
            }
        }

        /// <summary>
        /// Inputs are disabled while the async validator runs so the value cannot change and
        /// confirm cannot fire twice.
        /// </summary>
        private async void btnConfirm_Click(object sender, EventArgs e)
        {
            btnCancel.Enabled = btnConfirm.Enabled = txtInput.Enabled = false;

            bool success = true;

            // With no validator set, any input is accepted.
            if (ConfirmValue != null)
                success = await ConfirmValue(this, Value);

            // On success the result is set before Close so the caller of ShowModal receives the
            // text.
            if (success == true)
            {
                Result = Value;

                this.Close();
            }
            else
            {
                // A rejected value re-enables the controls and leaves the dialog open for
                // correction.
                btnCancel.Enabled = btnConfirm.Enabled = txtInput.Enabled = true;
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Null lets callers tell a cancel apart from a confirmed empty string.
            Result = null;

            this.Close();
        }
    }
}
