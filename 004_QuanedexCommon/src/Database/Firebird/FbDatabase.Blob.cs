using Quanedex.Common.DbUtils;

namespace Quanedex.Common.Database.Firebird
{
  public static partial class FbDatabase
  {
    /// <summary>The blob store (Quanedex.Common.Storage.Blob.BlobClient): containers and their blobs, a blob told by container and name.</summary>
    private static readonly DbUpdateEntry Update_10_0_460 = new(
      "10.0.460", null,
      "CREATE TABLE BLOBCONTAINER (NAME VARCHAR(40) NOT NULL PRIMARY KEY)",
      "CREATE TABLE BLOBSTORE (CONTAINER VARCHAR(40) NOT NULL REFERENCES BLOBCONTAINER (NAME), NAME VARCHAR(200) NOT NULL, DATA BLOB SUB_TYPE BINARY, MODIFIED TIMESTAMP)",
      "CREATE INDEX BLOBSTORE_NAME ON BLOBSTORE (NAME)");
  }
}
