/*
 * Holds shared data for signature verification: an ordered list of text encodings to try, regex
 * patterns, a cutoff date, and helpers that read a timestamp response. getTimestampToken pulls the
 * token out of raw response bytes, and getTSACert then finds the certificate that signed that
 * token. A module initializer registers the code-page provider before the static fields here are
 * built.
 */
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using System;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace DirSign.Signing
{
    internal static class Verifier
    {
        /// <summary>
        /// The order is kept: UTF-8 first, then code pages 1250, 852 and 28592. Creating those code
        /// pages relies on the provider registered in register.
        /// </summary>
        internal static readonly FSharpList<Encoding> CandidateEncodings = FSharpList<Encoding>.Cons(Encoding.UTF8, FSharpList<Encoding>.Cons(Encoding.GetEncoding(1250), FSharpList<Encoding>.Cons(Encoding.GetEncoding(852), FSharpList<Encoding>.Cons(Encoding.GetEncoding(28592), FSharpList<Encoding>.Empty))));
        internal static readonly Byte[] Utf8Bom = new byte[] { 239, 187, 191 };
        /// <summary>
        /// Group 1 captures a run of lowercase letters or digits, each optionally followed by one
        /// space; for example "ab 12 cd".
        /// </summary>
        internal static readonly Regex HexValueRegex = new Regex("(?:\\w| )+:(?:\\w| )+=0c .. ((?:[a-z0-9] ?)+)");
        internal static readonly Regex SurveyorAuthorizationRegex = new Regex("ŘeDnĚ.*oprávněný.*zeměm.*rozsah.*opr.*číslo", RegexOptions.IgnoreCase);
        internal static readonly Regex LicenseNumberRegex = new Regex("číslo.*oprávnění", RegexOptions.IgnoreCase);
        internal static readonly Regex AuthorizedSurveyorRegex = new Regex("ředně.*oprávněný.*zeměměř", RegexOptions.IgnoreCase);
        internal static readonly Regex LicenseScopeRegex = new Regex("rozsah.*oprávnění", RegexOptions.IgnoreCase);
        internal static readonly DateTime CutoffDate = new DateTime(2019, 7, 1);
        internal static int Counter;

        internal static TimeStampToken getTimestampToken(byte[] tsr)
        {
            return new TimeStampResponse(tsr).TimeStampToken;
        }

        /// <summary>
        /// The authority's certificate: the one among the token's certificates that signed it.
        /// </summary>
        internal static X509Certificate getTSACert(TimeStampToken token)
        {
            // First throws InvalidOperationException if no certificate in the token matches its
            // SignerID.
            return token.GetCertificates().EnumerateMatches(token.SignerID).First();
        }
    }

    internal static class CodePages
    {
        /// <summary>
        /// Makes the code pages of CandidateEncodings available before any class of the program
        /// is used.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void register()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
    }
}
