using System;
using System.Buffers;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Unsafe = System.Runtime.CompilerServices.Unsafe;

#pragma warning disable CS0219 // The value assigned is never used

namespace System.Text.RegularExpressions.Generated
{
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.3008")]
    internal static class RegexDefaults
    {
        internal static readonly TimeSpan s_defaultTimeout = AppContext.GetData("REGEX_DEFAULT_MATCH_TIMEOUT") is TimeSpan timeout ? timeout : Regex.InfiniteMatchTimeout;
        internal static readonly bool s_hasTimeout = s_defaultTimeout != Regex.InfiniteMatchTimeout;
        internal static readonly SearchValues<char> s_asciiHexDigitsLower = SearchValues.Create("0123456789abcdef");
    }
}

#nullable disable
namespace System.Text.RegularExpressions.Generated
{
    /// <summary>Custom <see cref="Regex"/>-derived type for the version pattern.</summary>
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.3008")]
    internal sealed class VersionPattern : Regex
    {
        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly VersionPattern Instance = new();

        /// <summary>Initializes the instance.</summary>
        private VersionPattern()
        {
            pattern = "^\\d{1,3}\\.\\d{1,3}\\.\\d{1,4}$";
            roptions = RegexOptions.None;
            Regex.ValidateMatchTimeout(RegexDefaults.s_defaultTimeout);
            internalMatchTimeout = RegexDefaults.s_defaultTimeout;
            factory = new RunnerFactory();
            capsize = 1;
        }

        /// <summary>Provides a factory for creating runner instances.</summary>
        private sealed class RunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a runner used by this <see cref="Regex"/>.</summary>
            protected override RegexRunner CreateInstance() => new Runner();

            /// <summary>Provides the runner that contains the custom logic implementing the specified regular expression.</summary>
            private sealed class Runner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextstart for the next match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                protected override void Scan(global::System.ReadOnlySpan<char> inputSpan)
                {
                    if (TryFindNextPossibleStartingPosition(inputSpan) &&
                        !TryMatchAtCurrentPosition(inputSpan))
                    {
                        runtextpos = inputSpan.Length;
                    }
                }

                /// <summary>Search <paramref name="inputSpan"/> starting from base.runtextstart for the next location a match could possibly start.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a possible match was found; false if no more matches are possible.</returns>
                private bool TryFindNextPossibleStartingPosition(global::System.ReadOnlySpan<char> inputSpan)
                {

                    int pos = runtextpos;
                    if (pos <= inputSpan.Length - 5 && pos == 0)
                    {
                        return true;
                    }

                    runtextpos = inputSpan.Length;
                    return false;

                }

                /// <summary>Determine whether <paramref name="inputSpan"/> at base.runtextpos is a match for the regular expression.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if the regular expression matches the input at the current position; otherwise, false.</returns>
                private bool TryMatchAtCurrentPosition(global::System.ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int originalpos = pos;

                    global::System.ReadOnlySpan<char> slice = inputSpan.Slice(pos);

                    // ^

                    // Anchor at the beginning of the input or line.
                    if (pos != 0)
                    {
                        return false;
                    }

                    // Match at least 1 and at most 3 decimal digit characters.
                    {
                        int matchCharCount = 0;
                        while ((uint)matchCharCount < (uint)slice.Length && char.IsDigit(slice[matchCharCount]))
                        {
                            matchCharCount++;
                            if (matchCharCount == 3)
                            {
                                break;
                            }
                        }

                        if (matchCharCount == 0)
                        {
                            return false;
                        }

                        slice = slice.Slice(matchCharCount);
                        pos += matchCharCount;
                    }

                    // Match the character '.'.
                    if (slice.IsEmpty || slice[0] != '.')
                    {
                        return false;
                    }
                    pos++;
                    slice = inputSpan.Slice(pos);

                    // Match at least 1 and at most 3 decimal digit characters.
                    {
                        int matchCharCount = 0;
                        while ((uint)matchCharCount < (uint)slice.Length && char.IsDigit(slice[matchCharCount]))
                        {
                            matchCharCount++;
                            if (matchCharCount == 3)
                            {
                                break;
                            }
                        }

                        if (matchCharCount == 0)
                        {
                            return false;
                        }

                        slice = slice.Slice(matchCharCount);
                        pos += matchCharCount;
                    }

                    // Match the character '.'.
                    if (slice.IsEmpty || slice[0] != '.')
                    {
                        return false;
                    }
                    pos++;
                    slice = inputSpan.Slice(pos);

                    // Match at least 1 and at most 4 decimal digit characters.
                    {
                        int matchCharCount = 0;
                        while ((uint)matchCharCount < (uint)slice.Length && char.IsDigit(slice[matchCharCount]))
                        {
                            matchCharCount++;
                            if (matchCharCount == 4)
                            {
                                break;
                            }
                        }

                        if (matchCharCount == 0)
                        {
                            return false;
                        }

                        slice = slice.Slice(matchCharCount);
                        pos += matchCharCount;
                    }

                    // $
                    // Match if at the end of the string or if before an ending newline.

                    if (pos < inputSpan.Length - 1 ||
                        ((uint)pos < (uint)inputSpan.Length && inputSpan[pos] != '\n'))
                    {
                        return false;
                    }

                    runtextpos = pos;
                    Capture(0, originalpos, pos);
                    return true;
                }
            }
        }
    }
}

