/*
 * Drives the About page and the ad image through the headless UI. The first test checks that the
 * progress bar starts hidden and takes a pushed value, then opens the About box twice: NO closes
 * every dialog, while YES leads to a dialog showing the update link. The second test checks the
 * link offered when the ad is clicked, then that loading rule 60004 swaps the ad image and changes
 * the link offered.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using JalsaVio;
using Xunit;

namespace TalmeLix.Tests;

public class AboutTests
{
    [AvaloniaFact]
    public async Task About_page_box_and_update_link()
    {
        var window = await Ui.Start();
        var bar = window.AboutPageInstance.GetLogicalDescendants().OfType<ProgressBar>().Single();
        Assert.False(bar.IsVisible);
        window.AboutPageInstance.UpdateProgress(40);
        // The value is polled rather than asserted at once, so the check holds even if the update
        // reaches the bar later.
        await TestApp.WaitUntil(() => bar.Value == 40);

        Ui.Click(window.AboutPageInstance.AboutButton);
        var box = await Ui.MessageBox(window);
        Assert.Contains("Acknowledgments", box.Text());
        Ui.Answer(box, "NO");
        Assert.False(Ui.Model(window).DialogManager.IsDialogOpen);

        Ui.Click(window.AboutPageInstance.AboutButton);
        Ui.Answer(await Ui.MessageBox(window), "YES");
        Assert.Equal("https://www.rennodex.example/Talmelix/Patch.php", await Ui.DialogText(window));
    }

    [AvaloniaFact]
    public async Task Ad_click_offers_its_link_and_close_ad_puts_back_the_demo()
    {
        var window = await Ui.Start();
        Ui.Call(window, "Open_AD", null, Ui.Press(window));
        Assert.Equal("https://ad.example/landing", await Ui.DialogText(window));
        // The first dialog is dismissed so that the later DialogText call reads the dialog opened
        // after rule 60004.
        Ui.Model(window).DialogManager.Dismiss();

        var adImage = window.MyImage.Source;
        Ui.LoadRule(window, 60004);
        Assert.NotSame(adImage, window.MyImage.Source);
        Ui.Call(window, "Open_AD", null, Ui.Press(window));
        Assert.Equal("https://keylol.com/?Rennodex", await Ui.DialogText(window));
    }
}
