using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// One test for each of the launcher's jobs, through its own code as Main joins it.
/// </summary>
public class JobTests
{
    const string REFUSED = "تعذّر التحقق من توقيع التحديث - لم يُحمَّل أي ملف";

    [Fact]
    public void WindowOpensWithItsButtonsAndPlayDisabled()
    {
        using (Form f = L.New())
        {
            f.Show();
            foreach (string b in new[] { "play", "repair", "web", "register" })
                Assert.Contains((Control)L.Get(f, b), f.Controls.Cast<Control>());
            Assert.False(((Control)L.Get(f, "play")).Enabled);
            Assert.Null(L.Get(f, "macDraw"));
            Assert.NotNull(L.Get(f, "bg"));
            Assert.NotNull(L.Get(f, "logo"));
            Assert.Equal(FormBorderStyle.None, f.FormBorderStyle);
            Assert.Equal(RightToLeft.Yes, f.RightToLeft);
        }
    }

    [Fact]
    public void MovesHomeOnlyFromAFolderWithoutTheGame()
    {
        string dl = L.Dir(), game = L.Dir();
        foreach (string d in new[] { dl, game })
        {
            File.Copy(L.Exe, d + "CALTATIA.exe");
            Directory.CreateDirectory(d + "CALTATIA");
            File.WriteAllText(d + "CALTATIA/caltatia_launcher.cfg", "url=" + L.Portal);
        }
        File.WriteAllText(game + "metin2client.exe", "");
        try
        {
            Process p = Process.Start("mono", "\"" + dl + "CALTATIA.exe\"");
            Assert.True(p.WaitForExit(20000));
            Assert.True(File.Exists(dl + "CALTATIA/CALTATIA.exe"));
            Assert.True(L.Until(() => !File.Exists(dl + "CALTATIA.exe"), 10000));

            Process q = Process.Start("mono", "\"" + game + "CALTATIA.exe\"");
            Assert.False(q.WaitForExit(5000));
            Assert.False(File.Exists(game + "CALTATIA/CALTATIA.exe"));
            q.Kill();
        }
        finally
        {
            Process.Start("pkill", "-f \"" + dl + "CALTATIA/CALTATIA.exe\"").WaitForExit();
        }
    }

    [Fact]
    public void StatusAndNewsFollowThePortal()
    {
        using (Form f = L.Launcher(L.Dir()))
        {
            L.Call(f, "StartInfo");
            Assert.True(L.Until(() => ((List<string[]>)L.Get(f, "news")).Count > 0));
            Assert.True((bool)L.Get(f, "serverUp"));
            Assert.Equal(37, L.Get(f, "online"));
            var news = (List<string[]>)L.Get(f, "news");
            // The stand-in's fourth line is malformed and is skipped; the seventh is past the limit.
            Assert.Equal(new[] { "12", "11", "10", "9", "8" }, news.Select(r => r[0]));

            File.WriteAllText(L.PortalStatus, "0\n");
            try
            {
                L.Set(f, "online", -1);
                L.Call(f, "StartInfo");
                Assert.True(L.Until(() => (int)L.Get(f, "online") != -1));
                Assert.False((bool)L.Get(f, "serverUp"));
                Assert.Equal(0, L.Get(f, "online"));
            }
            finally { File.WriteAllText(L.PortalStatus, "1\t37\n"); }

            L.Set(f, "site", "http://127.0.0.1:1/");
            L.Set(f, "serverUp", true);
            L.Set(f, "online", -1);
            L.Call(f, "StartInfo");
            Assert.True(L.Until(() => (int)L.Get(f, "online") != -1));
            Assert.False((bool)L.Get(f, "serverUp"));
            Assert.Equal(0, L.Get(f, "online"));
        }
    }

    [Fact]
    public void UpdateOnStartIsRefusedAtTheSignatureCheck()
    {
        string d = L.Dir();
        using (Form f = L.Launcher(d))
        {
            f.Show();
            Assert.True(L.Until(() => !(bool)L.Get(f, "busy") && ((string)L.Get(f, "status")).Contains(REFUSED)));
            Assert.False(((Control)L.Get(f, "play")).Enabled);
            Assert.Contains(REFUSED, File.ReadAllText(d + "caltatia_launcher.log"));
            Assert.Equal(new[] { d + "caltatia_launcher.log" }, Directory.GetFileSystemEntries(d));
        }
    }

    [Fact]
    public void PlayStartsTheClientWithAFreshToken()
    {
        var m = Regex.Match((string)L.Call(null, "LaunchToken"), @"^--kl=(\d+)\.([0-9a-f]{40})$");
        Assert.True(m.Success);
        long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        Assert.InRange(long.Parse(m.Groups[1].Value), now - 5, now);
        string secret = (string)L.T.GetField("LAUNCH_SECRET", L.All).GetRawConstantValue();
        using (var h = new HMACSHA1(Encoding.ASCII.GetBytes(secret)))
            Assert.Equal(BitConverter.ToString(h.ComputeHash(Encoding.ASCII.GetBytes(m.Groups[1].Value))).Replace("-", "").ToLowerInvariant(), m.Groups[2].Value);

        string d = L.Dir(), record = d + "metin2client.txt";
        File.Copy(Path.Combine(Path.GetDirectoryName(L.Exe), "metin2client.exe"), d + "metin2client.exe");
        using (Form f = L.Launcher(d))
        {
            L.Call(f, "StartGame");
            Assert.True(L.Until(() => File.Exists(record) && File.ReadAllLines(record).Length == 2));
            string[] got = File.ReadAllLines(record);
            Assert.Matches(@"^--kl=\d+\.[0-9a-f]{40}$", got[0]);
            Assert.Equal(d.TrimEnd(Path.DirectorySeparatorChar), got[1]);
        }
    }

    [Fact]
    public void ChromeBoxesMinimizeAndClose()
    {
        using (Form f = L.Launcher(L.Dir()))
        {
            // Without a window manager Mono reports the state it was asked for only before the
            // window exists, so the minimize box is tried first.
            L.Call(f, "OnClickArea", null, new MouseEventArgs(MouseButtons.Left, 1, 60, 25, 0));
            Assert.Equal(FormWindowState.Minimized, f.WindowState);
            f.WindowState = FormWindowState.Normal;
            L.Set(f, "site", "http://127.0.0.1:1/");
            f.Show();
            Assert.True(L.Until(() => ((string)L.Get(f, "status")).StartsWith("تعذّر")));
            L.Call(f, "OnClickArea", null, new MouseEventArgs(MouseButtons.Left, 1, 25, 25, 0));
            Assert.True(L.Until(() => f.IsDisposed));
        }
    }

    [Fact, Trait("Category", "Wine")]
    public void WineButtonsShowAndOpenTheGameFolder()
    {
        string d = L.Dir(), record = d + "winebrowser.txt";
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Wine\Direct3D", false);
        using (Form f = L.Launcher(d + "CALTATIA\\"))
        {
            var draw = (Control)L.Get(f, "macDraw");
            Assert.Contains(draw, f.Controls.Cast<Control>());
            Assert.Contains((Control)L.Get(f, "macFolder"), f.Controls.Cast<Control>());
            Assert.EndsWith("OpenGL", draw.Text);

            Environment.SetEnvironmentVariable("WINEBROWSER_RECORD", record);
            L.Call(f, "MacOpenFolder");
            Assert.True(L.Until(() => File.Exists(record)));
            Assert.Equal(d + "CALTATIA", File.ReadAllText(record).TrimEnd('\n'));
        }
    }
}
