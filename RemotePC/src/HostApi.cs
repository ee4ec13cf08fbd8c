using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RemotePC;

/// <summary>
/// The Host's HTTPS API: the routes that NativeConnection, ShortPairClient, FileTransferClient and
/// PcAvailability call, each handed to the Access, HostUpdates or FileExchangeStore method it
/// names. The session token that Connect issues travels back as a cookie, which the viewer's
/// CookieContainer keeps and sends again.
/// </summary>
internal static class HostApi
{
    internal const int Port = 7443;
    internal const string DeviceCookie = "__Host-RemotePCDevice", SessionCookie = "__Host-RemotePCSession";

    internal static WebApplication Build(Access access, HostUpdates updates, FileExchangeStore files, IPAddress? bind = null, int port = Port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Reports start and stop to the service manager when run as the service RemotePCHost.
        builder.Services.AddWindowsService(options => options.ServiceName = "RemotePCHost");
        builder.WebHost.UseKestrelHttpsConfiguration();
        // The certificate is chosen per handshake, so a renewal or a browser certificate takes
        // effect without a restart.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(bind ?? IPAddress.Any, port,
            listen => listen.UseHttps(new HttpsConnectionAdapterOptions { ServerCertificateSelector = (_, _) => access.CurrentCertificate() })));
        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            try { await next(context); }
            catch (Exception exception) when (!context.Response.HasStarted && !context.RequestAborted.IsCancellationRequested)
            {
                context.Response.StatusCode = exception switch
                {
                    AccessException denied => denied.Status,
                    DesktopTransitionException => 425,
                    ArgumentException or InvalidDataException or JsonException or BadHttpRequestException => 400,
                    UnauthorizedAccessException => 403,
                    InvalidOperationException or IOException => 409,
                    _ => 500
                };
                await context.Response.WriteAsJsonAsync(new { error = exception.Message });
            }
        });
        app.MapGet("/", () => Results.NoContent());
        var api = app.MapGroup("/api");
        string Ip(HttpContext context) => context.Connection.RemoteIpAddress is { } ip ? (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString() : "";
        string Token(HttpContext context) => context.Request.Cookies[SessionCookie] ?? "";
        // The calls below do not lock by themselves, so each runs under the access gate together
        // with the authentication of its session.
        T Locked<T>(HttpContext context, Func<RemoteSession, T> call) { lock (access.Gate) return call(access.Authenticate(Token(context))); }
        IResult Done(HttpContext context, Action<RemoteSession> call) { lock (access.Gate) call(access.Authenticate(Token(context))); return Results.Ok(); }

        api.MapPost("pair/short/start", (HttpContext context, ShortPairStart body) => access.StartShortPairing(body.Client ?? "", Ip(context)));
        api.MapPost("pair/short/finish", (HttpContext context, ShortPairProof proof) => access.FinishShortPairing(proof, Ip(context)));
        api.MapPost("connect", (HttpContext context) =>
        {
            var token = access.Connect(context.Request.Cookies[DeviceCookie] ?? "", Ip(context));
            context.Response.Cookies.Append(SessionCookie, token, new CookieOptions { Secure = true, HttpOnly = true, Path = "/", SameSite = SameSiteMode.Strict });
            return new { hostVersion = typeof(HostApi).Assembly.GetName().Version!.ToString(3), horizontalScroll = true, chat = true };
        });
        api.MapPost("heartbeat", (HttpContext context, HeartbeatRequest body) => Locked(context, session => access.Heartbeat(session, body.RenewControl)));
        api.MapPost("control/{state}", (HttpContext context, string state) => state is "on" or "off" ? Done(context, session => access.Control(session, state == "on")) : Results.NotFound());
        api.MapGet("monitors", (HttpContext context) => Locked(context, access.Monitors));
        api.MapPost("input", (HttpContext context, InputCommand command) => Done(context, session => access.Input(session, command)));
        api.MapGet("frame", async (HttpContext context, int? quality, string? monitor) =>
            Results.Bytes(await access.CaptureJpeg(Token(context), (ImageQuality?)quality, context.RequestAborted, monitor), "image/jpeg"));
        api.MapPost("video/offer", (HttpContext context, VideoDescription offer) => Locked(context, session => access.StartVideo(session, offer)));
        api.MapGet("video/stats", (HttpContext context) => Locked(context, access.VideoStats));
        api.MapPost("video/stop", (HttpContext context) => Done(context, access.StopVideo));
        api.MapPost("audio/source", (HttpContext context, AudioSourceRequest body) => Done(context, session => access.SetAudio(session, body.Source)));
        api.MapGet("audio", (HttpContext context) => Locked(context, access.ReadAudio));
        api.MapGet("chat", (HttpContext context, long? after, string? store) => access.ReadChat(Locked(context, session => session), after ?? 0, store ?? ""));
        api.MapPost("chat", (HttpContext context, ChatSend message) => { access.SendChat(Locked(context, session => session), message); return Results.Ok(); });
        api.MapPost("files", (HttpContext context, FileCommand command) => Files(access, files, Token(context), command));
        api.MapPost("disconnect", (HttpContext context) => Done(context, access.Disconnect));

        UpdateAuthorization Authorization(HttpContext context) => new(access, Token(context), context.RequestAborted);
        api.MapGet("update/status", (HttpContext context) => { Done(context, session => access.RequireUpdate(session)); return new { update = updates.Status() }; });
        api.MapPost("update/begin", (HttpContext context, UpdateBegin body) => updates.Begin(body.Length, Authorization(context)));
        api.MapPost("update/{id}/chunk", async (HttpContext context, string id, long offset) =>
        {
            using var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body, context.RequestAborted);
            return await updates.Chunk(id, offset, body.ToArray(), Authorization(context));
        });
        api.MapPost("update/{id}/prepare", async (HttpContext context, string id) => { await updates.Prepare(id, Authorization(context)); return Results.Ok(); });
        // Commit takes no authorization of its own, so the session and the permission are checked
        // here first.
        api.MapPost("update/{id}/install", (HttpContext context, string id) => { Done(context, session => access.RequireUpdate(session, "install")); updates.Commit(id); return Results.Ok(); });
        api.MapPost("update/{id}/cancel", async (HttpContext context, string id) => { await updates.Cancel(id, Authorization(context)); return Results.Ok(); });
        return app;
    }

    /// <summary>The files route: the session must hold control, the operation is audited, then the store runs it.</summary>
    internal static FileReply Files(Access access, FileExchangeStore files, string token, FileCommand command)
    {
        RemoteSession session;
        lock (access.Gate) { session = access.RequireFileAccess(token); access.AuditFile(session, command.Operation); }
        // The store keeps its transfers in a plain dictionary, so calls are taken one at a time.
        lock (files) return files.Execute(session.Hash, command);
    }

    internal sealed record ShortPairStart(string? Client);
    internal sealed record HeartbeatRequest(bool RenewControl);
    internal sealed record AudioSourceRequest(RemoteAudioSource Source);
}
