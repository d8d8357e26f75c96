using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Library {
	/// <summary>
	/// The tree's tip window: a borderless form that shows a text near the pointer after a delay
	/// and hides it again, without taking the focus from the form under it.
	/// </summary>
	public class TipPopup : Form {
		//-----
		private const int margin = 3;

		private Timer     t_timer;
		private int       t_ticks;
		private int       t_on;
		private int       t_off;
		private bool      t_always;
		private Form      t_owner;
		private string    t_text;
		private ArrayList t_lines = new ArrayList();
		private ArrayList t_fonts = new ArrayList();

		//-----
		public TipPopup() {
			FormBorderStyle = FormBorderStyle.None;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.Manual;
			TopMost = true;
			BackColor = SystemColors.Info;
			ForeColor = SystemColors.InfoText;
			t_timer = new Timer();
			t_timer.Interval = 50;
			t_timer.Tick += new EventHandler(Timer_Tick);
		}

		protected override bool ShowWithoutActivation {
			get {
				return true;
			}
		}

		//-----
		// operations

		public void DisplayTimer(bool always, Form owner, string text, int x, int y, int on, int off) {
			DisplayOff();
			t_always = always;
			t_owner = owner;
			t_on = on;
			t_off = off;
			t_text = text;
			Location = new Point(x, y);
			t_timer.Start();
		}

		public void DisplayOff() {
			t_timer.Stop();
			t_ticks = 0;
			if (Visible) {
				Hide();
			}
		}

		//-----
		private void Timer_Tick(object sender, EventArgs e) {
			// Shown from tick t_on on, while allowed, and hidden for good after t_off more. The text
			// is laid out only when it shows, not on each of the mouse moves that restart it.
			t_ticks++;
			if (t_ticks >= t_on + t_off) {
				DisplayOff();
			} else if (t_ticks >= t_on) {
				bool b = t_always || Object.ReferenceEquals(Form.ActiveForm, t_owner);
				if (b != Visible) {
					if (b) {
						SetText(t_text);
					}
					Visible = b;
				}
			}
		}

		private void SetText(string text) {
			// What stands between two '~' is a command; the text around them is drawn in the font
			// set last, a row for each line.
			foreach (Font f in t_fonts) {
				if (! Object.ReferenceEquals(f, Font)) {
					f.Dispose();
				}
			}
			t_lines.Clear();
			t_fonts.Clear();
			float scale = 1f;
			Font fn = Font;
			string[] parts = text.Split('~');
			for (int i = 0; i < parts.Length; i++) {
				if (i % 2 == 1) {
					string[] c = parts[i].Split(',');
					if (c[0] == "Scale") {
						scale = Single.Parse(c[1], CultureInfo.InvariantCulture);
					} else if (c[0] == "Font") {
						FontStyle fs = FontStyle.Regular;
						if (Boolean.Parse(c[3])) { fs |= FontStyle.Bold; }
						if (Boolean.Parse(c[4])) { fs |= FontStyle.Italic; }
						if (Boolean.Parse(c[5])) { fs |= FontStyle.Underline; }
						fn = new Font(c[1], Int32.Parse(c[2]) * scale, fs, GraphicsUnit.Pixel);
					}
				} else if (parts[i].Length > 0) {
					foreach (string line in parts[i].Split('\n')) {
						t_lines.Add(line);
						t_fonts.Add(fn);
					}
				}
			}

			// size the window to the rows
			Bitmap dummy = new Bitmap(1, 1);
			Graphics g = Graphics.FromImage(dummy);
			int wi = 0;
			int hi = 0;
			for (int i = 0; i < t_lines.Count; i++) {
				Font f = (Font)t_fonts[i];
				wi = Math.Max(wi, g.MeasureString((string)t_lines[i], f).ToSize().Width);
				hi += f.Height;
			}
			g.Dispose();
			dummy.Dispose();
			ClientSize = new Size(margin + wi + margin, margin + hi + margin);
		}

		protected override void OnPaint(PaintEventArgs e) {
			Brush br = new SolidBrush(ForeColor);
			int y = margin;
			for (int i = 0; i < t_lines.Count; i++) {
				Font f = (Font)t_fonts[i];
				e.Graphics.DrawString((string)t_lines[i], f, br, margin, y);
				y += f.Height;
			}
			br.Dispose();
			e.Graphics.DrawRectangle(SystemPens.InfoText, 0, 0, Width - 1, Height - 1);
		}
	}
}
