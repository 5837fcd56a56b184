using System.Windows.Forms;

namespace Cpq.UI;

/// <summary>Split container in gallery colours; sizes are applied once it has room for them.</summary>
public static class SplitLayout
{
    /// <summary>
    /// Panel 1 never gets narrower than <paramref name="panel1MinSize"/>, panel 2 than <paramref name="panel2MinSize"/>;
    /// the splitter starts at <paramref name="initialDistance"/> (at least the panel 1 minimum). Panel 1 keeps its size when the window grows;
    /// while the window is too small for both minimums the room is shared in their proportion.
    /// </summary>
    public static SplitContainer Create(Orientation orientation, int panel1MinSize = 100, int panel2MinSize = 100, int initialDistance = 200)
    {
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = orientation,
            SplitterWidth = 6,
            FixedPanel = FixedPanel.Panel1,
            BackColor = CpqTheme.Background,
        };
        split.Panel1.BackColor = CpqTheme.Background;
        split.Panel2.BackColor = CpqTheme.Background;
        var applied = false;
        void Apply()
        {
            var room = (orientation == Orientation.Vertical ? split.Width : split.Height) - split.SplitterWidth;
            if (applied || room < 2 * 25)
                return;
            if (room < panel1MinSize + panel2MinSize)
            {
                // Too small for both minimums yet: share the room in their proportion until the window grows.
                split.SplitterDistance = Math.Min(Math.Max(25, room * panel1MinSize / Math.Max(1, panel1MinSize + panel2MinSize)), room - 25);
                return;
            }
            applied = true;
            split.Panel1MinSize = panel1MinSize;
            split.Panel2MinSize = panel2MinSize;
            split.SplitterDistance = Math.Min(Math.Max(initialDistance, panel1MinSize), room - panel2MinSize);
        }
        split.SizeChanged += (_, _) => Apply();
        split.HandleCreated += (_, _) => Apply();
        return split;
    }
}
