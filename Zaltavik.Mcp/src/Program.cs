using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using Zaltavik.Mcp;
using Zaltavik.Core.Settings;

// Parsed before the host builder so the settings path, log paths and root override are fixed for
// the whole process.
var options = McpOptions.Parse(args);
var builder = Host.CreateApplicationBuilder(args);
builder.Logging.ClearProviders();
// Stdio carries the protocol on standard output, so every log level goes to standard error to keep
// the protocol stream free of log text.
builder.Logging.AddConsole(console => { console.LogToStandardErrorThreshold = LogLevel.Trace; });

var context = new McpContext(options);
builder.Services.AddSingleton(context);

// One read at startup only to name the workspace in the server instructions; every call reads the
// settings again.
var session = await context.OpenAsync();

builder.Services
    .AddMcpServer(server => { server.ServerInstructions = McpInstructions.Build(session.WorkspaceName); })
    .WithStdioServerTransport()
    // Record every tool call (see McpRequestRecorder: what is recorded, and what never is).
    // Recording failing never breaks the call itself.
    .WithRequestFilters(filters =>
    {
        filters.AddCallToolFilter(next => async (request, cancellationToken) =>
        {
            // Remember which assistant is talking, so notes it saves are signed with it (McpAuthor.cs).
            context.Author.SetClient(request.Server?.ClientInfo?.Name);

            var arguments = request.Params?.Arguments;
            var tool = request.Params?.Name ?? "(unknown)";
            CallToolResult? result = null;
            Exception? error = null;
            try
            {
                // Say, in plain words, what the tool could not do rather than let the
                // validation talk in terms of the internals (bare parameter names such as
                // "tags is required" or a regular expression). The client shows this text.
                try
                {
                    McpArrayArguments.Normalize(tool, arguments);
                    // Runs after Normalize so the area check sees arguments already turned into
                    // arrays; it opens a fresh session because the focus may have changed since
                    // the last call.
                    McpAreaRule.Check(tool, arguments, await context.OpenAsync(cancellationToken));
                }
                catch (McpException ex)
                {
                    result = new CallToolResult
                    {
                        IsError = true,
                        Content = [new TextContentBlock { Text = ex.Message }]
                    };
                    // Returns before next, so the tool never runs; the finally block still records
                    // the refused call with this result.
                    return result;
                }

                result = await next(request, cancellationToken);

                // The side in focus: why none is set, or what the narrowing covers. Added after every
                // call, not metadata of the server, so the model sees it on each answer (spec S16).
                var sideInFocus = (await context.OpenAsync()).Focus;
                if (sideInFocus.Notice is { } notice)
                    result.Content.Add(new TextContentBlock { Text = $"Project focus: {notice}" });
                if (sideInFocus.Scope is { } scope)
                    result.Content.Add(new TextContentBlock { Text = $"Narrowed focus: {scope.Describe()}" });

                return result;
            }
            catch (Exception ex)
            {
                error = ex;
                // Rethrown so the framework still reports the failure; error is kept only for the
                // record written in finally.
                throw;
            }
            finally
            {
                // The name is read at record time, so a workspace switched during the call is the
                // one recorded.
                var writeName = (await context.OpenAsync()).WorkspaceName;
                McpRequestLog.Append(
                    options.EffectiveRequestLogPath,
                    McpRequestRecorder.Create(tool, writeName, arguments, result, error, request.Server?.ClientInfo));
            }
        });
    })
    .WithToolsFromAssembly();

await builder.Build().RunAsync();
