// Stand-in for the chat-completion model service: an HTTP listener on 127.0.0.1, on a free port,
// with the service's request and answer shapes. It can't think: a user line that holds the first
// word of an offered function's name gets a call of it, and anything else is repeated.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ModelService
{
    public class ChatCompletionService : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private int lastCallId;

        public ChatCompletionService()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Url = $"http://127.0.0.1:{port}/v1/chat/completions";
            Task.Run(Serve);
        }

        public string Url { get; }
        public JObject LastRequest { get; private set; }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream))
                    LastRequest = JObject.Parse(reader.ReadToEnd());
                // The answer holds only choices with index and message. The OpenAI chat
                // completions API, whose request and answer shapes this follows, also sends id,
                // model, finish_reason and usage.
                JObject answer = new JObject { ["choices"] = new JArray(new JObject { ["index"] = 0, ["message"] = Answer(LastRequest) }) };
                byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        private JObject Answer(JObject request)
        {
            JToken last = request["messages"].Last;
            string content = (string)last["content"];
            string[] line = content.Split(": ", 2);
            if ((string)last["role"] == "user" && line.Length == 2)
            {
                foreach (JToken tool in request["tools"] ?? new JArray())
                {
                    string name = (string)tool["function"]["name"];
                    if (!line[1].ToLowerInvariant().Contains(Regex.Match(name, "^[A-Z]?[a-z]+").Value.ToLowerInvariant()))
                        continue;
                    JObject arguments = new JObject();
                    if (tool.SelectToken("function.parameters.properties.playerName") != null)
                        arguments["playerName"] = line[0];
                    JObject function = new JObject { ["name"] = name, ["arguments"] = arguments.ToString(Formatting.None) };
                    JObject call = new JObject { ["id"] = "call_" + ++lastCallId, ["type"] = "function", ["function"] = function };
                    return new JObject { ["role"] = "assistant", ["content"] = null, ["tool_calls"] = new JArray(call) };
                }
            }
            return new JObject { ["role"] = "assistant", ["content"] = content };
        }

        public void Dispose() => listener.Close();
    }
}
