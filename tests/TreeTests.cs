/*
 * Runs xUnit checks on a real CtrlTree placed on a shown form. Mouse input goes straight into the
 * control's protected handlers, and every tree event is written to a log in the order it arrives.
 * Each test builds a fresh fixture: alpha with the child alpha one, then beta. The tests check the
 * results by reading node areas, hit tests, the log, scroll bar values and pixels drawn by
 * DrawToBitmap. The tests run one at a time because they share the pointer and the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Library;
using Xunit;

// All tests share one Windows Forms UI and the one pointer.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TreeTests : IDisposable {
	// A CtrlTree that takes mouse input as its form would hand it in.
	class TestTree : CtrlTree {
		/// <summary>
		/// Points are in client coordinates and count as one click, so a second Down at the same
		/// spot is a new click, not a double click.
		/// </summary>
		public void Down(Point p, MouseButtons b) { OnMouseDown(new MouseEventArgs(b, 1, p.X, p.Y, 0)); }
		public void Hover(Point p) { OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 0)); }
		public void Out() { OnMouseLeave(EventArgs.Empty); }
		/// <summary>
		/// A delta of -120 is one wheel notch toward the end of the list.
		/// </summary>
		public void Wheel(int delta) { OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, 0, 0, delta)); }
		/// <summary>
		/// No position is passed, so a test must move the real pointer over the target node before
		/// calling this.
		/// </summary>
		public void Double() { OnDoubleClick(EventArgs.Empty); }
	}

	Form form;
	TestTree t;
	CtrlTreeNode a, a1, b;
	List<string> log = new List<string>();

	public TreeTests() {
		// The pointer is parked in the screen corner, away from the form at 100,100, so it cannot
		// send stray moves.
		Cursor.Position = Point.Empty;
		form = new Form();
		form.StartPosition = FormStartPosition.Manual;
		form.Location = new Point(100, 100);
		form.ClientSize = new Size(300, 200);
		t = new TestTree();
		t.Dock = DockStyle.Fill;
		form.Controls.Add(t);
		a = Add(t.Root, "alpha");
		a1 = Add(a, "alpha one");
		b = Add(t.Root, "beta");
		form.Show();
		// One DoEvents pass lets the shown form settle before any test measures it.
		Pump(0);
		// The handlers are hooked after setup, so building the fixture logs nothing. A hyphen
		// stands for a null node.
		t.TreeNodeTrack += n => log.Add("Track " + (n == null ? "-" : n.MyText));
		t.TreeNodeSelect += n => log.Add("Select " + (n == null ? "-" : n.MyText));
		t.TreeNodeClick += (n, r, p, m) => log.Add("Click " + n.MyText + " " + r + " " + p + " " + m);
		t.TreeNodeDoor += n => log.Add("Door " + n.MyText);
		t.TreeNodeCheck += n => log.Add("Check " + n.MyText);
		t.TreeNodeLink += n => log.Add("Link " + n.MyText);
		t.TreeScrolled += () => log.Add("Scrolled");
		t.TreeDoubleClick += n => log.Add("Double " + n.MyText);
		t.TreeRepeatClick += n => log.Add("Repeat " + n.MyText);
	}

	public void Dispose() {
		form.Dispose();
	}

	static CtrlTreeNode Add(CtrlTreeBase parent, string text) {
		CtrlTreeNode n = new CtrlTreeNode(text);
		parent.NodeAdd(n);
		return n;
	}

	static Point Text(CtrlTreeNode n) {
		// The text sits flush right in Area, so for an area ending at X 96 with text 40 wide the
		// point is at 76, in the middle of the row.
		return new Point(n.Area.Right - n.SizeOfText.Width / 2, n.Area.Y + n.Area.Height / 2);
	}

	static void Pump(int ms) {
		// The loop runs at least once even for 0 ms and pumps in 10 ms steps.
		Stopwatch sw = Stopwatch.StartNew();
		do {
			Application.DoEvents();
			Thread.Sleep(10);
		} while (sw.ElapsedMilliseconds < ms);
	}

	static TipPopup Tip() {
		// 800 ms of pumping gives the tip timer time to show the tip. The result is the visible
		// tip, or null if none shows.
		Pump(800);
		return Application.OpenForms.OfType<TipPopup>().FirstOrDefault(f => f.Visible);
	}

	VScrollBar Bar() {
		// Single fails unless the control has exactly one vertical bar.
		return t.Controls.OfType<VScrollBar>().Single();
	}

	// Pixels in r, in the control's own picture, that fit the test.
	int Ink(Rectangle r, Func<Color, bool> test) {
		// The control is drawn whole, and r must lie inside it or GetPixel throws.
		Bitmap bm = new Bitmap(t.Width, t.Height);
		t.DrawToBitmap(bm, new Rectangle(0, 0, t.Width, t.Height));
		int k = 0;
		for (int x = r.Left; x < r.Right; x++) {
			for (int y = r.Top; y < r.Bottom; y++) {
				if (test(bm.GetPixel(x, y))) {
					k++;
				}
			}
		}
		bm.Dispose();
		return k;
	}

	static bool Dark(Color c) {
		return c.GetBrightness() < 0.3f;
	}

	[Fact]
	public void ShowsNodesOneRowEachAnIndentDeeperAndPaintsThem() {
		CtrlTreeNode a11 = Add(a1, "alpha one one");
		b.ColorOfText = Color.Red;
		// Rows indent 16 pixels per level, while beta goes back to the left edge.
		Assert.Equal(new[] { 0, 16, 32, 0 }, new[] { a.Area.X, a1.Area.X, a11.Area.X, b.Area.X });
		// Each row starts exactly where the one above ends, with no gap.
		Assert.Equal(new[] { a.Area.Bottom, a1.Area.Bottom, a11.Area.Bottom }, new[] { a1.Area.Y, a11.Area.Y, b.Area.Y });
		Assert.Equal(a11.Area.Bottom, a.AreaAll.Bottom);

		Rectangle text = new Rectangle(a11.Area.Right - a11.SizeOfText.Width, a11.Area.Y, a11.SizeOfText.Width, a11.Area.Height);
		Assert.True(Ink(text, Dark) > 20);
		Assert.Equal(0, Ink(new Rectangle(a11.Area.Right + 1, a11.Area.Y, 20, a11.Area.Height), Dark));
		Assert.True(Ink(b.Area, c => c.R > 200 && c.G < 60 && c.B < 60) > 20);
		int x = text.X + 5;
		int y = text.Y + 5;
		// HitTest takes the point by reference. A later test shows that y comes back in tree
		// coordinates.
		Assert.Same(a11, t.HitTest(ref x, ref y));

		Assert.False(Bar().Visible);
		for (int i = 0; i < 20; i++) {
			Add(t.Root, "node " + i);
		}
		Assert.True(Bar().Visible);
		Assert.Equal(t.Root.AreaAll.Height - 1, Bar().Maximum);
	}

	[Fact]
	public void DoorClickAndIsExpandedShowOrHideTheChildren() {
		int y = b.Area.Y;
		// X 6 lies inside the 16-pixel indent column, where the door is.
		t.Down(new Point(a.Area.X + 6, a.Area.Y + 8), MouseButtons.Left);
		Assert.False(a.IsExpanded);
		Assert.False(a1.IsExposed);
		Assert.Equal(a.Area.Bottom, b.Area.Y);
		a.IsExpanded = true;
		Assert.True(a1.IsExposed);
		Assert.Equal(y, b.Area.Y);
		// The door sits in the indent column, so the click neither tracked nor selected.
		Assert.Equal(new[] { "Door alpha", "Door alpha" }, log);
	}

	[Fact]
	public void ClickSelectsThenRepeatsAndDoubleClickNamesTheNodeUnderThePointer() {
		Point p = Text(b);
		// The click event carries the node's area and the pointer's offset inside it.
		Point off = new Point(p.X - b.Area.X, p.Y - b.Area.Y);
		t.Down(p, MouseButtons.Left);
		// A second click on the selected node logs Click and then Repeat, with no new Track or
		// Select.
		t.Down(p, MouseButtons.Left);
		t.Down(Text(a), MouseButtons.Right);
		t.Down(Text(a), MouseButtons.Right);
		// Double reads the real pointer, so the pointer is moved over alpha one in screen
		// coordinates and then parked again.
		Cursor.Position = t.PointToScreen(Text(a1));
		t.Double();
		Cursor.Position = Point.Empty;
		Point offa = new Point(Text(a).X - a.Area.X, Text(a).Y - a.Area.Y);
		Assert.Equal(new[] {
			"Track beta", "Select beta", "Click beta " + b.Area + " " + off + " Left",
			"Click beta " + b.Area + " " + off + " Left", "Repeat beta",
			"Track alpha", "Select alpha", "Click alpha " + a.Area + " " + offa + " Right",
			"Click alpha " + a.Area + " " + offa + " Right",
			"Double alpha one" }, log);
	}

	[Fact]
	public void DisabledNodesAndTheIndentColumnNeitherTrackNorSelect() {
		t.Hover(Text(a));
		// X 12 is still inside the indent column, so this click selects nothing.
		t.Down(new Point(a.Area.X + 12, a.Area.Y + 1), MouseButtons.Left);
		b.IsEnabled = false;
		t.Hover(Text(b));
		t.Down(Text(b), MouseButtons.Left);
		Assert.Null(t.NodeSelected);
		// Hovering the disabled beta drops the tracking of alpha, which logs a null track.
		Assert.Equal(new[] { "Track alpha", "Track -" }, log);
	}

	[Fact]
	public void CheckBoxClickTogglesIsCheckedWithoutARepeatClick() {
		b.CheckBox = true;
		// X 23 is past the 16-pixel indent, near the middle of the 13-pixel check box.
		Point p = new Point(b.Area.X + 23, b.Area.Y + b.Area.Height / 2);
		t.Down(p, MouseButtons.Left);
		Assert.True(b.IsChecked);
		t.Down(p, MouseButtons.Left);
		Assert.False(b.IsChecked);
		Assert.Equal(2, log.Count(s => s == "Check beta"));
		Assert.DoesNotContain("Repeat beta", log);
	}

	[Fact]
	public void LinkClickRaisesTreeNodeLinkAndTheTextDoesNot() {
		b.MyLink = "see ";
		// The link sits just left of the text, so this point is half a link width left of it.
		t.Down(new Point(b.Area.Right - b.SizeOfText.Width - b.SizeOfLink.Width / 2, b.Area.Y + 7), MouseButtons.Left);
		t.Down(Text(b), MouseButtons.Left);
		Assert.Equal(new[] { "Link beta" }, log.Where(s => s.StartsWith("Link")));
	}

	[Fact]
	public void HoverTracksInTheHotColourAndShowsTheTipScaledWithTheFont() {
		// The hot colour is recognised as a pixel whose blue is well above its red.
		Func<Color, bool> blue = c => c.B > c.R + 40;
		Assert.Equal(0, Ink(b.Area, blue));
		t.HotTracking = true;
		t.TipActive = true;
		b.MyTip = "tip of beta";
		t.Hover(Text(b));
		Assert.Same(b, t.NodeTracked);
		Assert.True(Ink(b.Area, blue) > 20);
		TipPopup tip = Tip();
		Assert.NotNull(tip);
		int h = tip.Height;

		t.Font = new Font(t.Font.FontFamily, t.Font.Size * 2);
		t.Hover(Text(b));
		tip = Tip();
		Assert.NotNull(tip);
		// With the font doubled, the tip must come out more than one and a half times as tall.
		Assert.True(tip.Height > h * 3 / 2);

		t.Out();
		Assert.Null(t.NodeTracked);
		Assert.Null(Tip());
		// An empty tip text shows no tip window at all.
		a.MyTip = "";
		t.Hover(Text(a));
		Assert.Null(Tip());
		Assert.Equal(new[] { "Track beta", "Track -", "Track alpha" }, log.Where(s => s.StartsWith("Track")));
	}

	[Fact]
	public void WheelAndBarsScrollTheViewAndResizeLaysTheBarsOut() {
		for (int i = 0; i < 30; i++) {
			Add(t.Root, "node " + i);
		}
		VScrollBar v = Bar();
		t.Focus();
		log.Clear();
		t.Wheel(-120);
		Assert.True(v.Value > 0);
		int x = 20;
		int y = 0;
		// Scrolled one notch, a hit at top Y 0 gives back y equal to the bar's Value, which puts
		// it in tree coordinates.
		CtrlTreeNode n = t.HitTest(ref x, ref y);
		Assert.Equal(v.Value, y);
		Assert.True(n.Area.Contains(x, y));
		// A very large wheel turn stops at the content height minus the view height.
		t.Wheel(-120 * 100);
		Assert.Equal(t.Root.AreaAll.Height - v.Height, v.Value);
		v.Value = 0;
		// Three scrolls are logged: two from the wheel and one from setting Value directly.
		Assert.Equal(3, log.Count(s => s == "Scrolled"));

		form.ClientSize = new Size(200, 120);
		// At this size a horizontal bar takes its height from the view, and a page of scrolling is
		// one view.
		Assert.Equal(t.ClientSize.Height - SystemInformation.HorizontalScrollBarHeight, v.Height);
		Assert.Equal(v.Height, v.LargeChange);
		Assert.Equal(4, log.Count(s => s == "Scrolled"));

		// A control smaller than a bar still paints.
		form.ClientSize = new Size(10, 10);
		// Even a 10 by 10 control draws every pixel with no transparency.
		Assert.Equal(0, Ink(new Rectangle(0, 0, t.Width, t.Height), c => c.A == 0));
	}

	[Fact]
	public void GoingToANodeExposesAndScrollsOnlyForEnabledNodesOfThisTree() {
		CtrlTree other = new CtrlTree();
		CtrlTreeNode o = Add(other.Root, "other");
		// Throws demands the exact Exception type, and a node from another tree is refused each
		// time.
		Assert.Throws<Exception>(() => t.NodeSelected = o);
		Assert.Throws<Exception>(() => t.NodeTracked = o);
		Assert.Throws<Exception>(() => t.ClickNode(o, 0, 0, MouseButtons.Left));
		Assert.Throws<Exception>(() => t.BringIntoView(o));
		b.IsEnabled = false;
		Assert.Throws<Exception>(() => b.Select());
		Assert.Throws<Exception>(() => b.Track());
		b.IsEnabled = true;

		a.IsExpanded = false;
		a1.Select();
		a1.Track();
		Assert.True(a1.IsExposed);
		a.Click(5, 3, MouseButtons.Right);
		Assert.Same(a, t.NodeSelected);
		// Collapsing logs one Door and selecting alpha one exposes it, which logs another Door
		// before Select and Track.
		Assert.Equal(new[] { "Door alpha", "Door alpha", "Select alpha one", "Track alpha one",
			"Track alpha", "Select alpha", "Click alpha " + a.Area + " {X=5,Y=3} Right" }, log);

		CtrlTreeNode last = null;
		for (int i = 0; i < 30; i++) {
			last = Add(t.Root, "node " + i);
		}
		last.View();
		// View scrolls only far enough to bring the node's bottom to the bottom of the view.
		Assert.Equal(last.Area.Bottom - Bar().Height, Bar().Value);
		a.ViewAll();
		Assert.Equal(0, Bar().Value);
		last.ViewY();
		Assert.Equal(last.Area.Bottom - Bar().Height, Bar().Value);
	}

	[Fact]
	public void NextAndPreviousWalkInPreOrderAndStopAtTheEnds() {
		// The walk goes in pre-order and returns the same node when it is already at an end.
		Assert.Same(a1, t.GetNodeNext(a, false));
		Assert.Same(b, t.GetNodeNext(a1, false));
		Assert.Same(b, t.GetNodeNext(b, false));
		Assert.Same(a1, t.GetNodePrevious(b, false));
		Assert.Same(a, t.GetNodePrevious(a1, false));
		Assert.Same(a, t.GetNodePrevious(a, false));
		// With true, the children of a collapsed node are skipped.
		a.IsExpanded = false;
		Assert.Same(b, t.GetNodeNext(a, true));
		Assert.Same(a, t.GetNodePrevious(b, true));
	}

	[Fact]
	public void DrawStylesLinesBackColourAndADisabledControlChangeThePicture() {
		Rectangle door = new Rectangle(0, a.Area.Y, 16, a.Area.Height);
		List<int> inks = new List<int>();
		for (int d = 0; d < 3; d++) {
			t.SetDrawStyle(d);
			inks.Add(Ink(door, Dark));
		}
		// An out-of-range style is clamped to 2, and styles 0 to 2 draw the door three different
		// ways.
		t.SetDrawStyle(7);
		Assert.Equal(2, t.DrawStyle);
		Assert.Equal(3, inks.Distinct().Count());

		Rectangle view = new Rectangle(0, 0, 100, 60);
		int ink = Ink(view, c => c.GetBrightness() < 0.9f);
		t.ShowLines = true;
		Assert.True(Ink(view, c => c.GetBrightness() < 0.9f) > ink);

		Rectangle text = new Rectangle(b.Area.Right - b.SizeOfText.Width, b.Area.Y, b.SizeOfText.Width, b.Area.Height);
		Assert.True(Ink(text, Dark) > 20);
		t.Enabled = false;
		Assert.Equal(0, Ink(text, Dark));

		t.ColorOfBack = Color.Black;
		// Rows end above Y 150, so this whole 100 by 10 strip shows only the black back colour.
		Assert.Equal(100 * 10, Ink(new Rectangle(0, 150, 100, 10), Dark));
	}

	[Fact]
	public void ANewFontRescalesEveryNodeAndNodesAddedLater() {
		int w = a.SizeOfText.Width;
		t.Font = new Font(t.Font.FontFamily, t.Font.Size * 2);
		// The doubled font gives every row, old or added later, a height of 28.
		Assert.Equal(28, a.Area.Height);
		Assert.Equal(28, a1.Area.Height);
		Assert.InRange(a.SizeOfText.Width, 2 * w - 4, 2 * w + 4);
		Assert.Equal(28, Add(a1, "late").Area.Height);
	}

	[Fact]
	public void SuspendDefersLayoutAndMouseLocksNest() {
		t.Suspend();
		CtrlTreeNode c = Add(t.Root, "gamma");
		Assert.False(c.IsExposed);
		t.Resume();
		Assert.True(c.IsExposed);
		int x = Text(c).X;
		int y = Text(c).Y;
		Assert.Same(c, t.HitTest(ref x, ref y));

		// Locks nest: two on and one off still leave the mouse locked.
		t.MouseLockOn();
		t.MouseLockOn();
		t.MouseLockOff();
		t.Down(Text(b), MouseButtons.Left);
		Assert.Null(t.NodeSelected);
		t.MouseLockOff();
		t.Down(Text(b), MouseButtons.Left);
		Assert.Same(b, t.NodeSelected);
	}

	[Fact]
	public void EditingANodeLaysOutAgainAndARemovedNodeIsDropped() {
		int w = b.Area.Width;
		b.MyText = "beta beta beta";
		Assert.True(b.Area.Width > w);
		int x = b.Area.Right - 3;
		int y = b.Area.Y + 5;
		Assert.Same(b, t.HitTest(ref x, ref y));
		// Hiding alpha hides its child too, and beta moves up to Y 0.
		a.IsVisible = false;
		Assert.False(a1.IsExposed);
		Assert.Equal(0, b.Area.Y);

		b.FontBold = true;
		b.ColorOfText = Color.Red;
		w = b.SizeOfText.Width;
		// Defaults clears bold and resets the text colour to WindowText.
		b.Defaults();
		Assert.True(b.SizeOfText.Width < w);
		Assert.Equal(Color.FromKnownColor(KnownColor.WindowText), b.ColorOfText);

		b.CheckBox = true;
		b.IsChecked = true;
		b.MyTip = "tip";
		b.MyImage = new Bitmap(16, 16);
		// The copy gets the same text, tip and check state, but its own image object.
		CtrlTreeNode copy = new CtrlTreeNode(b);
		Assert.Equal(new object[] { "beta beta beta", "tip", true, true, new Size(16, 16) },
			new object[] { copy.MyText, copy.MyTip, copy.CheckBox, copy.IsChecked, copy.MyImage.Size });
		Assert.NotSame(b.MyImage, copy.MyImage);

		b.Track();
		b.Select();
		// Removing the tracked and selected node clears both.
		t.Root.NodeRemove(b);
		Assert.Null(t.NodeTracked);
		Assert.Null(t.NodeSelected);
	}
}
