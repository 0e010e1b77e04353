/*
 * Runs MdlWrapExe.dll as a child process with a parent process id and a random label, which
 * together form the expected service name, and checks its output and exit in three cases: standard
 * input closing, the parent being killed, and a second copy claiming the same name. Each test gets
 * its own sleep process and label, so names do not collide.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class MdlWrapExeTests : IDisposable
{
    private readonly Process _parent = Process.Start("sleep", "60");
    private readonly string _label = Guid.NewGuid().ToString("N");

    public void Dispose()
    {
        _parent.Kill();
    }

    private Process Start(int pid)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MdlWrapExe.dll"));
        info.ArgumentList.Add(pid.ToString());
        info.ArgumentList.Add(_label);
        return Process.Start(info);
    }

    [Fact]
    public void ExitsWithoutStoppingWhenServiceCloses()
    {
        using var program = Start(_parent.Id);
        Assert.Equal($"Service {_parent.Id}_{_label} started", program.StandardOutput.ReadLine());
        // The pause gives the program time to exit on its own if it were going to.
        Thread.Sleep(1500);
        Assert.False(program.HasExited);
        // Ending standard input makes the stub's reader thread call OnServiceClosing.
        program.StandardInput.Close();
        Assert.True(program.WaitForExit(5000));
        Assert.DoesNotContain("stopped", program.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void StopsServiceWhenParentExits()
    {
        using var program = Start(_parent.Id);
        program.StandardOutput.ReadLine();
        _parent.Kill();
        Assert.True(program.WaitForExit(5000));
        Assert.Equal($"Service {_parent.Id}_{_label} stopped", program.StandardOutput.ReadLine());
    }

    [Fact]
    public void SecondServiceOfSameNameExitsWhileFirstWithoutParentServes()
    {
        // int.MaxValue is a pid that the test name says belongs to no parent.
        using var first = Start(int.MaxValue);
        Assert.Equal($"Service {int.MaxValue}_{_label} started", first.StandardOutput.ReadLine());
        using var second = Start(int.MaxValue);
        // The first process still holds the locked claim file, so the second cannot start.
        Assert.True(second.WaitForExit(5000));
        Assert.False(first.HasExited);
        first.StandardInput.Close();
        Assert.True(first.WaitForExit(5000));
    }
}
