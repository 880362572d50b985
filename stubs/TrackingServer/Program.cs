/* Stand-in for the ad tracking server: not the real service, a plain server that checks the crypt token,
   answers the library's requests with JSON and prints a line for each request it gets.
   Start: dotnet run --project stubs/TrackingServer -- --urls http://127.0.0.1:PORT --salt SALT */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

WebApplicationBuilder builder=WebApplication.CreateBuilder( args );
builder.Logging.ClearProviders();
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
	ad_url = "http://" + request.Host + "/banner?ad_id=" + Uri.EscapeDataString( request.Query["ad_id"].ToString() )
} ) );
app.Run();
