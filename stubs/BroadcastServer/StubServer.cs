// Stand-in for BroadcastClient's device server (schedules, WebSocket messages), provisioning server
// (sign-in with store list) and TTS server (espeak-ng); it also serves an update folder. Data lives in
// JSON files of a data folder, re-read on each request so edits show at once. Not a production server.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

namespace BroadcastServer;

public static class StubServer
{
    // The types kept for the next connect, in the order a new client gets them.
    private static readonly string[] KeptTypes = ["DEVICE_CONFIG", "PLAYLIST", "GUI_UPDATE", "GUI_HTML", "DISPLAY_MODE"];
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    private sealed record Store(int StoreId, string StoreName, string ApiKey);
    private sealed record Account(string LoginId, string Password, Store[] Stores);
    private sealed record Login(string? LoginId, string? Password);
    private sealed record Speech(string? Text, string? Voice, double? Speed, double? Pitch);

    private sealed class Client(WebSocket socket, string name)
    {
        private readonly SemaphoreSlim _sendGate = new(1, 1);
        public string Name => name;

        public async Task SendAsync(string text)
        {
            await _sendGate.WaitAsync();
            try
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception)
            {
                // A client that went away is dropped by its own receive loop.
            }
            finally
            {
                _sendGate.Release();
            }
        }
    }

    /// <summary>
    /// Options: --urls, --data &lt;folder&gt; (default: data/ beside the program: accounts.json,
    /// schedules.json, messages.json) and --update-dir &lt;folder&gt; (served under /update/).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var dataDir = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
        var app = builder.Build();
        var log = app.Logger;
        var clients = new ConcurrentDictionary<Client, byte>();
        var statuses = new ConcurrentDictionary<string, object>();
        var kept = new ConcurrentDictionary<string, string>();
        foreach (var message in Read<JsonElement[]>(dataDir, "messages.json") ?? [])
        {
            kept[message.GetProperty("type").GetString()!] = message.GetRawText();
        }

        Store? StoreOf(HttpRequest request) => (Read<Account[]>(dataDir, "accounts.json") ?? [])
            .SelectMany(account => account.Stores)
            .FirstOrDefault(store => store.ApiKey == request.Headers["X-Api-Key"].ToString());

        app.UseWebSockets();
        if (builder.Configuration["update-dir"] is { } updateDir)
        {
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.GetFullPath(updateDir)),
                RequestPath = "/update"
            });
        }

        app.MapPost("/api/provision/stores", (Login login) =>
        {
            var account = (Read<Account[]>(dataDir, "accounts.json") ?? [])
                .FirstOrDefault(a => a.LoginId == login.LoginId && a.Password == login.Password);
            log.LogInformation("Sign-in {Login}: {Result}", login.LoginId, account is null ? "refused" : "ok");
            return account is null
                ? Results.Json(new { message = "아이디 또는 비밀번호가 올바르지 않습니다." }, statusCode: 401)
                : Results.Json(new { stores = account.Stores }, Json);
        });

        app.MapGet("/api/schedules", (HttpRequest request) =>
        {
            if (StoreOf(request) is not { } store)
            {
                return Results.Unauthorized();
            }

            var all = Read<Dictionary<string, JsonElement>>(dataDir, "schedules.json") ?? [];
            return Results.Json(all.TryGetValue(store.StoreId.ToString(), out var list) ? list : JsonDocument.Parse("[]").RootElement);
        });

        app.Map("/ws", async context =>
        {
            if (StoreOf(context.Request) is not { } store || !context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var client = new Client(socket, $"{store.StoreId}/{context.Request.Headers["X-Device-Id"]}/{context.Request.Headers["X-Mac-Address"]}");
            clients[client] = 0;
            log.LogInformation("Client {Name} connected", client.Name);
            foreach (var type in KeptTypes)
            {
                if (kept.TryGetValue(type, out var message))
                {
                    await client.SendAsync(message);
                }
            }

            // Stopping the server drops its clients, so they notice and reconnect to the next one.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping);
            var buffer = new byte[64 * 1024];
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer, stop.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }

                    using var doc = JsonDocument.Parse(buffer.AsMemory(0, result.Count));
                    if (doc.RootElement.GetProperty("type").GetString() == "STATUS")
                    {
                        statuses[client.Name] = new { receivedAt = DateTime.Now, data = doc.RootElement.GetProperty("data").Clone() };
                        log.LogInformation("STATUS from {Name}: {Data}", client.Name, doc.RootElement.GetProperty("data").GetRawText());
                    }
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or WebSocketException)
            {
            }
            finally
            {
                clients.TryRemove(client, out _);
                log.LogInformation("Client {Name} disconnected", client.Name);
            }
        });

        app.MapPost("/admin/send", async (HttpRequest request) =>
        {
            var text = await new StreamReader(request.Body).ReadToEndAsync();
            var type = JsonDocument.Parse(text).RootElement.GetProperty("type").GetString()!;
            if (KeptTypes.Contains(type))
            {
                kept[type] = text;
            }

            await Task.WhenAll(clients.Keys.Select(client => client.SendAsync(text)));
            log.LogInformation("Sent {Type} to {Count} clients", type, clients.Count);
            return Results.Json(new { type, clients = clients.Count });
        });

        app.MapGet("/admin/status", () => Results.Json(statuses));

        app.MapPost("/tts", async (Speech speech) =>
        {
            // Schedule speed and pitch are factors around 1; espeak-ng wants words per minute
            // (default 175) and a pitch of 0-99 (default 50).
            var wpm = ((int)Math.Clamp(175 * (speech.Speed ?? 1), 80, 450)).ToString();
            var pitch = ((int)Math.Clamp(50 * (speech.Pitch ?? 1), 0, 99)).ToString();
            var file = Path.Combine(Path.GetTempPath(), $"stub-tts-{Guid.NewGuid():N}.wav");
            try
            {
                // An unknown voice makes espeak-ng fail, so it is tried again with Korean.
                var ok = await Espeak(file, speech.Voice ?? "ko", wpm, pitch, speech.Text ?? string.Empty)
                         || await Espeak(file, "ko", wpm, pitch, speech.Text ?? string.Empty);
                log.LogInformation("TTS voice {Voice}, {Wpm} wpm, pitch {Pitch}: {Text}", speech.Voice, wpm, pitch, speech.Text);
                return ok ? Results.File(await File.ReadAllBytesAsync(file), "audio/wav") : Results.Problem("espeak-ng failed");
            }
            finally
            {
                File.Delete(file);
            }
        });

        return app;
    }

    private static async Task<bool> Espeak(string file, string voice, string wpm, string pitch, string text)
    {
        var start = new ProcessStartInfo("espeak-ng") { RedirectStandardError = true };
        foreach (var arg in new[] { "-w", file, "-v", voice, "-s", wpm, "-p", pitch, text })
        {
            start.ArgumentList.Add(arg);
        }

        using var process = Process.Start(start)!;
        await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return process.ExitCode == 0;
    }

    private static T? Read<T>(string dir, string name)
    {
        var path = Path.Combine(dir, name);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : default;
    }
}
