using Quanedex.Common.DbUtils;

namespace Quanedex.Common.Database.Firebird
{
  public static partial class FbDatabase
  {
    /// <summary>The sender certificates' Betriebsnummer, PKCS#10 request and the trust centre's order number.</summary>
    private static readonly DbUpdateEntry Update_10_0_471 = new(
      "10.0.471", null,
      "ALTER TABLE EVECERTSTORE ADD CERTSTOREBN VARCHAR(15)",
      "ALTER TABLE EVECERTSTORE ADD CERTSTOREP10 BLOB SUB_TYPE BINARY",
      "ALTER TABLE EVECERTSTORE ADD CERTSTOREORDERID VARCHAR(50)");
  }
}
