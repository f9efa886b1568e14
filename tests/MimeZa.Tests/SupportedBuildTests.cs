using System.Text;
using MimeZa.Client;

namespace MimeZa.Tests;

public class SupportedBuildTests {
    const string Binary = "placeholder binary of the stand-in game build\n", Metadata = "placeholder metadata of the stand-in game build\n";

    /// <summary>
    /// Writes the text as ASCII bytes, hashes the file, and deletes it in finally even if hashing
    /// throws.
    /// </summary>
    static string HashOf(string text) {
        var path = Path.GetTempFileName();
        try { File.WriteAllBytes(path, Encoding.ASCII.GetBytes(text)); return SupportedBuild.Hash(path); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void AcceptsTheStandInBuildsPair() => Assert.True(SupportedBuild.Accept(HashOf(Binary), HashOf(Metadata)));

    /// <summary>
    /// One added space in either text, or the two texts swapped, must each be refused, so
    /// acceptance depends on both contents and their order.
    /// </summary>
    [Theory]
    [InlineData(Binary + " ", Metadata)]
    [InlineData(Binary, Metadata + " ")]
    [InlineData(Metadata, Binary)]
    public void RefusesAnyOtherPair(string binary, string metadata) => Assert.False(SupportedBuild.Accept(HashOf(binary), HashOf(metadata)));
}
