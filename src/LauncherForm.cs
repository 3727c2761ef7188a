/*
 * Runs a borderless Windows Forms launcher that paints its own frame, server status, news and
 * progress bar, and keeps the game folder in step with a signed remote file list. Update verifies
 * the list, checks each file by size and SHA-1 (using a size and timestamp cache to skip
 * rehashing), then splits differing files into 16 MiB segments that ten worker threads pull from
 * one shared queue. Each Job's Done array holds per-segment progress: workers write it, and the
 * monitoring loop saves it to a .seg file so a restarted launcher resumes. FinishJob hashes each
 * finished file and moves it into place. Background threads reach the form only through UI and
 * SetStatus, which post to the UI thread, and Main may first relocate the executable and restart
 * from there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// اللانشر الرسمي لـ CALTATIA.
// • واجهة ذهبية مخصصة (بلا شريط ويندوز)
// • تحديث أكثر من ملف دفعة واحدة من المستودع، مع فحص الحجم ومجموع sha1
internal class LauncherForm : Form
{
    /// <summary>
    /// The game executable. Play is enabled after a successful update only if this file exists, and
    /// MoveHome treats its presence as a sign that the folder is already a game install.
    /// </summary>
    const string GAME_EXE = "metin2client.exe";
    /// <summary>
    /// Manifest path that marks the launcher's own entry. That entry downloads to a .new file and
    /// is swapped in after the update instead of being overwritten in place.
    /// </summary>
    const string SELF = "CALTATIA.exe";
    /// <summary>
    /// RSA public key in .NET XML form, used only in Update to verify the manifest signature before
    /// any entry is trusted.
    /// </summary>
    const string PATCH_PUBLIC_KEY = "<RSAKeyValue><Modulus>sniZjNUTugp3her4rzfDlpJ6U7dA85WLKxiPfSHMecbst+p1+2Nic0dVZRePsm47GBD7kQIj4K5ha/zSbQ529t0okbmCcz3lfQdDO6CGPiHsiK+h4bTj0Z/NVl2nkEs2mBEnY4XGHaQPpiVwn4Ec1bnJ4FahMCxQWPAf+SJOvXhF5XXJ+SgVtOrmCsFhtSfXUGDV/XKpqQ/MQobH67dp2p+5q0ZG5sICHaCldRVigsnRwTQfgtugBfdq1BCnxNgsosmLVK827mvnU48OLfIQybFleTY8aYkZzIG9E1jxjnEBDYCITVnDVnAZsGm6GOOq1OSZ4N55CujA4svglCm6Wcm2GYC7nNrorhOd9PuQt85a0YeQ1aJRK17jMcKE18Lt3UUlxLb0K6BxuIQVSEXKL9tHmwBb6vXHieq35h8Pg/wdaYU82vXQQMlkAkitjNnxQB/zmell26j399A5jOENflU1EM3BKUrnWFqXs0+pSBTFcNWYIM3vLUZb/jVQ3dOF</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// HKCU registry key whose "renderer" value MacVulkan reads and MacToggleDraw writes.
    /// </summary>
    const string WINE_D3D = @"Software\Wine\Direct3D";
    /// <summary>
    /// Segment size of 16 MiB (16 &lt;&lt; 20 = 16,777,216 bytes). For example, a 40 MiB file
    /// becomes three segments of 16, 16 and 8 MiB.
    /// </summary>
    const long SEG = 16 << 20;
    /// <summary>
    /// Number of download threads that share the segment queue.
    /// </summary>
    const int WORKERS = 10;
    /// <summary>
    /// Key for the HMAC in LaunchToken, converted to bytes as ASCII.
    /// </summary>
    const string LAUNCH_SECRET = "<launch-secret>";
    /// <summary>
    /// Used as the window title, the message box caption, the desktop shortcut name and the folder
    /// name that MoveHome relocates into.
    /// </summary>
    const string HOME = "CALTATIA";

    /// <summary>
    /// Base URL. Every request appends a relative path to it, so ReadConfig keeps exactly one
    /// trailing slash.
    /// </summary>
    string site = "https://game-portal.example/";
    readonly string dir = AppDomain.CurrentDomain.BaseDirectory;
    Image bg, logo;
    /// <summary>
    /// status, detail and progress are drawn by OnPaint and changed through SetStatus and Finish.
    /// progress runs from 0 to 1, and scanning fills the first 0.15.
    /// </summary>
    string status = "جارٍ الاتصال بالسيرفر...";
    string detail = "";
    double progress = 0;
    bool serverUp = false;
    /// <summary>
    /// -1 means the status check has not finished yet, and OnPaint shows the "checking" text for
    /// that case. StartInfo sets it to 0 or more afterwards.
    /// </summary>
    int online = -1;
    /// <summary>
    /// Each row is one tab-split news line with at least four fields. Field 0 goes into the news
    /// URL, field 2 picks the label, and fields 3 and 1 are displayed.
    /// </summary>
    List<string[]> news = new List<string[]>();
    GoldButton play, repair, web, register;
    GoldButton macDraw, macFolder;
    /// <summary>
    /// Set while an update runs. It blocks a second StartUpdate and makes closing ask for
    /// confirmation.
    /// </summary>
    bool busy = false;
    /// <summary>
    /// Client-area point where the left-button drag started.
    /// </summary>
    Point dragFrom;

    // ----------------------------------------------------------- واجهات النظام
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    static extern IntPtr GetModuleHandle(string name);
    /// <summary>
    /// GetModuleHandle and GetProcAddress are used only by IsWine.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
    static extern IntPtr GetProcAddress(IntPtr module, string name);

    public LauncherForm()
    {
        Text = HOME;
        ClientSize = new Size(980, 600);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        DoubleBuffered = true;
        RightToLeft = RightToLeft.Yes;
        BackColor = Color.FromArgb(20, 17, 13);
        // Takes the icon from the running executable. If that fails, the default icon stays.
        try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }
        bg = LoadImage("CALTATIA.bg.jpg");
        logo = LoadImage("CALTATIA.logo.png");
        // Must run before Shown starts the background threads, since they read site.
        ReadConfig();

        // Play starts disabled and is enabled only by Finish after a successful update.
        play = new GoldButton("ابدأ اللعب", true) { Bounds = new Rectangle(40, 520, 240, 56), Enabled = false };
        repair = new GoldButton("فحص وإصلاح الملفات", false) { Bounds = new Rectangle(300, 532, 170, 36) };
        web = new GoldButton("الموقع", false) { Bounds = new Rectangle(690, 532, 120, 36) };
        register = new GoldButton("إنشاء حساب", false) { Bounds = new Rectangle(820, 532, 130, 36) };
        play.Click += delegate { StartGame(); };
        repair.Click += delegate { StartUpdate(true); };
        web.Click += delegate { Open(site); };
        register.Click += delegate { Open(site + "register.php"); };
        Controls.AddRange(new Control[] { play, repair, web, register });

        // تحت Wine فقط (ماك) — الأزرار لا تظهر على الويندوز.
        if (IsWine())
        {
            // These buttons, and so macDraw, exist only under Wine. MacToggleDraw uses macDraw and
            // is reached only from macDraw's own click.
            macDraw = new GoldButton(MacDrawText(), false) { Bounds = new Rectangle(478, 532, 104, 36) };
            macFolder = new GoldButton("مجلد اللعبة", false) { Bounds = new Rectangle(586, 532, 98, 36) };
            macDraw.Click += delegate { MacToggleDraw(); };
            macFolder.Click += delegate { MacOpenFolder(); };
            Controls.AddRange(new Control[] { macDraw, macFolder });
        }

        MouseDown += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) dragFrom = e.Location; };
        // The window moves by the cursor's offset from the press point. Because the window follows
        // the cursor, that point stays valid for the whole drag.
        MouseMove += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) Location = new Point(Location.X + e.X - dragFrom.X, Location.Y + e.Y - dragFrom.Y); };
        MouseClick += OnClickArea;
        // CleanOld first removes the .old executable left by a self-update. The info and update
        // threads then start and run at the same time.
        Shown += delegate { CleanOld(); StartInfo(); StartUpdate(false); };
    }

    /// <summary>
    /// Returns null when the embedded resource is missing. OnPaint checks for null and skips the
    /// image.
    /// </summary>
    Image LoadImage(string name)
    {
        Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        return s == null ? null : Image.FromStream(s);
    }

    void ReadConfig()
    {
        try
        {
            string f = Path.Combine(dir, "caltatia_launcher.cfg");
            if (File.Exists(f))
                foreach (string line in File.ReadAllLines(f))
                    if (line.StartsWith("url=")) site = line.Substring(4).Trim().TrimEnd('/') + "/";
        }
        catch { }
    }

    void Open(string url)
    {
        // Passes the URL to the shell, which opens the default browser. Failures are ignored.
        try { Process.Start(url); } catch { }
    }

    static bool IsWine()
    {
        // wine_get_version is exported by Wine's ntdll. On Windows, GetProcAddress returns zero
        // for it, so the result is false.
        try { return GetModuleHandle("ntdll.dll") != IntPtr.Zero && GetProcAddress(GetModuleHandle("ntdll.dll"), "wine_get_version") != IntPtr.Zero; }
        catch { return false; }
    }

    // يستخدم Vulkan فقط إذا اختارته أنت من الزر — الافتراضي هو OpenGL.
    static bool MacVulkan()
    {
        try
        {
            // A missing key, a missing value or any other value counts as OpenGL. Only "vulkan",
            // in any letter case, selects Vulkan.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(WINE_D3D))
                return k != null && string.Equals(k.GetValue("renderer") as string, "vulkan", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    static string MacDrawText()
    {
        return "الرسم: " + (MacVulkan() ? "Vulkan" : "OpenGL");
    }

    // يبدّل المفتاح renderer في إعدادات Wine بين vulkan و gl.
    // التغيير يسري عند تشغيل اللعبة التالي فقط.
    void MacToggleDraw()
    {
        // The new state is the opposite of what the registry holds now, so repeated clicks
        // alternate.
        bool toVulkan = !MacVulkan();
        try
        {
            // CreateSubKey opens the key, creating it if it is absent, so the first toggle works
            // on a fresh Wine prefix.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(WINE_D3D))
                k.SetValue("renderer", toVulkan ? "vulkan" : "gl");
        }
        catch (Exception e)
        {
            MessageBox.Show("تعذّر تغيير طريقة الرسم: " + e.Message, HOME, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            return;
        }
        // The label is read back from the registry, so the button shows the value that was
        // actually stored.
        macDraw.Text = MacDrawText();
        macDraw.Invalidate();
        MessageBox.Show("طريقة الرسم الآن: " + (toVulkan ? "Vulkan" : "OpenGL") + "\nتعمل من التشغيل القادم للعبة. إذا صارت اللعبة أبطأ أو لم تظهر الصورة، ارجع إلى الطريقة الأخرى من نفس الزر.", HOME, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
    }

    // winebrowser يفتح المجلد بنافذة Finder؛ عند فشله يُستخدم explorer.exe داخل Wine.
    void MacOpenFolder()
    {
        try
        {
            // A trailing backslash is trimmed because a backslash just before the closing quote
            // would escape that quote when the argument string is parsed.
            Process.Start(new ProcessStartInfo("winebrowser", "\"" + dir.TrimEnd('\\') + "\"") { UseShellExecute = false });
        }
        catch
        {
            try { Process.Start("explorer.exe", "\"" + dir + "\""); } catch { }
        }
    }

    /// <summary>
    /// Hit boxes in client coordinates, shared by OnPaint, which draws the glyphs in them, and
    /// OnClickArea, which tests clicks against them.
    /// </summary>
    Rectangle closeBox { get { return new Rectangle(14, 12, 28, 28); } }
    Rectangle minBox { get { return new Rectangle(48, 12, 28, 28); } }

    /// <summary>
    /// Repaints the whole face from fields alone: background, frame, title, status panel, news
    /// rows, progress bar and status texts.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        if (bg != null)
        {
            // Cover scaling takes the larger ratio so the image fills the window and the overflow
            // is cropped evenly. A 1920x1080 image in a 980x600 window scales by 0.556 (not 0.510)
            // to about 1067x600, drawn at x ≈ -43.
            float scale = Math.Max((float)Width / bg.Width, (float)Height / bg.Height);
            g.DrawImage(bg, (Width - bg.Width * scale) / 2, (Height - bg.Height * scale) / 2, bg.Width * scale, bg.Height * scale);
        }
        // A vertical gradient runs from nearly clear at the top to nearly opaque at the bottom,
        // keeping the text readable over the picture.
        using (LinearGradientBrush shade = new LinearGradientBrush(ClientRectangle, Color.FromArgb(60, 0, 0, 0), Color.FromArgb(235, 12, 10, 8), 90f))
            g.FillRectangle(shade, ClientRectangle);
        using (Pen border = new Pen(Color.FromArgb(120, 230, 180, 80)))
            g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);

        // أزرار الإغلاق والتصغير يدوياً لأن الشريط القياسي مخفي (FormBorderStyle.None)
        using (Font wf = new Font("Segoe UI", 12, FontStyle.Bold))
        {
            TextRenderer.DrawText(g, "✕", wf, closeBox, Color.FromArgb(220, 210, 190), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, "—", wf, minBox, Color.FromArgb(220, 210, 190), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // الشعار فوق اليمين
        if (logo != null)
            g.DrawImage(logo, Width - 150, 20, 120, 120);

        TextFormatFlags right = TextFormatFlags.Right | TextFormatFlags.RightToLeft;
        using (Font tf = new Font("Segoe UI", 26, FontStyle.Bold))
            TextRenderer.DrawText(g, HOME, tf, new Rectangle(Width - 460, 40, 300, 50), Color.FromArgb(246, 214, 138), right);
        using (Font sf = new Font("Segoe UI", 11))
            TextRenderer.DrawText(g, "عالم الساموراي الذهبي", sf, new Rectangle(Width - 460, 92, 300, 26), Color.FromArgb(207, 194, 168), right);

        // حالة السيرفر
        Rectangle st = new Rectangle(40, 60, 250, 86);
        Panel(g, st);
        using (SolidBrush dot = new SolidBrush(serverUp ? Color.FromArgb(89, 214, 106) : Color.FromArgb(224, 86, 63)))
            g.FillEllipse(dot, st.Right - 28, st.Y + 18, 10, 10);
        // Shows "running" when serverUp is true, "checking" while online is still -1, and
        // otherwise "stopped". A failed check sets online to 0, so it shows as stopped.
        using (Font bf = new Font("Segoe UI", 11, FontStyle.Bold))
            TextRenderer.DrawText(g, serverUp ? "السيرفر يعمل" : (online < 0 ? "جارٍ الفحص..." : "السيرفر متوقف"), bf, new Rectangle(st.X + 10, st.Y + 10, st.Width - 46, 26), Color.FromArgb(236, 230, 218), right);
        using (Font mf = new Font("Segoe UI", 10))
            TextRenderer.DrawText(g, online >= 0 ? "المتصلون الآن: " + online : "", mf, new Rectangle(st.X + 10, st.Y + 44, st.Width - 24, 26), Color.FromArgb(170, 160, 140), right);

        // الأخبار
        Rectangle np = new Rectangle(Width - 470, 170, 430, 300);
        Panel(g, np);
        using (Font nh = new Font("Segoe UI", 12, FontStyle.Bold))
            TextRenderer.DrawText(g, "آخر الأخبار", nh, new Rectangle(np.X + 16, np.Y + 12, np.Width - 32, 28), Color.FromArgb(246, 214, 138), right);
        using (Font nf = new Font("Segoe UI", 10.5f))
        using (Font nm = new Font("Segoe UI", 9))
        {
            // News rows start at np.Y + 52 = 222 and are 50 px apart. OnClickArea relies on the
            // same numbers to map a click to a row.
            int y = np.Y + 52;
            if (news.Count == 0)
                TextRenderer.DrawText(g, "لا توجد أخبار حالياً.", nf, new Rectangle(np.X + 16, y, np.Width - 32, 24), Color.FromArgb(150, 140, 120), right);
            foreach (string[] n in news)
            {
                // "patch" and "preview" get their own labels, and any other kind shows the generic
                // news label.
                string kind = n[2] == "patch" ? "تحديث" : (n[2] == "preview" ? "معاينة" : "خبر");
                TextRenderer.DrawText(g, n[3], nf, new Rectangle(np.X + 16, y, np.Width - 32, 24), Color.FromArgb(236, 230, 218), right | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(g, kind + " · " + n[1], nm, new Rectangle(np.X + 16, y + 24, np.Width - 32, 20), Color.FromArgb(150, 140, 120), right);
                y += 50;
            }
        }

        // شريط التحميل وحالة التحميل (فوق الازرار السفلية)
        Rectangle bar = new Rectangle(300, 488, 650, 14);
        using (GraphicsPath bp = GoldButton.Round(bar, 7))
        using (SolidBrush track = new SolidBrush(Color.FromArgb(160, 0, 0, 0)))
            g.FillPath(track, bp);
        if (progress > 0)
        {
            // The fill is clamped to 1.0 and is at least 14 px, the bar height, so even a tiny
            // fraction shows. A progress of 0.5 gives 325 px.
            int w = Math.Max(14, (int)(bar.Width * Math.Min(1.0, progress)));
            // The fill is anchored to the bar's right edge and grows leftward, matching the
            // right-to-left layout.
            Rectangle fill = new Rectangle(bar.Right - w, bar.Y, w, bar.Height);
            using (GraphicsPath fp = GoldButton.Round(fill, 7))
            using (LinearGradientBrush lg = new LinearGradientBrush(fill, Color.FromArgb(246, 214, 138), Color.FromArgb(214, 160, 60), 0f))
                g.FillPath(lg, fp);
        }
        using (Font sf = new Font("Segoe UI", 10.5f, FontStyle.Bold))
            TextRenderer.DrawText(g, status, sf, new Rectangle(300, 458, 650, 26), Color.FromArgb(236, 230, 218), right);
        // The detail text shares the status rectangle but is left-aligned, so the file path and
        // the status text sit at opposite ends.
        using (Font df = new Font("Segoe UI", 9))
            TextRenderer.DrawText(g, detail, df, new Rectangle(300, 458, 650, 26), Color.FromArgb(150, 140, 120), TextFormatFlags.EndEllipsis);
    }

    void Panel(Graphics g, Rectangle r)
    {
        using (GraphicsPath p = GoldButton.Round(r, 10))
        using (SolidBrush fill = new SolidBrush(Color.FromArgb(185, 18, 16, 13)))
        using (Pen line = new Pen(Color.FromArgb(50, 255, 255, 255)))
        {
            g.FillPath(fill, p);
            g.DrawPath(line, p);
        }
    }

    /// <summary>
    /// Handles the custom close and minimize boxes, then maps clicks in the news panel to rows.
    /// </summary>
    void OnClickArea(object s, MouseEventArgs e)
    {
        if (closeBox.Contains(e.Location)) { Close(); return; }
        if (minBox.Contains(e.Location)) { WindowState = FormWindowState.Minimized; return; }
        Rectangle np = new Rectangle(Width - 470, 170, 430, 300);
        if (np.Contains(e.Location))
        {
            // Row index is (Y − 222) / 50, so a click at Y = 300 opens news[1]. The Y ≥ 222 test
            // is needed because integer division rounds toward zero: Y = 200 would otherwise give
            // row 0.
            int i = (e.Y - 222) / 50;
            if (e.Y >= 222 && i >= 0 && i < news.Count) Open(site + "news.php?id=" + news[i][0]);
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Asks only while busy, with No as the default button. Any answer other than Yes cancels
        // the close.
        if (busy && MessageBox.Show("التحديث جارٍ. هل تريد الإغلاق؟", HOME, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) != DialogResult.Yes)
            e.Cancel = true;
        base.OnFormClosing(e);
    }

    void UI(Action a)
    {
        // BeginInvoke queues the action without waiting. Calls after disposal, or before or after
        // the window handle exists, are dropped.
        if (IsDisposed) return;
        try { BeginInvoke(a); } catch { }
    }

    void SetStatus(string s, string d, double p)
    {
        // Invalidates only the strip holding the status texts and the bar (x 290–960, y 450–510)
        // to limit repainting.
        UI(delegate { status = s; detail = d; progress = p; Invalidate(new Rectangle(290, 450, 670, 60)); });
    }

    WebClient Client()
    {
        // A new client per request, since several threads download at once. Responses are decoded
        // as UTF-8.
        var c = new WebClient();
        c.Encoding = Encoding.UTF8;
        c.Headers[HttpRequestHeader.UserAgent] = "CALTATIA-Launcher/1";
        return c;
    }

    /// <summary>
    /// Loads server status, then news, on one background thread. A status reply like "1\t37" means
    /// up with 37 online. "0" means down with 0 online. An empty reply or a non-numeric count falls
    /// to the catch, which sets down and 0.
    /// </summary>
    void StartInfo()
    {
        new Thread(delegate()
        {
            try
            {
                string[] p = Client().DownloadString(site + "api/status.php").Trim().Split('\t');
                serverUp = p[0] == "1";
                online = (p.Length > 1) ? int.Parse(p[1]) : 0;
            }
            catch { serverUp = false; online = 0; }
            try
            {
                var list = new List<string[]>();
                foreach (string line in Client().DownloadString(site + "api/news.php").Split('\n'))
                {
                    var f = line.Trim('\r').Split('\t');
                    // Keeps at most the first five lines that have four or more fields.
                    if (f.Length >= 4 && list.Count < 5) list.Add(f);
                }
                // The list is built aside and assigned in one step, so OnPaint sees either the old
                // list or the complete new one.
                news = list;
            }
            catch { }
            UI(delegate { Invalidate(); });
        }) { IsBackground = true }.Start();
    }

    // ----------------------------------------------------------- التحديث (متعدد الخيوط، تجزئات قابلة للاستئناف)
    void StartUpdate(bool full)
    {
        // Runs on the UI thread (from click handlers and Shown), so the check and the set of busy
        // happen on one thread.
        if (busy) return;
        busy = true;
        play.Enabled = false;
        repair.Enabled = false;
        new Thread(delegate() { Update(full); }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Ends an update on the UI thread. Repair is re-enabled, Play only on success with the game
    /// executable present, and the bar ends full on success or empty on failure.
    /// </summary>
    void Finish(bool ok, string msg)
    {
        UI(delegate
        {
            busy = false;
            repair.Enabled = true;
            play.Enabled = ok && File.Exists(Path.Combine(dir, GAME_EXE));
            status = msg;
            detail = "";
            progress = ok ? 1 : 0;
            Invalidate();
            play.Invalidate();
            repair.Invalidate();
        });
    }

    /// <summary>
    /// Lowercase hex without dashes, the form in which hashes are compared against the manifest.
    /// </summary>
    static string Sha1Of(string file)
    {
        using (SHA1 sha = SHA1.Create())
        using (FileStream fs = File.OpenRead(file))
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Runs the whole update on a background thread: verify the manifest, scan local files, prepare
    /// resumable jobs, download with workers while this thread reports progress, then save the
    /// cache and swap in a new launcher if one arrived. With full set, the cache is ignored and
    /// every same-size file is rehashed.
    /// </summary>
    void Update(bool full)
    {
        try
        {
            SetStatus("جارٍ فحص التحديثات...", "", 0);
            // The raw manifest bytes are verified before parsing. The signature is a base64 RSA
            // signature over a SHA-256 hash. A bad or malformed signature throws before any file
            // is touched.
            byte[] mb = Client().DownloadData(site + "patch/manifest.txt");
            string sig = Client().DownloadString(site + "patch/manifest.sig").Trim();
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(PATCH_PUBLIC_KEY);
                bool ok = false;
                try { ok = rsa.VerifyData(mb, "SHA256", Convert.FromBase64String(sig)); } catch { }
                if (!ok) throw new Exception("تعذّر التحقق من توقيع التحديث - لم يُحمَّل أي ملف");
            }
            string manifest = Encoding.UTF8.GetString(mb);
            var entries = new List<Entry>();
            // Each line holds hash, size, a flag where "o" means install only if absent, and a
            // '/'-separated path. Lines without exactly four fields are skipped, and a non-numeric
            // size throws and fails the update.
            foreach (string line in manifest.Split('\n'))
            {
                string[] f = line.TrimEnd('\r').Split('\t');
                if (f.Length == 4)
                    entries.Add(new Entry { Sha = f[0], Size = long.Parse(f[1]), Once = (f[2] == "o"), Path = f[3] });
            }
            if (entries.Count == 0) throw new Exception("قائمة الملفات فارغة");

            // مسرّع فحص: بصمة الحجم وآخر تعديل من فحص سابق
            string cacheFile = Path.Combine(dir, "caltatia_patch.cache");
            // Rows are keyed by manifest path, ignoring case, and hold path, size, UTC write ticks
            // and hash.
            var cache = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            // Even in full mode the cache is filled during the scan and rewritten at the end.
            if (!full && File.Exists(cacheFile))
                foreach (string line in File.ReadAllLines(cacheFile, Encoding.UTF8))
                {
                    string[] f = line.Split('\t');
                    if (f.Length == 4) cache[f[0]] = f;
                }

            var missing = new List<Entry>();
            long need = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                string local = Path.Combine(dir, e.Path.Replace('/', Path.DirectorySeparatorChar));
                // Updated every 50 entries, with scanning mapped to the first 15% of the bar.
                // Entry 100 of 400 shows 25% and a bar at 0.0375.
                if (i % 50 == 0) SetStatus("جارٍ فحص الملفات... " + (i * 100 / entries.Count) + "%", e.Path, (double)i / entries.Count * 0.15);
                if (File.Exists(local))
                {
                    // A once-only file that already exists is left as it is, whatever its content.
                    if (e.Once) continue;
                    FileInfo fi = new FileInfo(local);
                    if (fi.Length == e.Size)
                    {
                        string ft = fi.LastWriteTimeUtc.Ticks.ToString();
                        string low = e.Path.ToLowerInvariant();
                        // Executables, libraries, scripts and the lib/ and miles/ folders are
                        // always rehashed, never trusted from the cache.
                        bool hot = low.EndsWith(".exe") || low.EndsWith(".dll") || low.EndsWith(".pyd") ||
                            low.EndsWith(".pyc") || low.EndsWith(".py") || low.EndsWith(".asi") || low.EndsWith(".m3d") ||
                            low.EndsWith(".flt") || low.EndsWith(".mix") || low.StartsWith("lib/") || low.StartsWith("miles/");
                        string[] c; string sh;
                        // The cached hash is reused only when both the size and the UTC write time
                        // match the cached row.
                        if (!hot && cache.TryGetValue(e.Path, out c) && c[1] == e.Size.ToString() && c[2] == ft) sh = c[3];
                        else { sh = Sha1Of(local); cache[e.Path] = new[] { e.Path, e.Size.ToString(), ft, sh }; }
                        if (sh == e.Sha) continue;
                    }
                }
                // Reached when the file is absent, has the wrong size, or its hash differs from
                // the manifest.
                missing.Add(e);
                need += e.Size;
            }

            bool selfUpdate = false;
            // تهيئة تجزئات الملفات الناقصة، مع استئناف من قطع مكتملة ومحفوظة سابقاً
            var jobs = new List<Job>();
            var queue = new List<Seg>();
            long doneBytes = 0;
            foreach (Entry e in missing)
            {
                Job j = new Job();
                j.En = e;
                j.Local = Path.Combine(dir, e.Path.Replace('/', Path.DirectorySeparatorChar));
                j.Self = string.Equals(e.Path, SELF, StringComparison.OrdinalIgnoreCase);
                // التنزيل إلى ملف جزئي منفصل لا يمسّ الملف المشغَّل
                j.Part = j.Self ? j.Local + ".new" : j.Local + "." + e.Sha.Substring(0, 12) + ".part";
                j.State = j.Part + ".seg";
                Directory.CreateDirectory(Path.GetDirectoryName(j.Local));
                // بقايا الإصدارات القديمة: أجزاء .part لملفات قديمة + .seg وملف مؤقت منتصف الحفظ + ملفات .part القديمة بالاسم الثابت
                try
                {
                    string d = Path.GetDirectoryName(j.Local), b = Path.GetFileName(j.Local);
                    // Removes partial and state files left for other target hashes, keeping only
                    // the current job's pair.
                    foreach (string p in Directory.GetFiles(d, b + ".*.part"))
                        if (!string.Equals(p, j.Part, StringComparison.OrdinalIgnoreCase)) File.Delete(p);
                    foreach (string p in Directory.GetFiles(d, b + ".*.part.seg"))
                        if (!string.Equals(p, j.State, StringComparison.OrdinalIgnoreCase)) File.Delete(p);
                    if (File.Exists(j.Local + ".part")) File.Delete(j.Local + ".part");
                    if (File.Exists(j.State + ".tmp")) File.Delete(j.State + ".tmp");
                }
                catch { }
                // Ceiling division with a minimum of one. A zero-byte file gets one empty segment
                // that is never queued, so its job has Left = 0 and is finished straight away
                // below.
                int nseg = (int)Math.Max(1, (e.Size + SEG - 1) / SEG);
                j.Done = new long[nseg];
                // Must run before the part file is opened: LoadState may delete the part when its
                // saved progress cannot be used.
                LoadState(j);
                // Preallocates the part to its final length so each segment can write at its own
                // offset. FileShare.ReadWrite lets several workers hold it open at once.
                using (FileStream fs = new FileStream(j.Part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
                    if (fs.Length != e.Size) fs.SetLength(e.Size);
                for (int k = 0; k < nseg; k++)
                {
                    // Bytes already saved count toward dlDone, so the bar and the byte totals
                    // include resumed data from the start.
                    doneBytes += j.Done[k];
                    long start = k * SEG, len = Math.Min(SEG, e.Size - start);
                    if (j.Done[k] < len)
                    {
                        queue.Add(new Seg { J = j, K = k, Start = start, Len = len });
                        j.Left++;
                    }
                }
                jobs.Add(j);
            }
            // Resets the shared counters before any worker starts.
            dlDone = doneBytes;
            dlFatal = null;
            dlRetry = 0;
            int next = 0;
            object qlock = new object();
            foreach (Job j in jobs)
                if (j.Left == 0 && FinishJob(j, cache)) selfUpdate = true;
            // قطع اللانشر نفسه تنتقل إلى آخر الطابور
            queue = queue.FindAll(x => !x.J.Self).Concat(queue.FindAll(x => x.J.Self)).ToList();
            var threads = new List<Thread>();
            for (int t = 0; t < WORKERS; t++)
            {
                // Each worker has its own 256 KiB buffer and takes the next queue index under
                // qlock. It stops once the queue is empty or any worker has recorded a fatal
                // error.
                var th = new Thread(() =>
                {
                    byte[] buf = new byte[256 * 1024];
                    for (;;)
                    {
                        Seg s;
                        lock (qlock)
                        {
                            if (dlFatal != null || next >= queue.Count) return;
                            s = queue[next++];
                        }
                        try
                        {
                            DownloadSeg(s, buf);
                            bool done;
                            // Left is decremented under the Job's lock, so exactly one worker sees
                            // zero and finishes that file.
                            lock (s.J) { s.J.Left--; done = s.J.Left == 0; }
                            if (done && FinishJob(s.J, cache)) selfUpdate = true;
                        }
                        catch (Exception ex)
                        {
                            // A failed launcher segment deletes the .new file and moves on.
                            // Without that file, the self-swap check after the download is
                            // skipped.
                            if (s.J.Self && dlFatal == null)
                            {
                                // فشل تنزيل اللانشر نفسه لا يوقف تحديث اللعبة
                                try { if (File.Exists(s.J.Part)) File.Delete(s.J.Part); } catch { }
                                continue;
                            }
                            // Only the first fatal error is kept. Other workers stop at their next
                            // queue pick, and their retry loops see dlFatal too.
                            lock (qlock) { if (dlFatal == null) dlFatal = ex; }
                            return;
                        }
                    }
                }) { IsBackground = true };
                threads.Add(th);
                th.Start();
            }
            // The update thread monitors the workers every 250 ms until all have exited.
            var sw = Stopwatch.StartNew();
            long lastBytes = Interlocked.Read(ref dlDone), lastSave = 0;
            double lastSec = 0, speed = 0;
            while (threads.Exists(t => t.IsAlive))
            {
                Thread.Sleep(250);
                double nowS = sw.Elapsed.TotalSeconds;
                long nowB = Interlocked.Read(ref dlDone);
                if (nowS - lastSec >= 1.0)
                {
                    double inst = (nowB - lastBytes) / (nowS - lastSec);
                    // Speed is an exponential average refreshed once per second. With a previous 2
                    // MB/s and a new 4 MB/s, it becomes 2 × 0.7 + 4 × 0.3 = 2.6 MB/s.
                    speed = speed <= 0 ? inst : speed * 0.7 + inst * 0.3;
                    lastBytes = nowB;
                    lastSec = nowS;
                }
                // Progress is saved every two seconds, so a crash loses at most about that much
                // recorded progress.
                if (sw.ElapsedMilliseconds - lastSave >= 2000)
                {
                    foreach (Job j in jobs) SaveState(j);
                    lastSave = sw.ElapsedMilliseconds;
                }
                int doneFiles = 0;
                string cur = "";
                foreach (Job j in jobs)
                {
                    if (j.Left == 0) doneFiles++;
                    else if (cur == "") cur = j.En.Path;
                }
                // الوقت المتبقي تقريبي من السرعة المتوسطة؛ أقل من دقيقة يُعرض "أقل من دقيقة".
                string eta = "";
                // An estimate is shown only above 1 KiB/s. 300 MB left at 2 MB/s is 150 s, which
                // rounds up to 3 minutes.
                if (speed > 1024 && need > nowB)
                {
                    double secLeft = (need - nowB) / speed;
                    eta = secLeft < 60 ? " — أقل من دقيقة" : " — باقي " + (int)Math.Ceiling(secLeft / 60) + " دقيقة تقريباً";
                }
                string label = String.Format("جارٍ تحميل التحديث: {0} / {1} ملف ({2:0.0} / {3:0.0} MB) — {4:0.0} MB/ث{5}",
                    doneFiles, missing.Count, nowB / 1048576.0, need / 1048576.0, speed / 1048576.0, eta);
                // Exchange reads and clears the retry flag, so the retry notice appears only on
                // ticks after a new retry.
                if (Interlocked.Exchange(ref dlRetry, 0) > 0) label = "انقطع اتصال أحد الأجزاء، إعادة المحاولة (التحميل يكمل من حيث توقف)... " + label;
                // The download fills the remaining 85% of the bar. If nothing is needed, the bar
                // is full.
                SetStatus(label, cur, 0.15 + 0.85 * (need > 0 ? (double)Math.Min(nowB, need) / need : 1));
            }
            // A final save after all workers have stopped. SaveState skips jobs that are already
            // finished.
            foreach (Job j in jobs) SaveState(j);
            // Throwing here skips the cache write below, so the cache is written only after a
            // successful download.
            if (dlFatal != null) throw dlFatal;

            var cl = new List<string>();
            foreach (string[] f in cache.Values) cl.Add(string.Join("\t", f));
            File.WriteAllLines(cacheFile, cl.ToArray(), Encoding.UTF8);

            // The running executable is renamed to .old, not deleted, and the verified .new file
            // takes its name. The new copy is started and this one closes, and CleanOld removes
            // the .old file on the next start.
            if (selfUpdate && File.Exists(Path.Combine(dir, SELF + ".new")))
            {
                SetStatus("تحديث اللانشر... سيعاد تشغيله", "", 1);
                string cur = Path.Combine(dir, SELF), old = cur + ".old";
                if (File.Exists(old)) File.Delete(old);
                File.Move(cur, old);
                File.Move(cur + ".new", cur);
                Process.Start(new ProcessStartInfo(cur) { WorkingDirectory = dir });
                // busy is cleared first so OnFormClosing does not ask for confirmation.
                UI(delegate { busy = false; Close(); });
            }
            else
            {
                Finish(true, missing.Count == 0 ? "اللعبة محدّثة وجاهزة للعب" : "اكتمل التحديث (" + missing.Count + " ملف) — جاهز للعب");
            }
        }
        catch (Exception e)
        {
            // Appends a timestamp and the full exception text to the log. Logging errors are
            // ignored so the failure can still be shown.
            try { File.AppendAllText(Path.Combine(dir, "caltatia_launcher.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + e + Environment.NewLine); } catch { }
            Finish(false, "تعذّر التحديث: " + e.Message);
        }
    }

    /// <summary>
    /// One file being downloaded: the manifest entry, its final, part and state paths, per-segment
    /// byte counts, and the count of segments not yet complete.
    /// </summary>
    class Job
    {
        public Entry En;
        public string Local, Part, State;
        public bool Self;
        public long[] Done;
        public int Left;
    }
    /// <summary>
    /// A queued piece of a Job. K indexes Job.Done, and Start and Len give its byte range in the
    /// file.
    /// </summary>
    class Seg { public Job J; public int K; public long Start, Len; }
    /// <summary>
    /// One manifest line: the file's SHA-1, its size, whether it is installed only if absent, and
    /// its '/'-separated path.
    /// </summary>
    class Entry { public string Sha, Path; public long Size; public bool Once; }

    /// <summary>
    /// Restores Done from the .seg file when the part has its full length and every value lies
    /// between 0 and its segment's length. For a 40 MiB file, "16777216,3000000,0" is accepted.
    /// Otherwise all progress is reset and both files are deleted.
    /// </summary>
    static void LoadState(Job j)
    {
        long size = j.En.Size;
        try
        {
            if (File.Exists(j.Part) && File.Exists(j.State) && new FileInfo(j.Part).Length == size)
            {
                string[] f = File.ReadAllText(j.State).Trim().Split(',');
                if (f.Length == j.Done.Length)
                {
                    var v = new long[f.Length];
                    bool bad = false;
                    for (int i = 0; i < f.Length && !bad; i++)
                    {
                        long max = Math.Min(SEG, size - i * SEG);
                        bad = !(long.TryParse(f[i], out v[i]) && v[i] >= 0 && v[i] <= max);
                    }
                    if (!bad) { Array.Copy(v, j.Done, v.Length); return; }
                }
            }
            else if (!j.Self && File.Exists(j.Part) && !File.Exists(j.State))
            {
                // ملف جزئي بلا ملف تقدم: ما نُزل متتابعاً من بدايته قابل للاستئناف
                long len = new FileInfo(j.Part).Length;
                // A part file without state is treated as written sequentially from the start. For
                // a 40 MiB file with a 20 MiB part, Done becomes 16 MiB, 4 MiB and 0.
                if (len > 0 && len < size)
                {
                    for (int i = 0; i < j.Done.Length; i++)
                    {
                        long start = i * SEG, end = Math.Min(SEG, size - start);
                        j.Done[i] = Math.Max(0, Math.Min(end, len - start));
                    }
                    return;
                }
            }
        }
        catch { }
        for (int i = 0; i < j.Done.Length; i++) j.Done[i] = 0;
        try { if (File.Exists(j.Part)) File.Delete(j.Part); } catch { }
        try { if (File.Exists(j.State)) File.Delete(j.State); } catch { }
    }

    /// <summary>
    /// Skips finished jobs because FinishJob has already deleted their .seg file, and saving again
    /// would recreate it. Writing a temporary file first means an interrupted save leaves the
    /// previous .seg intact.
    /// </summary>
    static void SaveState(Job j)
    {
        // done[] تكتبها خيوط التنزيل والملف قيد الحفظ يكتبه شريط التقدم — لقطة واحدة لكل صفيف
        if (j.Left <= 0) return;
        try
        {
            var f = new string[j.Done.Length];
            // Each value is read atomically, since workers update these longs concurrently.
            for (int i = 0; i < f.Length; i++) f[i] = Interlocked.Read(ref j.Done[i]).ToString();
            string tmp = j.State + ".tmp";
            File.WriteAllText(tmp, String.Join(",", f));
            if (File.Exists(j.State)) File.Replace(tmp, j.State, null); else File.Move(tmp, j.State);
        }
        catch { }
    }

    /// <summary>
    /// Shared by all workers: total bytes including resumed ones, the first fatal error, and a flag
    /// set on each retry.
    /// </summary>
    long dlDone = 0;
    Exception dlFatal = null;
    int dlRetry = 0;

    /// <summary>
    /// Downloads one segment from where its saved count stops. For segment 1 with 3,000,000 bytes
    /// done, it requests bytes 19,777,216 to 33,554,431. It loops with backoff until the segment is
    /// complete or it gives up.
    /// </summary>
    void DownloadSeg(Seg s, byte[] buf)
    {
        Job j = s.J;
        int attempt = 0;
        for (;;)
        {
            long done = Interlocked.Read(ref j.Done[s.K]);
            if (done >= s.Len) return;
            try
            {
                // Files are fetched by content hash, not by path.
                var req = (HttpWebRequest)HttpWebRequest.Create(site + "patch/files/" + j.En.Sha + ".sha1");
                req.UserAgent = "CALTATIA-Launcher/2";
                req.Timeout = 30000;
                req.ReadWriteTimeout = 60000;
                req.AddRange(s.Start + done, s.Start + s.Len - 1);
                // حتى الإغلاق المفاجئ يحتفظ بما نُزل فعلاً
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream rs = resp.GetResponseStream())
                {
                    // A full (non-206) reply starts at byte 0 of the file, so it is usable only
                    // when the requested range also starts there.
                    if (resp.StatusCode != HttpStatusCode.PartialContent && s.Start + done != 0)
                        throw new IOException("no range");
                    using (FileStream fs = new FileStream(j.Part, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                    {
                        fs.Seek(s.Start + done, SeekOrigin.Begin);
                        long synced = done;
                        int n;
                        // Each read is capped at the bytes remaining, so the download never writes
                        // into the next segment.
                        while (done < s.Len && (n = rs.Read(buf, 0, (int)Math.Min(buf.Length, s.Len - done))) > 0)
                        {
                            fs.Write(buf, 0, n);
                            done += n;
                            Interlocked.Add(ref dlDone, n);
                            // Progress is published at most every 1 MiB, after a flush, so saved
                            // progress does not run ahead of the data written to disk.
                            if (done - synced >= (1 << 20) || done >= s.Len)
                            {
                                fs.Flush();
                                Interlocked.Exchange(ref j.Done[s.K], done);
                                synced = done;
                            }
                        }
                        fs.Flush();
                        Interlocked.Exchange(ref j.Done[s.K], done);
                    }
                }
                if (done >= s.Len) return;
                // The stream ended before the segment was complete. Raising IOException sends it
                // through the retry path.
                throw new IOException("short read");
            }
            catch (Exception e)
            {
                // Only web and IO errors are retried, up to 30 attempts. Waits grow by 1.5 s per
                // attempt, capped at 10 s: attempt 3 waits 4.5 s, and attempt 7 onward waits 10 s.
                if (!(e is WebException || e is IOException) || ++attempt >= 30)
                    throw new Exception("انقطع الاتصال. أعد تشغيل اللانشر وسيكمل التحميل من حيث توقف.", e);
                // Stops retrying once another worker has recorded a fatal error.
                if (dlFatal != null) throw new Exception("stopped");
                Interlocked.Exchange(ref dlRetry, 1);
                Thread.Sleep(Math.Min(10000, 1500 * attempt));
            }
        }
    }

    /// <summary>
    /// Verifies a completed part against the manifest hash. It returns true only for a verified
    /// launcher, whose .new file is left for the swap in Update. A game file with a wrong hash is
    /// deleted and throws, and a good one replaces the local file. Its cache row is then updated
    /// under a lock because workers share the cache.
    /// </summary>
    bool FinishJob(Job j, Dictionary<string, string[]> cache)
    {
        try { if (File.Exists(j.State)) File.Delete(j.State); } catch { }
        if (j.Self)
        {
            bool verified;
            try { verified = Sha1Of(j.Part) == j.En.Sha; }
            catch { try { File.Delete(j.Part); } catch {} verified = false; }
            return verified;
        }
        if (Sha1Of(j.Part) != j.En.Sha)
        {
            File.Delete(j.Part);
            throw new Exception("ملف تالف أثناء التحميل: " + j.En.Path);
        }
        try
        {
            // The existing file is deleted before the move. An IOException here is reported as the
            // file being in use.
            if (File.Exists(j.Local)) File.Delete(j.Local);
            File.Move(j.Part, j.Local);
        }
        catch (IOException)
        {
            throw new Exception("لا يمكن تحديث " + j.En.Path + " — أغلق اللعبة وحاول مرة أخرى.");
        }
        var fi = new FileInfo(j.Local);
        lock (cache) cache[j.En.Path] = new[] { j.En.Path, j.En.Size.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), j.En.Sha };
        return false;
    }

    void CleanOld()
    {
        // الحذف المتأخر: نسخة اللانشر القديمة كانت محمّلة أثناء التحديث، فتُحذف الآن في التشغيل التالي
        try { File.Delete(Path.Combine(dir, SELF + ".old")); } catch { }
    }

    /// <summary>
    /// Builds the argument "--kl=&lt;unix seconds&gt;.&lt;40 lowercase hex characters&gt;" from an
    /// HMAC-SHA1 of the seconds written as decimal ASCII.
    /// </summary>
    static string LaunchToken()
    {
        // رمز التشغيل: HMAC-SHA1 للوقت الحالي بسر مشترك مع السيرفر
        string t = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();
        string sig;
        using (HMACSHA1 h = new HMACSHA1(Encoding.ASCII.GetBytes(LAUNCH_SECRET)))
            sig = BitConverter.ToString(h.ComputeHash(Encoding.ASCII.GetBytes(t))).Replace("-", "").ToLowerInvariant();
        return "--kl=" + t + "." + sig;
    }

    void StartGame()
    {
        try
        {
            // The game starts in the launcher's folder and the launcher closes. Play is enabled
            // only after an update, so this does not run while busy.
            Process.Start(new ProcessStartInfo(Path.Combine(dir, GAME_EXE), LaunchToken()) { WorkingDirectory = dir });
            Close();
        }
        catch (Exception e)
        {
            MessageBox.Show("تعذّر تشغيل اللعبة: " + e.Message, HOME, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
        }
    }

    // نقل اللانشر تلقائياً إلى مجلد CALTATIA عند تشغيله من مجلد ليس فيه اللعبة ولا بيانات التحديث،
    // مع إنشاء اختصار له على سطح المكتب.
    static bool MoveHome()
    {
        string self = Assembly.GetExecutingAssembly().Location;
        string dir = Path.GetDirectoryName(self);
        // Does nothing if the launcher already sits in a folder named after HOME, or the folder
        // holds the game executable, a pack directory or the patch cache. It returns true only
        // after starting the relocated copy, so Main exits.
        if (string.Equals(Path.GetFileName(dir), HOME, StringComparison.OrdinalIgnoreCase) ||
            File.Exists(Path.Combine(dir, GAME_EXE)) || Directory.Exists(Path.Combine(dir, "pack")) ||
            File.Exists(Path.Combine(dir, "caltatia_patch.cache")))
            return false;
        string home = Path.Combine(dir, HOME), target = Path.Combine(home, SELF);
        try
        {
            Directory.CreateDirectory(home);
            // Overwrites any earlier copy in the target folder.
            File.Copy(self, target, true);
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), HOME + ".lnk"), target, home);
            Process.Start(new ProcessStartInfo(target) { WorkingDirectory = home });
        }
        catch (Exception e)
        {
            MessageBox.Show("تعذّر إنشاء مجلد اللعبة " + home + ": " + e.Message, HOME, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            return false;
        }
        // حذف النسخة الأصلية بعد خروجها
        try { Process.Start(new ProcessStartInfo("cmd.exe", "/c ping 127.0.0.1 -n 3 >nul & del /q \"" + self + "\"") { WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true }); } catch { }
        return true;
    }

    /// <summary>
    /// Creates a .lnk file through the WScript.Shell COM object by late binding. The icon is the
    /// first one in the target executable, and any failure is ignored.
    /// </summary>
    static void Shortcut(string lnk, string target, string workDir)
    {
        try
        {
            Type ws = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(ws);
            object so = ws.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type t = so.GetType();
            t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, so, new object[] { target });
            t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, so, new object[] { workDir });
            t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, so, new object[] { target + ",0" });
            t.InvokeMember("Description", BindingFlags.SetProperty, null, so, new object[] { HOME });
            t.InvokeMember("Save", BindingFlags.InvokeMethod, null, so, null);
        }
        catch { }
    }

    [STAThread]
    static void Main()
    {
        // Enables TLS 1.0 and 1.2 for all requests. Raising the per-host connection limit to 16
        // lets the ten workers and the info requests run in parallel.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12;
        ServicePointManager.DefaultConnectionLimit = 16;
        ServicePointManager.Expect100Continue = false;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // If a relocated copy was started, this instance exits without showing the form.
        if (MoveHome()) return;
        Application.Run(new LauncherForm());
    }
}
