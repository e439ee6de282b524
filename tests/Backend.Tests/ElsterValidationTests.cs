/*
 * Feeds ElsterAnmeldungValidation payroll-tax return XML from the LStA template with one or two
 * values swapped and checks which exception type comes back. One rule failure throws an
 * ElsterValidationException directly. Two findings throw an AggregateException that holds both. A
 * document without the Anmeldungssteuern element throws an EveException instead of a rule error.
 */
using System;
using System.Xml.Linq;
using Eve;
using Eve.Elster;
using Eve.Exception;
using Xunit;

namespace Backend.Tests;

public class ElsterValidationTests
{
    /// <summary>
    /// A payroll-tax return (LStA) for January 2023 as the payroll program writes it.
    /// </summary>
    internal static string LStA(string steuernummer = "9198011310010", string testmerker = "000000000", string kz42 = "1234,56") => $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<Elster xmlns=""http://www.elster.de/elsterxml/schema/v11"">
  <TransferHeader version=""11"">
    <Verfahren>ElsterAnmeldung</Verfahren>
    <DatenArt>LStA</DatenArt>
    <Vorgang>send-Auth</Vorgang>
    <Testmerker>{testmerker}</Testmerker>
    <HerstellerID>00000</HerstellerID>
  </TransferHeader>
  <DatenTeil>
    <Nutzdatenblock>
      <NutzdatenHeader version=""11"">
        <NutzdatenTicket>1</NutzdatenTicket>
        <Empfaenger id=""F"">9198</Empfaenger>
        <Hersteller><ProduktName>Lohn</ProduktName><ProduktVersion>23.1</ProduktVersion></Hersteller>
      </NutzdatenHeader>
      <Nutzdaten>
        <Anmeldungssteuern art=""LStA"" version=""202301"">
          <DatenLieferant><Name>Muster GmbH</Name></DatenLieferant>
          <Erstellungsdatum>20230210</Erstellungsdatum>
          <Steuerfall>
            <Lohnsteueranmeldung>
              <Jahr>2023</Jahr>
              <Zeitraum>01</Zeitraum>
              <Steuernummer>{steuernummer}</Steuernummer>
              <Kz86>3</Kz86>
              <Kz42>{kz42}</Kz42>
            </Lohnsteueranmeldung>
          </Steuerfall>
        </Anmeldungssteuern>
      </Nutzdaten>
    </Nutzdatenblock>
  </DatenTeil>
</Elster>";

    [Fact]
    public void InvalidLStAThrowsItsRuleError()
    {
        // The Steuernummer is cut to eight digits from the template's thirteen, which breaks one
        // rule. Assert.Throws checks the exact type, so this passes only if that single rule error
        // is thrown unwrapped and not inside an AggregateException.
        var ex = Assert.Throws<ElsterValidationException>(() =>
            new ElsterAnmeldungValidation().Validate(XDocument.Parse(LStA(steuernummer: "91980113"))));
        Assert.Contains("Steuernummer", ex.Message);
    }

    [Fact]
    public void RuleErrorTogetherWithHintGivesAggregate()
    {
        // Changing Testmerker and Kz42 together gives two findings. Instead of stopping at the
        // first, the validator is expected to collect both into one AggregateException.
        var ex = Assert.Throws<AggregateException>(() =>
            new ElsterAnmeldungValidation().Validate(XDocument.Parse(LStA(testmerker: "700000004", kz42: "12x"))));
        Assert.Equal(2, ex.InnerExceptions.Count);
        // Each inner exception must itself be an ElsterValidationException, so a caller that
        // unwraps the aggregate handles the same type as in the single-error case.
        Assert.All(ex.InnerExceptions, x => Assert.IsType<ElsterValidationException>(x));
    }

    [Fact]
    public void DocumentWithoutAnmeldungHasNoYear()
    {
        // Replace changes both the opening and the closing tag, so the XML stays well formed. Only
        // the element is missing, and the test name ties that element to the year that validation
        // needs.
        var doc = XDocument.Parse(LStA().Replace("Anmeldungssteuern", "Sonstiges"));
        // This failure is an EveException rather than an ElsterValidationException, so it is kept
        // apart from rule findings.
        Assert.Throws<EveException>(() => new ElsterAnmeldungValidation().Validate(doc));
    }
}
