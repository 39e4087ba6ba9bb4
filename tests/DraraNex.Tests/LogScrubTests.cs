using DraraNex.Bridge;
using Xunit;

namespace DraraNex.Tests;

/// <summary>What the add-in's logs keep out: upload addresses' queries, secrets, tokens and user folders.</summary>
public class LogScrubTests
{
    [Fact]
    public void Upload_queries_secrets_tokens_and_user_folders_are_masked()
    {
        var folders = LogScrub.Folders((@"C:\Users\ann\AppData\Local", "%LOCALAPPDATA%"), (@"C:\Users\ann", "%USERPROFILE%"));
        var jwt = "eyJhbGciOiJSUzI1NiJ9.eyJzdWIiOiJhbm4ifQ.c2lnbmF0dXJl";

        var line = LogScrub.Line(
            $"PUT https://store.example/m.glb?X-Amz-Signature=abc123 token={jwt} from C:\\Users\\ann\\AppData\\Local\\x and C:\\Users\\bob\\y",
            folders);

        Assert.Equal(
            "PUT https://store.example/m.glb?<query> token=<redacted> from %LOCALAPPDATA%\\x and %USERPROFILE%\\y",
            line);
    }
}
