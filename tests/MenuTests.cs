/*
 * Drives the interactive menu the way a person would, inside a pseudo-terminal, and checks what it
 * prints. The menu runs under script, so the program sees a real terminal. A background task
 * copies all output into screen, and Press waits until a prompt has appeared a given number of
 * times before it types the keys. Because screen only ever grows, counting the prompts shows how
 * many times the menu has come back to it. At the end the test checks the echoed command lines,
 * the results of each step, and the exit code.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Apps2Samsung.Stubs.Tv;

namespace Apps2Samsung.Tests;

public class MenuTests
{
    /// <summary>
    /// Down is the terminal's down-arrow escape sequence, and Enter is a carriage return.
    /// </summary>
    private const string Ip = "127.0.0.70", Down = "\e[B", Enter = "\r";

    [Fact]
    public async Task TheMenuRunsEachStepAsItsCommandLineAndQuits()
    {
        await using var tv = await TvStub.StartAsync("--ip", Ip);
        var dir = Cli.DataDir();
        // A terminal of its own (script's pseudo-terminal), driven by keys as a person would.
        var line = $"{Path.Combine(AppContext.BaseDirectory, "apps2samsung-cli")} menu --tv {Ip} --local-ip 127.0.0.2 --data-dir {dir}";
        // With -q, -f, -e and -c, script runs the line quietly, flushes output as it comes,
        // returns the child's exit code, and writes its typescript to /dev/null.
        var start = new ProcessStartInfo("script", ["-qfec", line, "/dev/null"]) { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["TERM"] = "xterm-256color";
        using var menu = Process.Start(start)!;
        var screen = new StringBuilder();
        var reading = Task.Run(async () =>
        {
            var buffer = new char[4096];
            // The loop stops when ReadAsync returns 0, which happens once the process closes its
            // output; the lock keeps Text from reading while an append is under way.
            for (int n; (n = await menu.StandardOutput.ReadAsync(buffer)) > 0;)
                lock (screen) screen.Append(buffer, 0, n);
        });
        // Removes escape sequences such as colours and cursor moves, so the plain prompt text can
        // be matched.
        string Text() { lock (screen) return Regex.Replace(screen.ToString(), @"\e\[[0-9;?]*[A-Za-z]", ""); }
        async Task Press(string shown, int times, string keys)
        {
            // Polls every 100 ms and fails after 30 s, putting the whole screen into the failure
            // message.
            for (var wait = Stopwatch.StartNew(); Regex.Matches(Text(), Regex.Escape(shown)).Count < times; await Task.Delay(100))
                Assert.True(wait.Elapsed < TimeSpan.FromSeconds(30), $"no \"{shown}\" on the screen:\n{Text()}");
            await menu.StandardInput.WriteAsync(keys);
        }

        await Press("What now on " + Ip, 1, Down + Down + Enter);
        await Press("Enter to go on", 1, Enter);
        // The menu's prompt shows up a second time only after the first step has finished and the
        // menu has drawn itself again.
        await Press("What now on " + Ip, 2, Down + Enter);
        await Press("Which app?", 1, Down + Down + Down + Enter);
        await Press("What now on " + Ip, 3, string.Concat(Enumerable.Repeat(Down, 5)) + Enter);
        // No TV found (nothing but loopback here), an address typed in that nothing answers at.
        await Press("Which TV?", 1, Enter);
        await Press("IP address:", 1, "127.0.0.77" + Enter);
        await Press("What now on 127.0.0.77", 1, string.Concat(Enumerable.Repeat(Down, 6)) + Enter);
        // The wait for exit is capped at 30 seconds, so a menu that never quits fails the test
        // instead of hanging it.
        await menu.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        await reading;
        Assert.Equal(0, menu.ExitCode);
        // The step's command line with the global options passed on (wrapped at the terminal's width).
        var shown = Regex.Replace(Text(), @"\s+", " ");
        Assert.Contains($"$ apps2samsung-cli cert --tv {Ip} --local-ip 127.0.0.2 --data-dir", shown);
        Assert.Contains("is not covered yet", shown);
        Assert.Contains($"$ apps2samsung-cli installed --tv {Ip} --local-ip 127.0.0.2 --data-dir", shown);
        Assert.Contains("127.0.0.77 did not answer", shown);

        // Without a terminal the bare command is the usage error.
        Assert.Equal(2, (await Cli.RunAsync("--data-dir", dir)).Code);
    }
}
