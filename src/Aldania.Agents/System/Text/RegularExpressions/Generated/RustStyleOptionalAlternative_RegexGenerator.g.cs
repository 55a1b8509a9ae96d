namespace System.Text.RegularExpressions.Generated
{
    using System;
    using System.Buffers;
    using System.CodeDom.Compiler;
    using System.Text.RegularExpressions;

    /// <summary>Custom <see cref="Regex"/>-derived type matching an identifier.</summary>
    [GeneratedCode("System.Text.RegularExpressions.Generator", "11.0.14.42628")]
    internal sealed class IdentifierRegex : Regex
    {
        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly IdentifierRegex Instance = new IdentifierRegex();

        /// <summary>Initializes the instance.</summary>
        private IdentifierRegex()
        {
            pattern = "^[A-Za-z_][A-Za-z0-9_]*$";
            roptions = RegexOptions.None;
            ValidateMatchTimeout(RegexSupport.s_defaultTimeout);
            internalMatchTimeout = RegexSupport.s_defaultTimeout;
            factory = new RunnerFactory();
            capsize = 1;
        }

        /// <summary>Provides a factory for creating <see cref="RegexRunner"/> instances to be used by methods on <see cref="Regex"/>.</summary>
        private sealed class RunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a <see cref="RegexRunner"/> used by methods on <see cref="Regex"/>.</summary>
            protected override RegexRunner CreateInstance() => new Runner();

            /// <summary>Provides the runner that contains the custom logic implementing the provided regular expression.</summary>
            private sealed class Runner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextstart for the next match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    if (TryFindNextPossibleStartingPosition(inputSpan) &&
                        !TryMatchAtCurrentPosition(inputSpan))
                    {
                        runtextpos = inputSpan.Length;
                    }
                }

                /// <summary>Search <paramref name="inputSpan"/> starting from base.runtextpos for the next location a match could possibly start.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a possible match was found; false if no more matches are possible.</returns>
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;

                    // Empty match at the end is handled specially.
                    if ((uint)pos < (uint)inputSpan.Length)
                    {
                        // The current position is already a possible match.
                        if (pos == 0)
                        {
                            return true;
                        }
                    }

                    runtextpos = inputSpan.Length;
                    return false;
                }

                /// <summary>
                /// Determine whether <paramref name="inputSpan"/> at base.runtextpos is the start of a match.
                /// </summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a possible match was found; false if no more matches are possible.</returns>
                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int matchStart = pos;
                    ReadOnlySpan<char> slice = inputSpan.Slice(pos);

                    // Match if the current position is at the beginning of the string.
                    if (pos != 0)
                    {
                        return false;
                    }
                    {
                        if (slice.IsEmpty || !(char.IsAsciiLetter(slice[0]) || slice[0] == '_'))
                        {
                            return false;
                        }

                        int wordPos = slice.Slice(1).IndexOfAnyExcept(RegexSupport.s_asciiWordChars);
                        if (wordPos < 0)
                        {
                            wordPos = slice.Length - 1;
                        }

                        slice = slice.Slice(wordPos);
                        pos += wordPos;
                    }

                    if (2 < slice.Length ||
                        1 < slice.Length && slice[1] != '\n')
                    {
                        return false;
                    }

                    pos++;
                    runtextpos = pos;
                    Capture(0, matchStart, pos);
                    return true;
                }
            }
        }
    }
}
