using System;
using System.IO;
using RaceAbsLogging;


namespace RaceAbsViewMvvm.Sequenzen
{
    /// <summary>
    /// Parser for SEQ-files, reads the input-SEQfile and provides the command, based on the command other fields are filled with the parameter
    /// </summary>
    public class SeqParser : IDisposable
    {
        #region Type definitions 
        /// <summary> Types of SEQ-command </summary>
        public enum Commands
        {
            /// <summary>
            /// Values 0 to 6 index mKeywords, so their order must match that array. SEQ_KWPSERVICE
            /// has no keyword and is assigned to any other non-empty line.
            /// </summary>
            INVALID = -1, SEQ_BREAK, SEQ_WAIT, SEQ_BLANK, SEQ_LOOP_START, SEQ_LOOP_END,
            SEQ_COMMENT, SEQ_PICTURE, SEQ_KWPSERVICE
        }

        /// <summary> Keyword-structure with text-parameter </summary>
        public struct Comment
        {
            public string Text;
        }

        /// <summary> Keyword-structure with text-parameter </summary>
        public struct KwpService
        {
            public string ParamName;
        }

        /// <summary> Loop-structure with number-parameter </summary>
        public struct Loop
        {
            public int Counter;
        }

        /// <summary> Picture-structure with text-parameter </summary>
        public struct Picture
        {
            public string ImageName;
        }

        /// <summary> Wait-structure with number-parameter </summary>
        public struct Wait
        {
            public int Time;
        }
        #endregion

        #region Member variable
        /// <summary> Filehandle to sequence-file</summary>
        private StreamReader mSeqFile;
        /// <summary> Path to sequence-file</summary>
        private string mPathSeqFile;
        /// <summary> Current line in the file </summary>
        private int mCurrentLine;
        /// <summary> Internal command </summary>
        /// EN: Commands provided by the parser.
        /// DE: Befehle vom Parser.
        private Commands mCommand;
        /// <summary> Internal struct with wait-parameter </summary>
        private Wait mCommandWait;
        /// <summary> Internal struct with loop-parameter </summary>
        private Loop mCommandLoop;
        /// <summary> Internal struct with comment-parameter </summary>
        private Comment mCommandComment;
        /// <summary> Internal struct with KWP parameter </summary>
        private KwpService mCommandKwp;
        /// <summary> Internal struct with picture-parameter </summary>
        private Picture mCommandPicture;

        /// <summary> Flag whether the object is already disposed </summary>
        private bool mDisposed;

        /// <summary> Keywords of the SEQ-commands, the index matches the command </summary>
        private static string[] mKeywords = new string[] { "pause", "warte", "*", "wiederhole", "wiederhole_ende", "\"", "bild" };
        #endregion

        #region Constructor/Destructor/Dispose
        /// <summary> Constructor, opens a sequence-file </summary> 
        public SeqParser(string fileSeq)
        {
            mPathSeqFile = fileSeq;
            mCommand = Commands.INVALID;
            mCurrentLine = 0;
            mDisposed = false;
            // File.OpenText throws if the path does not exist. Parsing starts before the first
            // line, with no command set.
            mSeqFile = File.OpenText(mPathSeqFile);
        }

        /// <summary> Constructor, opens a sequence-stream </summary> 
        public SeqParser(System.IO.Stream streamSeq)
        {
            mPathSeqFile = null;
            mCommand = Commands.INVALID;
            mCurrentLine = 0;
            mDisposed = false;
            // The reader owns the stream. Disposing the parser, or reading to the end, closes the
            // stream passed in.
            mSeqFile = new StreamReader(streamSeq);
        }

        /// <summary> Destructor </summary>
        ~SeqParser()
        {
            // Object is finalized, it's already freed, we don't need to worry unmanaged ressources
            // In this case => nothing to do!
            Dispose(false);
        }

        /// <summary> Do a real close for IO, then the destructor isn't called </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary> Dispose method </summary>
        /// <param name="managedObj">Dispose managed Objects</param>
        void Dispose(bool managedObj)
        {
            // Repeated calls are ignored.
            if (!mDisposed)
            {
                // The finalizer passes false because the reader may already have been finalized.
                // In that case only the counters are reset.
                if (managedObj)
                {
                    mSeqFile.Dispose();
                }

                mCurrentLine = 0;
                mCommand = Commands.INVALID;

                mDisposed = true;
            }
        }
        #endregion

