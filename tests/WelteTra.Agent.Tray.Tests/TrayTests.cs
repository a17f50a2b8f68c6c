using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using WelteTra.Agent.Ipc;
using WelteTra.Agent.Tray;
using WelteTra.Agent.Tray.Forms;
using Xunit;

namespace WelteTra.Agent.Tray.Tests;

public class TrayTests
{
    /// <summary>
    /// Every flag off and every value empty stands for an unpaired device.
    /// </summary>
    private static readonly AgentStatus Unpaired = new(false, null, false, 0, null, 0, false, false, false, null,
        false, false, false, false, null);

    /// <summary>
    /// Walks the whole control tree, so nested labels and buttons are found too.
    /// </summary>
    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    private static List<string> Texts(Control root) => All(root).Select(c => c.Text).ToList();

    [Fact]
    public void Unpaired_card_pairs_through_its_button()
    {
        var paired = 0;
        using var form = new StatusForm(() => { }, () => paired++);
        form.Show();
        form.Render(Unpaired);
        Assert.Contains("Máy chưa ghép với tài khoản phụ huynh", Texts(form));
        // On the unpaired card, the pairing button must call the pairing callback exactly once.
        All(form).OfType<Button>().Single(b => b.Text == "Ghép máy ngay").PerformClick();
        Assert.Equal(1, paired);
    }

    [Fact]
    public void Paired_and_locked_states_show_the_child_and_the_banner()
    {
        var website = 0;
        using var form = new StatusForm(() => website++, () => { });
        form.Show();
        var paired = Unpaired with { Paired = true, ChildName = "An" };
        form.Render(paired);
        var texts = Texts(form);
        Assert.Contains("Chào An! Học vui, chơi đúng giờ nhé.", texts);
        Assert.DoesNotContain("Bố mẹ đã khóa máy.", texts);
        // The paired card has one button, and it opens the website callback.
        All(form).OfType<Button>().Single().PerformClick();
        Assert.Equal(1, website);

        form.Render(paired with { PcLocked = true, StudyOnlyActive = true });
        Assert.Contains("Bố mẹ đã khóa máy.", Texts(form));
        // A null status means no connection to the service yet.
        form.Render(null);
        Assert.Contains("Đang kết nối với phần mềm nền…", Texts(form));
    }

    [Fact]
    public void Tray_state_follows_the_banner_priority()
    {
        var paired = Unpaired with { Paired = true };
        // Priority: no status is Disconnected, unpaired is Warning, a lock beats focus, study-only
        // is Focus, and a study requirement not yet met today is Warning.
        Assert.Equal(TrayState.Disconnected, TrayApplicationContext.StateOf(null));
        Assert.Equal(TrayState.Warning, TrayApplicationContext.StateOf(Unpaired));
        Assert.Equal(TrayState.Locked, TrayApplicationContext.StateOf(paired with { PcLocked = true, FocusModeActive = true }));
        Assert.Equal(TrayState.Focus, TrayApplicationContext.StateOf(paired with { StudyOnlyActive = true, GameRequiresStudy = true }));
        Assert.Equal(TrayState.Warning, TrayApplicationContext.StateOf(paired with { GameRequiresStudy = true }));
        Assert.Equal(TrayState.Normal, TrayApplicationContext.StateOf(paired with { GameRequiresStudy = true, StudyGoalMetToday = true }));
    }
}
