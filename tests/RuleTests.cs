using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// The rules the jobs rest on, called directly: the resumable download parts behind the signature
/// check, and the Wine renderer setting.
/// </summary>
public class RuleTests
{
    static long[] Done(object job) { return (long[])L.Get(job, "Done"); }

    static void Part(object job, long length)
    {
        using (var fs = new FileStream((string)L.Get(job, "Part"), FileMode.Create)) fs.SetLength(length);
    }

    [Fact]
    public void LoadStateKeepsValidProgressRebuildsItOrResets()
    {
        string d = L.Dir();
        long size = 40L << 20;
        object job = L.Job(d, "", size);
        Part(job, size);
        File.WriteAllText(d + "f.bin.seg", "16777216,3000000,0");
        L.Call(null, "LoadState", job);
        Assert.Equal(new long[] { 16777216, 3000000, 0 }, Done(job));

        // A part without .seg counts as written from its start.
        job = L.Job(d, "", size);
        File.Delete(d + "f.bin.seg");
        Part(job, 20L << 20);
        L.Call(null, "LoadState", job);
        Assert.Equal(new long[] { 16L << 20, 4L << 20, 0 }, Done(job));

        // A value past its segment's length resets all and deletes both files.
        job = L.Job(d, "", size);
        Part(job, size);
        File.WriteAllText(d + "f.bin.seg", "16777216,16777217,0");
        Done(job)[0] = 5;
        L.Call(null, "LoadState", job);
        Assert.Equal(new long[3], Done(job));
        Assert.False(File.Exists(d + "f.bin.part"));
        Assert.False(File.Exists(d + "f.bin.seg"));
    }

    [Fact]
    public void SaveStateWritesProgressButNotForAFinishedJob()
    {
        string d = L.Dir();
        object job = L.Job(d, "", 40L << 20);
        Array.Copy(new long[] { 16777216, 5, 0 }, Done(job), 3);
        L.Call(null, "SaveState", job);
        Assert.Equal("16777216,5,0", File.ReadAllText(d + "f.bin.seg"));

        File.Delete(d + "f.bin.seg");
        L.Set(job, "Left", 0);
        L.Call(null, "SaveState", job);
        Assert.False(File.Exists(d + "f.bin.seg"));
    }

    [Fact]
    public void DownloadSegResumesWithARangeAtItsOffset()
    {
        string d = L.Dir();
        byte[] src = File.ReadAllBytes(Path.Combine(L.PortalGame, "big.bin"));
        object job = L.Job(d, L.Sha1(src), src.Length);
        Part(job, src.Length);
        Done(job)[1] = 3000;
        object seg = L.Nested("Seg", "J", job, "K", 1, "Start", L.SEG, "Len", src.Length - L.SEG);
        using (Form f = L.Launcher(d))
            L.Call(f, "DownloadSeg", seg, new byte[65536]);
        Assert.Equal(src.Length - L.SEG, Done(job)[1]);
        byte[] got = File.ReadAllBytes(d + "f.bin.part");
        Assert.True(got.Take((int)L.SEG + 3000).All(b => b == 0));
        Assert.True(got.Skip((int)L.SEG + 3000).SequenceEqual(src.Skip((int)L.SEG + 3000)));
    }

    [Fact]
    public void FinishJobMovesAGoodPartDeletesABadOneAndKeepsTheLaunchersNew()
    {
        string d = L.Dir();
        byte[] data = Encoding.UTF8.GetBytes("game data");
        var cache = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        using (Form f = L.Launcher(d))
        {
            object job = L.Job(d, L.Sha1(data), data.Length, "a.txt");
            File.WriteAllText(d + "a.txt", "old");
            File.WriteAllBytes(d + "a.txt.part", data);
            File.WriteAllText(d + "a.txt.seg", "9");
            Assert.False((bool)L.Call(f, "FinishJob", job, cache));
            Assert.Equal(data, File.ReadAllBytes(d + "a.txt"));
            Assert.False(File.Exists(d + "a.txt.part") || File.Exists(d + "a.txt.seg"));
            Assert.Equal(L.Sha1(data), cache["a.txt"][3]);

            File.WriteAllText(d + "a.txt.part", "damaged");
            Assert.ThrowsAny<Exception>(() => L.Call(f, "FinishJob", job, cache));
            Assert.False(File.Exists(d + "a.txt.part"));
            Assert.Equal(data, File.ReadAllBytes(d + "a.txt"));

            object self = L.Job(d, L.Sha1(data), data.Length, "CALTATIA.exe");
            L.Set(self, "Self", true);
            L.Set(self, "Part", d + "CALTATIA.exe.new");
            File.WriteAllBytes(d + "CALTATIA.exe.new", data);
            Assert.True((bool)L.Call(f, "FinishJob", self, cache));
            Assert.True(File.Exists(d + "CALTATIA.exe.new"));

            File.WriteAllText(d + "CALTATIA.exe.old", "");
            L.Call(f, "CleanOld");
            Assert.False(File.Exists(d + "CALTATIA.exe.old"));
        }
    }

    [Fact]
    public void RendererIsVulkanOnlyWhenTheRegistrySaysSo()
    {
        const string key = @"Software\Wine\Direct3D";
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
            Assert.False((bool)L.Call(null, "MacVulkan"));
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue("renderer", "VULKAN");
            Assert.True((bool)L.Call(null, "MacVulkan"));
            Assert.EndsWith("Vulkan", (string)L.Call(null, "MacDrawText"));
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key)) k.SetValue("renderer", "gl");
            Assert.EndsWith("OpenGL", (string)L.Call(null, "MacDrawText"));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(key, false); }
    }
}