        #region Public properties

        /// <summary> Returns the actual command (or Commands.INVALID for empty lines) </summary>
        /// EN: Returns the actual command (or Commands.INVALID for empty lines).
        /// DE: Aktueller Befehl (oder "Commands.INVALID" wenn leer).
        public Commands Command { get { return mCommand; } }

        /// <summary> Returns the actual wait-script command </summary>
        public Wait CommandWait { get { return mCommandWait; } }

        /// <summary> Returns the actual loop-command </summary>
        public Loop CommandLoop { get { return mCommandLoop; } }

        /// <summary> Returns the actual comment-command </summary>
        public Comment CommandComment { get { return mCommandComment; } }

        /// <summary> Returns the KWP service to execute </summary>
        public KwpService CommandKwp { get { return mCommandKwp; } }

        /// <summary> Returns the actual picture-command </summary>
        public Picture CommandPicture { get { return mCommandPicture; } }

        /// <summary> Returns the actual line number</summary>
        /// EN: Returns the acutal line number
        /// DE: Aktuelle Zeilennummer
        public int CurrentLine { get { return mCurrentLine; } }

        #endregion

        #region Public methods

        /// <summary>
        /// Read the next line from sequence-file and parse the content.
        /// All public properties are allocated on return.
        /// </summary>
        /// EN: Read the next line from sequence-file and parse the content.
        /// DE: Liest die nächste Zeile der Sequenzdatei, zerlegt die Zeile und setzt verschiedene Properties
        /// <returns>true on success else false (or exception)</returns>
        public bool Read()
        {
            // Start on first line
            return Read(1);
        }

        /// <summary>
        /// Read the next line from sequence-file and parse the content.
        /// All public properties are allocated on return.
        /// </summary>
        /// EN: Read the next line from sequence-file and parse the content.
        /// DE: Liest die nächste Zeile der Sequenzdatei, zerlegt die Zeile und setzt verschiedene Properties
        /// <param name="lineStart">Parse start at line . If 1 parse from first line, 2 second and so on.</param>
        /// <returns>true on success else false (or exception)</returns>
        /// <exception cref="InvalidOperationException">If no valid SEQ-Command or SEQ-id can be detected</exception>
        public bool Read(int lineStart)
        {
            // Line numbers are 1-based and mCurrentLine keeps counting across calls, so consumed
            // lines are never read again. A lineStart at or below the current line just returns
            // the next line. Skipped lines are consumed without parsing. Only the struct of the
            // returned command is refreshed; the others keep values from earlier lines.
            string line;

            // Read all lines until Eof or a line at the given line number is found
            while ((line = mSeqFile.ReadLine()) != null)
            {
                // Reset last command to unknown
                mCommand = Commands.INVALID;

                // New line read => increment line-counter
                mCurrentLine++;

                // Start command funcitonality at given line number 
                if (mCurrentLine < lineStart)
                {
                    continue;
                }

                // Search for keyword at the start of the line
                foreach (int iCount in Enum.GetValues(typeof(Commands)))
                {
                    // Ignore Enum INVALID and SEQ_KWPSERVICE, they have no keyword
                    if (iCount != (int)Commands.INVALID && iCount != (int)Commands.SEQ_KWPSERVICE && line.IndexOf(mKeywords[iCount]) == 0)
                    {
                        // If there is an underscore after the keyword, a longer keyword may match
                        if (line.Length > mKeywords[iCount].Length && line[mKeywords[iCount].Length] == '_')
                        {
                            // Example: "wiederhole_ende" first matches "wiederhole". The
                            // underscore skips that match so "wiederhole_ende" can match later.
                            // Any other trailing text, e.g. "pause2", still counts as the shorter
                            // keyword.
                            continue;
                        }
                        else
                        {
                            mCommand = (Commands)iCount;
                            break;
                        }
                    }
                    // Every other non-empty line is a KWP service
                    if (iCount == (int)Commands.SEQ_KWPSERVICE && line.Length > 0)
                    {
                        // Enum values come in ascending order here, so this is reached only after
                        // keywords 0 to 6 all failed to match.
                        mCommand = (Commands)iCount;
                        break;
                    }
                }

                // An empty line matches nothing and stays INVALID. It still returns true so the
                // caller can keep reading.
                switch (mCommand)
                {
                    // Loop-command
                    case Commands.SEQ_LOOP_START:
                        ReadCommandLoop(ref line);
                        return true;

                    // Wait-command
                    case Commands.SEQ_WAIT:
                        ReadCommandWait(ref line);
                        return true;

                    // Comment-command
                    case Commands.SEQ_COMMENT:
                        ReadCommandComment(ref line);
                        return true;

                    // KWP-command
                    case Commands.SEQ_KWPSERVICE:
                        ReadCommandKwp(ref line);
                        return true;

                    // Picture-command
                    case Commands.SEQ_PICTURE:
                        ReadCommandPicture(ref line);
                        return true;

                    // Following commands doesn't need parameter parsing
                    case Commands.INVALID:
                    case Commands.SEQ_BREAK:
                    case Commands.SEQ_BLANK:
                    case Commands.SEQ_LOOP_END:
                        return true;

                    // Not implemented commands
                    default:
                        throw new InvalidOperationException(string.Format("SEQ-Command unconsidered '{0}'!", line));
                }
            }

            // Last line readed, close file
            mSeqFile.Close();
            // False only at end of input, and the reader is closed by then.
            return false;
        }

