/* Stand-in for the ad tracking server: not the real service, a plain server that checks the crypt token,
   answers the library's requests with JSON and prints a line for each request it gets.
   It takes them as the HTTPS proxy would: a CONNECT request, then TLS with a self-signed certificate for
   log.tracking.example, written as PEM to the file that --cert names, for the clients to trust.
   Start: dotnet run --project stubs/TrackingServer -- --urls http://127.0.0.1:PORT --salt SALT --cert FILE */
using System;
using System.Buffers;
using System.IO;
using System.IO.Pipelines;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

WebApplicationBuilder builder=WebApplication.CreateBuilder( args );
builder.Logging.ClearProviders();
CertificateRequest certificateRequest=new CertificateRequest( "CN=log.tracking.example", ECDsa.Create(), HashAlgorithmName.SHA256 );
SubjectAlternativeNameBuilder names=new SubjectAlternativeNameBuilder();
names.AddDnsName( "log.tracking.example" );
certificateRequest.CertificateExtensions.Add( names.Build() );
X509Certificate2 certificate=certificateRequest.CreateSelfSigned( DateTimeOffset.Now.AddDays( -1 ), DateTimeOffset.Now.AddYears( 1 ) );
File.WriteAllText( builder.Configuration["cert"] ?? "tracking-server.pem", certificate.ExportCertificatePem() );
builder.WebHost.ConfigureKestrel( kestrel => kestrel.ConfigureEndpointDefaults( listen => {
	listen.Use( next => async connection => {
		/* The proxy's part: answer the CONNECT request; what follows is TLS to this server. Nothing else is taken. */
		PipeReader input=connection.Transport.Input;
		while( true ){
			ReadResult read=await input.ReadAsync();
			SequenceReader<byte> reader=new SequenceReader<byte>( read.Buffer );
			if( reader.TryReadTo( out ReadOnlySequence<byte> head, "\r\n\r\n"u8, true ) ){
				bool connect=Encoding.ASCII.GetString( head ).StartsWith( "CONNECT " );
				input.AdvanceTo( reader.Position );
				if( !connect ) return;
				break;
			}
			input.AdvanceTo( read.Buffer.Start, read.Buffer.End );
			if( read.IsCompleted ) return;
		}
		await connection.Transport.Output.WriteAsync( "HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray() );
		await next( connection );
	} );
	listen.UseHttps( certificate );
} ) );
WebApplication app=builder.Build();
string salt=app.Configuration["salt"] ?? "";

/* crypt: the first 10 hex digits of SHA-256 of timestamp + salt */
bool Signed( HttpRequest request ){
	byte[] hash=SHA256.HashData( Encoding.UTF8.GetBytes( request.Query["timestamp"] + salt ) );
	return Convert.ToHexStringLower( hash ).Substring( 0, 10 ) == request.Query["crypt"];
}

IResult Status( bool ok ){
	return Results.Json( new { status = ok ? "OK" : "NG" } );
}

app.Use( ( context, next ) => {
	Console.WriteLine( context.Request.Method + " " + context.Request.Path + context.Request.QueryString );
	return next( context );
} );
app.MapGet( "/ad/setting", ( HttpRequest request ) =>
	Signed( request ) ? Results.Json( new { status = "OK", launch_browser = "1" } ) : Status( false ) );
foreach( string path in new[] { "/ad/action", "/events/add", "/ad/referrer", "/ad/retargeting" } ){
	app.MapGet( path, ( HttpRequest request ) => Status( Signed( request ) ) );
}
app.MapGet( "/log/add", () => Status( true ) );
app.MapGet( "/receive/display_ad", ( HttpRequest request ) => Results.Json( new {
	status = "OK",
	display_ad = "1",
	ad_url = "https://" + request.Host + "/banner?ad_id=" + Uri.EscapeDataString( request.Query["ad_id"].ToString() )
} ) );
app.Run();
