using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The launcher's WinForms objects share Mono's one X connection, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Reaches the launcher's private members by reflection, and the stand-ins that tests/run starts.
/// </summary>
static class L
{
    public const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    public static readonly Type T = Type.GetType("LauncherForm, CALTATIA", true);
    public static readonly string Portal = Environment.GetEnvironmentVariable("PORTAL");
    public static readonly string PortalStatus = Environment.GetEnvironmentVariable("PORTAL_STATUS");
    public static readonly string PortalGame = Environment.GetEnvironmentVariable("PORTAL_GAME");
    public static readonly string Exe = T.Assembly.Location;
    public const long SEG = 16 << 20;

    public static Form New() { return (Form)Activator.CreateInstance(T, true); }

    /// <summary>
    /// A launcher whose folder is dir and whose site is the portal stand-in.
    /// </summary>
    public static Form Launcher(string dir)
    {
        Form f = New();
        Set(f, "dir", dir);
        Set(f, "site", Portal);
        return f;
    }

    public static object Get(object o, string field) { return o.GetType().GetField(field, All).GetValue(o); }
    public static void Set(object o, string field, object v) { o.GetType().GetField(field, All).SetValue(o, v); }

    /// <summary>
    /// Calls a launcher method (o null for a static one) and rethrows what the method threw.
    /// </summary>
    public static object Call(object o, string method, params object[] args)
    {
        try { return T.GetMethod(method, All).Invoke(o, args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }

    /// <summary>
    /// An instance of a nested class of the launcher (Entry, Job, Seg) with the given fields.
    /// </summary>
    public static object Nested(string name, params object[] fields)
    {
        object o = Activator.CreateInstance(T.GetNestedType(name, All), true);
        for (int i = 0; i < fields.Length; i += 2) Set(o, (string)fields[i], fields[i + 1]);
        return o;
    }

    /// <summary>
    /// A job for a file of the given size in dir, with no progress, as Update prepares it.
    /// </summary>
    public static object Job(string dir, string sha, long size, string path = "f.bin")
    {
        object en = Nested("Entry", "Sha", sha, "Size", size, "Path", path);
        int segs = (int)((size + SEG - 1) / SEG);
        return Nested("Job", "En", en, "Local", dir + path, "Part", dir + path + ".part", "State", dir + path + ".seg",
            "Done", new long[segs], "Left", segs);
    }

    /// <summary>
    /// A new empty folder, with the trailing separator that AppDomain.BaseDirectory has.
    /// </summary>
    public static string Dir()
    {
        string d = Path.Combine(Path.GetTempPath(), "caltatia-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Pumps the UI thread's messages until the condition holds or the time runs out.
    /// </summary>
    public static bool Until(Func<bool> done, int ms = 20000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done())
        {
            if (DateTime.UtcNow > end) return false;
            Application.DoEvents();
            Thread.Sleep(50);
        }
        return true;
    }

    public static string Sha1(byte[] data)
    {
        using (var sha = System.Security.Cryptography.SHA1.Create())
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }
}
