/*
 * Runs SerialPortHY and the program's Main against the measuring device's stand-in from stubs/,
 * a new echoing pseudo-terminal for each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using USB;
using Xunit;

public class SerialPortHYTests : IDisposable
{
    /// <summary>
    /// Each test gets its own path under the temp directory because xUnit creates a new instance of
    /// the class for every test, so tests never share a port.
    /// </summary>
    private readonly string port = Path.Combine(Path.GetTempPath(), "usb-test-" + Guid.NewGuid());
    private readonly Process device;

    public SerialPortHYTests()
    {
        // The script path climbs four levels from the test output directory, and the script
        // receives the port path as its only argument.
        device = Process.Start("sh", new[] { Path.Combine(AppContext.BaseDirectory, "../../../../stubs/device.sh"), port });
        // This waits up to five seconds for the port path to appear and fails the test otherwise.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(port), 5000));
    }

    public void Dispose()
    {
        // Waiting after the kill lets the stub fully exit before the next test creates its own
        // port.
        device.Kill();
        device.WaitForExit();
    }

    [Fact]
    public void WrittenBytesComeBackThroughTheCallback()
    {
        byte[] sendBuf = { 0x01, 0x02, 0x0A, 0xFF };
        List<byte> received = new List<byte>();
        // Reads may arrive in several callbacks, for example 3 bytes and then 1, so the event is
        // set only once the total reaches the sent length.
        ManualResetEventSlim all = new ManualResetEventSlim();
        SerialPortHY serialPort = new SerialPortHY();
        Assert.True(serialPort.openCOM(port, 9600, (revBuf, length) =>
        {
            // Only the first length bytes of the buffer are valid in each callback.
            received.AddRange(revBuf.Take(length));
            if (received.Count >= sendBuf.Length)
            {
                all.Set();
            }
        }));
        Assert.True(serialPort.comWrite(sendBuf, sendBuf.Length));
        Assert.True(all.Wait(5000));
        serialPort.closeCOM();
        Assert.Equal(sendBuf, received);
    }

    [Fact]
    public void OpenFailsOnAMissingPort()
    {
        // A null callback is enough here because the open is expected to fail.
        Assert.False(new SerialPortHY().openCOM(port + "-missing", 9600, null));
    }

    [Fact]
    public void WriteFailsAfterClose()
    {
        SerialPortHY serialPort = new SerialPortHY();
        Assert.True(serialPort.openCOM(port, 9600, null));
        serialPort.closeCOM();
        Assert.False(serialPort.comWrite(new byte[] { 0x01 }, 1));
    }

    private static Process StartProgram(string comName)
    {
        // The built program runs with the port name and baud rate as arguments.
        ProcessStartInfo start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "USB.dll"), comName, "9600" });
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        return Process.Start(start);
    }

    [Fact]
    public async Task MainSendsATypedLineAndPrintsTheEcho()
    {
        Process program = StartProgram(port);
        program.StandardInput.WriteLine("01 02 0A");
        string received = "";
        // The echo may be split across several "Received:" lines, so hex tokens are gathered until
        // all three are seen.
        while (received.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length < 3)
        {
            string line = await program.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
            if (line.StartsWith("Received:"))
            {
                received += " " + line.Substring("Received:".Length);
            }
        }
        // Closing input should make the program end, which the exit check after it requires.
        program.StandardInput.Close();
        Assert.True(program.WaitForExit(5000));
        Assert.Equal("01 02 0A", received.Trim());
    }

    [Fact]
    public void MainEndsWhenThePortDoesNotOpen()
    {
        Process program = StartProgram(port + "-missing");
        Assert.True(program.WaitForExit(5000));
        // The whole output must be exactly this failure message.
        Assert.Equal("测量设备打开失败!", program.StandardOutput.ReadToEnd().Trim());
    }
}
