using System;
using System.IO;
using Backend.Tests.Database;
using Xunit;

namespace Backend.Tests;

/// <summary>The start's answer to a mistake in a command: the message of what went wrong and exit code 1.</summary>
public class StartTests
{
    [Fact]
    public void AMistake_EndsWithItsMessage_AndExitCode1()
    {
        using var db = new TestDatabase();
        var original = Console.Error;
        var error = new StringWriter();
        Console.SetError(error);
        try
        {
            Assert.Equal(1, Program.Main(new[] { "/details:99999" }));
            Assert.Contains("Datensatz nicht gefunden", error.ToString());

            Assert.Equal(1, Program.Main(new[] { "/sql:SELECT FROM NOWHERE" }));
            Assert.Contains("The statement failed", error.ToString());
        }
        finally
        {
            Console.SetError(original);
        }
    }
}
