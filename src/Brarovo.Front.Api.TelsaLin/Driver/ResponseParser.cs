/*
 * Extracts the session and document numbers from reply text by finding a "SCONTR" marker followed
 * by two four-digit groups.
 */
using System;
using System.Text.RegularExpressions;

namespace Brarovo.Front.Api.TelsaLin.Driver
{
    internal class ResponseParser
    {
        /// <summary>
        /// Each "." matches any single character and "\s*" allows optional whitespace, so "SCONTR.
        /// N. 0012 - 0345" gives session 12 and document 345; the first match in the text wins.
        /// </summary>
        private static readonly Regex ChequeDataRegex = new Regex(
            @"SCONTR.\s*N.\s*(?<session_number>\d{4})\s*-\s*(?<document_number>\d{4})");

        /// <summary>
        /// Returns false with both values null when nothing matches. On a match it returns true,
        /// and a group that fails to parse leaves its value null.
        /// </summary>
        public static Boolean TryParseChequeData(String data, out (Int32? documentNumber, Int32? sessionNumber) result)
        {
            result = (null, null);

            var match = ChequeDataRegex.Match(data);
            if (!match.Success)
            {
                return false;
            }

            if (match.Groups["document_number"].Success &&
                Int32.TryParse(match.Groups["document_number"].Value, out var documentNumber))
            {
                result.documentNumber = documentNumber;
            }

            if (match.Groups["session_number"].Success &&
                Int32.TryParse(match.Groups["session_number"].Value, out var sessionNumber))
            {
                result.sessionNumber = sessionNumber;
            }

            return true;
        }
    }
}
