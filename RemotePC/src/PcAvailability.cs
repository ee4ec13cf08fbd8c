/*
 * Probes a saved PC with one HTTPS GET that must finish within three seconds. The server
 * certificate is accepted only when CertificateIdentity matches it against the saved fingerprint
 * and optional key pin. The outcome maps to Online, Offline or IdentityMismatch, and Label turns a
 * status into display text.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace RemotePC;

internal static class PcAvailability
{
	internal static string Label(PcReachability status) => status switch
	{
		PcReachability.Online => "Online",
		PcReachability.Offline => "Offline",
		PcReachability.IdentityMismatch => L.T("Identitate neverificată"),
		_ => L.T("Se verifică…"),
	};
	internal static async Task<PcReachability> Check(SavedPc pc, CancellationToken cancellation)
	{
		// Set from inside the certificate callback, so a rejected identity can be told apart from
		// an ordinary network failure.
		bool rejectedIdentity = false;
		using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
		// The linked source still cancels when the caller does, and it adds a three-second limit
		// of its own.
		deadline.CancelAfter(TimeSpan.FromSeconds(3));
		try
		{
			var address = NativeConnection.Address(pc.Address);
			var pin = NativeConnection.NormalizePin(pc.Fingerprint);
			var key = pc.PublicKeyPin is null ? null : NativeConnection.NormalizePin(pc.PublicKeyPin);
			using var handler = new HttpClientHandler
			{
				AllowAutoRedirect = false, UseProxy = false, UseCookies = false,
				ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
				{
					bool valid = cert is not null && CertificateIdentity.Accept(cert, pin, key, DateTimeOffset.UtcNow);
					if (!valid) rejectedIdentity = true;
					return valid;
				},
			};
			// The client timeout is turned off because the deadline token is the only time limit.
			using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
			using var request = new HttpRequestMessage(HttpMethod.Get, address);
			// Only headers are awaited; the status code is enough to decide, and any non-success
			// status counts as Offline.
			using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
			return response.IsSuccessStatusCode ? PcReachability.Online : PcReachability.Offline;
		}
		catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
		catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or ArgumentException)
		{
			return rejectedIdentity ? PcReachability.IdentityMismatch : PcReachability.Offline;
		}
	}
}
