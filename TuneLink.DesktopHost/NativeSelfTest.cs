/*
 * Runs native Windows Forms checks with no capture, no input injection and no network. It builds
 * the real sharing bar and consent dialog and drives them with clicks and posted window messages.
 * Application.DoEvents pumps the queue so handlers run before each assertion. It then tests the
 * pure rules for password and same-account grants, coordinate mapping, output sizing, frame-rate
 * limits and the InputController permission gate across sessions. Every assertion goes through
 * Check, so the first failure throws, Run prints FAIL and returns 1.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using TuneLink.Customer;
using TuneLink.Shared;

namespace TuneLink.DesktopHost;

internal static class NativeSelfTest
{
    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, uint message, nint word, nint value);

    internal static int Run()
    {
        // Deliberately no screen I/O here, while still exercising actual native Windows Forms
        // object construction and message handling.
        var passed = 0;
        try
        {
            // The first window checks collapse and expand, and checks that StopRequested fires
            // exactly once even when a stop click is followed by a close.
            using (var sharing = new SharingWindow("本机窗口可见性测试", allowControl: false, hotkeyAvailable: false))
            {
                var stops = 0;
                var changes = 0;
                sharing.StopRequested += () => stops++;
                sharing.ControlChanged += _ => changes++;
                sharing.Show();
                // Processes pending messages so showing, layout and painting finish before
                // visibility is read.
                Application.DoEvents();

                Check(VisibleAssistanceWindow.IsActuallyVisible(sharing), "隐藏控制台启动仍显示本机停止窗口", ref passed);
                // Kept so that collapse can be shown to shrink the window and expand to restore
                // this exact size.
                var expanded = sharing.Size;
                // Materialized once; each Single call throws if the expected control is missing or
                // duplicated, which surfaces as FAIL.
                var controls = Descendants(sharing).ToArray();
                var collapse = controls.OfType<Button>().Single(item => item.Text == "收起");
                var stop = controls.OfType<Button>().Single(item => item.AccessibleName == "立即停止协助");
                var control = controls.OfType<CheckBox>().Single();
                Check(collapse.Visible && collapse.Enabled, "展开布局显示收起按钮", ref passed);

                collapse.PerformClick();
                Application.DoEvents();
                Check(stops == 0 && collapse.Text == "展开", "收起动作不停止会话", ref passed);
                Check(
                    sharing.Width < expanded.Width && sharing.Height < expanded.Height && !control.Visible,
                    $"收起减少共享提示占用空间（{expanded.Width}×{expanded.Height} → {sharing.Width}×{sharing.Height}）",
                    ref passed);
                Check(
                    sharing.TopMost &&
                    sharing.WindowState == FormWindowState.Normal &&
                    VisibleAssistanceWindow.IsActuallyVisible(sharing) &&
                    controls.OfType<Label>().Any(item => item.Text == "正在共享屏幕" && item.Visible) &&
                    stop.Visible && stop.Enabled,
                    "收起后共享状态与停止按钮始终可见",
                    ref passed);

                // Control is granted while the bar is collapsed, so that expanding can be checked
                // to keep the box checked; the check still needs changes to be 0 after SetAllowed.
                sharing.SetAllowed(true);
                collapse.PerformClick();
                Application.DoEvents();
                Check(
                    stops == 0 && changes == 0 && sharing.Size == expanded &&
                    control.Visible && control.Checked,
                    "展开恢复布局与现有授权",
                    ref passed);

                // The system minimize command must only move to the recoverable collapsed presentation;
                // it is not the user's explicit stop button and must not end the session.
                PostMessage(sharing.Handle, 0x0112, 61_472, 0);
                // PostMessage only queues the command, so this pump is what delivers it before the
                // check.
                Application.DoEvents();
                Check(
                    stops == 0 &&
                    collapse.Text == "展开" &&
                    sharing.WindowState == FormWindowState.Normal &&
                    VisibleAssistanceWindow.IsActuallyVisible(sharing),
                    "系统最小化命令只收起状态条",
                    ref passed);
                // Stop is clicked and then the window is closed, and the count must still be 1, so
                // the later close must not raise a second stop.
                stop.PerformClick();
                sharing.Close();
                Check(stops == 1, "停止按钮和随后的窗口清理只触发一次停止", ref passed);
            }

            using (var sharing = new SharingWindow("本机关闭测试", allowControl: false, hotkeyAvailable: false))
            {
                var stops = 0;
                sharing.StopRequested += () => stops++;
                sharing.Show();
                Application.DoEvents();
                // The second window sees only this posted message, with no stop click, and must
                // still raise StopRequested once and end up hidden.
                PostMessage(sharing.Handle, 0x0010, 0, 0);
                Application.DoEvents();
                Check(stops == 1 && !sharing.Visible, "关闭共享窗口仍然停止协助", ref passed);
            }

            // Drive the real modal state machine. The exact actionable button grants control.
            using (var consent = new ConsentWindow(allowPassword: false))
            {
                // AllowControl must be false before the dialog has been shown at all.
                Check(!consent.AllowControl, "同意前不授权鼠标键盘", ref passed);
                var controls = Descendants(consent).ToArray();
                // The dialog must contain exactly one button, no check box or combo box, and a
                // single label whose text is the title.
                Check(
                    controls.OfType<Button>().Count() == 1 &&
                    !controls.Any(item => item is CheckBox || item is ComboBox) &&
                    controls.OfType<Label>().Select(item => item.Text).SequenceEqual(new[] { "远程连接请求" }),
                    "确认窗仅标题与单个同意按钮",
                    ref passed);
                // BeginInvoke queues the click to run inside the modal loop that ShowDialog
                // starts, so the dialog's own button path sets the result.
                consent.Shown += (_, _) => consent.BeginInvoke(new Action(() => controls.OfType<Button>().Single().PerformClick()));
                Check(consent.ShowDialog() == DialogResult.OK && consent.AllowControl, "实际同意后授权键鼠（独立窗无采集入口）", ref passed);
            }

            using (var consent = new ConsentWindow(allowPassword: false))
            {
                // The modal window must never be unhandled-closed or require a host crash for denial.
                consent.Shown += (_, _) => consent.BeginInvoke(new Action(() =>
                    PostMessage(consent.Handle, 0x0010, 0, 0)));
                // Closing through a message must give Cancel and leave AllowControl false, and it
                // must not throw.
                Check(consent.ShowDialog() == DialogResult.Cancel && !consent.AllowControl, "窗口关闭等于拒绝", ref passed);
            }

            using (var consent = new ConsentWindow(allowPassword: false))
            {
                consent.Shown += (_, _) => consent.BeginInvoke(new Action(() =>
                    PostMessage(consent.Handle, 0x0100, 27, 0)));
                // A posted key message must also end the dialog as a refusal.
                Check(consent.ShowDialog() == DialogResult.Cancel && !consent.AllowControl, "Esc仍可拒绝", ref passed);
            }

            // The four cases show that only AuthMode "password" together with
            // PasswordAccessGranted gives a grant; either one alone does not.
            Check(
                !new HostCommand().HasPasswordGrant &&
                !new HostCommand { AuthMode = "password" }.HasPasswordGrant &&
                !new HostCommand { AuthMode = "approval", PasswordAccessGranted = true }.HasPasswordGrant &&
                new HostCommand { AuthMode = "password", PasswordAccessGranted = true }.HasPasswordGrant,
                "密码直连需要本机明确授权",
                ref passed);

            // The same-account grant needs its own flag, so PasswordAccessGranted never satisfies
            // it and the flag is ignored under "approval".
            Check(
                !new HostCommand { AuthMode = "sameAccount" }.HasSameAccountGrant &&
                !new HostCommand { AuthMode = "sameAccount", PasswordAccessGranted = true }.HasSameAccountGrant &&
                !new HostCommand { AuthMode = "approval", SameAccountAccessGranted = true }.HasSameAccountGrant &&
                new HostCommand { AuthMode = "sameAccount", SameAccountAccessGranted = true }.HasSameAccountGrant,
                "同账号直连使用独立本机授权",
                ref passed);

            // The virtual screen spans x −100..100 and y −50..50. The first monitor's top-left
            // (−100, 0) lies at the left edge and halfway down, which the expected point gives as
            // 0 and 32768 on a 0–65535 scale.
            var virtualScreen = new Rectangle(-100, -50, 201, 101);
            Check(InputController.TryMapPosition(new Rectangle(-100, 0, 101, 51), virtualScreen, 0, 0, out var mappedA) &&
                  mappedA == new Point(0, 32768), "负坐标显示器映射", ref passed);
            // Normalized x 1 on the upper monitor reaches x 100, the virtual right edge, which
            // maps to 65535; its top y −50 maps to 0.
            Check(InputController.TryMapPosition(new Rectangle(0, -50, 101, 51), virtualScreen, 1, 0, out var mappedB) &&
                  mappedB == new Point(65535, 0), "上方显示器映射", ref passed);
            // NaN and a value just past 1 must both be rejected instead of being clamped.
            Check(!InputController.TryMapPosition(virtualScreen, virtualScreen, double.NaN, 0, out _) &&
                  !InputController.TryMapPosition(virtualScreen, virtualScreen, 1.01, 0, out _), "越界/非数输入拒绝", ref passed);
            // 3840×2160 is cut by a factor of 3 to exactly 1280×720; for the portrait 1080×1920
            // the height bounds it at 720/1920 = 0.375, so the width is 405.
            Check(ScreenCapture.OutputSize(new Rectangle(0, 0, 3840, 2160), 1280, 720) == new Size(1280, 720), "4K 等比缩放限制", ref passed);
            Check(ScreenCapture.OutputSize(new Rectangle(0, 0, 1080, 1920), 1280, 720) == new Size(405, 720), "竖屏等比缩放", ref passed);
            var rejected = false;
            // A rate of 11 fps must throw HostFailure; any other exception escapes to the outer
            // catch and fails the run.
            try { CaptureOptions.From(new HostCommand { Fps = 11 }, null); }
            catch (HostFailure) { rejected = true; }
            Check(rejected, "过量帧率拒绝", ref passed);
            rejected = false;
            // A 16384-square source must be refused with ArgumentOutOfRangeException.
            try { ScreenCapture.OutputSize(new Rectangle(0, 0, 16_384, 16_384), 1280, 720); }
            catch (ArgumentOutOfRangeException) { rejected = true; }
            Check(rejected, "源位图资源上限", ref passed);

            // The key message targets screen 0 at revision 1, and the later SetScreen calls match
            // those values.
            var initial = new InputController(Rectangle.Empty);
            using var first = new CancellationTokenSource();
            var key = new WireMessage { Input = "keyDown", Key = 65, ScreenId = 0, ScreenRevision = 1 };
            Check(!initial.CanApply(key, first.Token), "初始输入默认禁止", ref passed);
            // Binding the session, then setting the screen, then allowing with that same token is
            // the order that opens the gate.
            initial.BindSession(first.Token);
            initial.SetScreen(new Rectangle(0, 0, 100, 100), 0, 1);
            initial.SetAllowed(true, first.Token);
            Check(initial.CanApply(key, first.Token), "当前会话和屏幕版本可通过权限门禁", ref passed);
            // Each `with` copy changes one field, so the check shows that a revision mismatch and
            // a screen mismatch are each enough to reject.
            Check(!initial.CanApply(key with { ScreenRevision = 2 }, first.Token) &&
                  !initial.CanApply(key with { ScreenId = 1 }, first.Token), "旧屏幕/错误屏幕输入拒绝", ref passed);

            using var second = new CancellationTokenSource();
            initial.BindSession(second.Token);
            // An approval that carries the first token after rebinding to the second must not open
            // the second session.
            initial.SetAllowed(true, first.Token);
            Check(!initial.CanApply(key, second.Token), "旧批准不能开放新会话", ref passed);
            initial.SetScreen(new Rectangle(0, 0, 100, 100), 0, 1);
            // Even with the screen set correctly, an approval made with a cancelled token must
            // leave input closed.
            second.Cancel();
            initial.SetAllowed(true, second.Token);
            Check(!initial.CanApply(key, second.Token), "已取消会话不能重新开启输入", ref passed);

            // Every failure throws before reaching here, so the count is printed as both passed
            // and total.
            Console.WriteLine($"PASS {passed}/{passed}; no capture, no SendInput, no network");
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine($"FAIL {error.GetType().Name}: {error.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Walks the control tree depth-first, yielding each parent before its children, and does so
    /// lazily.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (var nested in Descendants(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// Throws with the check's name as the message, so the FAIL line names the assertion that
    /// broke.
    /// </summary>
    private static void Check(bool condition, string name, ref int count)
    {
        if (!condition)
        {
            throw new InvalidOperationException(name);
        }
        Console.WriteLine("PASS " + name);
        count++;
    }
}