#nullable disable
namespace System.Text.RegularExpressions.Generated
{
    /// <summary>Custom <see cref="Regex"/>-derived type for the hash pattern.</summary>
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.3008")]
    internal sealed class HashPattern : Regex
    {
        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly HashPattern Instance = new();

        /// <summary>Initializes the instance.</summary>
        private HashPattern()
        {
            pattern = "^[0-9a-f]{64}$";
            roptions = RegexOptions.None;
            Regex.ValidateMatchTimeout(RegexDefaults.s_defaultTimeout);
            internalMatchTimeout = RegexDefaults.s_defaultTimeout;
            factory = new RunnerFactory();
            capsize = 1;
        }

        /// <summary>Provides a factory for creating runner instances.</summary>
        private sealed class RunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a runner used by this <see cref="Regex"/>.</summary>
            protected override RegexRunner CreateInstance() => new Runner();

            /// <summary>Provides the runner that contains the custom logic implementing the specified regular expression.</summary>
            private sealed class Runner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextstart for the next match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                protected override void Scan(global::System.ReadOnlySpan<char> inputSpan)
                {
                    if (TryFindNextPossibleStartingPosition(inputSpan) &&
                        !TryMatchAtCurrentPosition(inputSpan))
                    {
                        runtextpos = inputSpan.Length;
                    }
                }

                /// <summary>Search <paramref name="inputSpan"/> starting from base.runtextstart for the next location a match could possibly start.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a possible match was found; false if no more matches are possible.</returns>
                private bool TryFindNextPossibleStartingPosition(global::System.ReadOnlySpan<char> inputSpan)
                {

                    int pos = runtextpos;
                    if (pos <= inputSpan.Length - 64 && pos == 0)
                    {
                        return true;
                    }

                    runtextpos = inputSpan.Length;
                    return false;

                }

                /// <summary>Determine whether <paramref name="inputSpan"/> at base.runtextpos is a match for the regular expression.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if the regular expression matches the input at the current position; otherwise, false.</returns>
                private bool TryMatchAtCurrentPosition(global::System.ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int originalpos = pos;

                    global::System.ReadOnlySpan<char> slice = inputSpan.Slice(pos);

                    // ^

                    // Anchor at the beginning of the input or line.
                    if (pos != 0)
                    {
                        return false;
                    }

                    // Match the character class [0-9a-f] exactly 64 times.
                    {
                        if ((uint)slice.Length < 64 || slice.Slice(0, 64).ContainsAnyExcept(RegexDefaults.s_asciiHexDigitsLower))
                        {
                            return false;
                        }

                        slice = slice.Slice(64);
                        pos += 64;
                    }

                    // $
                    // Match if at the end of the string or if before an ending newline.

                    if (1 < slice.Length || (0 < slice.Length && slice[0] != '\n'))
                    {
                        return false;
                    }

                    runtextpos = pos;
                    Capture(0, originalpos, pos);
                    return true;
                }
            }
        }
    }
}