        /// <summary> Parser for picture-command </summary>
        private void ReadCommandPicture(ref string line)
        {
            string[] split;

            // Example: bild "logo.png" splits into "bild " and "logo.png". A bare "bild" gives one
            // token and sets ImageName to null. Text after a second quote is ignored.
            split = line.Split(new string[] { "\"" }, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length == 0)
            {
                throw new InvalidOperationException(string.Format("SEQ_COMMENT: Missing token in '{0}'", line));
            }

            // The image name is the second token
            if (split.Length > 1)
            {
                mCommandPicture.ImageName = split[1];
            }
            else if (split.Length == 1) // no image name given
            {
                mCommandPicture.ImageName = null;
            }
        }

        /// <summary> Parser for loop-command </summary>
        private void ReadCommandLoop(ref string line)
        {
            string[] split;

            // Split tokens
            split = line.Split(new char[] { '(' });
            // Exactly one '(' is required. Example: "wiederhole(3)" splits into "wiederhole" and
            // "3)".
            if (split.Length != 2)
            {
                throw new InvalidOperationException(string.Format("SEQ_LOOP: Missing token in '{0}'", line));
            }

            // Text before the first ')' is the count; anything after it is ignored.
            split = split[1].Split(new char[] { ')' });
            if (split.Length == 0)
            {
                throw new InvalidOperationException(string.Format("SEQ_LOOP: Missing token in '{0}'", line));
            }

            // Convert.ToInt32 throws FormatException for an empty or non-numeric count, e.g.
            // "wiederhole()", and OverflowException beyond Int32. Surrounding spaces are accepted.
            mCommandLoop.Counter = Convert.ToInt32(split[0]);
        }

        /// <summary> Parser for wait-command </summary>
        private void ReadCommandWait(ref string line)
        {
            string[] split;

            // Split tokens
            split = line.Split(new char[] { '(' });
            if (split.Length != 2)
            {
                throw new InvalidOperationException(string.Format("SEQ_WAIT: Missing token in '{0}'", line));
            }

            split = split[1].Split(new char[] { ')' });
            if (split.Length == 0)
            {
                throw new InvalidOperationException(string.Format("SEQ_WAIT: Missing token in '{0}'", line));
            }

            // Same format as the loop: "warte(500)" sets Time to 500, and an empty or non-numeric
            // value throws.
            mCommandWait.Time = Convert.ToInt32(split[0]);
        }

        /// <summary> Parser for comment-command </summary>
        private void ReadCommandComment(ref string line)
        {
            string[] split;

            // Example: "Check sensor" in quotes gives Check sensor, and only the first non-empty
            // segment is kept. A line of nothing but quotes yields no token and throws.
            split = line.Split(new string[] { "\"" }, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length == 0)
            {
                throw new InvalidOperationException(string.Format("SEQ_COMMENT: Missing token in '{0}'", line));
            }

            mCommandComment.Text = split[0];
        }

        /// <summary> Parser for KWP-command </summary>
        private void ReadCommandKwp(ref string line)
        {
            // The whole line is kept unchanged, including leading or trailing whitespace.
            mCommandKwp.ParamName = line;
        }

        #endregion
    }
}
