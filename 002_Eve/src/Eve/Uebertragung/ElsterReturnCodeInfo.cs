/*
 * Wraps an ELSTER return code and its text, and collects them from an ERiC answer: first the
 * transfer header status, then each user-data header error. Code and text are trimmed, and entries
 * without a code are dropped unless withEmptyElements is set.
 */
using Quanedex.Elster.Eric;
using Quanedex.Elster.Eric.Bearbeitung;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml;

#nullable enable

namespace Eve.Uebertragung
{
    public record ElsterReturnCodeInfo(string Code, string Text)
    {
        /// <summary>
        /// A null fehler gives a null Code and Text, which IsEmpty counts as empty.
        /// </summary>
        public ElsterReturnCodeInfo(FehlerTyp? fehler)
            : this(fehler?.Code?.Trim(), fehler?.Meldung?.Trim())
        {
        }

        [MemberNotNullWhen(false, nameof(Code))]
        public bool IsEmpty => string.IsNullOrEmpty(Code);

        /// <summary>
        /// XmlConvert.ToInt64 throws on a non-numeric code; a code of "0" is not an error.
        /// </summary>
        [MemberNotNullWhen(true, nameof(Code))]
        public bool IsError => !string.IsNullOrEmpty(Code) && XmlConvert.ToInt64(Code) != 0L;

        public static IReadOnlyCollection<ElsterReturnCodeInfo> FromResponse(ErgebnisVersand ergebnisVersand, bool withEmptyElements = false)
            => FromErrorMessages(ergebnisVersand.GetErrorMessages(), withEmptyElements);

        public static IReadOnlyCollection<ElsterReturnCodeInfo> FromErrorMessages(EricAnswerErrorMessages errorMessages, bool withEmptyElements = false)
        {
            List<ElsterReturnCodeInfo> result = new();

            ElsterReturnCodeInfo transferHeaderState = new(errorMessages.TransferHeaderStatus);
            if (withEmptyElements || !transferHeaderState.IsEmpty)
                result.Add(transferHeaderState);

            result.AddRange(FromErrors(errorMessages.NutzdatenHeaderFehler?.Fehler, withEmptyElements));

            return result;
        }

        public static IReadOnlyCollection<ElsterReturnCodeInfo> FromErrors(
            IEnumerable<FehlerTyp>? errors,
            bool withEmptyElements = false)
        {
            if (errors == null)
                return Array.Empty<ElsterReturnCodeInfo>();

            // Each entry is built first and then filtered, so an empty code is dropped only after
            // trimming, e.g. "  " becomes "" and is left out.
            return errors.Select(x => new ElsterReturnCodeInfo(x))
                .Where(fehler => withEmptyElements || !fehler.IsEmpty)
                .ToList();
        }

        /// <summary>
        /// A code of " 0 " is trimmed to "0" by the constructor and so prints "OK".
        /// </summary>
        public override string ToString()
        {
            if (IsEmpty)
                return string.Empty;

            if (!IsError)
                return "OK";

            return $"{Code}: {Text}";
        }
    }
}
