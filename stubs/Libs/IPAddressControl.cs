// Stand-in for the IPAddressControlLib library: IPAddressControl, a Windows Forms control for an IPv4
// address as four fields. Text joins the fields with dots ("..." when all are empty).
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IPAddressControlLib
{
    /// <summary>
    /// Four text boxes of up to three characters each, with dot labels between them, share the
    /// width evenly in OnLayout. Text joins the boxes with dots, and its setter splits on dots into
    /// at most four trimmed parts. A dot moves focus to the next box. So does a third digit typed
    /// with no selection, after the keypress has placed it.
    /// </summary>
    public class IPAddressControl : UserControl
    {
        private readonly TextBox[] fields = new TextBox[4];
        private readonly Label[] dots = new Label[3];

        public IPAddressControl()
        {
            for (int i = 0; i < 4; i++)
            {
                int index = i;
                fields[i] = new TextBox { BorderStyle = BorderStyle.None, MaxLength = 3, TextAlign = HorizontalAlignment.Center };
                fields[i].KeyPress += (s, e) => Field_KeyPress(index, e);
                fields[i].TextChanged += (s, e) => OnTextChanged(EventArgs.Empty);
                if (i < 3) dots[i] = new Label { Text = ".", AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Width = 6 };
            }
            Controls.AddRange(fields.Concat<Control>(dots).ToArray());
        }

        /// <summary>Whether Tab moves between the four fields.</summary>
        [DefaultValue(false)]
        public bool AllowInternalTab
        {
            get => fields[1].TabStop;
            set { foreach (var f in fields.Skip(1)) f.TabStop = value; }
        }

        /// <summary>Whether the height follows the font.</summary>
        [DefaultValue(true)]
        public bool AutoHeight { get; set; } = true;

        [DefaultValue(false)]
        public bool ReadOnly
        {
            get => fields[0].ReadOnly;
            set { foreach (var f in fields) f.ReadOnly = value; }
        }

        [Browsable(true), EditorBrowsable(EditorBrowsableState.Always), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public override string Text
        {
            get => string.Join(".", fields.Select(f => f.Text));
            set
            {
                string[] parts = (value ?? "").Split('.');
                for (int i = 0; i < 4; i++) fields[i].Text = i < parts.Length ? parts[i].Trim() : "";
            }
        }

        public override string ToString() => Text;

        private void Field_KeyPress(int index, KeyPressEventArgs e)
        {
            if (e.KeyChar == '.')
            {
                e.Handled = true;
                if (index < 3 && fields[index].TextLength > 0) fields[index + 1].Focus();
            }
            else if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar))
            {
                e.Handled = true;
            }
            else if (char.IsDigit(e.KeyChar) && index < 3 && fields[index].SelectionLength == 0 && fields[index].TextLength == 2)
            {
                BeginInvoke(new Action(() => fields[index + 1].Focus()));
            }
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            if (AutoHeight) Height = fields[0].PreferredHeight + (Height - ClientSize.Height) + 2;
            int width = (ClientSize.Width - 3 * dots[0].Width) / 4;
            int top = (ClientSize.Height - fields[0].Height) / 2;
            for (int i = 0, x = 0; i < 4; i++)
            {
                fields[i].SetBounds(x, top, width, fields[i].Height);
                x += width;
                if (i < 3)
                {
                    dots[i].SetBounds(x, top, dots[i].Width, fields[i].Height);
                    x += dots[i].Width;
                }
            }
        }
    }
}
