/*
 * Holds the outcome of an AAK import: the import status together with the read-only collection of
 * FirmaMeldungGKV message elements passed in at construction.
 */
using System.Collections.Generic;
using Quanedex.Entities;

namespace Eve.MeldeDaten.Import
{
  public class AakImportResult
  {
    public AakImportResult(ImportStatus status, IReadOnlyCollection<FirmaMeldungGKV> messageElements)
    {
      Status = status;
      MessageElements = messageElements;
    }

    public ImportStatus Status { get; }
    public IReadOnlyCollection<FirmaMeldungGKV> MessageElements { get; }
  }
}
