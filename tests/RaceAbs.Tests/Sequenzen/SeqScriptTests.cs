/*
 * Parses each sequence script that SeqInterpreter names and checks SeqParser's refusal of
 * malformed lines. ScriptNames finds the scripts by searching the interpreter's source, copied
 * into the output's Sequences folder, for their resource names. Each script is then read command
 * by command under rules the interpreter depends on, with one flag tracking whether a loop is
 * open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RaceAbsViewMvvm.Sequenzen;
using Xunit;

namespace RaceAbs.Tests.Sequenzen
{
    public class SeqScriptTests
    {
        private static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "Sequences");

        /// <summary>
        /// The script names whose resources SeqInterpreter.loadSequence asks for.
        /// </summary>
        public static IEnumerable<object[]> ScriptNames()
        {
            string code = File.ReadAllText(Path.Combine(Folder, "SeqInterpreter.cs"));
            // The backreference \1 demands the same word twice: RaceAbsViewMvvm.Sequenzen.A.A.seq
            // gives A, while ...A.B.seq matches nothing. Distinct drops names the source mentions
            // more than once.
            return Regex.Matches(code, @"""RaceAbsViewMvvm\.Sequenzen\.(\w+)\.\1\.seq""")
                .Select(match => match.Groups[1].Value)
                .Distinct()
                .Select(name => new object[] { name });
        }

        [Theory]
        [MemberData(nameof(ScriptNames))]
        public void ShippedScriptParsesToItsEnd(string name)
        {
            int requests = 0;
            bool loopOpen = false;
            // A script lies at Sequences/name/name.seq, the same name twice as in its resource
            // name.
            using (var parser = new SeqParser(Path.Combine(Folder, name, name + ".seq")))
            {
                while (parser.Read())
                {
                    switch (parser.Command)
                    {
                        case SeqParser.Commands.SEQ_KWPSERVICE:
                            // The whole line is the parameter name the wizard looks up.
                            Assert.Matches(@"^\w+$", parser.CommandKwp.ParamName);
                            requests++;
                            break;
                        case SeqParser.Commands.SEQ_PICTURE:
                            // Picture names resolve against the Sequences folder itself, not
                            // against the script's subfolder.
                            Assert.True(File.Exists(Path.Combine(Folder, parser.CommandPicture.ImageName)), parser.CommandPicture.ImageName);
                            break;
                        case SeqParser.Commands.SEQ_WAIT:
                            // The interpreter refuses waits shorter than its 100 ms timer interval.
                            Assert.True(parser.CommandWait.Time >= 100, "line " + parser.CurrentLine);
                            break;
                        case SeqParser.Commands.SEQ_LOOP_START:
                            // Loops do not nest. A start while one is open, or an end with none
                            // open, fails and names the line.
                            Assert.False(loopOpen, "nested loop at line " + parser.CurrentLine);
                            loopOpen = true;
                            break;
                        case SeqParser.Commands.SEQ_LOOP_END:
                            Assert.True(loopOpen, "loop end without start at line " + parser.CurrentLine);
                            loopOpen = false;
                            break;
                    }
                }
            }
            // The script must close its last loop and send at least one service request.
            Assert.False(loopOpen);
            Assert.True(requests > 0);
        }

        [Theory]
        [InlineData("warte 500", "SEQ_WAIT: Missing token in 'warte 500'")]
        [InlineData("wiederhole 3", "SEQ_LOOP: Missing token in 'wiederhole 3'")]
        [InlineData("\"\"", "SEQ_COMMENT: Missing token in '\"\"'")]
        public void MalformedLineIsRejected(string line, string message)
        {
            // The first line is a quoted comment that parses, so the second Read reaches the
            // malformed line. Each message names the command and quotes the line.
            var stream = new MemoryStream(Encoding.UTF8.GetBytes("\"Step\"\n" + line + "\n"));
            using (var parser = new SeqParser(stream))
            {
                Assert.True(parser.Read());
                var error = Assert.Throws<InvalidOperationException>(() => parser.Read());
                Assert.Equal(message, error.Message);
            }
        }
    }
}
