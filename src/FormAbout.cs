/*
 * Builds the about dialog in code, placing each control from the bounds of the one above it and
 * sizing the window to fit the last one.
 */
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
                Location = new Point(12, 12),
                Size = Resources.InfoAboutscreen.Size
            };
            // Sits 12 pixels under the picture and is as wide as it, so the layout follows the
            // picture's size.
            var label = new Label
            {
                Text = string.Format("{0} {1}", Application.ProductName, Application.ProductVersion),
                Location = new Point(12, picture.Bottom + 12),
                Size = new Size(picture.Width, 20)
            };
            var button = new Button
            {
                DialogResult = DialogResult.OK,
                Text = "OK",
                Location = new Point(picture.Right - 75, label.Bottom + 12),
                Size = new Size(75, 25)
            };
            // Enter and Esc both press the one button, whose DialogResult closes the dialog with
            // OK.
            Controls.AddRange(new Control[] { picture, label, button });
            AcceptButton = button;
            CancelButton = button;
            // Keeps a 12-pixel margin right of the picture and below the button.
            ClientSize = new Size(picture.Right + 12, button.Bottom + 12);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = Application.ProductName;
        }
    }
}
