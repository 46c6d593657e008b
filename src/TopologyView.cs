/*
 * Draws a network topology tree of TopoNode objects straight onto a WPF element and turns mouse,
 * wheel and touch input into panning, zooming and node events. SetTree wraps every included node
 * in a NodeView (Make and Size fix each card's size), then Measure computes subtree widths
 * bottom-up and Place assigns positions top-down. OnRender draws the connecting lines recursively,
 * then every card in _all. The shared _scale and _off map document coordinates to screen
 * coordinates; rendering applies that mapping and HitNode inverts it. Measure must run before
 * Place, because Place reads the SW and Items that Measure fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MrezhovaKarta.Core;
using MrezhovaKarta.Core.Models;
using MrezhovaKarta.Core.Topology;

namespace MrezhovaKarta.App;

/// <summary>
/// Strom topologie kreslený přímo přes DrawingContext.
/// Layout je svislý strom; listy jednoho rodiče se skládají do sloupců (po 8, nejvýš 3).
/// Interakce: dvojklik otevře detail, pravý klik menu, tah posouvá plochu nebo přesouvá uzel,
/// kolečko a dotyk mění měřítko.
/// </summary>
public sealed class TopologyView : FrameworkElement
{
    /// <summary>
    /// Brushes are static and shared by every instance; freezing makes them immutable, so they can
    /// be reused without change tracking.
    /// </summary>
    private static readonly Brush Orange = Frozen("#FF8C00"), Green = Frozen("#2E7D32"),
        Blue = Frozen("#1E88E5"), Purple = Frozen("#8E24AA"), Red = Frozen("#C62828"),
        Muted = Frozen("#5F6B7A"), Text = Frozen("#1F2933"), Card = Frozen("#FFFFFF"),
        WifiFill = Frozen("#E8F2FC"), Line = Frozen("#8A96A3"), GuessBg = Frozen("#FFF3E0"),
        Weak = Frozen("#E08600"), Bg = Frozen("#F4F6F9");
    private static readonly Typeface Face = new("Segoe UI");
    private static readonly Typeface Bold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Typeface Icons = new("Segoe MDL2 Assets");

    /// <summary>
    /// Spacing as used below: GX is the gap between items in a row, GY the gap from a parent's
    /// bottom to its children's tops, GS the gap between stacked leaves, GC the gap between leaf
    /// columns, Stub the run from a column's vertical line to its cards, and Margin0 the top-left
    /// offset of the root's slot.
    /// </summary>
    private const double GX = 12, GY = 26, GS = 6, Stub = 12, GC = 14, Margin0 = 20;

    /// <summary>
    /// Layout wrapper for one TopoNode; X is the horizontal centre of the card and Y its top edge,
    /// as Box shows.
    /// </summary>
    private sealed class NodeView { public required TopoNode T;
        public double W, H, X, Y, SW; // SW = šířka celého podstromu včetně potomků
        public FormattedText Title;
        public string Info, Sig; public Brush SigBrush;
        public Rect Box => new(X - W / 2, Y, W, H);
        public List<NodeView> Kids = [];
        public List<object> Items = []; } // nejdřív blok listů, pak vnořené uzly
    /// <summary>Listy jednoho rodiče rozložené do sloupců.</summary>
    private sealed class Block { public required List<List<NodeView>> Cols;
        /// <summary>
        /// Each entry is Stub plus the widest leaf card in that column.
        /// </summary>
        public required List<double> ColW;
        public double SW;
        public List<double> Spines = []; } // x svislých čar jednotlivých sloupců

    /// <summary>
    /// Parses a hex colour through BrushConverter; the cast relies on the converter returning a
    /// solid brush.
    /// </summary>
    private static SolidColorBrush Frozen(string hex)
    {
        var b = (SolidColorBrush)new BrushConverter().ConvertFrom(hex)!;
        b.Freeze(); return b;
    }

    /// <summary>
    /// Filled in pre-order by Make, parents before children, so later entries are drawn on top and
    /// HitNode scans backwards to find the topmost card.
    /// </summary>
    private readonly List<NodeView> _all = [];
    private NodeView? _root;
    /// <summary>
    /// _fitted is set by the first centering and never cleared here, so later SetTree calls keep
    /// the user's current pan and zoom.
    /// </summary>
    private double _scale = 1; private Vector _off = new(0, 0); private bool _fitted;
    /// <summary>
    /// Stays 1 until Loaded fires, so titles measured before that use a DPI factor of 1.
    /// </summary>
    private double _dpi = 1;

    // Tah myší: posun plochy, nebo přetažení uzlu na nového rodiče (cíl s modrým obrysem).
    private Point? _down;
    /// <summary>
    /// Offset at the moment of pressing; panning sets the offset to this plus the total mouse
    /// travel, not incremental steps.
    /// </summary>
    private Vector _downOff;
    private NodeView? _dragNode, _dragTarget;
    private bool _moved;

    /// <summary>Dvojklik na uzel.</summary>
    public event Action<TopoNode>? NodeDoubleClicked;

    /// <summary>Pravý klik na uzel; bod je v souřadnicích prvku.</summary>
    public event Action<TopoNode, Point>? NodeMenuRequested;

    /// <summary>Přetažení uzlu (první argument) na cílový uzel (druhý argument).</summary>
    public event Action<TopoNode, TopoNode>? NodeDropped;

    /// <summary>
    /// IsManipulationEnabled turns on the manipulation events that handle touch panning and pinch
    /// zoom.
    /// </summary>
    public TopologyView()
    {
        // Víceřádkový tooltip (IP, MAC, výrobce, model) — rychle a nadlouho.
        System.Windows.Controls.ToolTipService.SetInitialShowDelay(this, 250);
        System.Windows.Controls.ToolTipService.SetShowDuration(this, 20000);
        ClipToBounds = true;
        Focusable = true;
        IsManipulationEnabled = true;
        // FormattedText potřebuje PixelsPerDip monitoru.
        Loaded += (_, _) => _dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
    }

    /// <summary>
    /// Rebuilds all views from scratch. The filter applies only to children, so the root is always
    /// shown, and an excluded child hides its whole subtree.
    /// </summary>
    public void SetTree(TopoNode? root, Func<TopoNode, bool>? include = null)
    {
        _all.Clear();
        _root = root == null ? null : Make(root, include ?? (_ => true));
        if (_root != null)
        {
            Measure(_root);
            Place(_root, Margin0, Margin0);
        }
        // Při ActualWidth 0 se vycentruje až v OnRenderSizeChanged.
        if (!_fitted && _root != null && ActualWidth > 0) { CenterOnRoot(); _fitted = true; }
        InvalidateVisual();
    }

    /// <summary>
    /// Children are built before Size runs, because Size checks Kids.Count to label an AP with no
    /// clients.
    /// </summary>
    private NodeView Make(TopoNode t, Func<TopoNode, bool> include)
    {
        var v = new NodeView { T = t };
        _all.Add(v);
        foreach (var k in t.Children.Where(include)) v.Kids.Add(Make(k, include));
        Size(v);
        return v;
    }

    /// <summary>Karta: jméno, IP·port, signál (Wi-Fi).</summary>
    private void Size(NodeView v)
    {
        var t = v.T;
        // Each kind gets a fixed card width, font size, typeface and colour; the card width never
        // grows with the text, so a long name wraps to two lines and is then cut with an ellipsis.
        var (minW, nameSize, nameFace, nameBrush) = t.Kind is NodeKind.Wan ? (260.0, 15.0, Bold, Text)
            : t.Kind is NodeKind.Wlc or NodeKind.Radio or NodeKind.Controller ? (176, 12.5, Bold, Orange)
            : t.Kind is NodeKind.Ap ? (170, 12, Bold, Blue)
            : t.Kind is NodeKind.Unknown ? (170, 12, Bold, Muted)
            : t.Kind is NodeKind.Latch ? (148, 11.5, Face, Purple)
            : (148, 11.5, Face, Text);
        // An AP title is narrowed by 30 px, leaving room for the icon drawn at the card's left
        // edge.
        v.Title = new FormattedText(t.Name, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, nameFace, nameSize, nameBrush, _dpi)
        { MaxTextWidth = minW - (t.Kind == NodeKind.Ap ? 30 : 14), MaxLineCount = 2,
          Trimming = TextTrimming.CharacterEllipsis, TextAlignment = t.Kind == NodeKind.Ap ? TextAlignment.Left : TextAlignment.Center };
        if (t.NameGuess || t.Kind == NodeKind.Radio) v.Title.SetFontStyle(FontStyles.Italic);
        v.W = minW;
        var dev = t.Device;
        // Info becomes "IP · port", "IP" alone, or the localized port label with the port when
        // there is no IP; with neither it stays null and takes no height.
        if (dev?.Ip is { } ip) v.Info = ip + (t.Port is { } p ? " · " + p : "");
        else if (t.Port is { } p0) v.Info = $"{Loc.T("TreePort")} {p0}";
        if (dev != null && t.ViaWifi)
        {
            if (dev.SignalDbm is int s)
            {
                var lvl = SignalQuality.Of(s);
                v.Sig = $"{s} dBm · {Loc.T(SignalQuality.LangKey(lvl))}";
                // Fair maps to orange, Bad to red, and every other level to green.
                v.SigBrush = lvl == SignalLevel.Fair ? Weak : lvl == SignalLevel.Bad ? Red : Green;
            }
            else // bez měření signálu
            {
                // Only a non-SNMP source marked stale shows the stale text; every other case
                // without a measurement shows the no-signal text.
                v.Sig = dev.ApSource == ApSource.Snmp ? Loc.T("NoSignalData")
                      : dev.ApStale ? Loc.T("TreeStale") : Loc.T("NoSignalData");
                v.SigBrush = Muted;
            }
        }
        else if (t.Kind == NodeKind.Ap && v.Kids.Count == 0)
        {
            v.Sig = Loc.T("TreeNoClients"); v.SigBrush = Muted;
        }
        // Height is top padding, title, 15 px for an info row, 14 px for a signal row, and bottom
        // padding. For example, a normal card with a 15 px title and both rows is 9 + 15 + 15 + 14
        // + 7 = 60.
        v.H = (t.Kind == NodeKind.Wan ? 16 : 9) + v.Title.Height + (v.Info == null ? 0 : 15) + (v.Sig == null ? 0 : 14) + (t.Kind == NodeKind.Wan ? 12 : 7);
    }

    /// <summary>
    /// Runs post-order: nested children are measured first, so their SW is known before this node's
    /// row width is summed.
    /// </summary>
    private void Measure(NodeView n)
    {
        // Listy jdou do jednoho bloku se sloupci, vnořené uzly vedle něj.
        var leaves = n.Kids.Where(k => k.Kids.Count == 0).ToList();
        var nested = n.Kids.Where(k => k.Kids.Count > 0).ToList(); nested.ForEach(Measure);
        n.Items.Clear();
        if (leaves.Count > 0)
        {
            // Do 8 listů jeden sloupec, jinak po osmi, nejvýš 3 sloupce.
            int cr = leaves.Count <= 8 ? 1 : Math.Min(3, (int)Math.Ceiling(leaves.Count / 8.0));
            int per = (int)Math.Ceiling((double)leaves.Count / cr);
            var cols = Enumerable.Range(0, cr).Select(i => leaves.Skip(i * per).Take(per).ToList()).Where(c => c.Count > 0).ToList();
            var colW = cols.Select(c => Stub + c.Max(k => k.W)).ToList();
            // For example, two columns of 148 px leaves give 160 + 160 + 14 = 334.
            n.Items.Add(new Block { Cols = cols, ColW = colW, SW = colW.Sum() + GC * (cols.Count - 1) });
        }
        n.Items.AddRange(nested);
        // The row is the leaf block first, then the nested subtrees, separated by GX; taking the
        // maximum with the card width means a wide parent still reserves its own width.
        double rowW = n.Items.Sum(SwOf) + GX * Math.Max(0, n.Items.Count - 1);
        n.SW = Math.Max(n.W, rowW);
    }

    private static double SwOf(object it) => it is Block b ? b.SW : ((NodeView)it).SW;

    /// <summary>
    /// left is the left edge of this subtree's slot, which is SW wide, and y is the card's top
    /// edge.
    /// </summary>
    private void Place(NodeView n, double left, double y)
    {
        n.Y = y;
        if (n.Items.Count == 0) { n.X = left + n.SW / 2; return; }
        double rowW = n.Items.Sum(SwOf) + GX * (n.Items.Count - 1);
        // When the card is wider than its row, the row is centred inside the slot.
        double cur = left + (n.SW - rowW) / 2;
        double ky = y + n.H + GY;
        // Rodič se centruje mezi první a poslední svislou čáru pod sebou.
        var anchors = new List<double>();
        foreach (var it in n.Items)
        {
            if (it is Block b)
            {
                b.Spines.Clear();
                double gx = cur;
                for (int i = 0; i < b.Cols.Count; i++)
                {
                    // Each column's vertical line sits 2 px inside the column's left edge, and
                    // each card's left edge sits Stub further right.
                    double sp = gx + 2;
                    double ty = ky;
                    foreach (var lf in b.Cols[i]) { lf.Y = ty; lf.X = sp + Stub + lf.W / 2; ty += lf.H + GS; }
                    b.Spines.Add(sp);
                    anchors.Add(sp);
                    // The next column starts after this column's width plus GC.
                    gx += b.ColW[i] + GC;
                }
            }
            else
            {
                var c = (NodeView)it;
                Place(c, cur, ky);
                anchors.Add(c.X);
            }
            cur += SwOf(it) + GX;
        }
        // Anchors hold every column line and every nested child's centre. For example, anchors at
        // 22 and 400 put the parent at 211, and the clamp then keeps the card within its slot.
        n.X = (anchors[0] + anchors[^1]) / 2;
        n.X = Math.Min(left + n.SW - n.W / 2, Math.Max(left + n.W / 2, n.X)); // karta nepřesahuje šířku podstromu
    }

    /// <summary>
    /// The background is painted in screen space before the transform; lines are drawn before cards
    /// so cards cover them, and the drop-target outline is drawn last.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        // Pozadí.
        dc.DrawRectangle(Bg, null, new Rect(RenderSize));
        if (_root == null) return;
        // Screen = document × _scale + _off; HitNode and ZoomBy use the inverse of this mapping.
        dc.PushTransform(new MatrixTransform(_scale, 0, 0, _scale, _off.X, _off.Y));
        DrawEdges(dc, _root);
        foreach (var v in _all) DrawNode(dc, v);
        if (_dragTarget is { } t) dc.DrawRoundedRectangle(null, new Pen(Blue, 3), Inflate(t.Box, 4), 10, 10);
        dc.Pop();
    }

    private static Rect Inflate(Rect r, double d) { r.Inflate(d, d); return r; }

    /// <summary>Plná čára = Ethernet, tečkovaná = Wi-Fi.</summary>
    private static Pen EdgePen(TopoNode child, TopoNode parent)
    {
        // The tiny dash with round caps renders as dots; a wired link that is only a guess gets a
        // thinner solid line.
        if (child.ViaWifi || parent.Kind is NodeKind.Ap)
            return new Pen(Blue, 1.8) { DashStyle = new DashStyle([0.1, 2.6], 0), DashCap = PenLineCap.Round,
                                        StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        return new Pen(Line, child.Confidence == Confidence.Guess ? 1 : 1.5);
    }

    private void DrawEdges(DrawingContext dc, NodeView n)
    {
        // The horizontal run sits 13 px below the parent, inside the GY gap.
        double bottom = n.Y + n.H, hy = bottom + 13;
        foreach (var it in n.Items)
        {
            if (it is Block b)
            {
                for (int i = 0; i < b.Cols.Count; i++)
                {
                    var col = b.Cols[i]; double sp = b.Spines[i];
                    // The trunk of a column takes its style from the column's first leaf; each
                    // leaf then gets its own style on its short horizontal stub.
                    var pen = EdgePen(col[0].T, n.T);
                    var last = col[^1];
                    // Trunk: down from the parent's bottom centre, across to the column line, then
                    // down to the middle of the last leaf.
                    Poly(dc, pen, new Point(n.X, bottom), new Point(n.X, hy), new Point(sp, hy), new Point(sp, last.Y + last.H / 2));
                    foreach (var v in col)
                        dc.DrawLine(EdgePen(v.T, n.T), new Point(sp, v.Y + v.H / 2), new Point(v.X - v.W / 2, v.Y + v.H / 2));
                }
            }
            else
            {
                var c = (NodeView)it;
                // Elbow line to the nested child's top centre, then recurse into that child's own
                // items.
                Poly(dc, EdgePen(c.T, n.T), new Point(n.X, bottom), new Point(n.X, hy), new Point(c.X, hy), new Point(c.X, c.Y));
                DrawEdges(dc, c);
            }
        }
    }

    private static void Poly(DrawingContext dc, Pen? pen, params Point[] pts)
    {
        // The figure is open and unfilled, so only the stroke shows; at least two points are
        // needed, and every call passes four.
        var g = new StreamGeometry(); using (var s = g.Open()) { s.BeginFigure(pts[0], false, false); s.PolyLineTo(pts[1..], true, false); } g.Freeze();
        dc.DrawGeometry(null, pen, g);
    }

    private void DrawNode(DrawingContext dc, NodeView v)
    {
        var t = v.T; var r = v.Box;
        // Only an explicit false counts as offline; an unknown state draws normally.
        bool offline = t.Online == false;
        // The opacity push must be matched by the pop at the end, so both use the same flag.
        if (offline) dc.PushOpacity(0.55);
        var stroke = t.Kind switch { NodeKind.Wan => Green, NodeKind.Wlc or NodeKind.Radio or NodeKind.Controller => Orange,
                                     NodeKind.Ap => Blue, _ => Frozen("#C9D1DB") };
        var pen = new Pen(offline ? Muted : stroke, t.Kind switch { NodeKind.Wan => 3.5, NodeKind.Wlc or NodeKind.Radio or NodeKind.Controller => 2.2,
                                                                     NodeKind.Ap => 1.6, _ => 1.1 });
        if (offline || t.Kind is NodeKind.Unknown) pen.DashStyle = new DashStyle([4, 3], 0);
        dc.DrawRoundedRectangle(t.Kind is NodeKind.Ap ? WifiFill : t.Kind is NodeKind.Unknown ? Bg : Card, pen, r, t.Kind == NodeKind.Wan ? 12 : 7, t.Kind == NodeKind.Wan ? 12 : 7);

        // Title offset inside the card: 6 px, or 12 px for WAN.
        double ty = r.Y + (t.Kind == NodeKind.Wan ? 12 : 6);
        if (t.Kind == NodeKind.Ap) // ikona Wi-Fi (Segoe MDL2 Assets E701)
        {
            var gl = new FormattedText("\uE701", System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Icons, 15, Blue, _dpi);
            dc.DrawText(gl, new Point(r.X + 7, r.Y + r.Height / 2 - gl.Height / 2));
            dc.DrawText(v.Title, new Point(r.X + 28, ty));
        }
        else dc.DrawText(v.Title, new Point(r.X + 7, ty));
        // Rows below the title start 1 px under it, and each info row moves the next row down 15
        // px.
        double iy = ty + v.Title.Height + 1;
        if (v.Info != null)
        {
            var info = new FormattedText(v.Info, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, Face, 10.5, Muted, _dpi);
            // The dot appears only when the online state is known; the info row is centred
            // including the dot's 12 px.
            Brush? dot = t.Online is { } on ? (on ? Green : Red) : null; // tečka online/offline před textem
            double infoW = info.Width + (dot == null ? 0 : 12), ix = v.X - infoW / 2;
            if (dot != null) dc.DrawEllipse(dot, null, new Point(ix + 4, iy + info.Height / 2), 4, 4);
            dc.DrawText(info, new Point(ix + (dot == null ? 0 : 12), iy));
            iy += 15;
        }
        if (v.Sig != null)
        {
            var sig = new FormattedText(v.Sig, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, Bold, 10.5, v.SigBrush ?? Muted, _dpi);
            // U AP zarovnáno vlevo pod název vedle ikony, jinak na střed.
            dc.DrawText(sig, new Point(t.Kind == NodeKind.Ap ? r.X + 28 : v.X - sig.Width / 2, iy));
        }

        if (t.Confidence == Confidence.Guess && t.Kind is not (NodeKind.Unknown or NodeKind.Ap))
        {
            // Odznak ? v pravém horním rohu odhadnutého uzlu.
            const double gr = 8;
            // The badge is centred on the card's top-right corner, so it sticks partly outside the
            // card.
            var c = new Point(r.Right - 2, r.Top + 2);
            dc.DrawEllipse(GuessBg, new Pen(Weak, 1), c, gr, gr);
            var q = new FormattedText("?", System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Bold, 11, Weak, _dpi);
            dc.DrawText(q, new Point(c.X - q.Width / 2, c.Y - q.Height / 2));
        }

        if (offline) dc.Pop();
    }

    // ---- Zoom / posun / dotyk ---------------------------------

    public void ZoomBy(double f, Point? around = null)
    {
        // Keeps the document point under a fixed on screen. For example, scale 1, offset (0,0), a
        // = (100,100), f = 2: docAtA = (100,100) and the new offset is (−100,−100), so that point
        // still lands at 100. Zoom beyond the 0.2–3.0 clamp is simply dropped.
        var a = around ?? new Point(ActualWidth / 2, ActualHeight / 2);
        double s2 = Math.Clamp(_scale * f, 0.2, 3.0);
        var docAtA = (Vector)(a - _off) / _scale;
        _scale = s2; _off = (Vector)a - docAtA * _scale;
        InvalidateVisual();
    }

    /// <summary>Měřítko 100 % a kořen na střed.</summary>
    public void ResetZoom() { _scale = 1; CenterOnRoot(); InvalidateVisual(); }

    /// <summary>Celý strom do okna.</summary>
    public void Fit()
    {
        // Width adds 40 for margins on both sides; height runs to the lowest card bottom plus
        // margin. The scale is capped at 1.5, the tree is centred horizontally and aligned to the
        // top.
        if (_root == null || ActualWidth <= 0) return;
        double w = _root.SW + 40, hdn = _all.Max(v => v.Y + v.H) + Margin0;
        _scale = Math.Clamp(Math.Min(ActualWidth / w, ActualHeight / hdn), 0.2, 1.5);
        _off = new Vector((ActualWidth - w * _scale) / 2, 0);
        InvalidateVisual();
    }

    private void CenterOnRoot()
    {
        if (_root == null) return;
        // Puts the root's centre in the middle of the width and the document top at the element
        // top.
        _off = new Vector(ActualWidth / 2 - _root.X * _scale, 0);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        // Covers the case where SetTree ran before the element had a size.
        if (!_fitted && _root != null) { CenterOnRoot(); _fitted = true; }
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // Each wheel event zooms by 10% whatever the size of Delta.
        ZoomBy(e.Delta > 0 ? 1.1 : 1 / 1.1, e.GetPosition(this));
        e.Handled = true;
    }

    private NodeView? HitNode(Point screen)
    {
        // Maps the screen point back to document coordinates, then scans from the last drawn card
        // so the topmost one wins.
        var doc = (Point)((Vector)(screen - _off) / _scale);
        for (int i = _all.Count - 1; i >= 0; i--) if (_all[i].Box.Contains(doc)) return _all[i];
        return null;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        // Mouse events raised by a stylus or touch are ignored here; manipulation handles them.
        if (e.StylusDevice != null) return; // dotyk řeší manipulace
        var p = e.GetPosition(this);
        var hit = HitNode(p);
        // A double click on empty space falls through and starts a pan.
        if (e.ClickCount == 2 && hit != null) { NodeDoubleClicked?.Invoke(hit.T); e.Handled = true; return; }
        _down = p; _downOff = _off;
        // WAN, AP and Unknown cards cannot be dragged; pressing them, or empty space, pans
        // instead.
        _dragNode = hit?.T is { Kind: NodeKind.Wan or NodeKind.Ap or NodeKind.Unknown } ? null : hit;
        _moved = false; CaptureMouse();
    }

    /// <summary>Posun plochy nebo tah uzlu až po 6 px pohybu; bez stisku tooltip.</summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        if (_down is { } d && e.LeftButton == MouseButtonState.Pressed && e.StylusDevice == null)
        {
            // The 6 px threshold is measured from the press point; once crossed it stays crossed
            // until the next press.
            if (!_moved && (p - d).Length > 6) _moved = true;
            if (!_moved) return;
            if (_dragNode == null) { _off = _downOff + (p - d); InvalidateVisual(); return; }
            var hit = HitNode(p);
            // A valid target is any other card that is not in the dragged node's own subtree.
            _dragTarget = hit is { } && hit != _dragNode && !IsUnder(hit, _dragNode) ? hit : null;
            Cursor = _dragTarget == null ? Cursors.No : Cursors.Hand;
            InvalidateVisual();
        }
        else
        {
            var hit = HitNode(p); var tip = hit == null ? null : TipFor(hit.T);
            // The tooltip is replaced only when the text changes, so it isn't reset on every mouse
            // move.
            if (!Equals(ToolTip, tip)) ToolTip = tip;
        }
    }

    /// <summary>
    /// Searches the visible view tree depth-first, so filtered-out descendants are not checked.
    /// </summary>
    private static bool IsUnder(NodeView maybeChild, NodeView parent) => // uzel nejde přesunout pod vlastního potomka
        parent.Kids.Contains(maybeChild) || parent.Kids.Any(k => IsUnder(maybeChild, k));

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        ReleaseMouseCapture();
        // The view moves nothing itself; the layout changes only after a later SetTree.
        if (_dragNode is { } s && _dragTarget is { } t) NodeDropped?.Invoke(s.T, t.T);
        _down = null; _dragNode = null; _dragTarget = null; Cursor = null; InvalidateVisual();
    }

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        // A right click on empty space is left unhandled.
        if (HitNode(p) is { } v) { NodeMenuRequested?.Invoke(v.T, p); e.Handled = true; }
    }

    protected override void OnManipulationStarting(ManipulationStartingEventArgs e)
    {
        // With this element as container, origin and translation are in element coordinates, the
        // same space as _off.
        e.ManipulationContainer = this;
        e.Mode = ManipulationModes.Translate | ManipulationModes.Scale;
        e.Handled = true;
    }

    protected override void OnManipulationDelta(ManipulationDeltaEventArgs e)
    {
        var d = e.DeltaManipulation; var origin = e.ManipulationOrigin;
        // Averages the two axis factors and ignores changes under 0.1%; zoom is applied around the
        // touch origin before the translation is added.
        double f = (d.Scale.X + d.Scale.Y) / 2;
        if (Math.Abs(f - 1) > 0.001) ZoomBy(f, origin);
        _off += d.Translation;
        InvalidateVisual();
        e.Handled = true;
    }

    public static string TipFor(TopoNode t)
    {
        // Any confidence other than Confirmed or Manual is labelled as a guess.
        var conf = t.Confidence == Confidence.Confirmed ? Loc.T("TreeConfirmed") :
                   t.Confidence == Confidence.Manual ? Loc.T("TreeManual") : Loc.T("TreeGuess");
        var lines = new List<string> { t.Name, $"{conf}: {t.Why}" };
        if (t.Device is { } v)
        {
            lines.Add($"{v.Ip} · {v.Mac}" + (v.Vendor == null ? "" : " · " + v.Vendor));
            if (v.Model != null) lines.Add(v.Model);
            if (v.RoleWhy is { } w) lines.Add($"{Loc.T("TreeRoleWhy")}: {w}");
            if (v.Ssid != null && t.ViaWifi) lines.Add($"Wi-Fi „{v.Ssid}“ · {Loc.T("SignalHeardByAp")}");
        }
        // One extra line per linked device, showing its MAC.
        foreach (var d in t.Linked) lines.Add($"{Loc.T("TreeSecondMac")}: {d.Mac}");
        return string.Join("\n", lines);
    }
}
