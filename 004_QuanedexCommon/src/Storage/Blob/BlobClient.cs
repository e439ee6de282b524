using System;
using System.IO;
using NHibernate;

namespace Quanedex.Common.Storage.Blob
{
  /// <summary>
  /// A blob store in the program's database: containers (table BLOBCONTAINER) holding named blobs
  /// (table BLOBSTORE). Each write runs in its own short transaction, so a stored blob stays even when
  /// the caller's unit of work is rolled back.
  /// </summary>
  public sealed class BlobClient : IDisposable
  {
    private readonly IStatelessSession _session;

    public BlobClient(ISessionFactory sessionFactory)
    {
      _session = sessionFactory.OpenStatelessSession();
    }

    public BlobContainer GetContainerReference(string name) => new BlobContainer(this, name);

    internal void Execute(string sql, params (string Name, object Value)[] parameters)
    {
      using var transaction = _session.BeginTransaction();
      var query = _session.CreateSQLQuery(sql);
      foreach (var (name, value) in parameters)
      {
        if (value is byte[] bytes)
          query.SetParameter(name, bytes, NHibernateUtil.BinaryBlob);
        else
          query.SetParameter(name, value);
      }

      query.ExecuteUpdate();
      transaction.Commit();
    }

    public void Dispose() => _session.Dispose();
  }

  /// <summary>A container of blobs; a blob can only be uploaded once its container exists.</summary>
  public sealed class BlobContainer
  {
    private readonly BlobClient _client;

    internal BlobContainer(BlobClient client, string name)
    {
      _client = client;
      Name = name;
    }

    public string Name { get; }

    public void CreateIfNotExists()
    {
      _client.Execute("UPDATE OR INSERT INTO BLOBCONTAINER (NAME) VALUES (:name) MATCHING (NAME)", ("name", Name));
    }

    public BlobReference GetBlobReference(string name) => new BlobReference(_client, this, name);
  }

  /// <summary>A named blob; uploading again under the same name replaces its content.</summary>
  public sealed class BlobReference
  {
    private readonly BlobClient _client;
    private readonly BlobContainer _container;

    internal BlobReference(BlobClient client, BlobContainer container, string name)
    {
      _client = client;
      _container = container;
      Name = name;
    }

    public string Name { get; }

    /// <summary>The blob's address: blob://database/{container}/{name}.</summary>
    public Uri Uri => new Uri(new Uri("blob://database/"), Uri.EscapeDataString(_container.Name) + "/" + Name);

    public void UploadFromStream(Stream stream)
    {
      var data = new MemoryStream();
      stream.CopyTo(data);
      _client.Execute(
        "UPDATE OR INSERT INTO BLOBSTORE (CONTAINER, NAME, DATA, MODIFIED) VALUES (:container, :name, :data, :modified) MATCHING (CONTAINER, NAME)",
        ("container", _container.Name), ("name", Name), ("data", data.ToArray()), ("modified", DateTime.Now));
    }
  }
}
