using Hermes.Contracts.DataTransfer;
using Hermes.Contracts.Hotkeys;
using Hermes.Menu;
using Hermes.Platforms.Windows;
using Windows.Win32.Simulation;
using static Windows.Win32.UI.Input.KeyboardAndMouse.HOT_KEY_MODIFIERS;

namespace Hermes.Platforms.Windows.Tests;

// The stand-in clipboard and hotkey table are process-wide, so these run one after another in one class.
public class WindowsPlatformJobTests
{
    private const HermesDataFormats All = HermesDataFormats.Text | HermesDataFormats.Html | HermesDataFormats.Image |
        HermesDataFormats.Files | HermesDataFormats.Url;

    [Fact]
    public void Clipboard_round_trips_every_format_and_clears()
    {
        var clipboard = WindowsPlatform.CreateClipboardBackend();
        var png = DibFormat.ToPng(DibFormat.FromBgra(2, 1, [1, 2, 3, 255, 4, 5, 6, 128])!)!;
        var url = new Uri("https://example.com/a?b=1");
        clipboard.Write(new HermesDataPackage
        {
            Text = "héllo", Html = "<b>wörld</b>", Png = png, Files = [@"C:\a.txt", @"D:\b c\é.png"], Url = url,
            Custom = new Dictionary<string, ReadOnlyMemory<byte>> { ["application/x-hermes"] = new byte[] { 7, 0, 9 } },
        });

        Assert.Equal(All, clipboard.GetFormats());
        Assert.True(clipboard.HasCustom("Application/X-Hermes"));
        Assert.False(clipboard.HasCustom("application/x-other"));
        var read = clipboard.Read(All, ["application/x-hermes"]);
        Assert.Equal("héllo", read.Text);
        Assert.Equal("<b>wörld</b>", read.Html);
        Assert.Equal(png, read.Png!.Value.ToArray());
        Assert.Equal([@"C:\a.txt", @"D:\b c\é.png"], read.Files);
        Assert.Equal(url, read.Url);
        Assert.Equal([7, 0, 9], read.Custom["application/x-hermes"].ToArray());

        clipboard.Clear();
        Assert.Equal(HermesDataFormats.None, clipboard.GetFormats());
        Assert.False(clipboard.HasCustom("application/x-hermes"));
    }

    [Fact]
    public void Monitoring_raises_Changed_only_while_started()
    {
        var clipboard = WindowsPlatform.CreateClipboardBackend();
        using var changed = new SemaphoreSlim(0);
        clipboard.Changed += () => changed.Release();
        clipboard.StartMonitoring();
        clipboard.Write(new HermesDataPackage { Text = "one" });
        Assert.True(changed.Wait(5000));

        clipboard.StopMonitoring();
        clipboard.Write(new HermesDataPackage { Text = "two" });
        Assert.False(changed.Wait(300));
    }

    [Fact]
    public async Task Hotkeys_register_activate_conflict_and_unregister()
    {
        var hotkeys = WindowsPlatform.CreateGlobalHotkeyBackend();
        var activated = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        hotkeys.Activated += id => activated.TrySetResult(id);
        var ctrlShiftK = new Accelerator(Key.K, Ctrl: true, Shift: true);

        var result = await hotkeys.RegisterAsync("open", ctrlShiftK, "Open", default);
        Assert.Equal((HermesHotkeyStatus.Registered, "Ctrl+Shift+K"), (result.Status, result.Accelerator));
        Assert.True(SimulatedInput.PressHotKey(MOD_CONTROL | MOD_SHIFT, 0x4B));
        Assert.Equal("open", await activated.Task.WaitAsync(TimeSpan.FromSeconds(5)));

        var other = WindowsPlatform.CreateGlobalHotkeyBackend();
        Assert.Equal(HermesHotkeyStatus.Conflict, (await other.RegisterAsync("x", ctrlShiftK, "", default)).Status);
        var fn = await hotkeys.RegisterAsync("fn", new Accelerator(Key.Fn, Ctrl: true), "", default);
        Assert.Equal(HermesHotkeyStatus.UnsupportedKey, fn.Status);

        var exit = ((WindowsGlobalHotkeyBackend)hotkeys).ThreadExit!;
        await hotkeys.UnregisterAsync("open");
        Assert.False(SimulatedInput.PressHotKey(MOD_CONTROL | MOD_SHIFT, 0x4B));
        await exit.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
