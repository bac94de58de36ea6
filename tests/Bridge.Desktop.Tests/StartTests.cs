/*
 * Tests Rpc.Serve on four request lines: an unknown method, bad params, a line that is not JSON
 * and a valid dns.get. Each line gets one answer line carrying its id, with an error or a result.
 */
using System.Text.Json;
using Bridge.Kit.Ipc;

namespace Bridge.Desktop.Tests;

public class StartTests
{
    [Fact]
    public async Task EachRequestLineGetsItsAnswerLine()
    {
        var output = new StringWriter();
        // The lines are an unknown method, bad params for wifi.set, text that is not JSON, and a
        // valid request.
        await Rpc.Serve(new BackEnd(), new StringReader(
            "{\"id\":1,\"method\":\"dance\"}\n{\"id\":2,\"method\":\"wifi.set\",\"params\":[1]}\nnot json\n{\"id\":3,\"method\":\"dns.get\"}\n"), output);
        var answers = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement)
            .ToDictionary(a => a.GetProperty("id").ValueKind == JsonValueKind.Number ? a.GetProperty("id").GetInt32() : 0);
        Assert.Equal("That isn't something Bridge Desktop does yet.", answers[1].GetProperty("error").GetString());
        Assert.Equal("That couldn't be read. Try again.", answers[2].GetProperty("error").GetString());
        Assert.Equal("That couldn't be read. Try again.", answers[0].GetProperty("error").GetString());
        // The valid request is still answered after the bad lines.
        Assert.False(answers[3].GetProperty("result").GetProperty("on").GetBoolean());
    }
}
