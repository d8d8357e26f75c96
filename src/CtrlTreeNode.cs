/*
 * Represents one tree node that holds text, optional hyperlink text, an image, an optional check
 * box, font settings and colors, and lays itself out and paints itself with GDI+. Every setter
 * acts only on a real change. It then calls Measure to recompute the cached sizes, and calls
 * Rebuild when the layout may change or Redraw when only the look changes. NodeArea sizes the
 * node's own row and passes the area below it, one indent to the right, to the base for the
 * children. NodePaint draws the connector lines, expand marker, check box, image, link and text,
 * records the node in the row map m, and then hands the children to the base. Measure must run
 * before NodeArea reads the cached sizes; the setters and SetScale call it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace Library {
	public class CtrlTreeNode : CtrlTreeBase {
		//-----
		private bool is_visible;
		private bool is_enabled;
		/// <summary>
		/// When false, the children are laid out hidden even though this node's own row still
		/// shows.
		/// </summary>
		private bool is_expanded;

		private bool    check_box;
		private bool    is_checked;
		private Bitmap  my_image;
		private string  my_link;
		private string  my_text;
		private string  my_tip;
		/// <summary>
		/// Cached by Measure, already multiplied by node_scale; NodeArea and NodePaint read these
		/// instead of measuring again.
		/// </summary>
		private Size    size_image;
		private Size    size_link;
		private Size    size_text;
		private string  font_name;
		private int     font_size;
		private bool    font_bold;
		private bool    font_italic;
		private bool    font_under;
		private bool    font_strike;
		private Color   color_back;
		private Color   color_text;

		/// <summary>
		/// Caller payload; the only code here that writes it is Reset, which clears it, and the
		/// (text, tag) constructor.
		/// </summary>
		public  object  Tag;

		//-----
		public CtrlTreeNode() {
			Reset();
		}

		public CtrlTreeNode(string text) {
			Reset();
			MyText = text;
		}

		public CtrlTreeNode(string text, object tag) {
			Reset();
			MyText = text;
			Tag    = tag;
		}

		/// <summary>
		/// Copies state and appearance through the property setters, so Measure and Rebuild may run
		/// for each one; Tag is not copied, and no children are copied here.
		/// </summary>
		public CtrlTreeNode(CtrlTreeNode n) {
			Reset();
			IsVisible = n.IsVisible;
			IsEnabled = n.IsEnabled;
			IsExpanded = n.IsExpanded;
			CheckBox = n.CheckBox;
			IsChecked = n.IsChecked;
			Bitmap bm = n.MyImage;
			if (bm != null) {
				// The bitmap is duplicated so each node disposes only its own copy in the MyImage
				// setter or the finalizer.
				MyImage = new Bitmap(bm);
			}
			MyLink = n.MyLink;
			MyText = n.MyText;
			MyTip  = n.MyTip;
			FontName   = n.FontName;
			FontSize   = n.FontSize;
			FontBold   = n.FontBold;
			FontItalic = n.FontItalic;
			FontUnder  = n.FontUnder;
			FontStrike = n.FontStrike;
			ColorOfBack = n.ColorOfBack;
			ColorOfText = n.ColorOfText;
		}

		/// <summary>
		/// The node owns the bitmap assigned through MyImage and releases it when collected.
		/// </summary>
		~CtrlTreeNode() {
			if (my_image != null) {
				my_image.Dispose();
			}
		}

		//-----
		// properties

		public bool IsVisible {
			get {
				return is_visible;
			}

			set {
				if (is_visible != value) {
					is_visible = value;
					Rebuild();
				}
			}
		}

		public bool IsEnabled {
			get {
				return is_enabled;
			}

			set {
				if (is_enabled != value) {
					is_enabled = value;
					Rebuild();
				}
			}
		}

		public bool IsExpanded {
			get {
				return is_expanded;
			}

			set {
				if (is_expanded != value) {
					is_expanded = value;
					// Rebuild runs only when there are children to show or hide, but NewDoor is
					// called on every change.
					if (the_nodes.Count > 0) { // only rebuild if has children
						Rebuild();
					}
					NewDoor(this);
				}
			}
		}

		public bool IsExposed {
			get {
				// my_area is emptied by NodeArea when the node was laid out hidden, so this
				// reflects the most recent layout pass.
				return ! my_area.IsEmpty;
			}
		}

		public bool IsTracked {
			get {
				bool r = false;
				CtrlTree ctree = this.Owner;
				// A node that is not attached to a tree reports false.
				if (ctree != null) {
					r = Object.ReferenceEquals(this, ctree.NodeTracked);
				}
				return r;
			}
		}

		public bool IsSelected {
			get {
				bool r = false;
				CtrlTree ctree = this.Owner;
				if (ctree != null) {
					r = Object.ReferenceEquals(this, ctree.NodeSelected);
				}
				return r;
			}
		}

		public bool CheckBox {
			get {
				return check_box;
			}

			set {
				if (check_box != value) {
					check_box = value;
					Redraw();
				}
			}
		}

		public bool IsChecked {
			get {
				return is_checked;
			}

			set {
				if (is_checked != value) {
					is_checked = value;
					// Redraw is skipped when no box is shown, but NewCheck is called on every
					// change either way.
					if (check_box) {
						Redraw();
					}
					NewCheck(this);
				}
			}
		}

		public Bitmap MyImage {
			get {
				return my_image;
			}

			set {
				// Compares by reference, so assigning the same instance does nothing; otherwise
				// the previous bitmap is disposed, and the caller must not go on using it.
				if (! Object.ReferenceEquals(my_image, value)) {
					int old_w = 0;
					int old_h = 0;
					int new_w = 0;
					int new_h = 0;
					if (my_image != null) {
						old_w = size_image.Width;
						old_h = size_image.Height;
						my_image.Dispose();
					}
					my_image = value;
					Measure();
					if (my_image != null) {
						new_w = size_image.Width;
						new_h = size_image.Height;
					}
					// Compares the scaled sizes: replacing a 16x16 image with another 16x16 only
					// redraws, while going from null (0x0) to 16x16 triggers a rebuild.
					if ((new_w == old_w) && (new_h == old_h)) {
						Redraw();
					} else {
						Rebuild();
					}
				}
			}
		}

		public string MyLink {
			get {
				return my_link;
			}

			set {
				if (my_link != value) {
					my_link = value;
					Measure();
					Rebuild();
				}
			}
		}

		public string MyText {
			get {
				return my_text;
			}

			set {
				if (my_text != value) {
					my_text = value;
					Measure();
					Rebuild();
				}
				// The tip is overwritten on every assignment, even when the text is unchanged, so
				// set MyTip after MyText to keep a custom tip.
				MyTip = value;
			}
		}

		public string MyTip {
			get {
				return my_tip;
			}

			set {
				my_tip = value;
			}
		}

		public Size SizeOfImage {
			get {
				return size_image;
			}
		}

		public Size SizeOfLink {
			get {
				return size_link;
			}
		}

		public Size SizeOfText {
			get {
				return size_text;
			}
		}

		public string FontName {
			get {
				return font_name;
			}

			set {
				if (font_name != value) {
					font_name = value;
					Measure();
					Rebuild();
				}
			}
		}

		public int FontSize {
			get {
				return font_size;
			}

			set {
				int r = value;
				// Clamped to 10..40 before comparing: 8 becomes 10 and 50 becomes 40, so setting 8
				// on a node already at 10 does nothing.
				if (r < 10) {
					r = 10;
				}
				if (r > 40) {
					r = 40;
				}
				if (font_size != r) {
					font_size = r;
					Measure();
					Rebuild();
				}
			}
		}

		public bool FontBold {
			get {
				return font_bold;
			}

			set {
				if (font_bold != value) {
					font_bold = value;
					Measure();
					Rebuild();
				}
			}
		}

		public bool FontItalic {
			get {
				return font_italic;
			}

			set {
				if (font_italic != value) {
					font_italic = value;
					Measure();
					Rebuild();
				}
			}
		}

		public bool FontUnder {
			get {
				return font_under;
			}

			set {
				if (font_under != value) {
					font_under = value;
					Measure();
					Rebuild();
				}
			}
		}

		public bool FontStrike {
			get {
				return font_strike;
			}

			set {
				if (font_strike != value) {
					font_strike = value;
					Measure();
					Rebuild();
				}
			}
		}

		public Color ColorOfBack {
			get {
				return color_back;
			}

			set {
				if (color_back != value) {
					color_back = value;
					Redraw();
				}
			}
		}

		public Color ColorOfText {
			get {
				return color_text;
			}

			set {
				if (color_text != value) {
					color_text = value;
					Redraw();
				}
			}
		}

		//-----
		protected override void SetScale(float s) {
			// The cached sizes include the scale, so they must be recomputed whenever the scale
			// changes.
			base.SetScale(s);
			Measure();
		}

		//-----
		// operations

		public void Expose() {
			// Makes the node visible and recursively expands and exposes each CtrlTreeNode
			// ancestor; the walk stops at the first parent that is not a CtrlTreeNode.
			if (! IsExposed) {
				IsVisible = true;
				if (Parent is CtrlTreeNode) {
					CtrlTreeNode pn = (CtrlTreeNode)Parent;
					pn.IsExpanded = true;
					pn.Expose();
				}
			}
		}

		public void Track() {
			CtrlTree ctree = this.Owner;
			if (ctree != null) {
				ctree.NodeTracked = this;
			}
		}

		public void Select() {
			CtrlTree ctree = this.Owner;
			if (ctree != null) {
				ctree.NodeSelected = this;
			}
		}

		public void View() {
			CtrlTree ctree = this.Owner;
			if (ctree != null) {
				ctree.BringIntoView(this);
			}
		}

		public void ViewAll() {
			CtrlTree ctree = this.Owner;
			if (ctree != null) {
				ctree.BringIntoViewAll(this);
			}
		}

		public void ViewY() {
			CtrlTree ctree = this.Owner;
			if (ctree != null) {
				ctree.BringIntoViewY(this);
			}
		}

		public void Click(int x, int y, MouseButtons b) {
			CtrlTree ctree = this.Owner;
			if (ctree != null) {
				ctree.ClickNode(this, x, y, b);
			}
		}

		/// <summary>
		/// Restores the same font and colors as Reset; all fields are assigned together, so there
		/// is one Measure and one Rebuild instead of one per property.
		/// </summary>
		public void Defaults() {
			string   f0 = "Microsoft Sans Serif";
			int      s0 = 12;
			bool     b0 = false;
			bool     i0 = false;
			bool     u0 = false;
			bool     k0 = false;
			Color    c0 = Color.FromKnownColor(KnownColor.Window);
			Color    c1 = Color.FromKnownColor(KnownColor.WindowText);
			if (   (font_name != f0) || (font_size != s0)
				|| (font_bold != b0) || (font_italic != i0) || (font_under != u0) || (font_strike != k0)
				|| (color_back != c0) || (color_text != c1) ) {
				font_name = f0;
				font_size = s0;
				font_bold = b0;
				font_italic = i0;
				font_under = u0;
				font_strike = k0;
				color_back = c0;
				color_text = c1;
				Measure();
				Rebuild();
			}
		}

		//-----
		private void Reset() {
			is_visible = true;
			is_enabled = true;
			is_expanded = true;
			check_box = false;
			is_checked = false;
			my_image = null;
			my_link = String.Empty;
			my_text = String.Empty;
			my_tip  = String.Empty;
			size_image = Size.Empty;
			size_link = Size.Empty;
			size_text = Size.Empty;
			font_name   = "Microsoft Sans Serif";
			font_size   = 12;
			font_bold   = false;
			font_italic = false;
			font_under  = false;
			font_strike = false;
			color_back  = Color.FromKnownColor(KnownColor.Window);
			color_text  = Color.FromKnownColor(KnownColor.WindowText);
			Tag = null;
		}

		protected void Measure() {
			// The scaled size is truncated: a size of 12 at scale 1.5 gives 18, and the row height
			// is 18*120/100 = 21.
			int fsz = (int)(font_size * node_scale);
			int wi = 0;
			int hi = fsz;
			hi = hi * 120 / 100;
			// otherwise descenders of g, j, p, q and y are trimmed

			// measure the area of the hyper link text
			wi = 0;
			// The link is always measured with an underlined regular font, matching how NodePaint
			// draws it.
			if (my_link.Length > 0) {
				Bitmap dummy = new Bitmap(1, 1);
				Graphics g = Graphics.FromImage(dummy);
				FontStyle fs = FontStyle.Regular;
				fs |= FontStyle.Underline;
				Font fn = new Font(font_name, fsz, fs, GraphicsUnit.Pixel);
				string txt = my_link;
				// MeasureString leaves out trailing spaces by default, so the final space is
				// replaced with a period to keep its width.
				if (txt[txt.Length - 1] == ' ') {
					txt = txt.Substring(0, txt.Length - 1) + '.';
				}
				wi = g.MeasureString(txt, fn).ToSize().Width;
				g.Dispose();
				fn.Dispose();
				dummy.Dispose();
			}
			// The height is set even when there is no link, so every row is at least hi tall.
			size_link = new Size(wi, hi);

			// measure the area of the node text
			wi = 0;
			if (my_text.Length > 0) {
				Bitmap dummy = new Bitmap(1, 1);
				Graphics g = Graphics.FromImage(dummy);
				FontStyle fs = FontStyle.Regular;
				if (font_bold)   { fs |= FontStyle.Bold; }
				if (font_italic) { fs |= FontStyle.Italic; }
				if (font_under)  { fs |= FontStyle.Underline; }
				if (font_strike) { fs |= FontStyle.Strikeout; }
				Font fn = new Font(font_name, fsz, fs, GraphicsUnit.Pixel);
				string txt = my_text;
				if (txt[txt.Length - 1] == ' ') {
					txt = txt.Substring(0, txt.Length - 1) + '.';
				}
				wi = g.MeasureString(txt, fn).ToSize().Width;
				g.Dispose();
				fn.Dispose();
				dummy.Dispose();
			}
			size_text = new Size(wi, hi);

			// save image size
			if (my_image != null) {
				// Image dimensions are scaled and truncated; with no image the size is empty, so
				// the old/new comparison in MyImage sees 0x0.
				size_image = new Size((int)(my_image.Width * node_scale), (int)(my_image.Height * node_scale));
			}
			else {
				size_image = Size.Empty;
			}
		}

		/// <summary>
		/// White fill at full opacity, then a 2-pixel gray shadow on the bottom and right edges and
		/// a black outline, both faded by alpha.
		/// </summary>
		protected void DrawBox(Graphics g, Rectangle r, float alpha) {
			Brush fill = new SolidBrush(Color.FromArgb(255, 255, 255));
			g.FillRectangle(fill, r);
			fill.Dispose();
			Pen border = new Pen(Color.FromArgb((int)(255f * alpha), 180, 180, 180), 2);
			g.DrawLine(border, r.Left + 1, r.Bottom - 1, r.Right - 1, r.Bottom - 1);
			g.DrawLine(border, r.Right - 1, r.Top + 1, r.Right - 1, r.Bottom - 1);
			border.Dispose();
			Pen line = new Pen(Color.FromArgb((int)(255f * alpha), 0, 0, 0));
			g.DrawRectangle(line, r);
			line.Dispose();
		}

		/// <summary>
		/// White-filled polygon with a gray outline, used for the collapsed arrow.
		/// </summary>
		protected void DrawPoly(Graphics g, Point[] p, float alpha) {
			Brush fill = new SolidBrush(Color.FromArgb(255, 255, 255));
			g.FillPolygon(fill, p);
			fill.Dispose();
			Pen line = new Pen(Color.FromArgb((int)(255f * alpha), 128, 128, 128));
			g.DrawPolygon(line, p);
			line.Dispose();
		}

		/// <summary>
		/// Solid black polygon, used for the expanded arrow.
		/// </summary>
		protected void FillPoly(Graphics g, Point[] p, float alpha) {
			Brush fill = new SolidBrush(Color.FromArgb((int)(255f * alpha), 0, 0, 0));
			g.FillPolygon(fill, p);
			fill.Dispose();
		}

		//-----
		protected override Size NodeArea(Point my_pos, bool hide) {
			// Returns the size of this row plus all visible children; stores the row alone in
			// my_area and the row plus children in my_area_all.
			Size my_size = Size.Empty;

			if (! is_visible) {
				hide = true;
			}

			int wi;
			int hi;
			int ex;

			// A hidden node contributes no size of its own, and its children inherit hide.
			if (hide) {
				my_area = Rectangle.Empty;
			} else {
				// expose own
				wi = 0;
				hi = 0;
				// Width is indent, then check box (1 + size_check + 1), then an image slot of
				// max(tab, image + 2), then link, then text; e.g. an image 18 wide with a tab of
				// 20 gets a slot of 20.
				wi += size_indent;
				if (check_box) {
					wi += 1 + size_check + 1;
					hi = Math.Max(hi, 1 + size_check + 1);
				}
				ex = (int)(size_tab * node_scale);
				if (my_image != null) {
					wi += Math.Max(ex, 1 + size_image.Width + 1);
					hi = Math.Max(hi, 1 + size_image.Height + 1);
				} else {
					wi += ex;
				}
				wi += size_link.Width;
				hi = Math.Max(hi, size_link.Height);
				wi += size_text.Width;
				hi = Math.Max(hi, size_text.Height);
				my_size = new Size(wi, hi);
				// measure own
				my_area = new Rectangle(my_pos, my_size);
			}

			// Collapsing hides only the children, after this node's own area has been set.
			if (! is_expanded) {
				hide = true;
			}

			// analyze children
			Point pos_sub = my_pos;
			// Children start one indent to the right, directly under this row; when the row is
			// hidden its height is 0, so they start at the same y.
			pos_sub.Offset(size_indent, my_size.Height);
			Size sub_area = base.NodeArea(pos_sub, hide);

			// compose all
			if (! sub_area.IsEmpty) {
				// Width covers the wider of the row and the indented children; heights add up.
				my_size.Width = Math.Max(my_size.Width, size_indent + sub_area.Width);
				my_size.Height += sub_area.Height;
				my_area_all = new Rectangle(my_pos, my_size);
			} else {
				// Without visible children, the full area equals the row area, which is empty when
				// the row is hidden.
				my_area_all = my_area;
			}
			return my_size;
		}

		protected override void NodePaint(Graphics g, Rectangle my_view, int draw_style, bool show_lines, Pen p_lines, Color color_base, System.Collections.ArrayList the_fonts,  object[] m, CtrlTreeNode n_tracked, CtrlTreeNode n_selected) {
			// only paint if visible in view
			if (my_area.Bottom > my_view.Top) {
				// check enabled state
				float alpha = 1f;
				if (! is_enabled) {
					// Disabled nodes paint the lines of text, link and image at half opacity.
					alpha = 0.5f;
				}
				// check state
				bool is_tracked = Object.ReferenceEquals(this, n_tracked);
				bool is_selected = Object.ReferenceEquals(this, n_selected);
				// use relative coordinates
				int rx = my_area.Left - my_view.Left;
				int ry = my_area.Top - my_view.Top;
				int exx = my_area.Size.Width;
				int exy = my_area.Size.Height;
				// draw line start: big cross
				if (show_lines) {
					// Horizontal connector from the door's center to the start of the content.
					int mxa = rx + 2 + size_door / 2;
					int mya = ry + exy / 2 + 1;
					int mxb = rx + size_indent - 2;
					int myb = mya;
					g.DrawLine(p_lines, mxa, mya, mxb, myb);
					if (the_parent != null) {
						// Vertical stub upward, except for the first child of the root; downward
						// stub unless this is the last sibling.
						if (! IsFirst || ! (the_parent is CtrlTreeRoot)) {
							mxb = mxa;
							myb = ry;
							g.DrawLine(p_lines, mxa, mya, mxb, myb);
						}
						if (! IsLast) {
							mxb = mxa;
							myb = ry + exy;
							g.DrawLine(p_lines, mxa, mya, mxb, myb);
						}
						// Walks up through the ancestors, moving one indent left each time, and
						// draws a pass-through vertical line for each ancestor that has later
						// siblings.
						CtrlTreeBase te = the_parent;
						while (te.Parent != null) { // ends with r-node
							mxa -= size_indent;
							if (! te.IsLast) {
								g.DrawLine(p_lines, mxa, ry, mxa, ry + exy);
							}
							te = te.Parent;
						}
					}
				}

				// draw door
				if (the_nodes.Count > 0) {
					// An expand marker is drawn only for nodes with children, centered vertically
					// in the row.
					int dx = rx + 2; // door start
					int dy = ry + exy / 2 + 1 - size_door / 2;
					switch (draw_style) {
					case 2: // V-shape
						int dc = dx + size_door / 2;
						int dm = dy + size_door / 2;
						int dj = dx + size_door;
						int dk = dy + size_door;
						// A quarter of the door size is used as the pen width of the chevron.
						int dt = size_door / 4;
						Point[] rr = new Point[3];
						if (! is_expanded) {
							Pen pa = new Pen(Color.FromArgb(192, 192, 192), dt);
							pa.LineJoin = LineJoin.Miter;
							rr[0].X = dx + dt;   rr[0].Y = dy;
							rr[1].X = dc + dt;   rr[1].Y = dm;
							rr[2].X = dx + dt;   rr[2].Y = dk;
							g.DrawLines(pa, rr);
							pa.Dispose();
						} else {
							Pen pa = new Pen(Color.FromArgb(96, 96, 96), dt);
							pa.LineJoin = LineJoin.Miter;
							rr[0].X = dx;        rr[0].Y = dy + dt;
							rr[1].X = dc;        rr[1].Y = dm + dt;
							rr[2].X = dj;        rr[2].Y = dy + dt;
							g.DrawLines(pa, rr);
							pa.Dispose();
						}
						break;
					case 1: // Arrow
						Point[] dp = new Point[3];
						if (! is_expanded) {
							// Collapsed arrow: a right-pointing triangle half + 1 wide and full
							// door height; with a door of 9 it is 5 by 9, centered in the door.
							int da = size_door / 2 + 1;
							int db = size_door;
							int mx = dx + (size_door - da) / 2;
							int my = dy + (size_door - db) / 2;
							dp[0].X = mx;      dp[0].Y = my + db;
							dp[1].X = mx;      dp[1].Y = my;
							dp[2].X = mx + da; dp[2].Y = my + db / 2;
							DrawPoly(g, dp, 1f);
						} else {
							// Expanded arrow: a right triangle with legs round(sqrt(s*s/2)) + 1
							// using integer division; with s = 9, 81/2 = 40, sqrt is about 6.32,
							// which rounds to 6, plus 1 gives 7.
							int da = (int)Math.Round(Math.Sqrt(size_door * size_door / 2), 0) + 1;
							int db = da;
							int mx = dx + (size_door - da) / 2;
							int my = dy + (size_door - db) / 2;
							dp[0].X = mx;      dp[0].Y = my + db;
							dp[1].X = mx + da; dp[1].Y = my;
							dp[2].X = mx + da; dp[2].Y = my + db;
							FillPoly(g, dp, 1f);
						}
						break;
					default: // Box
						// The minus stroke is always drawn; the vertical stroke is added only when
						// collapsed, turning it into a plus.
						DrawBox(g, new Rectangle(dx, dy, size_door, size_door), 1f);
						g.DrawLine(Pens.Black, dx + 2, dy + size_door / 2, dx + size_door - 2, dy + size_door / 2);
						if (! is_expanded) {
							g.DrawLine(Pens.Black, dx + size_door / 2, dy + 2, dx + size_door / 2, dy + size_door - 2);
						}
						break;
					}
				}

				// draw check box
				if (check_box) {
					int cx = rx + size_indent + 1; // check start
					int cy = ry + exy / 2 + 1 - size_check / 2;
					CheckBoxState cs;
					// Maps enabled and checked onto the four CheckBoxRenderer states, so a
					// disabled node shows a grayed box.
					if (is_enabled) {
						if (is_checked) {
							cs = CheckBoxState.CheckedNormal;
						} else {
							cs = CheckBoxState.UncheckedNormal;
						}
					} else {
						if (is_checked) {
							cs = CheckBoxState.CheckedDisabled;
						} else {
							cs = CheckBoxState.UncheckedDisabled;
						}
					}
					Point dp = Point.Empty;
					dp.X = cx;        
					// Centers the system glyph vertically within the size_check slot.
					dp.Y = cy + (size_check - CheckBoxRenderer.GetGlyphSize(g, cs).Height) / 2;
					CheckBoxRenderer.DrawCheckBox(g, dp, cs);
				}

				// draw image
				if (my_image != null) {
					// The image sits just left of the link and text, with a 1-pixel gap, since
					// those are right-aligned in the row.
					int ix = rx + exx - size_text.Width - size_link.Width - 1 - size_image.Width;
					int iy = ry + exy / 2 + 1 - size_image.Height / 2;
					ColorMatrix cm = new ColorMatrix();
					cm.Matrix00 = 1f;
					cm.Matrix11 = 1f;
					cm.Matrix22 = 1f;
					// Only the alpha channel is scaled, which fades the image for disabled nodes
					// without changing its colors.
					cm.Matrix33 = alpha; // just this!
					cm.Matrix44 = 1f;
					ImageAttributes ia = new ImageAttributes();
					ia.SetColorMatrix(cm, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
					g.DrawImage(my_image, new Rectangle(ix, iy, size_image.Width, size_image.Height), 0, 0, my_image.Width, my_image.Height, GraphicsUnit.Pixel, ia);
					ia.Dispose();
				}

				// draw link
				if (my_link.Length > 0) {
					int tx = rx + exx - size_text.Width - size_link.Width; // link start
					int ty = ry + exy / 2 + 1 - size_link.Height / 2;
					Color lc = Color.FromKnownColor(KnownColor.Blue);

					// adapt font
					int fsz = (int)(font_size * node_scale);
					FontStyle fs = FontStyle.Regular;
					fs |= FontStyle.Underline;
					Font fn = null;
					// the_fonts is a cache shared across paint calls, matched by case-insensitive
					// name, size and style; fonts created here are added to it and are not
					// disposed here.
					foreach (Font f in the_fonts) {
						if (   String.Compare(f.Name, font_name, true) == 0
							&& f.Size == fsz && f.Style == fs) {
							fn = f;
							break;
						}
					}
					if (fn == null) {
						fn = new Font(font_name, fsz, fs, GraphicsUnit.Pixel);
						the_fonts.Add(fn);
					}

					// draw text
					Brush br = new SolidBrush(Color.FromArgb((int)(lc.A * alpha), lc));
					g.DrawString(my_link, fn, br, tx, ty);
					br.Dispose();
				}

				// draw text
				if (my_text.Length > 0) {
					int tx = rx + exx - size_text.Width; // text start
					int ty = ry + exy / 2 + 1 - size_text.Height / 2;
					Color bc = color_back;
					Color tc = color_text;
					// Selection takes priority over tracking; a tracked node only changes its text
					// color and gains an underline.
					if (is_selected) {
						bc = Color.FromKnownColor(KnownColor.Highlight);
						tc = Color.FromKnownColor(KnownColor.HighlightText);
					} else if (is_tracked) {
						tc = Color.FromKnownColor(KnownColor.HotTrack); 
					}

					// draw back
					if (bc != color_base) {
						Brush bb = new SolidBrush(bc);
						g.FillRectangle(bb, tx, ty, size_text.Width, size_text.Height);
						bb.Dispose();
					}

					// adapt font
					int fsz = (int)(font_size * node_scale);
					FontStyle fs = FontStyle.Regular;
					if (font_bold)   { fs |= FontStyle.Bold; }
					if (font_italic) { fs |= FontStyle.Italic; }
					// A tracked node is underlined even when FontUnder is off, so it looks up a
					// different cached font.
					if (font_under || is_tracked)  { fs |= FontStyle.Underline; }
					if (font_strike) { fs |= FontStyle.Strikeout; }
					Font fn = null;
					foreach (Font f in the_fonts) {
						if (   String.Compare(f.Name, font_name, true) == 0
							&& f.Size == fsz && f.Style == fs) {
							fn = f;
							break;
						}
					}
					if (fn == null) {
						fn = new Font(font_name, fsz, fs, GraphicsUnit.Pixel);
						the_fonts.Add(fn);
					}

					// draw text
					Brush br = new SolidBrush(Color.FromArgb((int)(tc.A * alpha), tc));
					g.DrawString(my_text, fn, br, tx, ty);
					br.Dispose();
				}

				// sample tips
				for (int yy = 0; yy < exy; yy++) {
					int yd = ry + yy;
					if (yd >= 0 && yd <= m.Length - 1) {
						m[yd] = this;
					}
				}
			}

			// analyse children
			base.NodePaint(g, my_view, draw_style, show_lines, p_lines, color_base, the_fonts, m, n_tracked, n_selected);
		}
	}
}
