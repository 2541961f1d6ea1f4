/*
 * A white, double-buffered, borderless panel that paints its own dashed light blue-gray rectangle
 * one pixel inside its edges.
 */
using System.Drawing;
using System.Windows.Forms;

namespace KrlReader {
  internal sealed class DropPanel : Panel {
    public DropPanel() {
      DoubleBuffered = true;
      BackColor = Color.White;
      BorderStyle = BorderStyle.None;
    }

    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      using (var pen = new Pen(Color.FromArgb(175, 195, 220), 1.4f)) {
        pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
        e.Graphics.DrawRectangle(pen, 1, 1, Width - 3, Height - 3);
      }
    }
  }
}
