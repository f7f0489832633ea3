/*
 * Checks FpsBoostManager against real child processes that run `sleep 30`. Each test raises the
 * process's priority without switching the power plan. It then checks the manager's flags, the
 * priority read back through a fresh Process, and what reverting does. Three cases are covered: a
 * process still alive, one gone before the boost, and one gone before the revert. CloseProcess is
 * checked by ending a process and then trying to close the same id again.
 */
using System.Diagnostics;
using QuaneTia.Core.Performance;

namespace QuaneTia.Core.Tests.Performance;

public class FpsBoostManagerTests
{
    /// <summary>
    /// A child that lives long enough for a test; it needs a sleep executable on the path.
    /// </summary>
    private static Process StartChild() => Process.Start("sleep", "30");

    private static ProcessPriorityClass PriorityOf(int pid)
    {
        // A fresh Process per read, disposed straight after.
        using var process = Process.GetProcessById(pid);
        return process.PriorityClass;
    }

    [Fact]
    public void RaisingAGameToHighAndRevertingPutsItsOldPriorityBack()
    {
        using var game = StartChild();
        try
        {
            // Recorded before the boost so the revert can be compared against it.
            var before = PriorityOf(game.Id);
            var manager = new FpsBoostManager();

            Assert.True(manager.Activate(game.Id, raisePriority: true, switchPowerPlan: false));
            Assert.True(manager.IsActive);
            Assert.False(manager.PartialFailure);
            Assert.Equal(ProcessPriorityClass.High, PriorityOf(game.Id));

            manager.RevertProcessPriority();
            Assert.False(manager.IsActive);
            Assert.Equal(before, PriorityOf(game.Id));
        }
        finally
        {
            // Killed in finally so a failed assertion does not leave the child running for 30
            // seconds.
            game.Kill();
        }
    }

    [Fact]
    public void AGameGoneBeforeTheBoostIsAPartialFailureWithNothingToRevert()
    {
        using var game = StartChild();
        game.Kill();
        // Waits for the exit so the id no longer refers to a running process when Activate is
        // called.
        game.WaitForExit();
        var manager = new FpsBoostManager();

        Assert.False(manager.Activate(game.Id, raisePriority: true, switchPowerPlan: false));
        Assert.True(manager.PartialFailure);
        Assert.False(manager.IsActive);

        // Reverting both the priority and the power plan clears PartialFailure even though nothing
        // was changed.
        manager.RevertProcessPriority();
        manager.RevertPowerPlan();
        Assert.False(manager.PartialFailure);
        Assert.False(manager.IsActive);
    }

    [Fact]
    public void RevertingAfterTheGameExitedDoesNothing()
    {
        var game = StartChild();
        var manager = new FpsBoostManager();
        Assert.True(manager.Activate(game.Id, raisePriority: true, switchPowerPlan: false));
        // Killed after the boost, so the revert finds no process; the manager must still end up
        // inactive.
        game.Kill();
        game.WaitForExit();

        manager.RevertProcessPriority();
        Assert.False(manager.IsActive);
    }

    [Fact]
    public void CloseProcessEndsAProcess()
    {
        using var other = StartChild();

        Assert.True(FpsBoostManager.CloseProcess(other.Id));
        Assert.True(other.HasExited);
        // The process has already exited, so a second close returns false.
        Assert.False(FpsBoostManager.CloseProcess(other.Id));
    }
}
