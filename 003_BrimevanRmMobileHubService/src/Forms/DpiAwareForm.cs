using System.Drawing;
using System.Windows.Forms;

namespace Brimevan.Rm.MobileHub.Service.Forms
{
    /// <summary>
    /// Base of the dialogs: sizes are given at 96 DPI and scaled by the form to the screen's DPI.
    /// </summary>
    public class DpiAwareForm : Form
    {
        public DpiAwareForm()
        {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
        }

        /// <summary>
        /// Minimum size of a dialog button at 96 DPI.
        /// </summary>
        protected Size StandardButtonSize => new Size(90, 28);

        /// <summary>
        /// Adds a standard-size button that runs click to parent.
        /// </summary>
        protected void AddButton(Control parent, string text, Action click)
        {
            var button = new Button { Text = text, AutoSize = true, MinimumSize = StandardButtonSize };
            button.Click += (s, e) => click();
            parent.Controls.Add(button);
        }
    }
}
