/*
 * Runs the built program end to end through dotnet with an address argument, points GOSDK_SENSOR
 * at a temporary file of sensor lines, sends Enter, and checks the captured output and exit code.
 * A full batch should print its stamps and measurements and exit with 1, while a failing step
 * should print one error line and exit with any other code.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class ReceiveMeasurementTests
{
    // Runs the built program as its user does, against a sensor file with these lines, and presses Enter.
    static (string Output, int ExitCode) Run(string address, params string[] sensorLines)
    {
        string sensorFile = Path.GetTempFileName();
        File.WriteAllLines(sensorFile, sensorLines);
        try
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ReceiveMeasurement.dll"));
            start.ArgumentList.Add(address);
            start.Environment["GOSDK_SENSOR"] = sensorFile;
            using var process = Process.Start(start)!;
            // The carriage return acts as the Enter key, and closing input afterwards ends the
            // stream for any further reads.
            process.StandardInput.Write("\r");
            process.StandardInput.Close();
            // Output is read to the end before waiting, so the child cannot block on a full output
            // pipe.
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(30000), "the program did not end");
            return (output, process.ExitCode);
        }
        finally
        {
            // Runs even when an assertion fails, so no temporary file is left behind.
            File.Delete(sensorFile);
        }
    }

    [Fact]
    public void PrintsTheStampsAndMeasurementsOfOneBatch()
    {
        var (output, exitCode) = Run("127.0.0.1",
            "127.0.0.1",
            "stamp 7 1000 -5 8 2000 12",
            "measurement 42 1.5 1 -2.25 0");

        Assert.Equal(1, exitCode);
        Assert.Contains(
            "Frame Index = 7\nTime Stamp = 1000\nEncoder Value = -5\n" +
            "Frame Index = 8\nTime Stamp = 2000\nEncoder Value = 12\n" +
            "  Measurement Message batch count: 2\n\n" +
            "ID: 42\nValue: 1.5\nDecision: 1\n" +
            "ID: 42\nValue: -2.25\nDecision: 0\n" +
            "\nPress ENTER to continue\n", output);
    }

    [Theory]
    [InlineData("127.0.0.1", "127.0.0.2", "GoSystem_FindSensorByIpAddress Error:-999")]
    [InlineData("not-an-address", "127.0.0.1", "kIpAddress_Parse Error:-997")]
    public void StopsAtTheFailingStep(string argument, string sensorAddress, string error)
    {
        // The sensor file's first line is the sensor's address; the first case's address does not
        // match the argument.
        var (output, exitCode) = Run(argument, sensorAddress, "stamp 7 1000 -5");

        Assert.Equal(error + "\n", output);
        Assert.NotEqual(1, exitCode);
    }

    [Fact]
    public void ReportsTheTimeoutWhenNothingArrivesBeforeIt()
    {
        // With only the address line, no data arrives before the receive step times out.
        var (output, exitCode) = Run("127.0.0.1", "127.0.0.1");

        Assert.Equal("GoSystem_ReceiveData Error:-993\n", output);
        Assert.NotEqual(1, exitCode);
    }
}
