/*
 * Each test calls Run, which swaps the console streams, resets the program's debug flag and
 * invokes the assembly's entry point with the given arguments. The tests then assert on the
 * captured text. They check which mailboxes and folders the report lists, what debug mode adds,
 * and two ways a run stops early.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace DoNotArchiveChecker.Tests
{
    // Runs the program as its command line does, against the sample directory and store in stubs/.
    public class ProgramTests
    {
        static string Run(params string[] args)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            // With empty input, any console read gets end of input at once instead of waiting for
            // a user.
            Console.SetIn(new StringReader(""));
            // The flag is static and outlives a run, so it is reset here before each invocation.
            Program.debugmode = false;
            typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
            // Line endings are normalized so the expected strings can use \n on any platform.
            return output.ToString().Replace(Environment.NewLine, "\n");
        }

        [Fact]
        public void ReportsDoNotArchiveFoldersOfTheServersMailboxes()
        {
            string output = Run("0", "EXCH1");
            Assert.Contains("\n        alice\n         Inbox\n          Projects\n          - Do Not Archive is set on above folder\n         Sent Items\n", output);
            // Exactly one match means only the Projects folder is reported as carrying the flag.
            Assert.Single(Regex.Matches(output, "Do Not Archive"));
            Assert.DoesNotContain("bob", output);
            Assert.DoesNotContain("dave", output);
            Assert.Matches("(?s)carol.* Exception logged\\.\nFinished processing", output);
        }

        [Fact]
        public void DebugModeShowsTheServerAndEachMailbox()
        {
            string output = Run("1", "EXCH1");
            Assert.Contains("Debug Mode is turned on", output);
            Assert.Contains("legacyexchangedn : /o=Example/ou=Exchange Administrative Group (FYDIBOHF23SPDLT)/cn=Configuration/cn=Servers/cn=EXCH1", output);
            Assert.Contains("Number of results found: 2", output);
            Assert.Contains(">> Processing << alice", output);
        }

        [Fact]
        public void UnknownServerOrMissingArgumentStopsBeforeProcessing()
        {
            string output = Run("0", "EXCH9");
            Assert.Contains("Exchange server specified on command line could not be found: EXCH9", output);
            Assert.DoesNotContain("Starting to process", output);
            Assert.Equal("*** Insufficient arguments, need mode (1 or 0), followed by name of Exchange Server ***", Run("1").Trim());
        }
    }
}
