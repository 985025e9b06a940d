using System.Drawing;
using System.Windows.Forms;

namespace Sellalix.Companion
{
    /// <summary>
    /// The companion's flat dark look, drawn with Windows Forms only. There is no brand art, so the
    /// brand is set as text.
    /// </summary>
    internal static class ElretraTheme
    {
        /// <summary>
        /// Background is darkest and Surface one step lighter, so cards and inputs stand out from
        /// the window.
        /// </summary>
        public static readonly Color Background = Color.FromArgb(16, 20, 26);
        public static readonly Color Surface = Color.FromArgb(24, 30, 38);
        public static readonly Color Border = Color.FromArgb(44, 52, 64);
        public static readonly Color Text = Color.FromArgb(230, 234, 240);
        public static readonly Color Muted = Color.FromArgb(138, 148, 163);
        public static readonly Color Accent = Color.FromArgb(59, 130, 246);
        public static readonly Color Error = Color.FromArgb(239, 83, 80);
        public static readonly Color Success = Color.FromArgb(76, 175, 80);

        public static void StyleForm(Form form)
        {
            form.BackColor = Background;
            form.ForeColor = Text;
            // Child controls without their own font take this one; Label and the inputs set
            // theirs.
            form.Font = new Font("Segoe UI", 9f);
        }

        /// <summary>
        /// The brand is 30-point bold text in Accent, so height must fit that size.
        /// </summary>
        public static void AddBrand(Control parent, int x, int y, int width, int height)
            => parent.Controls.Add(Label("ELRETRA", x, y, width, height, 30, true, Accent));

        /// <summary>
        /// Every label is transparent, so it shows the card or window colour behind it.
        /// </summary>
        public static Label Label(string text, int x, int y, int width, int height,
            float size = 9.5f, bool bold = false, Color? foreColor = null) => new()
        {
            Text = text,
            Location = new Point(x, y),
            Size = new Size(width, height),
            Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = foreColor ?? Text,
            BackColor = Color.Transparent
        };

        /// <summary>Cards and input frames share a one-pixel border in the Border colour.</summary>
        public static void Outline(Control control)
            => control.Paint += (_, e) => ControlPaint.DrawBorder(e.Graphics, control.ClientRectangle, Border, ButtonBorderStyle.Solid);
    }

    internal sealed class ElretraShell : Panel
    {
        public ElretraShell() { Dock = DockStyle.Fill; BackColor = ElretraTheme.Background; }
    }

    internal sealed class ElretraCard : Panel
    {
        public ElretraCard() { BackColor = ElretraTheme.Surface; ElretraTheme.Outline(this); }
    }

    /// <summary>Hosts a borderless TextBox inside an outlined frame, so inputs match the cards.</summary>
    internal sealed class ElretraInputFrame : Panel
    {
        public ElretraInputFrame(TextBox box)
        {
            // Frame and box share Surface, so the borderless box blends into the outlined frame.
            BackColor = box.BackColor = ElretraTheme.Surface;
            box.ForeColor = ElretraTheme.Text;
            box.BorderStyle = BorderStyle.None;
            box.Font = new Font("Segoe UI", 11f);
            box.Dock = DockStyle.Fill;
            // The padding keeps the docked box off the drawn border on the left, top and right.
            Padding = new Padding(12, 12, 12, 0);
            Controls.Add(box);
            ElretraTheme.Outline(this);
        }
    }

    internal enum ElretraButtonKind { Plain, Primary }

    internal sealed class ElretraButton : Button
    {
        private ElretraButtonKind _kind;

        public ElretraButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderColor = ElretraTheme.Border;
            Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            // Setting Kind here applies the Plain colours, since only the setter assigns them.
            Kind = ElretraButtonKind.Plain;
        }

        public ElretraButtonKind Kind
        {
            get => _kind;
            set
            {
                _kind = value;
                // Primary is the only kind with a filled Accent background and white text.
                BackColor = value == ElretraButtonKind.Primary ? ElretraTheme.Accent : ElretraTheme.Surface;
                ForeColor = value == ElretraButtonKind.Primary ? Color.White : ElretraTheme.Text;
            }
        }
    }
}
