/*
 * Shows a borderless, always-on-top notice in the top-right corner of the working area while the
 * screen is shared, with a stop button, a collapse toggle and a checkbox for mouse and keyboard
 * control. The owner listens to StopRequested and ControlChanged, and pushes control changes back
 * in through SetAllowed. Compact mode hides the details panel, then resizes and re-places the
 * window. Every way of ending (stop button, Alt+F4, any close) goes through RequestStop, so the
 * owner hears about it once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TuneLink.DesktopHost;

internal sealed class SharingWindow : Form
{
    /// <summary>
    /// WM_SYSCOMMAND and SC_MINIMIZE from the Win32 API; the low four bits of the command's WParam
    /// are system-reserved, so WndProc masks them off before comparing.
    /// </summary>
    private const int WindowsMessageSysCommand = 0x0112;
    private const long SysCommandMinimize = 0xF020;
    /// <summary>
    /// Both sizes are logical 96-DPI units, scaled to device pixels in SizeForMode.
    /// </summary>
    private static readonly Size ExpandedSize = new(356, 113);
    private static readonly Size CompactSize = new(230, 42);
    private readonly TableLayoutPanel _layout;
    private readonly TableLayoutPanel _details;
    private readonly Button _toggle;
    private readonly CheckBox _control = new()
    {
        Text = "允许鼠标和键盘操作",
        Dock = DockStyle.Fill,
        Margin = Padding.Empty
    };
    private bool _compact;
    /// <summary>
    /// Set only inside SetAllowed, so a programmatic change to the checkbox does not echo back out
    /// as ControlChanged.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Ensures StopRequested fires at most once, since the stop button and FormClosing both call
    /// RequestStop and a click may be followed by a close.
    /// </summary>
    private bool _stopSignaled;
    internal event Action? StopRequested;
    internal event Action<bool>? ControlChanged;

    internal SharingWindow(string peer, bool allowControl, bool hotkeyAvailable)
    {
        Text = "直播助理 · 正在共享屏幕";
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        FormBorderStyle = FormBorderStyle.None;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        ClientSize = ExpandedSize;
        Padding = new Padding(1);
        BackColor = Color.FromArgb(125, 142, 166);
        ForeColor = Color.FromArgb(39, 51, 70);
        _layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(7, 6, 7, 6),
            BackColor = Color.FromArgb(246, 248, 252),
            RowCount = 2,
            ColumnCount = 1
        };
        // The header row keeps a fixed height, and the details row takes whatever is left; in
        // compact mode the details are hidden.
        _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        _layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        TableLayoutPanel header = new()
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            ColumnCount = 3,
            RowCount = 1
        };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 52));
        header.Controls.Add(new Label
        {
            Text = "正在共享屏幕",
            Font = new Font(Font, FontStyle.Bold),
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        _toggle = new Button
        {
            Text = "收起",
            AccessibleName = "收起共享提示",
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 4, 0)
        };
        _toggle.Click += (_, _) => SetCompact(!_compact);
        Button stop = new()
        {
            Text = "停止",
            AccessibleName = "立即停止协助",
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            BackColor = Color.FromArgb(172, 41, 49),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        stop.FlatAppearance.BorderSize = 0;
        stop.Click += (_, _) => RequestStop();
        header.Controls.Add(_toggle, 1, 0);
        header.Controls.Add(stop, 2, 0);
        _layout.Controls.Add(header, 0, 0);
        _details = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            RowCount = 3,
            ColumnCount = 1
        };
        _details.RowStyles.Add(new RowStyle(SizeType.Absolute, 23));
        _details.RowStyles.Add(new RowStyle(SizeType.Absolute, 21));
        _details.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _details.Controls.Add(new Label
        {
            Text = $"已允许 {peer} 查看屏幕。",
            AutoEllipsis = true,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            TextAlign = ContentAlignment.BottomLeft
        }, 0, 0);
        _details.Controls.Add(new Label
        {
            Text = hotkeyAvailable ? "停止快捷键 Ctrl + Alt + F12" : "点击「停止」可立即结束协助。",
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 1);
        _control.Checked = allowControl;
        // Only changes the user makes reach ControlChanged; changes made through SetAllowed are
        // filtered out by _updating.
        _control.CheckedChanged += (_, _) =>
        {
            if (!_updating)
            {
                ControlChanged?.Invoke(_control.Checked);
            }
        };
        _details.Controls.Add(_control, 0, 2);
        _layout.Controls.Add(_details, 0, 1);
        Controls.Add(_layout);
        // This first placement uses the primary screen before the window is shown; Shown places it
        // again once its real screen and DPI are known.
        PlaceInCorner(Screen.PrimaryScreen?.WorkingArea ?? SystemInformation.WorkingArea);
        Shown += (_, _) =>
        {
            // The area is read before the resize, so the window is placed on the screen it was on
            // before its size changed.
            Rectangle area = Screen.FromControl(this).WorkingArea;
            SizeForMode();
            PlaceInCorner(area);
            VisibleAssistanceWindow.Reveal(this);
        };
        // The close is never cancelled: every close path reports a stop, and the window still
        // closes.
        FormClosing += (_, _) => RequestStop();
    }

    protected override void WndProc(ref Message message)
    {
        // A minimize request turns into compact mode. Returning without calling base keeps the
        // window from minimizing, so the notice always stays on screen.
        if (message.Msg == WindowsMessageSysCommand &&
            (message.WParam.ToInt64() & 0xFFF0L) == SysCommandMinimize)
        {
            SetCompact(true);
            return;
        }

        base.WndProc(ref message);
    }

    protected override bool ProcessCmdKey(ref Message message, Keys keyData)
    {
        // Handled here so Alt+F4 reliably runs Close, which raises FormClosing and so RequestStop.
        if (keyData == (Keys.Alt | Keys.F4))
        {
            Close();
            return true;
        }
        return base.ProcessCmdKey(ref message, keyData);
    }

    private void SetCompact(bool compact)
    {
        // Returns early when the mode is unchanged, so no resize or move happens.
        if (_compact == compact)
        {
            return;
        }
        Rectangle area = Screen.FromControl(this).WorkingArea;
        _compact = compact;
        _details.Visible = !compact;
        _toggle.Text = compact ? "展开" : "收起";
        _toggle.AccessibleName = compact ? "展开共享提示" : "收起共享提示";
        SizeForMode();
        PlaceInCorner(area);
    }

    private void SizeForMode()
    {
        // At 144 DPI (150%), the compact size 230x42 becomes 345x63 device pixels.
        ClientSize = LogicalToDeviceUnits(_compact ? CompactSize : ExpandedSize);
    }

    private void PlaceInCorner(Rectangle area)
    {
        int margin = LogicalToDeviceUnits(16);
        // For a working area spanning x = 0 to 1920 and a window 356 wide at 96 DPI, x = 1920 −
        // 356 − 16 = 1548 and y = top + 16; Math.Max keeps the left edge inside the area when the
        // window is wider than the area.
        Location = new Point(Math.Max(area.Left, area.Right - Width - margin), area.Top + margin);
    }

    /// <summary>
    /// Mono's Windows Forms has no LogicalToDeviceUnits, so these scale logical 96-DPI units by the
    /// form's current DPI themselves.
    /// </summary>
    private new int LogicalToDeviceUnits(int value) => (int)Math.Round(value * CurrentAutoScaleDimensions.Width / 96F);
    private new Size LogicalToDeviceUnits(Size value) => new(LogicalToDeviceUnits(value.Width), LogicalToDeviceUnits(value.Height));

    private void RequestStop()
    {
        if (_stopSignaled)
        {
            return;
        }
        _stopSignaled = true;
        StopRequested?.Invoke();
    }

    internal void SetAllowed(bool value)
    {
        // The flag brackets the assignment, so the CheckedChanged handler sees it as true and does
        // not raise ControlChanged.
        _updating = true;
        _control.Checked = value;
        _updating = false;
    }
}
