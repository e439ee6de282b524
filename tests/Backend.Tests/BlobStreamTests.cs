/*
 * BlobStream round-trips bytes: 10003 repetitive bytes written through OpenWrite come out smaller
 * than the input and read back identical through OpenRead.
 */
using System.IO;
using System.Text;
using Quanedex.ApplicationManagement.Feed;
using Xunit;

namespace Backend.Tests;

public class BlobStreamTests
{
    [Fact]
    public void CompressedBlobReadsBackAsWritten()
    {
        var data = Encoding.UTF8.GetBytes(new string('x', 10000) + "end");
        var raw = new MemoryStream();
        using (var writer = BlobStream.OpenWrite(raw))
            writer.Write(data, 0, data.Length);
        var compressed = raw.ToArray();
        Assert.True(compressed.Length < data.Length);

        using var reader = BlobStream.OpenRead(new MemoryStream(compressed));
        var back = new MemoryStream();
        reader.CopyTo(back);
        Assert.Equal(data, back.ToArray());
    }
}
