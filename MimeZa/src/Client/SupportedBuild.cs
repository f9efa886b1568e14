using System.Security.Cryptography;

namespace MimeZa.Client;

public static class SupportedBuild {
    // The only build the adapters were verified against; here that is the stand-in game's pair of
    // placeholder files. The pair is fixed on purpose: no setting, argument or environment value
    // widens it, and a new build needs its adapters verified and these constants changed in code.
    private const string Binary = "2CEA97FB283CCCB284421F4FB1EB2974F879EDA256253147252EC3169699CBF4";
    private const string Metadata = "53C222448FF715629888A60BEF4BC571015CB134C739A8EC844BA2CBE394CE0A";

    public static string Hash(string path) {
        using var file = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(file));
    }

    public static bool Accept(string binary, string metadata) => binary == Binary && metadata == Metadata;
}
