/*
 * Implements a custom-drawn tree control. A CtrlTreeRoot holds and paints the nodes, and it calls
 * back into Rebuild and Redraw when its content changes. Those callbacks set dirty flags. Unless
 * the control is suspended, DisplayBuild then runs layout, fits the scroll bars and drops tracked
 * or selected nodes that are no longer valid, and DisplayDraw repaints. Tree_Paint composes the
 * background, images and nodes offscreen and refills VMap, a per-row node table that TestMap uses
 * for every mouse hit test. Mouse handlers do nothing while mouse_lock is nonzero. Moves change
 * the tracked node, and presses toggle expansion, check boxes and links and raise the click
 * events.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace Library
{
/// <summary>
/// Paints the tree itself and hosts one vertical and one horizontal scroll bar as child controls.
/// Node content lives in Root. This class keeps the viewport, the visual options, the mouse and tip
/// state, and the tracked and selected nodes.
/// </summary>
public class CtrlTree : System.Windows.Forms.Control
{
    //--/--/--/-- members --/--/--/--//

    private System.Windows.Forms.VScrollBar ScrollV;
    private System.Windows.Forms.HScrollBar ScrollH;

    /// <summary>
    /// Built in the constructor with callbacks into this control. Node changes reach the screen
    /// only through the Rebuild and Redraw callbacks given here.
    /// </summary>
    public CtrlTreeRoot Root;
    /// <summary>
    /// Scroll offset of the viewport in tree coordinates, kept equal to the scroll bar values.
    /// Adding it to a client point gives the coordinates used by node Area rectangles.
    /// </summary>
    private System.Drawing.Point VPos;
    /// <summary>
    /// Size in pixels of the visible tree area, set by ScrollResize from the scroll bar bounds.
    /// </summary>
    private System.Drawing.Size VSize;
    /// <summary>
    /// Holds one entry per viewport row, filled by Root.Paint on each unsuspended paint. It is null
    /// until the first paint, and TestMap gives null while it is.
    /// </summary>
    private System.Object[] VMap;
    /// <summary>
    /// Font size at construction. Later font changes scale the tree by the ratio of the new size to
    /// this one.
    /// </summary>
    private float font_size;
    private float font_scale;
    /// <summary>
    /// While true, Rebuild and Redraw only set the dirty flags, painting skips nodes and images,
    /// and mouse handlers do not hit-test.
    /// </summary>
    private bool suspended;
    /// <summary>
    /// Pending layout and pending repaint. Each flag is cleared when its pass runs, so many
    /// requests made while suspended collapse into one pass on Resume.
    /// </summary>
    private bool dirty_build;
    private bool dirty_draw;

    /// <summary>
    /// Always 0, 1 or 2. It is passed to Root.Paint, and SetDrawStyle accepts no other value.
    /// </summary>
    private int draw_style;
    private bool show_lines;
    private System.Drawing.Color color_back;
    private System.Drawing.Color color_line;

    private System.Drawing.Bitmap i_back_tile;
    private System.Drawing.Bitmap i_back_stretch;
    private System.Drawing.Bitmap i_fore_tile;
    private System.Drawing.Bitmap i_fore_stretch;

    /// <summary>
    /// Nesting depth of MouseLockOn calls. While it is above zero the mouse handlers ignore input.
    /// </summary>
    private int mouse_lock;
    /// <summary>
    /// Last pointer position in client coordinates, or -1 after MouseOff. Tree_MouseMove skips
    /// events that repeat this position.
    /// </summary>
    private int x_mouse;
    private int y_mouse;
    private Library.TipPopup t_popup;
    /// <summary>
    /// t_offset is the pixel offset of the tip from the cursor on both axes. t_on and t_off are
    /// passed unchanged to DisplayTimer.
    /// </summary>
    private int t_offset;
    private int t_on;
    private int t_off;
    private bool t_active;

    private bool hot_tracking;
    private bool hide_select;
    /// <summary>
    /// n_tracked is the node under the pointer. n_selected is set by a click or by the property.
    /// DisplayBuild clears either one when it stops being owned by this control, exposed or
    /// enabled.
    /// </summary>
    private Library.CtrlTreeNode n_tracked;
    private Library.CtrlTreeNode n_selected;
    /// <summary>
    /// Backs UseVisualStyleBackColor. When set and visual styles are on, Tree_Paint fills the
    /// client area with the tab body style instead of BackColor.
    /// </summary>
    private bool v_s_back;

    //--/--/--/-- events --/--/--/--//

    public event Library.EventTreeNodeTrack TreeNodeTrack;

    public event Library.EventTreeNodeSelect TreeNodeSelect;

    public event Library.EventTreeNodeClick TreeNodeClick;

    public event Library.EventTreeNodeDoor TreeNodeDoor;

    public event Library.EventTreeNodeCheck TreeNodeCheck;

    public event Library.EventTreeNodeLink TreeNodeLink;

    public event Library.EventTreeScrolled TreeScrolled;

    public event Library.EventTreeDoubleClick TreeDoubleClick;

    public event Library.EventTreeRepeatClick TreeRepeatClick;

    //--/--/--/-- constructors --/--/--/--//

    public CtrlTree ()
    {
        TabStop = false;

        this.Paint += new PaintEventHandler (Tree_Paint);
        this.Resize += new System.EventHandler (Tree_Resize);
        this.DoubleClick += new System.EventHandler (Tree_DoubleClick);
        this.MouseMove += new MouseEventHandler (Tree_MouseMove);
        this.MouseDown += new MouseEventHandler (Tree_MouseDown);
        this.MouseLeave += new System.EventHandler (Tree_MouseLeave);
        this.MouseWheel += new MouseEventHandler (Tree_MouseWheel);
        this.FontChanged += new System.EventHandler (Tree_FontChanged);

        ScrollV = new System.Windows.Forms.VScrollBar ();
        ScrollV.ValueChanged += new System.EventHandler (ScrollV_ValueChanged);

        ScrollH = new System.Windows.Forms.HScrollBar ();
        ScrollH.ValueChanged += new System.EventHandler (ScrollH_ValueChanged);

        // As children, the scroll bars receive their own mouse input. MouseRefresh uses
        // GetChildAtPoint so that a pointer over a bar counts as outside the tree.
        this.Controls.Add (ScrollH);
        this.Controls.Add (ScrollV);

        // Root reports layout changes through Rebuild, paint changes through Redraw, and per-node
        // door and check changes through NewDoor and NewCheck.
        Root = new CtrlTreeRoot (this,
                                new CtrlTreeRootAction (Rebuild),
                                new CtrlTreeRootAction (Redraw),
                                new CtrlTreeRootNotify (NewDoor),
                                new CtrlTreeRootNotify (NewCheck));

        VPos = new System.Drawing.Point (0, 0);
        VSize = new System.Drawing.Size (0, 0);
        VMap = null;

        // Recorded once, so Tree_FontChanged always scales relative to the font in effect at
        // construction.
        font_size = Font.Size;
        font_scale = 1F;
        suspended = false;
        dirty_build = false;
        dirty_draw = false;
        // Chooses style 0, 1 or 2 from the major and minor version numbers of the operating
        // system.
        if (Environment.OSVersion.Version.Major < 6)
        {
            draw_style = 0;
        }
        else if (Environment.OSVersion.Version.Minor < 2)
        {
            draw_style = 1;
        }
        else
        {
            draw_style = 2;
        }
        show_lines = false;
        color_back = System.Drawing.Color.FromKnownColor (System.Drawing.KnownColor.Window);
        color_line = System.Drawing.Color.FromKnownColor (System.Drawing.KnownColor.GrayText);
        i_back_tile = null;
        i_back_stretch = null;
        i_fore_tile = null;
        i_fore_stretch = null;

        mouse_lock = 0;
        // -1 marks no known pointer position, so the first real move is never skipped as a repeat.
        x_mouse = -1;
        y_mouse = -1;

        t_popup = new TipPopup ();
        t_offset = 24;
        t_on = 10;
        t_off = 200;
        t_active = false;

        hot_tracking = false;
        hide_select = false;
        n_tracked = null;
        n_selected = null;
        v_s_back = false;
    }

    /// <summary>
    /// Read-only here. SetDrawStyle changes the value.
    /// </summary>
    public int DrawStyle
    {
        get
        {
            return (draw_style);
        }
    }

    /// <summary>
    /// Each visual setter from here on stores its value and calls Redraw, which repaints at once
    /// unless the control is suspended.
    /// </summary>
    public bool ShowLines
    {
        set
        {
            show_lines = value;
            this.Redraw ();
        }
        get
        {
            return (show_lines);
        }
    }

    public System.Drawing.Color ColorOfBack
    {
        set
        {
            color_back = value;
            this.Redraw ();
        }
        get
        {
            return (color_back);
        }
    }

    public System.Drawing.Color ColorOfLine
    {
        set
        {
            color_line = value;
            this.Redraw ();
        }
        get
        {
            return (color_line);
        }
    }

    public System.Drawing.Bitmap ImageBackTile
    {
        set
        {
            i_back_tile = value;
            this.Redraw ();
        }
        get
        {
            return (i_back_tile);
        }
    }

    public System.Drawing.Bitmap ImageBackStretch
    {
        set
        {
            i_back_stretch = value;
            this.Redraw ();
        }
        get
        {
            return (i_back_stretch);
        }
    }

    public System.Drawing.Bitmap ImageForeTile
    {
        set
        {
            i_fore_tile = value;
            this.Redraw ();
        }
        get
        {
            return (i_fore_tile);
        }
    }

    public System.Drawing.Bitmap ImageForeStretch
    {
        set
        {
            i_fore_stretch = value;
            this.Redraw ();
        }
        get
        {
            return (i_fore_stretch);
        }
    }

    /// <summary>
    /// Hides any showing tip before storing the new flag, so switching tips off removes the current
    /// one. ResolveTip shows tips only while this is true.
    /// </summary>
    public bool TipActive
    {
        set
        {
            if (t_active)
            {
                t_popup.DisplayOff ();
            }
            t_active = value;
        }
        get
        {
            return (t_active);
        }
    }

    public bool HotTracking
    {
        set
        {
            hot_tracking = value;
            this.Redraw ();
        }
        get
        {
            return (hot_tracking);
        }
    }

    public bool HideSelect
    {
        set
        {
            hide_select = value;
            this.Redraw ();
        }
        get
        {
            return (hide_select);
        }
    }

    /// <summary>
    /// Assigning the node already tracked does nothing. A non-null node must belong to this control
    /// and be enabled, otherwise an exception is thrown. The first DisplayBuild brings the layout
    /// up to date, and the second applies any layout change Expose requested. DoTrack then raises
    /// TreeNodeTrack.
    /// </summary>
    public Library.CtrlTreeNode NodeTracked
    {
        set
        {
            CtrlTreeNode n = value;
            if (ReferenceEquals (n_tracked, n) == false)
            {
                if (n != null)
                {
                    if (ReferenceEquals (this, n.Owner) == false)
                    {
                        throw new System.Exception ("CtrlTree - Node \"" + n.MyText + "\" not owned by this control");
                    }
                    if (n.IsEnabled == false)
                    {
                        throw new System.Exception ("CtrlTree - Node \"" + n.MyText + "\" not enabled");
                    }
                    this.DisplayBuild ();
                    n.Expose ();
                    this.DisplayBuild ();
                }
                this.DoTrack (n);
            }
        }
        get
        {
            return (n_tracked);
        }
    }

    /// <summary>
    /// Runs the same checks and exposure steps as NodeTracked, then calls DoSelect, which raises
    /// TreeNodeSelect. It does not scroll the node into view. BringIntoView does that.
    /// </summary>
    public Library.CtrlTreeNode NodeSelected
    {
        set
        {
            CtrlTreeNode n = value;
            if (ReferenceEquals (n_selected, n) == false)
            {
                if (n != null)
                {
                    if (ReferenceEquals (this, n.Owner) == false)
                    {
                        throw new System.Exception ("CtrlTree - Node \"" + n.MyText + "\" not owned by this control");
                    }
                    if (n.IsEnabled == false)
                    {
                        throw new System.Exception ("CtrlTree - Node \"" + n.MyText + "\" not enabled");
                    }
                    this.DisplayBuild ();
                    n.Expose ();
                    this.DisplayBuild ();
                }
                this.DoSelect (n);
            }
        }
        get
        {
            return (n_selected);
        }
    }

    public bool UseVisualStyleBackColor
    {
        set
        {
            v_s_back = value;
            this.Redraw ();
        }
        get
        {
            return (v_s_back);
        }
    }

    //--/--/--/-- methods --/--/--/--//

    public void Suspend ()
    {
        suspended = true;
    }

    /// <summary>
    /// Runs the layout and repaint requested while suspended. The dirty flags turn both calls into
    /// no-ops if nothing was requested.
    /// </summary>
    public void Resume ()
    {
        suspended = false;
        this.DisplayBuild ();
        this.DisplayDraw ();
    }

    /// <summary>
    /// The first lock clears tracking and hides the tip as if the pointer had left. Later calls
    /// only deepen the count.
    /// </summary>
    public void MouseLockOn ()
    {
        if (mouse_lock == 0)
        {
            MouseOff ();
        }
        mouse_lock++;
    }

    /// <summary>
    /// Must be paired with MouseLockOn. When the count returns to zero, tracking is recomputed from
    /// the current cursor, because moves during the lock were ignored.
    /// </summary>
    public void MouseLockOff ()
    {
        mouse_lock--;
        if (mouse_lock == 0)
        {
            MouseRefresh ();
        }
    }

    /// <summary>
    /// The pointer counts as over the tree only when it is inside the client area and not over a
    /// child control such as a scroll bar.
    /// </summary>
    public void MouseRefresh ()
    {
        bool b = false;
        Point p = PointToClient (Cursor.Position);
        if (this.ClientRectangle.Contains (p))
        {
            if (this.GetChildAtPoint (p) == null)
            {
                b = true;
            }
        }
        if (b)
        {
            MouseOn (p.X, p.Y);
        }
        else
        {
            MouseOff ();
        }
    }

    /// <summary>
    /// Takes client coordinates and returns the node recorded for that row whose Area holds the
    /// point, or null. It applies no enabled or indent check. On return, x and y are in tree
    /// coordinates whether or not a node was found. For example, with VPos (0, 40), client point
    /// (10, 5) becomes (10, 45).
    /// </summary>
    public Library.CtrlTreeNode HitTest (ref int x, ref int y)
    {
        CtrlTreeNode n = this.TestMap (x, y);
        x = x + VPos.X;
        y = y + VPos.Y;
        return (n);
    }

    /// <summary>
    /// Null is ignored, and unlike NodeSelected a disabled node is accepted. After the node is
    /// exposed and laid out, the view scrolls the least amount needed to show the node's own Area.
    /// </summary>
    public void BringIntoView (Library.CtrlTreeNode n)
    {
        if (n != null)
        {
            if (ReferenceEquals (this, n.Owner) == false)
            {
                throw new System.Exception ("CtrlTree - Node \"" + n.MyText + "\" not owned by this control");
            }
            this.DisplayBuild ();
            n.Expose ();
            this.DisplayBuild ();
            this.ViewArea (n.Area);
        }
    }

    /// <summary>
    /// Same as BringIntoView but reveals n.AreaAll, the rectangle MouseHit also reveals after
    /// expanding a node.
    /// </summary>
    public void BringIntoViewAll (Library.CtrlTreeNode n)
    {
        if (n != null)
        {
            if (ReferenceEquals (this, n.Owner) == false)
            {
                throw new System.Exception ("CtrlTree - Node \"" + n.MyText + "\" not owned by this control");
            }
            this.DisplayBuild ();
            n.Expose ();
            this.DisplayBuild ();
            this.ViewArea (n.AreaAll);
        }
    }

    /// <summary>
    /// Adjusts only the vertical scroll and leaves the horizontal position unchanged.
    /// </summary>
    public void BringIntoViewY (Library.CtrlTreeNode n)
    {
        if (n != null)
        {
            if (ReferenceEquals (this, n.Owner) == false)
            {
                throw new System.Exception ("CtrlTree - Node \"" + n.MyText + "\" not owned by this control");
            }
            this.DisplayBuild ();
            n.Expose ();
            this.DisplayBuild ();
            this.ViewY (n.Area);
        }
    }

    /// <summary>
    /// Simulates a click at offset (x, y) inside the node. It scrolls that point into view, tracks
    /// and selects the node if needed, paints, then raises TreeNodeClick. Unlike a real press, it
    /// never toggles expansion, a check box or a link, and it never raises TreeRepeatClick.
    /// </summary>
    public void ClickNode (Library.CtrlTreeNode n, int x, int y, System.Windows.Forms.MouseButtons b)
    {
        if (n != null)
        {
            if (ReferenceEquals (this, n.Owner) == false)
            {
                throw new System.Exception ("CtrlTree - Node \"" + n.MyText + "\" not owned by this control");
            }
            if (n.IsEnabled == false)
            {
                throw new System.Exception ("CtrlTree - Node \"" + n.MyText + "\" not enabled");
            }
            DisplayBuild ();
            n.Expose ();
            DisplayBuild ();
            // A 1x1 rectangle at the clicked offset, so only that point has to become visible, not
            // the whole node.
            ViewArea(new System.Drawing.Rectangle(n.Area.X + x, n.Area.Y + y, 1, 1));
            if (ReferenceEquals (n_tracked, n) == false)
            {
                DoTrack (n);
            }
            if (ReferenceEquals (n_selected, n) == false)
            {
                DoSelect (n);
            }
            // Paints any redraw queued by DoTrack or DoSelect before the event handler runs.
            this.DisplayDraw ();
            if (TreeNodeClick != null)
            {
                System.Drawing.Rectangle r = n.Area;
                // Converts the node rectangle to client coordinates. For example, Area at (20,
                // 100) with VPos (0, 40) gives (20, 60).
                r.Offset (-VPos.X, -VPos.Y);
                Point p = new System.Drawing.Point (x, y);
                TreeNodeClick (n, r, p, b);
            }
        }
    }

    /// <summary>
    /// Finds the successor in depth-first pre-order: the first child if there is one, otherwise the
    /// next sibling of the node or of its nearest ancestor that has one. It returns n itself when
    /// the walk passes the last node or meets a detached node. With exposed true, the walk keeps
    /// stepping until it reaches a node with IsExposed set. Example: with top-level A (children A1,
    /// A2) and B, the next node after A2 is B.
    /// </summary>
    public Library.CtrlTreeNode GetNodeNext (Library.CtrlTreeNode n, bool exposed)
    {
        CtrlTreeNode x = n;
        do
        {
            if (x.NodeCount > 0)
            {
                x = x [0];
            }
            else
            {
                CtrlTreeBase t;
                int i;
                // Climbs upward while x is the last child of its parent. A null Parent means x is
                // not attached to any tree.
                while (true)
                {
                    t = x.Parent;
                    if (t == null)
                    {
                        return (n);
                    }
                    i = t.NodeIndex (x);
                    if (i < (t.NodeCount - 1))
                    {
                        x = t [i + 1];
                        break;
                    }
                    // The parent is the top-level container, which is a CtrlTreeBase but not a
                    // CtrlTreeNode, so no later node exists.
                    if ((t is CtrlTreeNode) == false)
                    {
                        return (n);
                    }
                    x = (CtrlTreeNode)t;
                }
            }
        } while (exposed == true && x.IsExposed == false);
        return (x);
    }

    /// <summary>
    /// Walks reverse pre-order: the deepest last descendant of the previous sibling, otherwise the
    /// parent node. At the first top-level node or at a detached node, break leaves the loop and n
    /// is returned. Example: with top-level A (children A1, A2) and B, the node before B is A2, and
    /// the node before A1 is A.
    /// </summary>
    public Library.CtrlTreeNode GetNodePrevious (Library.CtrlTreeNode n, bool exposed)
    {
        CtrlTreeNode x = n;
        do
        {
            CtrlTreeBase t = x.Parent;
            if (t == null)
            {
                x = n;
                break;
            }
            int i = t.NodeIndex (x);
            if (i == 0)
            {
                if ((t is CtrlTreeNode) == false)
                {
                    x = n;
                    break;
                }
                x = (CtrlTreeNode)t;
            }
            else
            {
                x = t [i - 1];
                while (x.NodeCount > 0)
                {
                    x = x [x.NodeCount - 1];
                }
            }
        } while (exposed == true && x.IsExposed == false);
        return (x);
    }

    /// <summary>
    /// Values other than 0, 1 and 2 are silently ignored. No redraw is requested, so a new style
    /// appears at the next paint.
    /// </summary>
    public void SetDrawStyle (int d)
    {
        switch (d)
        {
        default:
            break;
        case 0:
        case 1:
        case 2:
            draw_style = d;
            break;
        }
    }

    //--/--/--/-- interface events --/--/--/--//

    protected override void OnPaintBackground (PaintEventArgs pevent)
    {
        // leave empty to prevent default background
    }

    //--/--/--/-- control events --/--/--/--//

    private void Tree_Paint (object sender, PaintEventArgs e)
    {
        // Composes the whole client area in an offscreen bitmap and copies it to the screen in one
        // DrawImage. This works together with the empty OnPaintBackground.
        int w, h;

        w = this.ClientSize.Width;
        h = this.ClientSize.Height;

        System.Drawing.Bitmap bm = new System.Drawing.Bitmap (w, h);
        System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage (bm);

        // Fills the whole client area first, including the corner between the scroll bars that the
        // viewport does not cover.
        if (Application.RenderWithVisualStyles == true && v_s_back == true)
        {
            VisualStyleRenderer vs = new VisualStyleRenderer (VisualStyleElement.Tab.Body.Normal);
            vs.DrawBackground (gr, new System.Drawing.Rectangle (0, 0, w, h));
        }
        else
        {
            System.Drawing.Brush bb = new System.Drawing.SolidBrush (this.BackColor);
            gr.FillRectangle (bb, 0, 0, w, h);
            bb.Dispose ();
        }

        // color_back covers only the viewport, not the strips under the scroll bars.
        System.Drawing.Brush b = new System.Drawing.SolidBrush (color_back);
        gr.FillRectangle (b, 0, 0, VSize.Width, VSize.Height);
        b.Dispose ();

        // While suspended, nodes and images are not drawn and VMap is not refilled, so hit tests
        // would still use the rows of the last paint.
        if (suspended == false)
        {
            // Layers are drawn in this order: back tile, back stretch, nodes, fore tile, fore
            // stretch.
            System.Drawing.Bitmap bm_view = new System.Drawing.Bitmap (VSize.Width, VSize.Height);
            System.Drawing.Graphics gr_view = System.Drawing.Graphics.FromImage (bm_view);

            if (i_back_tile != null)
            {
                DrawTile (gr_view, VSize, i_back_tile);
            }
            if (i_back_stretch != null)
            {
                DrawStretch (gr_view, VSize, i_back_stretch);
            }

            // Only the highlight is suppressed here. n_tracked and n_selected keep their values.
            CtrlTreeNode n_track = null;
            CtrlTreeNode n_select = null;
            if (this.hot_tracking == true)
            {
                n_track = n_tracked;
            }
            if (this.hide_select == false)
            {
                n_select = n_selected;
            }

            // A fresh table is allocated each paint, with one slot per viewport row, which
            // Root.Paint fills.
            VMap = new object [VSize.Height];
            System.Drawing.Bitmap bm_nodes = Root.Paint (VPos,
                                                        VSize,
                                                        draw_style,
                                                        show_lines,
                                                        color_back,
                                                        color_line,
                                                        VMap,
                                                        n_track,
                                                        n_select);
            gr_view.DrawImage (bm_nodes, 0, 0);
            bm_nodes.Dispose ();

            if (i_fore_tile != null)
            {
                DrawTile (gr_view, VSize, i_fore_tile);
            }
            if (i_fore_stretch != null)
            {
                DrawStretch (gr_view, VSize, i_fore_stretch);
            }

            gr_view.Dispose ();

            // This is the identity matrix except Matrix33, which scales alpha. A disabled control
            // draws the view at half opacity, so an opaque pixel with alpha 255 becomes about 128
            // over the background.
            ColorMatrix cm = new ColorMatrix();
            cm.Matrix00 = 1.0F;
            cm.Matrix11 = 1.0F;
            cm.Matrix22 = 1.0F;
            if (this.Enabled == true)
            {
                cm.Matrix33 = 1.0F;
            }
            else
            {
                cm.Matrix33 = 0.5F;
            }
            cm.Matrix44 = 1.0F;
            ImageAttributes ia = new ImageAttributes ();
            ia.SetColorMatrix (cm, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

            gr.DrawImage (bm_view, new System.Drawing.Rectangle (0, 0, VSize.Width, VSize.Height),
                                              0, 0, VSize.Width, VSize.Height,
                                              System.Drawing.GraphicsUnit.Pixel, ia);
            ia.Dispose ();

            bm_view.Dispose ();
        }

        gr.Dispose ();
        e.Graphics.DrawImage (bm, 0, 0);
        bm.Dispose ();
    }

    private void Tree_Resize (object sender, System.EventArgs e)
    {
        // A zero width or height is skipped.
        if (this.ClientSize.Width != 0 && this.ClientSize.Height != 0)
        {
            // ScrollResize recomputes the bar bounds and VSize. TreeScrolled is raised because the
            // visible region changed even if the scroll values did not.
            this.ScrollResize ();
            this.Redraw ();
            if (this.TreeScrolled != null)
            {
                this.TreeScrolled ();
            }
        }
    }

    /// <summary>
    /// Uses the current cursor position, because EventArgs carries no point. Unlike mouse tracking,
    /// this skips the enabled and indent checks and only needs a node whose Area holds the point.
    /// </summary>
    private void Tree_DoubleClick (object sender, System.EventArgs e)
    {
        if (mouse_lock == 0)
        {
            t_popup.DisplayOff ();
            if (this.suspended == false)
            {
                Point p = Cursor.Position;
                Point m = this.PointToClient (p);
                CtrlTreeNode n = this.TestMap (m.X, m.Y);
                if (n != null)
                {
                    if (TreeDoubleClick != null)
                    {
                        TreeDoubleClick (n);
                    }
                }
            }
            if (this.Focused == false)
            {
                this.Focus ();
            }
        }
    }

    /// <summary>
    /// Ignores events at the position already handled, so the tip is not hidden and restarted on
    /// every repeated move.
    /// </summary>
    private void Tree_MouseMove (object sender, MouseEventArgs e)
    {
        if (mouse_lock == 0)
        {
            if (e.X != x_mouse || e.Y != y_mouse)
            {
                this.MouseOn (e.X, e.Y);
            }
        }
    }

    /// <summary>
    /// Focuses the control after handling the press. Tree_MouseWheel acts only while the control
    /// has focus.
    /// </summary>
    private void Tree_MouseDown (object sender, MouseEventArgs e)
    {
        if (mouse_lock == 0)
        {
            MouseHit (e.X, e.Y, e.Button);
            if (this.Focused == false)
            {
                this.Focus ();
            }
        }
    }

    private void Tree_MouseLeave (object sender, EventArgs e)
    {
        if (mouse_lock == 0)
        {
            this.MouseOff ();
        }
    }

    /// <summary>
    /// Converts the wheel delta to lines. With delta 120, 3 lines per notch and 120 per notch,
    /// clicks is 3 and the view moves 24 pixels up. Integer division drops partial notches.
    /// </summary>
    private void Tree_MouseWheel (object sender, MouseEventArgs e)
    {
        if (this.Focused == true && this.ScrollV.Visible == true)
        {
            int clicks = e.Delta * System.Windows.Forms.SystemInformation.MouseWheelScrollLines / System.Windows.Forms.SystemInformation.MouseWheelScrollDelta;
            if (clicks != 0)
            {
                int scroll = clicks * 8;

                int v = ScrollV.Value - scroll;

                // Clamps the value to 0 through content height minus view height. ScrollV's height
                // equals VSize.Height.
                System.Drawing.Size size = Root.AreaAll.Size;

                if (v < 0)
                {
                    v = 0;
                }
                if (v > size.Height - ScrollV.Size.Height)
                {
                    v = size.Height - ScrollV.Size.Height;
                }
                // Assigning the value raises ScrollV_ValueChanged, which updates VPos and redraws.
                if (ScrollV.Value != v)
                {
                    ScrollV.Value = v;
                }
            }
        }
    }

    /// <summary>
    /// Clamps the scale to 0.1 through 10. Root.Scale receives the ratio to the construction font,
    /// not the change since the last font. For example, going from 8 to 12 points gives 1.5.
    /// font_scale also goes into each tip.
    /// </summary>
    private void Tree_FontChanged (object sender, EventArgs e)
    {
        font_scale = Math.Max (Math.Min (Font.Size / font_size, 10), 0.1F);
        this.Root.Scale (font_scale);
    }

    /// <summary>
    /// This is where VPos follows the scroll bar. ViewX, ViewY and ScrollResolve set VPos before
    /// writing the bar, so here the same value is copied back.
    /// </summary>
    private void ScrollV_ValueChanged (object sender, EventArgs e)
    {
        VPos.Y = ScrollV.Value;
        this.Redraw ();
        if (TreeScrolled != null)
        {
            TreeScrolled ();
        }
    }

    private void ScrollH_ValueChanged (object sender, EventArgs e)
    {
        VPos.X = ScrollH.Value;
        this.Redraw ();
        if (TreeScrolled != null)
        {
            TreeScrolled ();
        }
    }

    //--/--/--/-- callbacks --/--/--/--//

    private void Rebuild ()
    {
        dirty_build = true;
        dirty_draw = true;
        if (suspended == false)
        {
            DisplayBuild ();
            DisplayDraw ();
        }
    }

    /// <summary>
    /// Called by Root and by the property setters when only the picture changed.
    /// </summary>
    private void Redraw ()
    {
        dirty_draw = true;
        if (suspended == false)
        {
            DisplayDraw ();
        }
    }

    /// <summary>
    /// Forwards Root's door notification for n to TreeNodeDoor subscribers, if there are any.
    /// </summary>
    private void NewDoor (Library.CtrlTreeNode n)
    {
        if (TreeNodeDoor != null)
        {
            TreeNodeDoor (n);
        }
    }

    /// <summary>
    /// Forwards Root's check notification for n to TreeNodeCheck subscribers, if there are any.
    /// </summary>
    private void NewCheck (Library.CtrlTreeNode n)
    {
        if (TreeNodeCheck != null)
        {
            TreeNodeCheck (n);
        }
    }

    /// <summary>
    /// Raised from MouseHit when a left press lands on a node's link box.
    /// </summary>
    private void DoLink (Library.CtrlTreeNode n)
    {
        if (TreeNodeLink != null)
        {
            TreeNodeLink (n);
        }
    }

    //--/--/--/-- utility --/--/--/--//

    private void DrawTile (System.Drawing.Graphics the_graphics, System.Drawing.Size the_size, System.Drawing.Bitmap the_bitmap)
    {
        int x = 0;
        int y = 0;
        bool done = false;
        do
        {
            the_graphics.DrawImage (the_bitmap, x, y);
            x = x + the_bitmap.Width;
            if (x > the_size.Width)
            {
                x = 0;
                y = y + the_bitmap.Height;
                if (y > the_size.Height)
                {
                    done = true;
                }
            }
        } while (done == false);
    }

    /// <summary>
    /// Fits the bitmap inside the area, keeping its aspect ratio, and centres it. Example: for a
    /// 400x200 view (ratio 2) and a 100x100 bitmap (ratio 1), t is not greater than s, so w and h
    /// are 200 and the bitmap is drawn at (100, 0).
    /// </summary>
    private void DrawStretch (System.Drawing.Graphics the_graphics, System.Drawing.Size the_size, System.Drawing.Bitmap the_bitmap)
    {
        float s = (float)the_size.Width / the_size.Height;
        float t = (float)the_bitmap.Width / the_bitmap.Height;
        int w, h;
        if (t > s)
        {
            w = the_size.Width;
            h = (int)(the_size.Width / t);
        }
        else
        {
            w = (int)(the_size.Height * t);
            h = the_size.Height;
        }
        int x = (the_size.Width - w) / 2;
        int y = (the_size.Height - h) / 2;
        the_graphics.DrawImage (the_bitmap, new System.Drawing.Rectangle (x, y, w, h));
    }

    /// <summary>
    /// Adjusts the vertical position first, then the horizontal one.
    /// </summary>
    private void ViewArea (System.Drawing.Rectangle a)
    {
        ViewY (a);
        ViewX (a);
    }

    /// <summary>
    /// Scrolls the least amount: first so the right edge fits, then so the left edge shows, and the
    /// left edge wins when the rectangle is wider than the view. Example: view width 300, VPos.X 0,
    /// area 250..400 gives VPos.X 100.
    /// </summary>
    private void ViewX (System.Drawing.Rectangle a)
    {
        if (VPos.X < (a.Right - VSize.Width))
        {
            VPos.X = a.Right - VSize.Width;
        }
        if (VPos.X > a.Left)
        {
            VPos.X = a.Left;
        }
        // Writing the bar value raises ValueChanged, which copies it back into VPos, redraws and
        // raises TreeScrolled.
        if (ScrollH.Value != VPos.X)
        {
            ScrollH.Value = VPos.X;
        }
    }

    /// <summary>
    /// Same rule as ViewX on the vertical axis. The top edge wins when the rectangle is taller than
    /// the view.
    /// </summary>
    private void ViewY (System.Drawing.Rectangle a)
    {
        if (VPos.Y < (a.Bottom - VSize.Height))
        {
            VPos.Y = a.Bottom - VSize.Height;
        }
        if (VPos.Y > a.Top)
        {
            VPos.Y = a.Top;
        }
        if (ScrollV.Value != VPos.Y)
        {
            ScrollV.Value = VPos.Y;
        }
    }

    /// <summary>
    /// Records the position, hides the tip and hit-tests. A node counts as tracked only when
    /// enabled and when the pointer is past the first SizeOfIndent pixels of its Area. Example:
    /// with indent 16, Area.X 40, VPos.X 0 and pointer x 50, dx is 10, so no node is tracked.
    /// </summary>
    private void MouseOn (int x, int y)
    {
        x_mouse = x;
        y_mouse = y;
        t_popup.DisplayOff ();
        if (this.suspended == false)
        {
            CtrlTreeNode n = this.TestMap (x, y);
            if (n != null)
            {
                int dindent = Root.SizeOfIndent;
                int dx = x + this.VPos.X - n.Area.X;
                if (n.IsEnabled == false)
                {
                    n = null;
                }
                else if (dx < dindent)
                {
                    n = null;
                }
            }
            if (ReferenceEquals (n_tracked, n) == false)
            {
                this.DoTrack (n);
            }
            // Restarts the tip for the tracked node after it was hidden above.
            this.ResolveTip ();
        }
    }

    /// <summary>
    /// Clears the stored position so the next move is never skipped as a repeat.
    /// </summary>
    private void MouseOff ()
    {
        x_mouse = -1;
        y_mouse = -1;
        this.t_popup.DisplayOff ();
        if (this.suspended == false)
        {
            if (n_tracked != null)
            {
                this.DoTrack (null);
            }
        }
    }

    /// <summary>
    /// Handles a press in this order: door toggle, tracking, selection, check box and link,
    /// TreeNodeClick, then TreeRepeatClick. A press on a disabled node, in the indent strip or on
    /// empty space clears tracking and leaves the selection unchanged.
    /// </summary>
    private void MouseHit (int x, int y, System.Windows.Forms.MouseButtons b)
    {
        x_mouse = x;
        y_mouse = y;
        this.t_popup.DisplayOff ();
        if (this.suspended == false)
        {
            CtrlTreeNode n = this.TestMap (x, y);
            if (n != null)
            {
                int dindent = Root.SizeOfIndent;
                int ddoor = Root.SizeOfDoor;
                int dx = x + this.VPos.X - n.Area.X;
                int dy = y + this.VPos.Y - n.Area.Y;
                // The door box starts 2 pixels into the node, is SizeOfDoor wide and is centred
                // vertically, with inclusive bounds. Example: Area height 20 and door 9 give dyl
                // 7, so rows 7..16 and columns 2..11 toggle.
                if (n.NodeCount > 0)
                {
                    int dxl = 2;
                    System.Drawing.Rectangle r = n.Area;
                    int dyl = (r.Height / 2) + 1 - ddoor / 2;
                    if (dx >= dxl && dx <= (dxl + ddoor))
                    {
                        if (dy >= dyl && dy <= (dyl + ddoor))
                        {
                            // The toggle happens before the enabled check, so a disabled node can
                            // still be expanded or collapsed. On expanding, the view scrolls to
                            // show AreaAll.
                            n.IsExpanded = !n.IsExpanded;
                            if (n.IsExpanded == true)
                            {
                                this.ViewArea (n.AreaAll);
                            }
                        }
                    }
                }
                if (n.IsEnabled == false)
                {
                    n = null;
                }
                else if (dx < dindent)
                {
                    n = null;
                }
            }
            if (ReferenceEquals (n_tracked, n) == false)
            {
                this.DoTrack (n);
            }
            if (n != null)
            {
                // dx and dy are the pointer offsets from the node's top-left corner, computed from
                // the current VPos.
                int dindent = Root.SizeOfIndent;
                int dcheck = Root.SizeOfCheck;
                int dx = x + this.VPos.X - n.Area.X;
                int dy = y + this.VPos.Y - n.Area.Y;
                // Scrolls the clicked node fully into view before selection changes.
                this.ViewArea (n.Area);
                bool b_select = false;
                // Records whether this press changed the selection. A press that did neither this
                // nor a box hit counts as a repeat click.
                if (ReferenceEquals (n_selected, n) == false)
                {
                    b_select = true;
                    this.DoSelect (n);
                }
                bool b_something = false;
                if (b == System.Windows.Forms.MouseButtons.Left)
                {
                    // The check box starts one pixel past the indent, is SizeOfCheck wide and is
                    // centred vertically like the door. It reacts to the left button only.
                    if (n.CheckBox == true)
                    {
                        int dxl = dindent + 1;
                        System.Drawing.Rectangle r = n.Area;
                        int dyl = (r.Height / 2) + 1 - dcheck / 2;
                        if (dx >= dxl && dx <= (dxl + dcheck))
                        {
                            if (dy >= dyl && dy <= (dyl + dcheck))
                            {
                                n.IsChecked = !n.IsChecked;
                                b_something = true;
                            }
                        }
                    }
                    // The link box starts SizeOfText.Width plus SizeOfLink.Width before the node's
                    // right edge. Example: Area width 200, text 120 and link 40 give columns
                    // 40..80.
                    if (n.MyLink.Length > 0)
                    {
                        System.Drawing.Rectangle r = n.Area;
                        int dxl = r.Width - n.SizeOfText.Width - n.SizeOfLink.Width;
                        int dyl = n.Area.Height / 2 + 1 - n.SizeOfLink.Height / 2;
                        if (dx >= dxl && dx <= (dxl + n.SizeOfLink.Width))
                        {
                            if (dy >= dyl && dy <= (dyl + n.SizeOfLink.Height))
                            {
                                this.DoLink (n);
                                b_something = true;
                            }
                        }
                    }
                }
                // Raised for any button. p is the offset inside the node, and r is the node
                // rectangle in client coordinates.
                if (TreeNodeClick != null)
                {
                    System.Drawing.Rectangle r = n.Area;
                    r.Offset (-VPos.X, -VPos.Y);
                    Point p = new Point(dx ,dy);
                    TreeNodeClick (n, r, p, b);
                }
                // Raised only for a left press on an already selected node that hit neither the
                // check box nor the link.
                if (b == System.Windows.Forms.MouseButtons.Left)
                {
                    if (b_select == false && b_something == false)
                    {
                        if (TreeRepeatClick != null)
                        {
                            TreeRepeatClick (n);
                        }
                    }
                }
            }
            this.ResolveTip ();
        }
    }

    //--------

    private Library.CtrlTreeNode TestMap (int x, int y)
    {
        // Reads only the node recorded for row y at the last paint, then checks that its Area
        // holds the point in tree coordinates, so a point right of a short node gives null. Rows
        // outside 0..VMap.Length-1, and any row before the first paint, give null.
        CtrlTreeNode m = null;
        if (VMap != null && y >= 0 && y <= (VMap.Length - 1))
        {
            CtrlTreeNode n = (CtrlTreeNode)VMap [y];
            if (n != null)
            {
                if (n.Area.Contains (x + VPos.X, y + VPos.Y) == true)
                {
                    m = n;
                }
            }
        }
        return (m);
    }

    private void ResolveTip ()
    {
        // A tip shows only when tips are active, a node is tracked and its tip text is not empty.
        if (t_active == true && n_tracked != null)
        {
            string tip = n_tracked.MyTip;
            if (tip.Length > 0)
            {
                // Prefixes the text with directives that carry the current font scale and the
                // node's font name and size, then hands the text to DisplayTimer.
                tip = "~Scale,"
                    + MyConvert.ToString(this.font_scale)
                    + "~~Font,"
                    + n_tracked.FontName + ","
                    + n_tracked.FontSize + ",false,false,false~"
                    + tip;
                // Places the tip at the screen position of the cursor plus t_offset on each axis,
                // within the top-level form.
                Point p = Cursor.Position;
                t_popup.DisplayTimer (true, 
                                     (System.Windows.Forms.Form)TopLevelControl, 
                                     tip,
                                     p.X + t_offset,
                                     p.Y + t_offset,
                                     t_on,
                                     t_off);
            }
        }
    }

    //--------

    private void DoTrack (CtrlTreeNode n)
    {
        // Stores the node and raises TreeNodeTrack without comparing, even for null. Callers
        // compare first so no duplicate event is raised. It redraws only when hot tracking would
        // show the change.
        n_tracked = n;
        if (hot_tracking == true)
        {
            Redraw ();
        }
        if (TreeNodeTrack != null)
        {
            TreeNodeTrack (n);
        }
    }

    private void DoSelect (CtrlTreeNode n)
    {
        // Same pattern as DoTrack for the selection. It redraws only when the selection is
        // visible.
        n_selected = n;
        if (hide_select == false)
        {
            Redraw ();
        }
        if (TreeNodeSelect != null)
        {
            TreeNodeSelect (n);
        }
    }

    //--------

    private void DisplayBuild ()
    {
        // Clearing the flag before layout means a Rebuild request that arrives during this pass is
        // not lost.
        if (dirty_build == true)
        {
            dirty_build = false;
            Root.Layout ();
            // Fits the scroll bars to the new content size before tracked and selected nodes are
            // checked, so VPos is valid afterwards.
            ScrollResolve ();
            if (n_tracked != null)
            {
                // A tracked node that has left this control, is no longer exposed or became
                // disabled is dropped, raising TreeNodeTrack with null.
                if (ReferenceEquals (this, n_tracked.Owner) == false
                    || n_tracked.IsExposed == false || n_tracked.IsEnabled == false)
                {
                    this.DoTrack (null);
                }
            }
            if (n_selected != null)
            {
                // Same rule for the selection, raising TreeNodeSelect with null.
                if (ReferenceEquals (this, n_selected.Owner) == false
                    || n_selected.IsExposed == false || n_selected.IsEnabled == false)
                {
                    this.DoSelect (null);
                }
            }
        }
    }

    private void DisplayDraw ()
    {
        if (dirty_draw == true)
        {
            dirty_draw = false;
            // Hides any tip before repainting.
            t_popup.DisplayOff ();
            // Passing false leaves the child scroll bars out of the invalidation. Update then
            // paints synchronously instead of waiting for the message queue.
            this.Invalidate (false);
            this.Update ();
        }
    }

    //--------

    private void ScrollResize ()
    {
        int dw = SystemInformation.VerticalScrollBarWidth;
        int dh = SystemInformation.HorizontalScrollBarHeight;
        // The viewport always leaves room for both bars, even when they are hidden. VSize is the
        // client size minus the bar width and height, but at least one pixel, so a control smaller
        // than a bar still paints.
        this.ScrollV.SetBounds (this.ClientSize.Width - dw, 0, dw, Math.Max (1, this.ClientSize.Height - dh));
        this.ScrollH.SetBounds (0, this.ClientSize.Height - dh, Math.Max (1, this.ClientSize.Width - dw), dh);
        // Taken from the bar sizes after SetBounds, so VSize carries the same one-pixel minimum.
        VSize.Width = ScrollH.Size.Width;
        VSize.Height = ScrollV.Size.Height;
        ScrollResolve ();
    }

    /// <summary>
    /// For each axis, when the content is larger than the view, VPos is clamped, the range is set
    /// to 0..size-1 with LargeChange equal to the view, and the bar is shown. Otherwise VPos and
    /// the range go to 0 and the bar is hidden. In design mode bars are enabled or disabled instead
    /// of shown or hidden.
    /// </summary>
    private void ScrollResolve ()
    {
        System.Drawing.Size size = Root.AreaAll.Size;
        if (size.Height > ScrollV.Size.Height)
        {
            // The largest offset that keeps the view filled. Example: content 1000 and view 300
            // give 700. With Maximum 999 and LargeChange 300, the bar's highest reachable value is
            // 999 - 300 + 1 = 700, which matches.
            int max = size.Height - ScrollV.Size.Height;
            if (VPos.Y > max)
            {
                VPos.Y = max;
            }
            // Value must lie within Minimum..Maximum when assigned. When the range grows, Maximum
            // is raised first. Otherwise Value, already clamped below the new Maximum, is set
            // while the old, larger range still holds.
            if (ScrollV.Maximum < size.Height - 1)
            {
                ScrollV.Minimum = 0;
                ScrollV.Maximum = size.Height - 1;
                ScrollV.Value = VPos.Y;
            }
            else
            {
                ScrollV.Value = VPos.Y;
                ScrollV.Minimum = 0;
                ScrollV.Maximum = size.Height - 1;
            }
            // SmallChange is 16 pixels per arrow click. LargeChange is one view height per page,
            // on both axes.
            ScrollV.SmallChange = 16;
            ScrollV.LargeChange = ScrollV.Size.Height;
            if (this.DesignMode == true)
            {
                ScrollV.Enabled = true;
            }
            else
            {
                ScrollV.Visible = true;
            }
        }
        else
        {
            // The content fits, so the view returns to the top.
            if (VPos.Y > 0)
            {
                VPos.Y = 0;
            }
            if (this.DesignMode == true)
            {
                ScrollV.Enabled = false;
            }
            else
            {
                ScrollV.Visible = false;
            }
            // Value goes to 0 before the range shrinks to 0..0, so it is never outside the range.
            ScrollV.Value = 0;
            ScrollV.Minimum = 0;
            ScrollV.Maximum = 0;
        }
        if (size.Width > ScrollH.Size.Width)
        {
            int max = size.Width - ScrollH.Size.Width;
            if (VPos.X > max)
            {
                VPos.X = max;
            }
            if (ScrollH.Maximum < size.Width - 1)
            {
                ScrollH.Minimum = 0;
                ScrollH.Maximum = size.Width - 1;
                ScrollH.Value = VPos.X;
            }
            else
            {
                ScrollH.Value = VPos.X;
                ScrollH.Minimum = 0;
                ScrollH.Maximum = size.Width - 1;
            }
            ScrollH.SmallChange = 16;
            ScrollH.LargeChange = ScrollH.Size.Width;
            if (this.DesignMode == true)
            {
                ScrollH.Enabled = true;
            }
            else
            {
                ScrollH.Visible = true;
            }
        }
        else
        {
            // The content fits horizontally, so the view returns to the left edge.
            if (VPos.X > 0)
            {
                VPos.X = 0;
            }
            if (this.DesignMode == true)
            {
                ScrollH.Enabled = false;
            }
            else
            {
                ScrollH.Visible = false;
            }
            ScrollH.Value = 0;
            ScrollH.Minimum = 0;
            ScrollH.Maximum = 0;
        }
    }
}
}
