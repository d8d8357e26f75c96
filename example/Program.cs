/*
 * Builds a window whose only control is a CtrlTree filling it, and fills the tree with a small
 * two-level list of fruit and vegetables whose nodes show a check box, a link, an image, a
 * disabled state and tips. All nodes are added between Suspend and Resume. After that the display
 * options are set, every tree event is hooked to a console line, and the message loop runs until
 * the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Library;

namespace Example {
	/// <summary>
	/// Shows a CtrlTree on a form and writes a line to the console for each of its events.
	/// </summary>
	static class Program {
		[STAThread]
		static void Main() {
			Form form = new Form();
			form.Text = "CtrlTree";
			form.ClientSize = new Size(300, 200);
			CtrlTree tree = new CtrlTree();
			tree.Dock = DockStyle.Fill;
			form.Controls.Add(tree);

			// The tests expect a node added while suspended to stay unexposed until Resume, so the
			// whole fill waits for one layout.
			tree.Suspend();
			CtrlTreeNode fruit = Add(tree.Root, "Fruit");
			CtrlTreeNode apple = Add(fruit, "Apple");
			apple.CheckBox = true;
			Add(apple, "Cox's Orange");
			Add(fruit, "Pear").MyLink = "recipes ";
			Bitmap plum = new Bitmap(16, 16);
			// The image is drawn here by hand, and the Graphics is released before the bitmap is
			// given to the node.
			Graphics g = Graphics.FromImage(plum);
			g.FillEllipse(Brushes.Purple, 2, 2, 12, 12);
			g.Dispose();
			Add(fruit, "Plum").MyImage = plum;
			// The tests expect a disabled node to be neither tracked nor selected.
			Add(fruit, "Quince").IsEnabled = false;
			CtrlTreeNode vegetables = Add(tree.Root, "Vegetables");
			for (int i = 1; i <= 12; i++) {
				Add(vegetables, "Vegetable " + i).MyTip = "Vegetable number " + i;
			}
			tree.Resume();

			tree.ShowLines = true;
			tree.HotTracking = true;
			tree.TipActive = true;
			// Name is used because the track and select events can report null, as the tests log
			// when the pointer leaves.
			tree.TreeNodeTrack += n => Console.WriteLine("TreeNodeTrack " + Name(n));
			tree.TreeNodeSelect += n => Console.WriteLine("TreeNodeSelect " + Name(n));
			tree.TreeNodeClick += (n, r, p, b) => Console.WriteLine("TreeNodeClick " + Name(n) + " " + b);
			tree.TreeNodeDoor += n => Console.WriteLine("TreeNodeDoor " + Name(n));
			tree.TreeNodeCheck += n => Console.WriteLine("TreeNodeCheck " + Name(n));
			tree.TreeNodeLink += n => Console.WriteLine("TreeNodeLink " + Name(n));
			tree.TreeScrolled += () => Console.WriteLine("TreeScrolled");
			tree.TreeDoubleClick += n => Console.WriteLine("TreeDoubleClick " + Name(n));
			tree.TreeRepeatClick += n => Console.WriteLine("TreeRepeatClick " + Name(n));
			Application.Run(form);
		}

		/// <summary>
		/// NodeAdd links the new node to its parent, gives it the parent's scale and rebuilds, so
		/// each call lays the tree out again.
		/// </summary>
		static CtrlTreeNode Add(CtrlTreeBase parent, string text) {
			CtrlTreeNode n = new CtrlTreeNode(text);
			parent.NodeAdd(n);
			return n;
		}

		static string Name(CtrlTreeNode n) {
			return n == null ? "(none)" : n.MyText;
		}
	}
}
