// Stand-in for the LLM host the game talks to (an Ollama /api/chat or a Responses API endpoint).
// It listens on 127.0.0.1 only and answers both request shapes LLMDialogueProvider sends, with a
// reply in the shape it parses. The line is made from the request: who speaks and what was asked.
// Port: first argument, else SYTEDEX_LLM_SERVER_PORT, else a free port. Point the game at the URL
// it prints with SYTEDEX_LLM_ENDPOINT.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

int port = args.Length > 0 ? int.Parse(args[0])
    : int.TryParse(Environment.GetEnvironmentVariable("SYTEDEX_LLM_SERVER_PORT"), out var envPort) ? envPort
    : FreePort();
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"LLM stand-in listening: http://127.0.0.1:{port}/api/chat (ollama-chat) and http://127.0.0.1:{port}/v1/responses");
Console.Out.Flush();
int served = 0;
while (true)
{
    var context = listener.GetContext();
    string reply;
    int status = 200;
    try
    {
        string body;
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            body = reader.ReadToEnd();
        reply = Answer(JObject.Parse(body), ++served);
    }
    catch (Exception e) when (e is JsonException || e is InvalidOperationException)
    {
        status = 400;
        reply = new JObject { ["error"] = e.Message }.ToString(Formatting.None);
    }
    var bytes = Encoding.UTF8.GetBytes(reply);
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    context.Response.Close();
    Console.WriteLine($"{status} {context.Request.Url.AbsolutePath}");
}

// The Ollama chat body carries messages; the Responses body carries input.
static string Answer(JObject request, int number)
{
    string model = request.Value<string>("model") ?? "stand-in";
    if (request["messages"] is JArray messages)
    {
        string user = messages.LastOrDefault(m => m.Value<string>("role") == "user")?.Value<string>("content")
            ?? throw new InvalidOperationException("No user message.");
        return new JObject
        {
            ["model"] = model,
            ["done"] = true,
            ["message"] = new JObject { ["role"] = "assistant", ["content"] = Line(user) }
        }.ToString(Formatting.None);
    }
    string input = request.Value<string>("input") ?? throw new InvalidOperationException("Neither messages nor input.");
    return new JObject
    {
        ["id"] = "resp_standin_" + number,
        ["model"] = model,
        ["output"] = new JArray
        {
            new JObject
            {
                ["type"] = "message",
                ["role"] = "assistant",
                ["content"] = new JArray { new JObject { ["type"] = "output_text", ["text"] = Line(input) } }
            }
        }
    }.ToString(Formatting.None);
}

// The structured reply, built from the labelled lines of the provider's input.
static string Line(string input)
{
    string agent = Field(input, "AGENT ID");
    string question = Field(input, "STUDENT QUESTION");
    string emotion = Field(input, "CURRENT EMOTION");
    string baseline = Field(input, "AUTHORED BASELINE");
    string spoken = $"{agent} answers \"{question}\": {baseline}".Trim();
    return new JObject
    {
        ["spokenText"] = spoken,
        ["emotion"] = emotion,
        ["intent"] = "answer",
        ["trustDelta"] = 0,
        ["ethicalSignals"] = new JArray(),
        ["referencedPropositionIds"] = new JArray(),
        ["suggestedGesture"] = "nod",
        ["memoryToStore"] = ""
    }.ToString(Formatting.None);
}

static string Field(string input, string label)
{
    var line = input.Split('\n').FirstOrDefault(l => l.StartsWith(label + ": ", StringComparison.Ordinal));
    return line == null ? string.Empty : line.Substring(label.Length + 2).Trim();
}

static int FreePort()
{
    var probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    int free = ((IPEndPoint)probe.LocalEndpoint).Port;
    probe.Stop();
    return free;
}
