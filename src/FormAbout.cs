using System.Drawing;
using System.Windows.Forms;
using LormeRex.Properties;

namespace LormeRex
{
    /// <summary>
    /// The about screen: the InfoAboutscreen picture, the product's name and version, and a button
    /// that closes it.
    /// </summary>
    internal sealed class FormAbout : Form
    {
        public FormAbout()
        {
            var picture = new PictureBox
            {
                Image = Resources.InfoAboutscreen,
                SizeMode = PictureBoxSizeMode.AutoSize,
                Location = new Point(12, 12)
            };
            var label = new Label
            {
                AutoSize = true,
                Text = string.Format("{0} {1}", Application.ProductName, Application.ProductVersion),
                Location = new Point(12, picture.Bottom + 12)
            };
            var button = new Button
            {
                DialogResult = DialogResult.OK,
                Text = "OK",
                Location = new Point(12, label.Bottom + 12)
            };
            Controls.AddRange(new Control[] { picture, label, button });
            AcceptButton = button;
            CancelButton = button;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(0, 0, 12, 12);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = Application.ProductName;
        }
    }
}
