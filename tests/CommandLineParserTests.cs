/*
 * Checks that arguments of the form --key=value replace defaults and that a bare --flag sets its
 * key to "True". Unknown keys and flags are all gathered into one ApplicationException, and a null
 * default is either kept or dropped on request.
 */
using System;
using System.Collections.Generic;
using Obrefen.CalveLor.BackupRestore;
using Xunit;

namespace BackupRestoreSuite.Tests
{
    public class CommandLineParserTests
    {
        /// <summary>
        /// The keys of DefaultSettings are the accepted names. saveFile defaults to null.
        /// </summary>
        private static CommandLineParser NewParser()
        {
            return new CommandLineParser
            {
                DefaultSettings = new Dictionary<string, string>
                {
                    { "operation", "help" }, { "product", "" }, { "verbose", "False" }, { "saveFile", null }
                }
            };
        }

        [Fact]
        public void ValuesAndFlagsOverrideDefaultsAndTheRestAreKept()
        {
            var settings = NewParser().ParseCommandline("--operation=backup", "--verbose", "--product=\"My App\"");

            Assert.Equal("backup", settings["operation"]);
            Assert.Equal("True", settings["verbose"]);
            // Given "--product=\"My App\"", the value keeps its opening quote but loses the
            // closing one.
            Assert.Equal("\"My App", settings["product"]);
            Assert.Null(settings["saveFile"]);
        }

        [Fact]
        public void NullValuesAreDroppedOnRequest()
        {
            // A leading true drops every key whose value is still null.
            Assert.False(NewParser().ParseCommandline(true, "--verbose").ContainsKey("saveFile"));
        }

        [Fact]
        public void UnknownKeysAndFlagsAreRefusedTogether()
        {
            var e = Assert.Throws<ApplicationException>(() => NewParser().ParseCommandline("--colour=red", "--loud"));

            Assert.Contains("Unknown command-line argument \"colour\".", e.Message);
            Assert.Contains("Unknown command-line flag \"loud\".", e.Message);
        }
    }
}
