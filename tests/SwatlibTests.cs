/*
 * Tests Swatlib end to end against the tracking server program, which ServerFixture starts once as
 * a child process and whose printed request lines it collects. Each test makes a fresh install
 * with Make, drives Loom.Update through Frames, then uses Until to take the server's lines up to a
 * path and checks the query fields and the crypt token. Tests run one at a time because they share
 * the PlayerPrefs folder, Console.Out, Application.platform, the process-wide proxy and
 * certificate callback, and the Lines queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using Alrito;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

/* Starts the tracking-server stand-in once, on a free loopback port, points the library at it through the proxy setting
   and trusts its certificate alone */
public class ServerFixture : IDisposable {
	/// <summary>
	/// Must match the --salt the server is started with, or every signed request gets NG.
	/// </summary>
	public const string Salt="test-salt";
	/// <summary>
	/// Filled by the process output event on another thread and drained by the test thread.
	/// </summary>
	public readonly BlockingCollection<string> Lines=new BlockingCollection<string>();
	private readonly Process server;

	public ServerFixture(){
		// Port 0 makes the OS pick a free port; the listener is stopped so the server can bind it.
		TcpListener probe=new TcpListener( IPAddress.Loopback, 0 );
		probe.Start();
		int port=((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		string root=AppContext.BaseDirectory;
		while( !Directory.Exists( Path.Combine( root, "stubs" ) ) ) root=Path.GetDirectoryName( root );
		// The file name carries the port, so each server instance writes its own certificate.
		string cert=Path.Combine( Path.GetTempPath(), "tracking-server-" + port + ".pem" );
		server=new Process { StartInfo=new ProcessStartInfo( "dotnet",
			"run --project \"" + Path.Combine( root, "stubs", "TrackingServer" ) + "\" -- --urls http://127.0.0.1:" + port + " --salt " + Salt + " --cert \"" + cert + "\"" )
			{ RedirectStandardOutput=true, UseShellExecute=false } };
		server.OutputDataReceived += ( sender, e ) => { if( e.Data != null ) Lines.Add( e.Data ); };
		server.Start();
		server.BeginOutputReadLine();
		Stopwatch watch=Stopwatch.StartNew();
		// dotnet run builds before it listens, so connecting is retried; after 120 seconds the
		// filter stops matching and the SocketException fails the fixture.
		while( true ){
			try { new TcpClient( "127.0.0.1", port ).Dispose(); break; }
			catch( SocketException ) when( watch.Elapsed.TotalSeconds < 120 ) { Thread.Sleep( 200 ); }
		}
		// Requests made through WebRequest go to the server as their proxy; it answers CONNECT and
		// then speaks TLS for log.tracking.example.
		WebRequest.DefaultWebProxy=new WebProxy( "http://127.0.0.1:" + port );
		// The callback accepts only this exact certificate by its hash, ignoring the chain errors
		// a self-signed one raises.
		string trusted=X509Certificate2.CreateFromPem( File.ReadAllText( cert ) ).GetCertHashString();
		ServicePointManager.ServerCertificateValidationCallback=( sender, certificate, chain, errors ) =>
			certificate != null && certificate.GetCertHashString() == trusted;
	}

	public void Dispose(){
		// Kills the whole tree, since dotnet run starts the server as a child process.
		server.Kill( true );
	}
} /* ServerFixture */

public class SwatlibTests : IClassFixture<ServerFixture> {
	private const string ServiceId="svc-1", AdId="ad-1", ClientId="client-1", MediaId="media-1";
	private readonly ServerFixture server;
	/// <summary>
	/// The action queue is static, so this instance's Update runs actions that any code queued.
	/// </summary>
	private readonly Loom loom=new Loom();

	public SwatlibTests( ServerFixture serverIn ){
		server=serverIn;
	}

	/* A fresh install: empty PlayerPrefs, launch count back to 0 */
	private Swatlib Make( string salt, string deviceId=null ){
		// Drains lines from earlier tests so Until sees only requests made after this.
		while( server.Lines.TryTake( out _ ) ) {}
		if( Directory.Exists( "PlayerPrefs" ) ) Directory.Delete( "PlayerPrefs", true );
		Swatlib swat=deviceId == null
			? new Swatlib( ServiceId, AdId, ClientId, MediaId, salt, "myapp", "open" )
			: new Swatlib( ServiceId, AdId, ClientId, MediaId, salt, "myapp", "open", deviceId );
		Swatlib.PropertySet( "launches", "0" );
		return swat;
	}

	/* The host's frame loop, until done or a few seconds pass */
	private void Frames( Func<bool> done, int milliseconds=8000 ){
		Stopwatch watch=Stopwatch.StartNew();
		// Update runs queued callbacks on this thread; a timeout returns without failing, so
		// callers assert afterwards.
		while( !done() && watch.ElapsedMilliseconds < milliseconds ){
			loom.Update();
			Thread.Sleep( 10 );
		}
	}

	/* The request lines the server prints, up to the first one for path */
	private List<string> Until( string path ){
		List<string> seen=new List<string>();
		Frames( () => {
			while( server.Lines.TryTake( out string line ) ){
				seen.Add( line );
				// The "?" after the path keeps, for example, /ad/setting from matching a longer
				// path; lines after the match stay queued.
				if( line.StartsWith( "GET " + path + "?" ) ) return true;
			}
			return false;
		} );
		// Fails when time ran out before the path was seen, including when no line came at all.
		Assert.StartsWith( "GET " + path + "?", seen.LastOrDefault() ?? "" );
		return seen;
	}

	private static NameValueCollection Query( string line ){
		// With no "?" IndexOf gives -1, so the whole line is parsed.
		return HttpUtility.ParseQueryString( line.Substring( line.IndexOf( '?' ) + 1 ) );
	}

	/* What the server takes as signed: the first 10 hex digits of SHA-256 of timestamp + salt */
	private static void AssertSigned( NameValueCollection query ){
		// Same rule as the server's Signed: lowercase hex, 10 digits being 5 bytes of the hash.
		byte[] hash=SHA256.HashData( Encoding.UTF8.GetBytes( query["timestamp"] + ServerFixture.Salt ) );
		Assert.Equal( Convert.ToHexStringLower( hash ).Substring( 0, 10 ), query["crypt"] );
	}

	[Fact]
	public void InitTracksTheFirstLaunchOnly(){
		TextWriter console=Console.Out;
		StringWriter output=new StringWriter();
		// Captures what Application.OpenURL prints, which may be written from the frame loop or
		// other threads.
		Console.SetOut( output );
		Func<string> printed=() => { lock( Console.Out ) return output.ToString(); };
		try {
			Swatlib swat=Make( ServerFixture.Salt );
			Assert.True( swat.InitShouldExecute() );
			swat.Init();
			AssertSigned( Query( Until( "/ad/setting" ).Last() ) );
			// The browser opens only after the setting reply has come back, so this waits for it.
			Frames( () => printed().Contains( "OpenURL: " ) );
			string url=printed().Split( '\n' ).First( line => line.StartsWith( "OpenURL: " ) ).Trim();
			Assert.StartsWith( "OpenURL: https://log.tracking.example/ad/init?", url );
			NameValueCollection init=Query( url );
			Assert.Equal( new[] { ServiceId, AdId, ClientId, MediaId, "myapp", "open" },
				new[] { init["service_id"], init["ad_id"], init["client_id_str"], init["media_id_str"], init["url_scheme"], init["url_host"] } );
			AssertSigned( init );
			Assert.False( swat.InitShouldExecute() );

			swat.Init();
			swat.SendLog( "after-init" );
			// A second Init must send no /ad/setting; every line up to the next /log/add is
			// checked.
			Assert.DoesNotContain( Until( "/log/add" ), line => line.StartsWith( "GET /ad/setting" ) );

			/* A salt the server does not know: NG, no browser, still a first launch */
			swat=Make( "wrong-salt" );
			swat.Init();
			Until( "/ad/setting" );
			// Waits a full second for any late browser call before counting.
			Frames( () => false, 1000 );
			// Only the first install's OpenURL line may be present.
			Assert.Single( printed().Split( '\n' ), line => line.StartsWith( "OpenURL: " ) );
			Assert.True( swat.InitShouldExecute() );
		} finally {
			Console.SetOut( console );
		}
	}

	[Fact]
	public void InitSendsTheInstallReferrerOnAndroid(){
		Swatlib swat=Make( ServerFixture.Salt );
		// A static field shared by all tests, restored in the finally.
		Application.platform=RuntimePlatform.Android;
		Swatlib.PropertySet( "INSTALL_REFERRER", "ref-7" );
		try {
			swat.Init();
			NameValueCollection query=Query( Until( "/ad/referrer" ).Last() );
			Assert.Equal( "ref-7", query["cm_id"] );
			AssertSigned( query );
			// Waits for the init to finish before the finally restores the platform and referrer.
			Frames( () => !swat.InitShouldExecute() );
		} finally {
			Application.platform=RuntimePlatform.LinuxPlayer;
			Swatlib.PropertySet( "INSTALL_REFERRER", "" );
		}
	}

	[Fact]
	public void SendLogCarriesTheConfiguredFields(){
		// The given device id is expected back as user_identifier.
		Swatlib swat=Make( ServerFixture.Salt, "device-42" );
		Swatlib.PropertySet( "APP_VERSION", "2.5" );
		swat.SendLog( "pattern-1" );
		NameValueCollection query=Query( Until( "/log/add" ).Last() );
		Assert.Equal( new[] { "pattern-1", ServiceId, AdId, ClientId, MediaId, "device-42", "2.5" },
			new[] { query["pattern_id"], query["service_id"], query["ad_id"], query["client_id_str"], query["media_id_str"],
				query["user_identifier"], query["app_version"] } );
		// SendEvent goes to the same /log/add path as SendLog.
		swat.SendEvent( "pattern-2" );
		Assert.Equal( "pattern-2", Query( Until( "/log/add" ).Last() )["pattern_id"] );

		/* A send thread reads the fields while the main thread sets them again: it sees the value, never a gap */
		int misses=0;
		Stopwatch watch=Stopwatch.StartNew();
		Thread reader=new Thread( () => {
			// Stops at the first read that is not "2.5" or after 3 seconds; the main thread keeps
			// setting the value as long as the reader runs.
			while( watch.ElapsedMilliseconds < 3000 && misses == 0 )
				if( Swatlib.PropertyGet( "APP_VERSION" ) != "2.5" ) misses++;
		} );
		reader.Start();
		while( reader.IsAlive ) Swatlib.PropertySet( "APP_VERSION", "2.5" );
		Assert.Equal( 0, misses );
	}

	[Fact]
	public void SendLtvLogIsSigned(){
		Swatlib swat=Make( ServerFixture.Salt );
		swat.SendLtvLog( "ltv-1" );
		NameValueCollection query=Query( Until( "/ad/action" ).Last() );
		Assert.Equal( "ltv-1", query["pattern_id"] );
		AssertSigned( query );
	}

	[Fact]
	public void SendEventLogSendsTheSalesAmountOnlyWhereGiven(){
		Swatlib swat=Make( ServerFixture.Salt );
		swat.SendEventLog( "event-1", "300" );
		NameValueCollection query=Query( Until( "/events/add" ).Last() );
		Assert.Equal( new[] { "event-1", "300" }, new[] { query["event_id"], query["sales_amount"] } );
		AssertSigned( query );
		swat.SendEventLog( "event-2" );
		query=Query( Until( "/events/add" ).Last() );
		Assert.Equal( "event-2", query["event_id"] );
		// ParseQueryString gives null for a key that is absent.
		Assert.Null( query["sales_amount"] );
	}

	[Fact]
	public void SendAdReferrerSendsTheCmId(){
		Swatlib swat=Make( ServerFixture.Salt );
		swat.SendAdReferrer( "cm-3" );
		NameValueCollection query=Query( Until( "/ad/referrer" ).Last() );
		Assert.Equal( "cm-3", query["cm_id"] );
		AssertSigned( query );
	}

	[Fact]
	public void SendRetargetingTakesItsIdsFromTheUrl(){
		Swatlib swat=Make( ServerFixture.Salt );
		swat.SendRetargeting( "myapp://open?swat_retargeting=cm-5&swat_ssid=ssid-9" );
		NameValueCollection query=Query( Until( "/ad/retargeting" ).Last() );
		Assert.Equal( new[] { "cm-5", "ssid-9" }, new[] { query["cm_id"], query["swat_ssid"] } );
		AssertSigned( query );

		// A URL without swat_retargeting sends nothing, checked up to the next /log/add.
		swat.SendRetargeting( "myapp://open?other=1" );
		swat.SendLog( "after-retargeting" );
		Assert.DoesNotContain( Until( "/log/add" ), line => line.StartsWith( "GET /ad/retargeting" ) );
	}

	[Fact]
	public void BannerShowCallsBackOnTheFrameLoopThread(){
		// The returned Swatlib is unused; only the setup that making it does is needed before the
		// static bannerShow.
		Make( ServerFixture.Salt, "device-8" );
		string url=null;
		int margin=-1, thread=-1;
		Swatlib.bannerShow( ( urlIn, marginIn ) => {
			url=urlIn;
			margin=marginIn;
			thread=Environment.CurrentManagedThreadId;
		}, 25 );
		Frames( () => url != null );
		Assert.Contains( "ad_id=" + AdId, url );
		Assert.Equal( 25, margin );
		// The callback reaches this thread only through loom.Update in Frames, not through the
		// thread that received the reply.
		Assert.Equal( Environment.CurrentManagedThreadId, thread );
	}
} /* SwatlibTests */
