/*
 * Shows the QR code for a wallet address, optionally as a payment link with an amount, and copies
 * the encoded text and image to the clipboard. UpdateCode rebuilds the code and image whenever the
 * address, link option, amount or dialog size changes, and again once the dialog is shown.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace RalteTix
{
    public class QRCodeOutputForm : Dialog
    {
        private string _address;
        private string _code;
        ImageView pictureBox;
        CheckBox chkPaymentLink;
        NumericStepper nudAmount;
        DynamicLayout pictureContainer;

        public QRCodeOutputForm()
        {
            Eto.Serialization.Xaml.XamlReader.Load(this);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            UpdateCode();
        }

        public string Address
        {
            get { return _address; }
            set
            {
                _address = value;
                Title = $"QR code for {_address} - Pkt.world Wallet";

                UpdateCode();
            }
        }

        void SetImage(Eto.Drawing.Image image)
        {
            // The old image is disposed only after the view holds the new one, so the view never
            // shows a disposed image.
            var old = pictureBox.Image;
            pictureBox.Image = image;
            old?.Dispose();
        }

        void UpdateCode()
        {
            if (String.IsNullOrEmpty(_address))
            {
                _code = null;
                SetImage(null);
                return;
            }

            // The image size follows the container but never drops below 100 pixels per side; for
            // example, an 80x250 container yields a 100x250 image.
            var barcode = new ZXing.Eto.Forms.BarcodeWriter
            {
                Format = ZXing.BarcodeFormat.QR_CODE,
                Options = new ZXing.Common.EncodingOptions()
                {
                    Width = Math.Max(100, pictureContainer.ClientSize.Width),
                    Height = Math.Max(100, pictureContainer.ClientSize.Height),
                    Margin = 1
                }
            };

            var amount = nudAmount.Value;
            // Invariant culture keeps a period as the decimal separator, so an amount of 1.5 gives
            // "pkt:<address>?amount=1.5"; an amount of 0 leaves out the query.
            _code = chkPaymentLink.Checked == true ? "pkt:" + _address + (amount == 0 ? String.Empty : "?amount=" + amount.ToString(System.Globalization.CultureInfo.InvariantCulture)) : _address;
            SetImage(barcode.Write(_code));
        }

        void chkPaymentLink_CheckedChanged(object sender, EventArgs e)
        {
            nudAmount.Enabled = chkPaymentLink.Checked == true;
            UpdateCode();
        }

        void btnCopy_Click(object sender, EventArgs e)
        {
            if (String.IsNullOrEmpty(_code))
                return;

            Clipboard.Instance.Clear();
            if (_code != null)
                Clipboard.Instance.Text = _code;
            // Both the text and the image are placed on the clipboard, so either can be pasted.
            if (pictureBox.Image != null)
                Clipboard.Instance.Image = pictureBox.Image;
        }

        void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        void DialogSizeChanged(object sender, EventArgs e)
        {
            UpdateCode();
        }

        void nudAmount_ValueChanged(object sender, EventArgs e)
        {
            UpdateCode();
        }
    }
}
