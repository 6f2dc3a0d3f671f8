/*
 * Shows product names one per line in a borderless, topmost window with no taskbar button.
 * SetProducts records the count, refills the label, then sizes the window to the label and pins it
 * to the top-right of the primary screen's working area.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace WorkDisplay {
  // The always-on-top list of names, kept at the top-right of the primary screen's working area.
  sealed class OverlayForm : Form {
    readonly Label names;
    public int ProductCount { get; private set; }
    public OverlayForm() {
      Text = "上班名單";
      FormBorderStyle = FormBorderStyle.None; TopMost = true; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
      BackColor = Color.FromArgb(40, 40, 40);
      names = new Label { AutoSize = true, ForeColor = Color.White, Font = new Font("Microsoft JhengHei UI", 16f, FontStyle.Bold), Location = new Point(12, 10) };
      Controls.Add(names);
      // Starting from an empty list gives ProductCount 0, an empty label and a first size and
      // location, which StartPosition Manual leaves to the code.
      SetProducts(new List<ProductInfo>());
    }
    public void SetProducts(List<ProductInfo> products) {
      ProductCount = products.Count;
      names.Text = string.Join(Environment.NewLine, products.ConvertAll(delegate(ProductInfo product) { return product.Name; }));
      Size size = names.PreferredSize;
      // Pads 12 pixels on each side of the label at x 12, and 10 above and below it; a 100×50
      // label gives a 124×70 client area.
      ClientSize = new Size(size.Width + 24, size.Height + 20);
      Rectangle area = Screen.PrimaryScreen.WorkingArea;
      Location = new Point(area.Right - Width - 12, area.Top + 12);
    }
  }
}
