/*
 * Base for ELSTER document checks: subclasses run an Eric validation and hand the result to
 * EvaluateResult, which turns reported rule errors into exceptions. The XmlDocument overload
 * converts to XDocument first.
 */
using Quanedex.Elster.Eric;

using Eve.Exception;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Eve.Elster
{
    #pragma warning disable MA0048
    public abstract class ElsterDocumentValidation
    {
        private static readonly XNamespace Xsi = XNamespace.Get("http://www.w3.org/2001/XMLSchema-instance");

        public abstract void Validate(XDocument document);

        public void Validate(XmlDocument document) => Validate(XDocument.Load(new XmlNodeReader(document)));

        protected internal static void EvaluateResult(EricBearbeiteVorgang result)
        {
            // Nothing is thrown unless at least one FehlerRegelpruefungTyp is present; then each
            // error and each hint becomes an ElsterValidationException, and ErfolgTyp entries are
            // skipped.
            var items = (List<object>)result.Items;
            if (!items.OfType<FehlerRegelpruefungTyp>().Any())
            {
                return;
            }

            var success = false;
            var exceptions = new List<ElsterValidationException>();
            foreach (var item in items)
            {
                switch (item)
                {
                    case ErfolgTyp:
                        continue;

                    case FehlerRegelpruefungTyp fehler:
                        exceptions.Add(new ElsterValidationException(fehler));
                        success = true;
                        break;

                    case HinweisTyp hinweis:
                        exceptions.Add(new ElsterValidationException(hinweis));
                        break;
                }
            }

            if (!success)
            {
                return;
            }

            // A single collected item is thrown as is; more are wrapped, e.g. one error and two
            // hints give an AggregateException of three.
            if (exceptions.Count != 1)
            {
                throw new AggregateException(exceptions);
            }

            throw exceptions[0];
        }
    }
    #pragma warning restore MA0048
}
